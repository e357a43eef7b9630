/*
 * Declares the user32, gdi32 and shcore entry points, flag values and structures needed to restyle
 * a window, keep it topmost without activating it, read the cursor and window rectangles, and find
 * a monitor's bounds, device name and DPI. Each struct passed to Windows uses sequential layout,
 * so its fields sit in the order and sizes Windows expects. The window-long wrappers pick the
 * entry point from the process bitness at call time.
 */
using System;
using System.Runtime.InteropServices;

namespace ZoteroLegend {
    /// <summary>
    /// The Windows API calls LegendApp makes, declared as Windows documents them.
    /// </summary>
    static class Native {
        /// <summary>
        /// Index for the extended style word; a new value is read with GetWindowLongPtr, OR-ed with
        /// the two flags below and written back with SetWindowLongPtr.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// Passed as hwndInsertAfter, -1 puts the window in the topmost band above every
        /// non-topmost window.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Combined, NOSIZE | NOMOVE | NOACTIVATE = 0x0013 makes SetWindowPos ignore x, y, cx and
        /// cy and change only the z-order, without taking focus.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// Returns the closest monitor instead of a null handle when the window lies off every
        /// screen.
        /// </summary>
        public const uint MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// Asks GetDpiForMonitor for the scaled DPI, where 96 means 100%, so 144 gives a scale of
        /// 1.5.
        /// </summary>
        public const int MDT_EFFECTIVE_DPI = 0;

        /// <summary>
        /// Both shcore calls return an HRESULT; the out values are meaningful only when it is 0.
        /// </summary>
        [DllImport("shcore.dll")]
        public static extern int GetProcessDpiAwareness(IntPtr hprocess, out int value);

        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// Needs a DC from GetDC, which must then be given back through ReleaseDC with the same
        /// hwnd.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int index);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        /// <summary>
        /// An icon handle stays allocated until passed here; the garbage collector does not free
        /// it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hicon);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT pt);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        /// <summary>
        /// Windows rejects the call unless info.cbSize is set to Marshal.SizeOf of the struct
        /// first.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hmonitor, ref MONITORINFOEX info);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern int GetWindowLong32(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        static extern int SetWindowLong32(IntPtr hwnd, int index, int value);

        /// <summary>
        /// A 32-bit user32 has no GetWindowLongPtr, so a 32-bit process calls GetWindowLong.
        /// </summary>
        public static IntPtr GetWindowLongPtr(IntPtr hwnd, int index) {
            // IntPtr.Size is 8 only in a 64-bit process.
            if (IntPtr.Size == 8) return GetWindowLongPtr64(hwnd, index);
            return new IntPtr(GetWindowLong32(hwnd, index));
        }

        /// <summary>
        /// A 32-bit user32 has no SetWindowLongPtr, so a 32-bit process calls SetWindowLong.
        /// </summary>
        public static IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value) {
            if (IntPtr.Size == 8) return SetWindowLongPtr64(hwnd, index, value);
            // In a 32-bit process IntPtr is 4 bytes, so ToInt32 cannot overflow.
            return new IntPtr(SetWindowLong32(hwnd, index, value.ToInt32()));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Unicode like the GetMonitorInfo declaration, so szDevice holds the 32-character device name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX {
        /// <summary>
        /// The Unicode layout totals 4 + 16 + 16 + 4 + 64 = 104 bytes.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// 32 UTF-16 characters, stored inline as 64 bytes; the marshaler cuts the string at the
        /// first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// A monitor as MonitorOf reads it: its pixel rect, device name and effective DPI scale.
    /// </summary>
    public struct PosInfo {
        public RECT rc;
        public string device;
        public double scale;
    }
}
