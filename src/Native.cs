/*
 * Declares the user32 and gdi32 entry points and window constants needed to paint a
 * per-pixel-alpha layered window and to start a window drag. The structs use sequential layout so
 * their fields map one to one onto the native POINT, SIZE and BLENDFUNCTION passed by reference to
 * UpdateLayeredWindow.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace M2Launcher
{
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X, Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int Cx, Cy;
            public SIZE(int cx, int cy) { Cx = cx; Cy = cy; }
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, giving the 4-byte layout the native
        /// BLENDFUNCTION has.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }

        /// <summary>
        /// SetLastError allows a failed call to be followed by Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst,
            ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc, ref POINT pptSrc,
            int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        /// <summary>
        /// A device context from GetDC goes back through ReleaseDC, while one from
        /// CreateCompatibleDC is freed with DeleteDC.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        public static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// SelectObject returns the object it replaced, which should be selected back before
        /// DeleteObject frees the one put in.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// ULW_ALPHA makes UpdateLayeredWindow blend with the source's per-pixel alpha;
        /// WS_EX_LAYERED is the extended style a window needs for that call to apply.
        /// </summary>
        public const int ULW_ALPHA = 2;
        public const int WS_MINIMIZEBOX = 0x20000;
        public const int WS_SYSMENU = 0x80000;
        public const int WS_EX_LAYERED = 0x00080000;
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION after ReleaseCapture makes the system treat a
        /// press as a click on the title bar, which starts a window drag.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x2;
    }
}
