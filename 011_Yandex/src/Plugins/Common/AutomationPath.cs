using System;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using UIAComWrapper;

namespace Plugins.Common
{
    public class AutomationUrlRetreiverHelper
    {
    }

    /// <summary>
    /// Matches one automation element by its control type and, where a name is given, its name.
    /// </summary>
    public class AutomationNodeRule
    {
        private readonly ControlType controlType;
        private readonly string name;

        public AutomationNodeRule(ControlType controlType, string name)
        {
            this.controlType = controlType;
            this.name = name;
        }

        public bool Matches(AutomationElement element)
        {
            var current = element.Current;
            return current.ControlType == this.controlType && (this.name == null || current.Name == this.name);
        }
    }

    /// <summary>
    /// Follows the rules from a window's automation element down and reads the last element's value
    /// as an address.
    /// </summary>
    public class AutomationPath
    {
        private readonly AutomationNodeRule[] rules;
        private readonly bool oneLevelPerRule;

        /// <param name="oneLevelPerRule">True: each rule matches among the children of the element
        /// the previous rule matched; false: among all its descendants.</param>
        public AutomationPath(AutomationNodeRule[] rules, bool oneLevelPerRule)
        {
            this.rules = rules;
            this.oneLevelPerRule = oneLevelPerRule;
        }

        /// <summary>
        /// Null when the path does not resolve or the value is no address.
        /// </summary>
        public Uri GetUriFromWindow(IntPtr windowHandle)
        {
            var element = AutomationElement.FromHandle(windowHandle);
            var scope = this.oneLevelPerRule ? TreeScope.Children : TreeScope.Descendants;
            foreach (var rule in this.rules)
            {
                if (element == null)
                {
                    return null;
                }

                element = element.FindAll(scope, Condition.TrueCondition).Cast<AutomationElement>().FirstOrDefault(rule.Matches);
            }

            if (element == null || !element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                return null;
            }

            return UrlHelper.ExtractUrl(((ValuePattern)pattern).Current.Value);
        }
    }
}
