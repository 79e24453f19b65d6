/*
 * Provides a borderless but still resizable Windows Forms base window. CreateParams removes the
 * system caption and border but keeps the thick frame and the minimize and maximize boxes, and
 * WndProc takes over the sizing messages. When the window is minimized, WM_SIZE stores its nearest
 * monitor in MiniMoniterPtr, and WM_GETMINMAXINFO uses that to pick the screen whose working area
 * limits the maximized size and position. WM_NCCALCSIZE is passed to HandleNcCalcSize. It makes
 * the client area fill the monitor work area when maximized and insets it by a 5-pixel border
 * otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace CefTools
{
    public class BaseForm : System.Windows.Forms.Form
    {
        [DllImport("user32.dll", EntryPoint = "IsZoomed", SetLastError = true)]
        private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint dwFlags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        [DllImport("User32.dll", EntryPoint = "MonitorFromPoint")]
        public static extern IntPtr MonitorFromPoint(System.Drawing.Point pt, uint dwFlags);

        /// <summary>
        /// Same layout as the Win32 RECT, with edges as absolute coordinates rather than width and
        /// height.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public RECT(int left, int top, int right, int bottom)
            {
                this.Left = left;
                this.Top = top;
                this.Right = right;
                this.Bottom = bottom;
            }
        }

        struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }
        /// <summary>
        /// Field order must match the native MINMAXINFO, because WndProc reads and writes it
        /// straight through the lParam of WM_GETMINMAXINFO.
        /// </summary>
        private struct MINMAXINFO
        {
            public Point ptReserved;    // 保留参数，不用管
            public Point ptMaxSize;     // 全屏状态下窗口的宽高
            public Point ptMaxPosition; // 全屏状态下窗口的left, top
            public Point ptMinTrackSize;    // 拖动调整时的最小宽高
            public Point ptMaxTrackSize;    // 拖动调整时的最大宽高
        }

        // 获取显示器分辨率
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITORINFO
        {
            /// <summary>
            /// Must be set before GetMonitorInfo is called. Because szDevice is included,
            /// Marshal.SizeOf gives the extended size and the call also fills in the device name.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        // 窗口最大化时覆盖范围
        public struct NCCALCSIZE_PARAMS
        {
            /// <summary>
            /// On entry rgrc[0] holds the proposed window rectangle. Whatever is written back into
            /// it becomes the client rectangle.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public RECT[] rgrc;
            public IntPtr lppos;
        }
        private const int WS_THICKFRAME = 0x00040000;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_BORDER = 0x00800000;
        private const int WS_CAPTION = 0x00C00000;

        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_CLIENTEDGE = 0x00000200;

        // GetClassLong
        private const int GCL_STYLE = -26;

        //消息
        private const int WM_NCHITTEST = 0x0084; //判断鼠标位置
        private const int WM_NCLBUTTONDOWN = 0x00A1;  //非客户区鼠标左键按下消息
        private const int WM_SYSCOMMAND = 0x0112;   // 系统命令消息
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int WM_SIZE = 0x0005;
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const int WM_ACTIVATE = 0x0006;

        private const int SC_MINIMIZE = 0xF020;
        private const int SC_MAXIMIZE = 0xF030;
        private const int SC_RESTORE = 0xF120;
        private const int SC_CLOSE = 0xF060;
        private const int SC_MOVE = 0xF010;

        private const int HTCAPTION = 0x0002;  //标题栏
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        private const int TITLE_BAR_HEIGHT = 30;
        private const int BORDER_WIDTH = 15;
        private const int CONTROL_BUTTON_SIZE = 30;

        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_NOREDRAW = 0x0008;
        private const int SWP_NOACTIVATE = 0x0010;

        private const int SWP_FRAMECHANGED = 0x0020;  /* The frame changed: send WM_NCCALCSIZE */

        // Windows7 or Wimdows8 自绘标题栏的标志
        private const int WM_NCPAINT = 0x0085;
        private const int WM_NCACTIVATE = 0x0086;

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const uint MONITOR_DEFAULTTONULL = 0x00000000;
        private const uint MONITOR_DEFAULTTOPRIMARY = 0x00000001;
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
        private const int DWMWA_NCRENDERING_POLICY = 2;
        private const int DWMWA_BORDER_COLOR = 34;

        /// <summary>
        /// Holds the nearest monitor handle only while the window is minimized, and is zero at
        /// every other time. WM_GETMINMAXINFO reads it so a window restored or maximized from the
        /// taskbar uses the monitor it was minimized on.
        /// </summary>
        private IntPtr MiniMoniterPtr = IntPtr.Zero;
        public BaseForm()
        {
            System.Console.WriteLine("--------BaseForm------");
            initBaseStyle();
        }

        // 四个角的拖动块放到 size 的四个角上（Form、PopupForm 与 GoBackForm 共用）
        internal static void placeCornerCtrls(Size size, Control lt, Control rt, Control lb, Control rb)
        {
            // Each control is moved in by 10 from the right and bottom edges. For a size of
            // 800x600: rt goes to (790,0), lb to (0,590) and rb to (790,590).
            int Length = 10;
            //上部
            lt.Location = new Point(0, 0);
            //右上
            rt.Location = new Point(size.Width - Length, 0);
            //下部
            lb.Location = new Point(0, size.Height - Length);
            //右下
            rb.Location = new Point(size.Width - Length, size.Height - Length);
        }

        /// <summary>
        /// Runs from the constructor. Because TransparencyKey and BackColor are both Aqua, anything
        /// painted in the background color shows through as transparent.
        /// </summary>
        protected void initBaseStyle()
        {
            TransparencyKey = Color.Aqua;
            BackColor = Color.Aqua;
            FormBorderStyle = FormBorderStyle.None;
            // 内边距长度设为0
            Padding = new Padding(0);
            DoubleBuffered = true;
            // With UserPaint, AllPaintingInWmPaint and Opaque, all drawing happens in the paint
            // handler with no separate background erase. Double buffering keeps that repaint from
            // flickering during resize.
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.Opaque |
                ControlStyles.DoubleBuffer |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor, true);
            // Applies the style bits just set to the existing window handle.
            UpdateStyles();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_THICKFRAME = 0x00040000;
                const int WS_MINIMIZEBOX = 0x00020000;
                const int WS_MAXIMIZEBOX = 0x00010000;
                const int WS_CAPTION = 0x00C00000;
                const int WS_BORDER = 0x00800000;

                // Starts from the WinForms defaults so other flags stay intact.
                CreateParams cProperty = base.CreateParams;
                // CS_VREDRAW | CS_HREDRAW
                cProperty.ClassStyle = 0x0001 | 0x0002;

                // WS_THICKFRAME keeps edge resizing, and the two box flags keep system minimize
                // and maximize behavior, even though no caption is drawn.
                cProperty.Style |= WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX;
                // 去掉WM_CAPTION | WS_BORDER，去掉系统的title bar
                cProperty.Style &= ~(WS_CAPTION);
                cProperty.Style &= ~WS_BORDER;

                // Initial window size of 1440x900 passed to window creation.
                cProperty.Width = 1440;
                cProperty.Height = 900;
                return cProperty;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // In the designer the frame is left to default processing so the form still renders
            // normally.
            if (this.DesignMode)
            {
                base.WndProc(ref m);
                return;
            }
            switch (m.Msg)
            {
                case WM_SIZE:
                    // wParam 1 means the window was just minimized. Any other size event clears
                    // the stored monitor, so it applies only to the next maximize or restore after
                    // a minimize.
                    if (m.WParam.ToInt32() == 1 /*SIZE_MINIMIZED 最小化*/ )
                    {
                        // 下次adjust窗体大小的时候应用改变后的值
                        MiniMoniterPtr = MonitorFromWindow(this.Handle, MONITOR_DEFAULTTONEAREST);
                    }else
                    {
                        MiniMoniterPtr = IntPtr.Zero;
                    }
                    // Default handling still runs so WinForms updates its layout.
                    base.WndProc(ref m);
                    break;
                    // 设置最大化控件大小
                case WM_GETMINMAXINFO:
                    MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));

                    // Adjust the maximized size and position to fit the work area of the correct monitor
                    var screen = Screen.FromHandle(Handle);
                    // Looks for a screen whose hash code equals the stored handle value. If none
                    // matches, the screen that currently holds the window is kept.
                    if(MiniMoniterPtr != IntPtr.Zero)
                    {
                        foreach (var s in Screen.AllScreens)
                        {
                            if (s.GetHashCode() == MiniMoniterPtr.ToInt32())
                            {
                                screen = s;
                            }
                        }
                    }
                    System.Drawing.Rectangle bounds = screen.WorkingArea;
                    System.Drawing.Rectangle screenBounds = screen.Bounds;
                    // Max position is relative to the monitor origin. Example: a screen at
                    // (1920,0) sized 1920x1080 with taskbar at the bottom has working area
                    // (1920,0,1920,1040). That gives position (0,0) and size 1920x1040.
                    mmi.ptMaxPosition.X = bounds.Left - screenBounds.Left;
                    mmi.ptMaxPosition.Y = bounds.Top - screenBounds.Top;
                    mmi.ptMaxSize.X = bounds.Width;
                    mmi.ptMaxSize.Y = bounds.Height;
                    mmi.ptMaxTrackSize.X = bounds.Width;
                    mmi.ptMaxTrackSize.Y = bounds.Height;
                    // Drag resizing cannot go below 640x640.
                    mmi.ptMinTrackSize.X = 640;
                    mmi.ptMinTrackSize.Y = 640;
                    Marshal.StructureToPtr(mmi, m.LParam, true);
                    // Returns without default processing so the values just written stay in place.
                    return;
                case WM_NCCALCSIZE:
                    // 窗口最大化时，覆盖范围;即重绘客户区
                    HandleNcCalcSize(ref m);
                    return;
                case WM_NCPAINT:
                case WM_NCACTIVATE:
                    //---Windows7处理方式
                    if (IsWindows7OrLower)
                    {
                        base.WndProc(ref m);
                        return;
                    }
                    //--Windows8处理方式
                    m.Result = new IntPtr(-1);
                    return;
            }
            base.WndProc(ref m);
        }
        private static bool IsWindows7OrLower
        {
            // Windows 7 reports 6.1 and Windows 8 reports 6.2.
            get { return Environment.OSVersion.Version < new Version(6, 2); }
        }
        private void HandleNcCalcSize(ref Message m)
        {
            // A zero wParam means lParam points to a single RECT, not an NCCALCSIZE_PARAMS, so the
            // default handler deals with it.
            if (m.WParam == IntPtr.Zero)
            {
                base.WndProc(ref m);
                return;
            }
            // While the window is minimized, default processing runs and no custom client
            // rectangle is applied.
            if (IsIconic(Handle))
            {
                base.WndProc(ref m);
                m.Result = new IntPtr(-1);
                return;
            }
            // Read before any default processing, so later edits start from the proposed window
            // rectangle. The write at the end replaces whatever the default handler stored.
            var structure = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));

            if (IsZoomed(Handle))
            {
                // rgrc[0] is the first field, so this reads the proposed window rectangle.
                var rect = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));

                IntPtr monitor = MonitorFromWindow(Handle, MONITOR_DEFAULTTONEAREST);
                // With MONITOR_DEFAULTTONEAREST a zero handle means the lookup failed, so the
                // default handler computes the client area.
                if (monitor == IntPtr.Zero)
                {
                    System.Console.WriteLine("HandleNcCalcSize failed:\t");
                    base.WndProc(ref m);
                    return;
                }
                {
                    MONITORINFO monitorInfo = new MONITORINFO();
                    monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                    GetMonitorInfo(monitor, ref monitorInfo);
                    // Rechecks the monitor when the proposed rectangle is more than 500 pixels
                    // from the work area. Example: rect.Left 1912 while the work area starts at 0
                    // gives 1912, which exceeds 500. The point (1922, rect.Top+10), offset by
                    // HTLEFT (10), then picks the monitor the window is really maximizing onto.
                    if(Math.Abs(rect.Left - monitorInfo.rcWork.Left) > 500)
                    {
                        System.Console.WriteLine("use suggest point to calc monitoInfo: " + Math.Abs(rect.Left - monitorInfo.rcWork.Left));
                        monitor = MonitorFromPoint(new Point (rect.Left + HTLEFT, rect.Top + HTLEFT), MONITOR_DEFAULTTONEAREST);
                        GetMonitorInfo(monitor, ref monitorInfo);
                    }

                    // 最大化时客户区占满显示器的工作区
                    structure.rgrc[0] = monitorInfo.rcWork;

                    m.Result = new IntPtr(-1);

                }
            }
            else
            {
                // Restored windows keep a 5-pixel band on the sides and bottom that stays
                // non-client, so WS_THICKFRAME resizing still works there.
                const int borderSize = 5;
                var oldTop = structure.rgrc[0].Top;
                base.WndProc(ref m);
                // The top is inset only on Windows 7 or lower. Example: proposed (100,50,900,650)
                // becomes client (105,50,895,645), or (105,55,895,645) on Windows 7.
                structure.rgrc[0].Top =IsWindows7OrLower ? borderSize + oldTop : oldTop;
                structure.rgrc[0].Left = structure.rgrc[0].Left + borderSize;
                structure.rgrc[0].Right = structure.rgrc[0].Right - borderSize;
                structure.rgrc[0].Bottom = structure.rgrc[0].Bottom - borderSize;
            }
            // Copies the edited rectangles back into the caller's buffer. The structure holds no
            // owned native memory, so the old contents are not freed.
            Marshal.StructureToPtr(structure, m.LParam, false);
            // Returning zero with wParam set makes rgrc[0] the new client rectangle, in both the
            // maximized and the restored paths.
            m.Result = IntPtr.Zero;
        }
    }
}
