using System.Runtime.InteropServices;

namespace IxvoTro
{
    public partial class MainWindow
    {
        /// <summary>
        /// The maximized size and position and the tracking limits that WM_GETMINMAXINFO hands in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }
    }
}
