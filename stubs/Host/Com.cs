// Stand-in for the host's COM helpers. There is no COM on this system, so no application is ever
// running: attaching fails the way the real call does then, with MK_E_UNAVAILABLE.
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class ComHelper
    {
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: no running instance of '{progId}'.", unchecked((int)0x800401E3));
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static object GetActiveObject(string progId) => ComHelper.GetActiveObject(progId);

        public static dynamic AsReflectionDynamic(object instance) => instance;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        public static object GetActiveObject(string progId) => ComHelper.GetActiveObject(progId);
    }
}
