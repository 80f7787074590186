/*
 * Applies a target input state in order and stops at the first step that fails: load the layout by
 * its identifier, activate it by its handle, then take the input context of the focused window and
 * set its open and its conversion status. Each failure becomes an ImePlatformResult.Failure
 * message, with the Win32 error code for the two layout calls. The input context, once obtained,
 * is released on every path.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CadRoadReferenceCenterline.Ime
{
    /// <summary>
    /// Applies a configured input state to the focused AutoCAD window: keyboard
    /// layout through user32, open and conversion status through imm32.
    /// </summary>
    internal sealed class Win32ImePlatformAdapter : IImePlatformAdapter
    {
        /// <summary>
        /// CharSet.Unicode marshals the layout identifier as a UTF-16 string, and SetLastError
        /// keeps the error code for LastError to read after a zero return.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadKeyboardLayout(string keyboardLayoutId, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr ActivateKeyboardLayout(IntPtr keyboardLayout, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr window);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmSetOpenStatus(IntPtr context, [MarshalAs(UnmanagedType.Bool)] bool open);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmSetConversionStatus(IntPtr context, uint conversion, uint sentence);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmReleaseContext(IntPtr window, IntPtr context);

        public ImePlatformResult Apply(ImeInputState target)
        {
            // A flags value of 0 loads the layout without any extra activation behaviour; a zero
            // handle means failure.
            if (LoadKeyboardLayout(target.LayoutId, 0) == IntPtr.Zero)
            {
                return ImePlatformResult.Failure(
                    "LoadKeyboardLayout failed for " + target.LayoutId + "; Win32Error=" + LastError() + ".");
            }
            // The handle is narrowed to 32 bits inside unchecked, so values above int.MaxValue
            // wrap to negative instead of throwing, and the IntPtr is built from that int.
            IntPtr layout = new IntPtr(unchecked((int)target.KeyboardLayoutHandle));
            if (ActivateKeyboardLayout(layout, 0) == IntPtr.Zero)
            {
                return ImePlatformResult.Failure(
                    "ActivateKeyboardLayout failed for 0x" + target.KeyboardLayoutHandle.ToString("X8", CultureInfo.InvariantCulture) +
                    "; Win32Error=" + LastError() + ".");
            }

            // GetFocus returns the focus window of the calling thread's queue, or zero when it has
            // none; the zero case is caught through ImmGetContext below.
            IntPtr window = GetFocus();
            IntPtr context = ImmGetContext(window);
            if (context == IntPtr.Zero)
            {
                return ImePlatformResult.Failure(
                    "ImmGetContext returned no input context for window 0x" +
                    window.ToInt64().ToString("X", CultureInfo.InvariantCulture) + ".");
            }
            // The finally block releases the context whether the status calls succeed, fail or
            // throw.
            try
            {
                if (!ImmSetOpenStatus(context, target.IsOpen))
                {
                    return ImePlatformResult.Failure("ImmSetOpenStatus failed.");
                }
                if (!ImmSetConversionStatus(context, target.ConversionMode, target.SentenceMode))
                {
                    return ImePlatformResult.Failure("ImmSetConversionStatus failed.");
                }
                return ImePlatformResult.Success();
            }
            finally
            {
                ImmReleaseContext(window, context);
            }
        }

        /// <summary>
        /// Must be called straight after the failing P/Invoke call, before any other call that
        /// records a last error.
        /// </summary>
        private static string LastError()
        {
            return Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
        }
    }
}
