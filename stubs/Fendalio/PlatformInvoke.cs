// Stand-in for the maker's FENDALIO.PlatformInvoke.User32 wrapper. There is no native spreadsheet
// window here, so no handle is a window, none is in the foreground and none has a class name.
using System;

namespace FENDALIO.PlatformInvoke
{
    public static class User32
    {
        public static bool IsWindow(IntPtr window)
        {
            return false;
        }

        public static IntPtr GetForegroundWindow()
        {
            return IntPtr.Zero;
        }

        public static bool ForceSetForegroundWindow(IntPtr window)
        {
            return false;
        }

        public static string GetClassName(IntPtr window)
        {
            return string.Empty;
        }
    }
}
