using System;
using System.Runtime.InteropServices;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>user32 focus calls used to hand the keyboard back to the drawing window.</summary>
    internal static class NativeWindowMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetFocus(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetFocus();
    }
}
