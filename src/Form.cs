/*
 * Hosts a Chromium browser in a WinForms window that the loaded page drives through registered
 * JavaScript callbacks and script strings. The constructor prepares the application and cache
 * paths, initializes CEF with a "local" scheme, builds the controls, binds JLCef and the serial
 * port to the browser, and loads the configured start URL. Window events such as activation,
 * address change, a move to another monitor, a DPI change and closing each run two kinds of
 * registrations: callbacks held by JLCef or the static closing tables, and script strings executed
 * in the page. When the native border is off, eight transparent edge and corner labels resize the
 * window by hand. While closing handlers are registered, a close request is cancelled and
 * debounced through a shared static timer.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Timers;
using System.Configuration;
using CefTools.CefModel;

namespace CefTools
{
    /// <summary>
    /// Main browser window. Its static members are shared by every instance, so other code can
    /// reach the main browser and the child windows through them.
    /// </summary>
    public class Form : BaseForm
    {
        /// <summary>
        /// Set in the constructor to the application base directory with any trailing slash or
        /// backslash removed. It is restored as the current directory at the start and end of every
        /// frame load.
        /// </summary>
        public static string SYSTEM_PATH = "";
        /// <summary>
        /// Snapshot of the PATH environment variable, taken once in the constructor.
        /// </summary>
        public static string ENVIRONMENT_PATH = "";
        /// <summary>
        /// Roaming AppData\CefTools\Cache. It is created before Cef.Initialize because the CEF
        /// settings point their cache at it.
        /// </summary>
        public static string CACHE_PATH = "";

        /// <summary>
        /// Assigned in Form_Load to this window's browser.
        /// </summary>
        public static ChromiumWebBrowser ParentWeb = null;

        public static Form ParentForm = null;

        public static ConcurrentDictionary<int, ChromiumWebBrowser> ChildrenWebs = new ConcurrentDictionary<int, ChromiumWebBrowser>();

        public static ConcurrentDictionary<int, System.Windows.Forms.Form> ChildrenForms = new ConcurrentDictionary<int, System.Windows.Forms.Form>();


        // FormClosing消抖
        public static ConcurrentDictionary<int, ConcurrentDictionary<int, CefSharp.IJavascriptCallback>> FormClosingFuns = new ConcurrentDictionary<int, ConcurrentDictionary<int, CefSharp.IJavascriptCallback>>();
        /// <summary>
        /// Only outer key 0 is read in this file. While both inner maps under key 0 are absent or
        /// empty, the window closes at once; otherwise closing is cancelled and these handlers run.
        /// </summary>
        public static ConcurrentDictionary<int, ConcurrentDictionary<int, string>> FormClosingCodes = new ConcurrentDictionary<int, ConcurrentDictionary<int, string>>();
        /// <summary>
        /// Script strings that run in the page on both activation and deactivation. The keys only
        /// identify entries; they are never used for ordering.
        /// </summary>
        public ConcurrentDictionary<int, string> formActivatedAndDeacticatedFormCodes;
        public ConcurrentDictionary<int, string> formMovingToOtherDisplayerCodes;
        public ConcurrentDictionary<int, string> formMovedToOtherDisplayerCodes;
        public ConcurrentDictionary<int, string> formAddressChangedCodes;
        /// <summary>
        /// Created empty in the constructor as a string-keyed store for this window.
        /// </summary>
        public ConcurrentDictionary<string, Object> formStorage;

        public static ConcurrentDictionary<int, Process> RunningProcesses = new ConcurrentDictionary<int, Process>(); //所有正在执行中的对象
        #region 变量
        private CefModel.JLCef cef;
        private JLSerialPort serialPort;
        /// <summary>
        /// The next four fields are a snapshot taken on mouse-down. Every drag step is computed
        /// from this snapshot, not from the previous step, so errors do not pile up.
        /// </summary>
        private Size movableSize;    //窗体拖动时尺寸 
        private Boolean isMovable;   //窗体是否可拉动设为真 
        private Point movablePoint;  //窗体拖动起始点 
        private Point windowPoint;   //窗体拖动起始时坐标 
        /// <summary>
        /// Stays 0 until setWindowMinSize is called, so before that any positive size passes the
        /// resize checks.
        /// </summary>
        private int minWidth;  //最小宽度
        private int minHeight;  //最小高度
        private Screen lastScreen;
        /// <summary>
        /// Set by Move when the window lands on a different screen, and cleared by ResizeEnd after
        /// it raises the "moved" notifications.
        /// </summary>
        private bool movedOtherDisplayer;
        /// <summary>
        /// Last Maximized or Normal state recorded by Form_SizeChanged. Message 0x1000 restores it
        /// when the window is minimized.
        /// </summary>
        private System.Windows.Forms.FormWindowState status;
        public int FormID { get; set; }

        public int SonFormID { get; set; }

        public bool IsEnableF5 { get; set; }

        public bool IsEnableF12 { get; set; }

        /// <summary>
        /// When true, Form_FormClosing skips the registered closing handlers and lets the close go
        /// through.
        /// </summary>
        public bool UserClose { get; set; }

        //struct used 
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// Sequential layout that mirrors the Win32 COPYDATASTRUCT. lpData is marshalled as an
            /// ANSI string pointer.
            /// </summary>
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
        //constants
        public const int WM_COPYDATA = 0x4a;
        /// <summary>
        /// Compared with the WParam of WM_COPYDATA. A match opens the named project; any other
        /// value reloads it.
        /// </summary>
        public const int OPEN_PROJECT = 10000;


        #endregion
        #region 控件
        private System.ComponentModel.IContainer components;
        private ChromiumWebBrowser web;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip notifyMenu;
        private ToolStripMenuItem menuExit;
        private Label ctrlCornerLT;
        private Label ctrlBottom;
        private Label ctrlRight;
        private Label ctrlCornerLB;
        private Label ctrlCornerRT;
        private Label ctrlCornerRB;
        private Label ctrlLeft;
        private Label ctrlTop;
        #endregion
        #region 初始化
        /// <summary>
        /// The order matters here. Paths and the cache come first because CEF settings use them,
        /// the controls come next because JLCef and CefBinder need the browser, and the URL loads
        /// last, after all handlers are attached.
        /// </summary>
        public Form(string[] args)
        {
            // Start time in ticks for tick(). Each load log line shows the milliseconds since
            // construction.
            ts = DateTime.UtcNow.Ticks;
            SYSTEM_PATH = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            ENVIRONMENT_PATH = Environment.GetEnvironmentVariable("PATH");
            CACHE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CefTools", "Cache");
            Directory.CreateDirectory(CACHE_PATH);
            // Makes relative file paths resolve against the application folder. Frame load
            // handlers restore it later.
            Directory.SetCurrentDirectory(SYSTEM_PATH);
            // CEF can be initialized only once per process, so a second Form reuses the existing
            // runtime and its settings.
            if (!Cef.IsInitialized)
            {
                CefSettings settings = new CefSettings();
                settings.CachePath = CACHE_PATH;
                settings.RegisterScheme(new CefCustomScheme { SchemeName = "local", SchemeHandlerFactory = new CefSchemeHandlerFactory() });
                Cef.Initialize(settings);
            }
            // Created before anything can trigger FormClosingDebounce, which locks on it.
            lockObject = new object();
            InitializeComponent();
            InitFieldInfo();
            formStorage = new ConcurrentDictionary<string, object>();
            // JLCef holds the callback tables that invokeBindFuns reads, so it must exist before
            // any window event fires.
            cef = new CefModel.JLCef(web, this);
            serialPort = CefBinder.Bind(web, this, cef);
            settingForm();
            // Baseline for the Move handler's screen-change check.
            lastScreen = Screen.FromControl(this);
            web.FrameLoadStart += Web_FrameLoadStart;
            web.FrameLoadEnd += Web_FrameLoadEnd;
            web.AddressChanged += Web_AddressChanged;
            SonFormID = 1;
            // Only a third command-line argument is used, as the first project to open.
            if (args.Length >= 3)
            {
                cef.FIRST_PROJECT = args[2];
            }
            string startUrl = ConfigurationManager.AppSettings["StartUrl"];
            // A value containing "://" is loaded as a URL. Any other value is joined to the
            // application folder, so "web/index.html" becomes SYSTEM_PATH\web\index.html.
            web.Load(startUrl.Contains("://") ? startUrl : Path.Combine(SYSTEM_PATH, startUrl));
        }

        private void InitFieldInfo()
        {
            formActivatedAndDeacticatedFormCodes = new ConcurrentDictionary<int, string>();
            formMovingToOtherDisplayerCodes = new ConcurrentDictionary<int, string>();
            formMovedToOtherDisplayerCodes = new ConcurrentDictionary<int, string>();
            formAddressChangedCodes = new ConcurrentDictionary<int, string>();
        }
        /// <summary>
        /// Giving BackColor the same colour as TransparencyKey makes the form's own background
        /// see-through wherever no control covers it.
        /// </summary>
        private void settingForm()
        {
            notifyIcon.Visible = true;
            notifyIcon.Text = this.Text;
            notifyIcon.Icon = this.Icon;
            settingCtrl();
            TransparencyKey = Color.Aqua;
            BackColor = Color.Aqua;

        }
        /// <summary>
        /// Limits only the hand resizing done through the edge and corner labels.
        /// </summary>
        public void setWindowMinSize(int width, int height)
        {
            minWidth = width;
            minHeight = height;
        }

        /// <summary>
        /// Clears the designer text on the labels, makes them transparent, sets the corner sizes,
        /// hides the handles and wires the drag handlers. The edge handlers reject a move below the
        /// minimum size; the corner handlers clamp to it instead.
        /// </summary>
        private void settingCtrl()
        {
            this.ctrlBottom.Text = "";
            this.ctrlRight.Text = "";
            this.ctrlLeft.Text = "";
            this.ctrlTop.Text = "";
            this.ctrlCornerLT.Text = "";
            this.ctrlCornerLB.Text = "";
            this.ctrlCornerRB.Text = "";
            this.ctrlCornerRT.Text = "";
            this.ctrlBottom.BackColor = Color.Transparent;
            this.ctrlRight.BackColor = Color.Transparent;
            this.ctrlLeft.BackColor = Color.Transparent;
            this.ctrlRight.BackColor = Color.Transparent;
            this.ctrlCornerLT.BackColor = Color.Transparent;
            this.ctrlCornerLT.Size = new Size(10, 10);
            this.ctrlCornerLB.BackColor = Color.Transparent;
            this.ctrlCornerLB.Size = new Size(10, 10);
            this.ctrlCornerRB.BackColor = Color.Transparent;
            this.ctrlCornerRB.Size = new Size(10, 10);
            this.ctrlCornerRT.BackColor = Color.Transparent;
            this.ctrlCornerRT.Size = new Size(10, 10);
            setCtrlVisible(false);
            this.ctrlBottom.MouseDown += CtrlMouseDownEvent;
            this.ctrlBottom.MouseUp += CtrlMouseUpEvent;
            // deltaY is start Y minus current Y. Dragging down 30 px gives deltaY = -30, so the
            // height grows by 30 while the top edge stays put.
            this.ctrlBottom.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width;
                    int height = movableSize.Height - deltaY;
                    if (width < minWidth || height < minHeight) return;
                    this.Size = new Size(width, height);
                }
            };

            this.ctrlTop.MouseDown += CtrlMouseDownEvent;
            this.ctrlTop.MouseUp += CtrlMouseUpEvent;
            // Dragging up 20 px gives deltaY = 20. The height grows by 20 and the top moves up 20,
            // so the bottom edge stays fixed.
            this.ctrlTop.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width;
                    int height = movableSize.Height + deltaY;
                    if (width < minWidth || height < minHeight) return;
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X, windowPoint.Y - deltaY);
                }
            };

            this.ctrlRight.MouseDown += CtrlMouseDownEvent;
            this.ctrlRight.MouseUp += CtrlMouseUpEvent;
            // Dragging right 50 px gives deltaX = -50, so the width grows by 50 while the location
            // stays unchanged.
            this.ctrlRight.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width - deltaX;
                    int height = movableSize.Height;
                    if (width < minWidth || height < minHeight) return;
                    this.Size = new Size(width, height);
                }
            };

            this.ctrlLeft.MouseDown += CtrlMouseDownEvent;
            this.ctrlLeft.MouseUp += CtrlMouseUpEvent;
            // The width grows by deltaX and the left edge shifts by the same amount, which keeps
            // the right edge in place.
            this.ctrlLeft.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width + deltaX;
                    int height = movableSize.Height;
                    if (width < minWidth || height < minHeight) return;
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X - deltaX, windowPoint.Y);
                }
            };
            this.ctrlCornerLT.MouseDown += CtrlMouseDownEvent;
            this.ctrlCornerLT.MouseUp += CtrlMouseUpEvent;
            // Clamping recomputes the delta so the right and bottom edges stay fixed. Example:
            // start width 400, minimum 300, mouse moved 150 px right. Width would be 250, so it is
            // clamped to 300, deltaX becomes -100, and X moves by 100 to windowX+100, leaving the
            // right edge at windowX+400.
            this.ctrlCornerLT.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width + deltaX;
                    int height = movableSize.Height + deltaY;
                    if (width < minWidth) { width = minWidth; deltaX = width - movableSize.Width; }
                    if (height < minHeight) { height = minHeight; deltaY = height - movableSize.Height; }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X - deltaX, windowPoint.Y - deltaY);
                }
            };
            this.ctrlCornerLB.MouseDown += CtrlMouseDownEvent;
            this.ctrlCornerLB.MouseUp += CtrlMouseUpEvent;
            // Only X moves, because the top edge stays where it is while the bottom follows the
            // mouse.
            this.ctrlCornerLB.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width + deltaX;
                    int height = movableSize.Height - deltaY;
                    if (width < minWidth) { width = minWidth; deltaX = width - movableSize.Width; }
                    if (height < minHeight) { height = minHeight; deltaY = height - movableSize.Height; }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X - deltaX, windowPoint.Y);
                }
            };
            this.ctrlCornerRT.MouseDown += CtrlMouseDownEvent;
            this.ctrlCornerRT.MouseUp += CtrlMouseUpEvent;
            // Only Y moves, because the left edge stays where it is while the right side follows
            // the mouse.
            this.ctrlCornerRT.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width - deltaX;
                    int height = movableSize.Height + deltaY;
                    if (width < minWidth) { width = minWidth; deltaX = width - movableSize.Width; }
                    if (height < minHeight) { height = minHeight; deltaY = height - movableSize.Height; }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X, windowPoint.Y - deltaY);
                }
            };
            this.ctrlCornerRB.MouseDown += CtrlMouseDownEvent;
            this.ctrlCornerRB.MouseUp += CtrlMouseUpEvent;
            // Both the left and top edges stay fixed, so only the size changes.
            this.ctrlCornerRB.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point currentPoint = Control.MousePosition;
                    int deltaX = movablePoint.X - currentPoint.X, deltaY = movablePoint.Y - currentPoint.Y;
                    int width = movableSize.Width - deltaX;
                    int height = movableSize.Height - deltaY;
                    if (width < minWidth) { width = minWidth; deltaX = width - movableSize.Width; }
                    if (height < minHeight) { height = minHeight; deltaY = height - movableSize.Height; }
                    this.Size = new Size(width, height);
                }
            };

            // Compares device names, so the "moving" notifications fire once each time the window
            // crosses onto another screen, not on every pixel of movement.
            this.Move += new EventHandler((s, e) =>
             {
                 Screen screen = Screen.FromControl(this);
                 if (screen.DeviceName != this.lastScreen.DeviceName)
                 {
                     this.lastScreen = screen;
                     movedOtherDisplayer = true;
                     invokeBindFuns(cef.movingToOtherDisplayerFuns, new object[] { true });
                     invokeBindCodes(formMovingToOtherDisplayerCodes);
                 }
             });

            // ResizeEnd follows the end of a user move or size loop. This lets the "moved"
            // notifications come after the window is dropped on the new monitor.
            this.ResizeEnd += new EventHandler((s, e) =>
             {
                 if (movedOtherDisplayer)
                 {
                     movedOtherDisplayer = false;
                     invokeBindFuns(cef.movedToOtherDisplayerFuns, new object[] { true });
                     invokeBindCodes(formMovedToOtherDisplayerCodes);
                 }
             });
        }

        /// <summary>
        /// Only the left button arms a drag. The MouseMove handlers also require the left button
        /// and isMovable.
        /// </summary>
        private void CtrlMouseDownEvent(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isMovable = true;
                movablePoint = Control.MousePosition;
                windowPoint = this.Location;
                movableSize = this.Size;
            }
        }

        private void CtrlMouseUpEvent(object sender, MouseEventArgs e)
        {
            isMovable = false;
        }
        #endregion
        #region 设置界面边框是否允许拖动
        /// <summary>
        /// Hiding the handles also recomputes MaximizedBounds. For example, a monitor with bounds
        /// at X 1920 and a working area of (1920, 0, 1920, 1040) yields (0, 0, 1920, 1040).
        /// </summary>
        public void setCtrlVisible(bool visible)
        {
            if (!visible)
            {
                // When the edge handles are hidden, MaximizedBounds is set to the monitor's
                // working area, offset from that monitor's origin.
                Screen currentScreen = Screen.FromHandle(this.Handle);
                Rectangle screenWorkArea = currentScreen.WorkingArea;
                Rectangle screenArea = currentScreen.Bounds;
                this.MaximizedBounds = new Rectangle(
                                        screenWorkArea.X - screenArea.X,
                                        screenWorkArea.Y - screenArea.Y,
                                        screenWorkArea.Width,
                                        screenWorkArea.Height);
            }
            ctrlCornerLT.Visible = visible;
            ctrlCornerLB.Visible = visible;
            ctrlCornerRB.Visible = visible;
            ctrlCornerRT.Visible = visible;
            ctrlBottom.Visible = visible;
            ctrlRight.Visible = visible;
            ctrlTop.Visible = visible;
            ctrlLeft.Visible = visible;
            // Putting the browser at the front of the z-order makes WinForms dock it last, so Fill
            // takes only the space left by the docked edge labels.
            this.web.BringToFront();
        }
        /// <summary>
        /// Reports a single handle's visibility. setCtrlVisible changes all eight together.
        /// </summary>
        public bool getCtrlVisible()
        {
            return this.ctrlCornerLT.Visible;
        }

        /// <summary>
        /// For the DPI-change message, this applies the suggested window rectangle and raises the
        /// same "moving to other displayer" notifications as a screen change in Move.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // 检查是否是DPI改变消息
            if (m.Msg == 0x02E0)
            {
                // The new DPI is in the low 16 bits of WParam. For example, 0x00900090 gives 144.
                int newDpi = (int)(m.WParam.ToInt64() & 0xFFFF);

                // 获取建议的矩形位置和大小
                RECT suggestedRect = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));

                // 应用新的位置和大小
                Console.WriteLine("-----------WndProc-- dpi change---------------\\t" + newDpi.ToString() + "\t" + (suggestedRect.Right - suggestedRect.Left).ToString());
                // RECT stores edges, while Rectangle needs a size. Left 100 and Right 900 give a
                // width of 800.
                Rectangle rectangle = new Rectangle(suggestedRect.Left, suggestedRect.Top, suggestedRect.Right- suggestedRect.Left, suggestedRect.Bottom - suggestedRect.Top);
                
                this.Bounds = rectangle;
                invokeBindFuns(cef.movingToOtherDisplayerFuns, new object[] { true });
                invokeBindCodes(formMovingToOtherDisplayerCodes);
            }
            // The base handler still runs after the custom handling.
            base.WndProc(ref m);
        }
        #endregion
        #region 托盘和窗口最小化、大小的settings和换肤的实现
        /// <summary>
        /// Handles WM_COPYDATA and message 0x1000 before passing them to the default handling,
        /// except in one early-return case.
        /// </summary>
        protected override void DefWndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_COPYDATA:
                    if (m.WParam.ToInt32() == OPEN_PROJECT)
                    {
                        COPYDATASTRUCT mystr = new COPYDATASTRUCT();
                        Type mytype = mystr.GetType();
                        // GetLParam marshals the struct that LParam points to, turning lpData into
                        // a managed string.
                        mystr = (COPYDATASTRUCT)m.GetLParam(mytype);
                        string paramCode = mystr.lpData;
                        this.cef.openProject(paramCode);
                    }
                    else
                    {
                        COPYDATASTRUCT mystr = new COPYDATASTRUCT();
                        Type mytype = mystr.GetType();
                        mystr = (COPYDATASTRUCT)m.GetLParam(mytype);
                        string reloadProjectName = mystr.lpData;
                        this.cef.reloadProject(reloadProjectName);
                    }
                    break;
                // Restores a minimized window to its last recorded state. Unless hideHome is "1",
                // it also shows the window and brings it to the front.
                case 0x1000:
                    int value = m.WParam.ToInt32();
                    int result = m.LParam.ToInt32();
                    Console.WriteLine(value.ToString() + " " + result.ToString());
                    if (WindowState == System.Windows.Forms.FormWindowState.Minimized)
                    {
                        WindowState = this.status;
                    }
                    String hideHome = ConfigurationManager.AppSettings["hideHome"];
                    if (hideHome != null && hideHome == "1")
                    {
                        // This return also skips base.DefWndProc for this message.
                        return;
                    }
                    if (!this.Visible)
                    {
                        this.Show();
                    }
                    // Setting TopMost on and then off raises the window above the others without
                    // leaving it always on top.
                    TopMost = true;
                    TopMost = false;
                    break;
            }
            base.DefWndProc(ref m);
        }

        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // The params array becomes { false }, so every notify-icon callback receives a single
            // false.
            this.invokeBindFuns(this.cef.notifyIconClickFuns, false);
        }

        private void menuExit_Click(object sender, EventArgs e)
        {
            // Goes through Close so the FormClosing logic, including the debounce, applies to the
            // tray menu too.
            Close();
        }

        /// <summary>
        /// Hides the tray icon before exiting, then Environment.Exit ends the process with code 0.
        /// </summary>
        public void exitApplication()
        {
            this.notifyIcon.Visible = false;
            Application.Exit();
            Environment.Exit(0);
        }
        /// <summary>
        /// Minimized is never recorded into status, so the restore in message 0x1000 returns to
        /// Maximized or Normal. When maximized, the handles are hidden; when normal and borderless,
        /// they are shown.
        /// </summary>
        private void Form_SizeChanged(object sender, EventArgs e)
        {
            Console.WriteLine("Form_SizeChanged------------->");
            if (WindowState == System.Windows.Forms.FormWindowState.Maximized)
            {
                this.status = WindowState;
                setCtrlVisible(false);
            }
            if (WindowState == System.Windows.Forms.FormWindowState.Normal)
            {
                this.status = WindowState;
                if (FormBorderStyle == FormBorderStyle.None)
                {
                    setCtrlVisible(true);
                }
            }
        }
        /// <summary>
        /// While maximized, the handles stay hidden; Form_SizeChanged shows them once the window
        /// returns to Normal.
        /// </summary>
        public void setWindowFormNoneBorderStyle()
        {
            FormBorderStyle = FormBorderStyle.None;
            if (this.WindowState != System.Windows.Forms.FormWindowState.Maximized)
            {
                setCtrlVisible(true);
            }
        }
        public void setWindowFormSizeableBorderStyle()
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            setCtrlVisible(false);
        }

        #endregion

        #region 窗体resize 和 关闭的处理逻辑
        /// <summary>
        /// Repositions the four corner labels for the new size. They are not docked, so they do not
        /// follow the size on their own.
        /// </summary>
        private void Form_Resize(object sender, EventArgs e)
        {
            Console.WriteLine("Form_Resize------------->");
            placeCornerCtrls(this.Size, this.ctrlCornerLT, this.ctrlCornerRT, this.ctrlCornerLB, this.ctrlCornerRB);
        }

        /// <summary>
        /// Collapses a burst of close requests into one handler run. closeTimer,
        /// FormClosingDelegate and executionCount are static, so every call shares them. Each call
        /// stores the delegate, bumps the count and restarts a 10 ms one-shot timer. Three requests
        /// within 10 ms give a count of 3, which runs this.formClosing once; a single request runs
        /// the stored delegate.
        /// </summary>
        public void FormClosingDebounce(FormClosingDelegate formDelegate, object sender, FormClosingEventArgs e)
        {
            lock (this.lockObject)
            {
                // Under the lock, only the first request of a burst creates the timer; later ones
                // just restart it.
                if (Form.closeTimer == null)
                {
                    // 创建定时器
                    Form.closeTimer = new System.Timers.Timer(10) { AutoReset = false };

                    // The Elapsed handler runs on a thread-pool thread, not the UI thread; it takes
                    // the same lock to drop the timer.
                    Form.closeTimer.Elapsed += (object o, ElapsedEventArgs eventArgs) =>
                    {
                        // Drops the timer under the lock, so a request arriving after this point
                        // creates a fresh timer.
                        lock (this.lockObject)
                        {
                            Form.closeTimer.Stop();
                            Form.closeTimer.Close();
                            Form.closeTimer = null;
                        }
                        if (Form.executionCount > 1)
                        {
                            this.formClosing(sender, e);
                        }
                        else
                        {
                            Form.FormClosingDelegate(sender, e);
                        }
                        // Resets the count so the next burst starts from zero.
                        Form.executionCount = 0;
                    };
                }
                // The last delegate stored wins.
                Form.FormClosingDelegate = formDelegate;
                Form.executionCount++;
                // Stop followed by Start restarts the full 10 ms countdown.
                Form.closeTimer.Stop();
                Form.closeTimer.Start();
            }
        }

        /// <summary>
        /// Closes when UserClose is set or when nothing is registered under key 0. In that case it
        /// disposes the closing callbacks, removes both key-0 maps and closes an open serial port.
        /// Otherwise it cancels this close and hands the request to the debounce.
        /// </summary>
        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.UserClose || (((!Form.FormClosingFuns.ContainsKey(0) || Form.FormClosingFuns[0].Count < 1) && (!Form.FormClosingCodes.ContainsKey(0) || Form.FormClosingCodes[0].Count < 1))))
            {
                if (Form.FormClosingFuns.ContainsKey(0))
                {
                    foreach (KeyValuePair<int, CefSharp.IJavascriptCallback> fun in Form.FormClosingFuns[0])
                    {
                        // Disposing releases each JavaScript callback before its map is removed.
                        fun.Value.Dispose();
                    }
                    ConcurrentDictionary<int, CefSharp.IJavascriptCallback> fucs;
                    Form.FormClosingFuns.TryRemove(0, out fucs);
                }
                if (Form.FormClosingCodes.ContainsKey(0))
                {
                    ConcurrentDictionary<int, string> funs;
                    Form.FormClosingCodes.TryRemove(0, out funs);
                }
                if (this.serialPort != null && this.serialPort.getSerialPortIsOpen())
                {
                    this.serialPort.closeSerialPort();
                }
            }
            else
            {
                this.FormClosingDebounce(new FormClosingDelegate(formClosing), sender, e);
                // Cancelling keeps the window open while the page handlers decide what to do.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Called from the timer's Elapsed handler on a thread-pool thread. It passes true to every
        /// key-0 callback and runs every key-0 script.
        /// </summary>
        private void formClosing(object sender, FormClosingEventArgs e)
        {
            if (Form.FormClosingFuns.ContainsKey(0))
            {
                invokeBindFuns(Form.FormClosingFuns[0], new object[] { true });
            }
            if (Form.FormClosingCodes.ContainsKey(0))
            {
                invokeBindCodes(Form.FormClosingCodes[0]);
            }
        }

        #endregion

        #region 焦点变化的下事件
        private void Form_Activated(object sender, EventArgs e)
        {
            // Activation passes true and deactivation passes false. Both run the same script list.
            invokeBindFuns(cef.activatedAndDeacticatedFormFuns, new object[] { true });
            invokeBindCodes(this.formActivatedAndDeacticatedFormCodes);

        }
        private void Form_Deactivate(object sender, EventArgs e)
        {
            invokeBindFuns(cef.activatedAndDeacticatedFormFuns, new object[] { false });
            invokeBindCodes(this.formActivatedAndDeacticatedFormCodes);
        }        
        #endregion
        #region 回调

        /// <summary>
        /// Skips entries that are null, cannot execute or are disposed. ExecuteAsync is not
        /// awaited, so the callbacks run without blocking this thread. An empty map does nothing.
        /// </summary>
        private void invokeBindFuns(ConcurrentDictionary<int, CefSharp.IJavascriptCallback> funs, params object[] parms)
        {
            foreach (KeyValuePair<int, CefSharp.IJavascriptCallback> fun in funs)
            {
                if (fun.Value != null && fun.Value.CanExecute && !fun.Value.IsDisposed)
                {
                    fun.Value.ExecuteAsync(parms);
                }
            }
        }

        /// <summary>
        /// Runs each string as script in this window's browser, in the dictionary's enumeration
        /// order.
        /// </summary>
        private void invokeBindCodes(ConcurrentDictionary<int, string> codes)
        {
            foreach (KeyValuePair<int, string> code in codes)
            {
                this.web.ExecuteScriptAsync(code.Value);
            }
        }
        #endregion

        #region 页面加载的显示控制
        private void HideWhenLoad()
        {
            Console.WriteLine("HideWhenLoad------------->");
            this.Visible = false;
            this.Hide();
            // Maximized is set while hidden, so the window appears maximized when it is next
            // shown.
            this.WindowState = FormWindowState.Maximized;
        }
        #endregion

        /// <summary>
        /// Publishes this window through the static fields. If hideHome is "1", the hide is sent
        /// from a worker thread through Invoke, so it runs on the UI thread once the message loop
        /// resumes after Load.
        /// </summary>
        private void Form_Load(object sender, EventArgs e)
        {
            ParentWeb = this.web;
            ParentForm = this;

            var hideHome = ConfigurationManager.AppSettings["hideHome"];
            if (hideHome == "1")
            {
                 Task.Factory.StartNew(async () => {
                    this.Invoke(new Action(() => {
                        this.HideWhenLoad();
                    }));
                }); 
            }
        }

        #region 时间处理的显示
        private long ts;
        public string log;
        /// <summary>
        /// Ticks are 100 ns, so dividing by 10000 gives milliseconds. A difference of 25,000,000
        /// ticks logs 2500ms. Each line is also appended to log.
        /// </summary>
        private void tick(string msg)
        {
            string content = msg + ": " + ((DateTime.UtcNow.Ticks - ts) / 10000).ToString() + "ms";
            Console.WriteLine(content);
            this.log = this.log + content + "\n";
        }

        private void Web_FrameLoadStart(object s, FrameLoadStartEventArgs e)
        {
            tick("start " + e.Url);
            // Puts the current directory back to the application folder on every frame load.
            Directory.SetCurrentDirectory(SYSTEM_PATH);
        }

        private void Web_FrameLoadEnd(object s, FrameLoadEndEventArgs e)
        {
            tick("end " + e.Url);
            Directory.SetCurrentDirectory(SYSTEM_PATH);
        }
        #endregion

        #region 地址变化的相关处理逻辑实现
        private void Web_AddressChanged(object s, AddressChangedEventArgs e)
        {
            // Every address change passes true to the callbacks and runs the address-change
            // scripts.
            invokeBindFuns(cef.addressChangedFuns, new object[] { true });
            invokeBindCodes(this.formAddressChangedCodes);
        }
        #endregion
        /// <summary>
        /// Guards the static closeTimer inside FormClosingDebounce and its Elapsed handler.
        /// </summary>
        public object lockObject;
        #region FormClosing消抖
        /// <summary>
        /// Shared by every Form instance: the pending timer, the last delegate stored and the
        /// number of requests in the current burst.
        /// </summary>
        public static System.Timers.Timer closeTimer = null;
        public static FormClosingDelegate FormClosingDelegate = null;
        public static int executionCount = 0;

        #endregion

        #region 界面布局
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The placeholder text and the corner sizes set here are replaced by
        /// settingCtrl. The browser is added first and the docked edges last, and setCtrlVisible
        /// later moves the browser to the front so it fills the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.web = new ChromiumWebBrowser();
            this.notifyIcon = new NotifyIcon(this.components);
            this.notifyMenu = new ContextMenuStrip(this.components);
            this.menuExit = new ToolStripMenuItem();
            this.ctrlCornerLT = new Label();
            this.ctrlBottom = new Label();
            this.ctrlRight = new Label();
            this.ctrlCornerLB = new Label();
            this.ctrlCornerRT = new Label();
            this.ctrlCornerRB = new Label();
            this.ctrlLeft = new Label();
            this.ctrlTop = new Label();
            this.notifyMenu.SuspendLayout();
            this.SuspendLayout();
            // web
            this.web.ActivateBrowserOnCreation = false;
            this.web.AllowDrop = true;
            this.web.Dock = DockStyle.Fill;
            this.web.Location = new Point(10, 10);
            this.web.Name = "web";
            this.web.Size = new Size(778, 259);
            this.web.TabIndex = 0;
            // notifyIcon
            this.notifyIcon.ContextMenuStrip = this.notifyMenu;
            this.notifyIcon.Text = "CefSharp";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // notifyMenu
            this.notifyMenu.Items.AddRange(new ToolStripItem[] { this.menuExit });
            this.notifyMenu.Name = "notifyMenu";
            this.notifyMenu.Size = new Size(181, 48);
            this.notifyMenu.Text = "菜单";
            // menuExit
            this.menuExit.Name = "menuExit";
            this.menuExit.Size = new Size(180, 22);
            this.menuExit.Text = "退出";
            this.menuExit.Click += new EventHandler(this.menuExit_Click);
            // ctrlCornerLT
            this.ctrlCornerLT.Cursor = Cursors.SizeNWSE;
            this.ctrlCornerLT.Location = new Point(585, 314);
            this.ctrlCornerLT.Name = "ctrlCornerLT";
            this.ctrlCornerLT.Size = new Size(23, 12);
            this.ctrlCornerLT.TabIndex = 1;
            this.ctrlCornerLT.Text = "Cor";
            // ctrlBottom
            this.ctrlBottom.Cursor = Cursors.SizeNS;
            this.ctrlBottom.Dock = DockStyle.Bottom;
            this.ctrlBottom.Location = new Point(0, 269);
            this.ctrlBottom.Name = "ctrlBottom";
            this.ctrlBottom.Size = new Size(1138, 8);
            this.ctrlBottom.TabIndex = 2;
            this.ctrlBottom.Text = "Bottom";
            // ctrlRight
            this.ctrlRight.BackColor = Color.Transparent;
            this.ctrlRight.Cursor = Cursors.SizeWE;
            this.ctrlRight.Dock = DockStyle.Right;
            this.ctrlRight.Location = new Point(788, 0);
            this.ctrlRight.Name = "ctrlRight";
            this.ctrlRight.Size = new Size(10, 269);
            this.ctrlRight.TabIndex = 3;
            this.ctrlRight.Text = "Right";
            // ctrlCornerLB
            this.ctrlCornerLB.Cursor = Cursors.SizeNESW;
            this.ctrlCornerLB.Location = new Point(585, 336);
            this.ctrlCornerLB.Name = "ctrlCornerLB";
            this.ctrlCornerLB.Size = new Size(23, 12);
            this.ctrlCornerLB.TabIndex = 4;
            this.ctrlCornerLB.Text = "Cor";
            // ctrlCornerRT
            this.ctrlCornerRT.Cursor = Cursors.SizeNESW;
            this.ctrlCornerRT.Location = new Point(614, 314);
            this.ctrlCornerRT.Name = "ctrlCornerRT";
            this.ctrlCornerRT.Size = new Size(23, 12);
            this.ctrlCornerRT.TabIndex = 5;
            this.ctrlCornerRT.Text = "Cor";
            // ctrlCornerRB
            this.ctrlCornerRB.Cursor = Cursors.SizeNWSE;
            this.ctrlCornerRB.Location = new Point(614, 336);
            this.ctrlCornerRB.Name = "ctrlCornerRB";
            this.ctrlCornerRB.Size = new Size(23, 12);
            this.ctrlCornerRB.TabIndex = 6;
            this.ctrlCornerRB.Text = "Cor";
            // ctrlLeft
            this.ctrlLeft.BackColor = Color.Transparent;
            this.ctrlLeft.Cursor = Cursors.SizeWE;
            this.ctrlLeft.Dock = DockStyle.Left;
            this.ctrlLeft.Location = new Point(0, 0);
            this.ctrlLeft.Name = "ctrlLeft";
            this.ctrlLeft.Size = new Size(10, 269);
            this.ctrlLeft.TabIndex = 7;
            this.ctrlLeft.Text = "Left";
            // ctrlTop
            this.ctrlTop.Cursor = Cursors.SizeNS;
            this.ctrlTop.Dock = DockStyle.Top;
            this.ctrlTop.Location = new Point(10, 0);
            this.ctrlTop.Name = "ctrlTop";
            this.ctrlTop.Size = new Size(778, 10);
            this.ctrlTop.TabIndex = 8;
            this.ctrlTop.Text = "Top";
            // Form
            this.AllowDrop = true;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.ClientSize = new Size(798, 279);
            this.Controls.Add(this.web);
            this.Controls.Add(this.ctrlCornerRB);
            this.Controls.Add(this.ctrlCornerRT);
            this.Controls.Add(this.ctrlCornerLB);
            this.Controls.Add(this.ctrlCornerLT);
            this.Controls.Add(this.ctrlTop);
            this.Controls.Add(this.ctrlLeft);
            this.Controls.Add(this.ctrlRight);
            this.Controls.Add(this.ctrlBottom);
            this.Name = "Form";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "CefSharp";
            this.Activated += new EventHandler(this.Form_Activated);
            this.Deactivate += new EventHandler(this.Form_Deactivate);
            this.FormClosing += new FormClosingEventHandler(this.Form_FormClosing);
            this.Load += new EventHandler(this.Form_Load);
            this.SizeChanged += new EventHandler(this.Form_SizeChanged);
            this.Resize += new EventHandler(this.Form_Resize);
            this.notifyMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

    }
}
