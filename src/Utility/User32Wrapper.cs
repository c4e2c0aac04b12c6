/*
 * Wraps the Win32 window-long calls so callers need not care about process bitness: each public
 * method calls the Ptr entry point in a 64-bit process and the older 32-bit one otherwise.
 * DisableSystemMenu combines both to clear the system-menu bit from a window's style.
 */
using System;
using System.Runtime.InteropServices;

namespace RaltaBex.Utility
{
    internal static class User32Wrapper
    {
        private const int GWL_STYLE = (-16);
        private const int WS_SYSMENU = 0x80000;
        /// <summary>
        /// Pointer size in bytes of a 64-bit process, compared with IntPtr.Size.
        /// </summary>
        private const int INT_SIZE = 8;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("USER32.DLL", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong32(HandleRef hWnd, int nIndex, int dwNewLong);

        [DllImport("USER32.DLL", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int nIndex, IntPtr dwNewLong);

        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size == INT_SIZE)
            {
                return GetWindowLongPtr64(hWnd, nIndex);
            }
            return GetWindowLongPtr32(hWnd, nIndex);
        }

        internal static void DisableSystemMenu(System.IntPtr hwnd)
        {
            // Reads the style, clears only WS_SYSMENU and writes it back, keeping every other
            // style bit, e.g. 0x16CF0000 becomes 0x16C70000.
            SetWindowLongPtr(new HandleRef(null, hwnd), GWL_STYLE, (IntPtr)((int)GetWindowLongPtr(hwnd, GWL_STYLE) & ~WS_SYSMENU));
        }

         public static IntPtr SetWindowLongPtr(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (INT_SIZE == IntPtr.Size)
            {
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            }
            // In a 32-bit process the new value is narrowed with ToInt32 and the returned previous
            // value is widened back to IntPtr.
            return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        }
    }
}
