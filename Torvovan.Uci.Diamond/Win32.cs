/*
 * Declares the user32 SetWindowPos import and two flags that leave a window's position or size
 * unchanged.
 */
namespace Torvovan.Uci.Diamond
{
    using System;
    using System.Runtime.InteropServices;

    abstract class Win32
    {
        [DllImport("user32.dll")]
        public static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int uFlags);
        public const int SWP_NOMOVE = 0x0002;
        public const int SWP_NOSIZE = 0x0001;
    }
}
