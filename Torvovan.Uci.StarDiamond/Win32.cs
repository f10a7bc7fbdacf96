/*
 * Declares the user32 SetWindowPos call and two flags that leave a window's position and size
 * unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Torvovan.Uci.StarDiamond
{
    abstract class Win32
    {
        [DllImport("user32.dll")]
        public static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int uFlags );

        public const int SWP_NOMOVE = 0x0002;
        public const int SWP_NOSIZE = 0x0001;
    }
}
