using System;
using System.Runtime.InteropServices;

namespace MelviRix.Monitor
{
    /// <summary>The user32 window calls the picture panel uses to capture another program's window.</summary>
    public static class Win32API
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }

    /// <summary>Finds a top-level window by its title.</summary>
    public static class WindowHelper
    {
        public static IntPtr FindWindow(string title)
        {
            return string.IsNullOrEmpty(title) ? IntPtr.Zero : Win32API.FindWindow(null, title);
        }
    }

    /// <summary>Drops a file on another program's window, as Explorer does (WM_DROPFILES).</summary>
    public static class DragDropAPI
    {
        private const uint WM_DROPFILES = 0x0233;

        [StructLayout(LayoutKind.Sequential)]
        private struct DROPFILES
        {
            public int pFiles;
            public int x;
            public int y;
            public int fNC;
            public int fWide;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>Posts WM_DROPFILES with one file (a double-NUL-ended UTF-16 list after DROPFILES).</summary>
        public static bool DropFile(IntPtr hWnd, string filePath)
        {
            if (hWnd == IntPtr.Zero)
                return false;
            int headerSize = Marshal.SizeOf(typeof(DROPFILES));
            byte[] names = System.Text.Encoding.Unicode.GetBytes(filePath + "\0\0");
            IntPtr hMem = GlobalAlloc(0x0042 /* GMEM_MOVEABLE | GMEM_ZEROINIT */, (UIntPtr)(uint)(headerSize + names.Length));
            if (hMem == IntPtr.Zero)
                return false;
            IntPtr p = GlobalLock(hMem);
            Marshal.StructureToPtr(new DROPFILES() { pFiles = headerSize, fWide = 1 }, p, false);
            Marshal.Copy(names, 0, p + headerSize, names.Length);
            GlobalUnlock(hMem);
            return Win32API.PostMessage(hWnd, WM_DROPFILES, hMem, IntPtr.Zero);
        }
    }
}
