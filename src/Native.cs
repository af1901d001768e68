/*
 * Declares the Win32 constants, structs and user32, gdi32 and kernel32 entry points that the
 * windows and the load readings call directly, plus one helper that unpacks a message position.
 * Each struct uses sequential layout so its fields line up with the native structure in order.
 * Callers must fill the size fields (biSize, cbSize, dwLength) before a call. Nothing here keeps
 * state: every member is a constant, a layout or a static call.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TaskbarCreatures
{
    // The Win32 calls the windows and the senses make, under the names
    // and forms they use.
    internal static class Native
    {
        /// <summary>
        /// Extended styles that are OR-ed together: layered windows are drawn with per-pixel alpha
        /// through UpdateLayeredWindow, and transparent lets mouse input fall through to what lies
        /// beneath. A tool window stays off the taskbar and out of Alt+Tab, and no-activate keeps
        /// clicks from taking focus.
        /// </summary>
        public const uint WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
        public const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
        /// <summary>
        /// With NOSIZE and NOMOVE together, SetWindowPos ignores its position and size arguments
        /// and changes only the Z order; NOACTIVATE leaves focus where it was.
        /// </summary>
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;
        /// <summary>
        /// Passed as hWndInsertAfter, this places a window above every window that is not topmost.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Matches the GDI bitmap header field for field. biSize must hold the struct's 40 bytes
        /// (nine ints and two shorts), and a negative biHeight asks for a top-down bitmap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int cx, cy; }

        /// <summary>
        /// Pack = 1 keeps the four bytes adjacent, as in the native blend struct. When AlphaFormat
        /// carries the source-alpha flag, each pixel's own alpha is used, and the pixels must then
        /// be premultiplied.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            /// <summary>
            /// Right and Bottom are exclusive edges, so a RECT of 0,0,10,5 becomes a Rectangle 10
            /// wide and 5 high.
            /// </summary>
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
        }

        /// <summary>
        /// dwTime is a millisecond tick count that can be compared with GetTickCount; both wrap
        /// after about 49.7 days.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO { public int cbSize; public uint dwTime; }

        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            /// <summary>
            /// dwLength must equal the struct's size before GlobalMemoryStatusEx is called;
            /// dwMemoryLoad is the percent of physical memory in use.
            /// </summary>
            public int dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll")] public static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern uint GetMessagePos();
        [DllImport("user32.dll")] public static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
        /// <summary>
        /// Copies a whole bitmap from a memory DC to a layered window in one call, and can move and
        /// resize the window in the same call; crKey and dwFlags choose between colour-key and
        /// alpha blending.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER header, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("kernel32.dll")] public static extern uint GetTickCount();
        [DllImport("kernel32.dll")] public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);
        /// <summary>
        /// Each value is a running total in 100-ns units. Kernel time includes idle time, so a load
        /// figure comes from the differences between two calls.
        /// </summary>
        [DllImport("kernel32.dll")] public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        // The screen position of the message being handled: two signed
        // 16-bit halves.
        public static Point MessagePos()
        {
            // The low word holds x and the high word holds y. Casting each half to short keeps
            // negative coordinates, for example 0xFFFF0010 gives (16, -1).
            uint pos = GetMessagePos();
            return new Point((short)(pos & 0xFFFF), (short)(pos >> 16));
        }
    }
}
