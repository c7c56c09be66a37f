// Stand-in for UI Automation (the UIAComWrapper library), a Windows service that is not served
// here. Only the members the parts call. This system has no automation tree: FromHandle finds no
// element for any window handle.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UIAComWrapper
{
    public sealed class ControlType
    {
        public static readonly ControlType Custom = new ControlType();
        public static readonly ControlType ToolBar = new ControlType();
        public static readonly ControlType Group = new ControlType();
    }

    public enum TreeScope
    {
        Children,
        Descendants
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
    }

    public sealed class AutomationPattern
    {
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        public ValuePatternInformation Current { get; }

        public struct ValuePatternInformation
        {
            public string Value { get; }
        }
    }

    public class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> _elements = new List<AutomationElement>();

        public IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }

    public class AutomationElement
    {
        private AutomationElement()
        {
        }

        public AutomationElementInformation Current { get; }

        public static AutomationElement FromHandle(IntPtr windowHandle) => null;

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) => new AutomationElementCollection();

        /// <summary>
        /// This stub always gives false and no pattern, unlike UI Automation, which gives true and
        /// the pattern when the element supports it.
        /// </summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public struct AutomationElementInformation
        {
            public string ClassName { get; }
            public string Name { get; }
            public ControlType ControlType { get; }
        }
    }
}
