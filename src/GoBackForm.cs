/*
 * Hosts a CefSharp browser in a WinForms window that has a back/refresh/forward strip, eight label
 * handles for resizing a borderless window, and hooks that pass window events on to the page.
 * Activation, deactivation, moving to another monitor, address changes and closing each run two
 * kinds of page hooks: JavaScript callbacks kept in the JLCef helper or the shared Form
 * registries, and script strings kept in this form's dictionaries. The constructor builds the
 * controls, creates the JLCef helper and the serial-port binding, then wires handlers. Load adds
 * the form to the shared registries by FormID, and a completed close removes it. A resize drag
 * snapshots the cursor, location and size on MouseDown, computes new bounds from that snapshot on
 * each MouseMove, and stops on MouseUp.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using static CefTools.CefModel.JLCef;
namespace CefTools
{
    public class GoBackForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Helper built over popupWeb and this form; it holds the page-registered callback tables
        /// that invokeBindFuns walks for activation, monitor changes and address changes.
        /// </summary>
        private CefModel.JLCef cef;
        /// <summary>
        /// Returned by CefBinder.Bind in the constructor and kept only so FormClosing can close the
        /// port if it is still open.
        /// </summary>
        private CefModel.JLSerialPort serialPort;
        public int FormID { get; set; }
        public bool IsEnableF5 { get; set; }
        public bool IsEnableF12 { get; set; }
        public bool UserClose { get; set; }
        /// <summary>
        /// Script strings run in the page on both Activated and Deactivate; the same dictionary
        /// serves both, so the scripts cannot tell which event fired.
        /// </summary>
        public ConcurrentDictionary<int, string> formActivatedAndDeacticatedFormCodes;
        public ConcurrentDictionary<int, string> formMovingToOtherDisplayerCodes;
        public ConcurrentDictionary<int, string> formMovedToOtherDisplayerCodes;
        public ConcurrentDictionary<int, string> formAddressChangedCodes;
        public ConcurrentDictionary<string, object> formStorage;
        /// <summary>
        /// Snapshots taken by CtrlMouseDownEvent. Every MouseMove measures from these values rather
        /// than from the previous move, so errors do not build up during a drag.
        /// </summary>
        private Size movableSize;
        private bool isMovable;//是否允许移动
        private Point movablePoint; //移动时左键按下的位置
        private Point windowPoint; //移动时窗体位置
        /// <summary>
        /// Stays 0 until setWindowMinSize is called, so until then the edge handlers only reject
        /// negative sizes.
        /// </summary>
        private int minWidth; //记录最小宽度
        private int minHeight;//记录最小高度
        private Screen lastScreen; //记录上一次窗体显示的屏幕句柄
        /// <summary>
        /// Set by the Move handler when the window crosses to another monitor, and cleared by
        /// ResizeEnd, which fires the "moved" hooks once per drag.
        /// </summary>
        private bool movedOtherDisplayer;//记录是否发生屏幕移动外的调整
        /// <summary>
        /// UTC ticks taken at construction; tick reports elapsed time from this value.
        /// </summary>
        private long ts;//打点用
        public string log = "";
        /// <summary>
        /// Delegates all setup to the args constructor with an empty array, then starts loading the
        /// given address.
        /// </summary>
        public GoBackForm(string url) : this(new string[0])
        {
            this.popupWeb.Load(url);
        }

        private void PopupWeb_TitleChanged(object sender, TitleChangedEventArgs e)
        {
        }

        /// <summary>
        /// Exposes the hosted browser so callers can drive it directly.
        /// </summary>
        public ChromiumWebBrowser GetWebInstance()
        {
            return popupWeb;
        }

        public CefModel.JLCef GetJLCef() { return this.cef; }

        /// <summary>
        /// Must run before any event reaches invokeBindCodes with these dictionaries; the
        /// constructor calls it before the page starts loading.
        /// </summary>
        private void InitFieldInfo()
        {
            formActivatedAndDeacticatedFormCodes = new ConcurrentDictionary<int, string>();
            formMovingToOtherDisplayerCodes = new ConcurrentDictionary<int,
            string>();
            formMovedToOtherDisplayerCodes = new ConcurrentDictionary<int, string>();
            formAddressChangedCodes = new ConcurrentDictionary<int, string>();
        }
        /// <summary>
        /// Aqua is used both as the transparency key and as the back colour, so the form's own
        /// background pixels show through. The edge labels set to Transparent paint that same
        /// background.
        /// </summary>
        private void settingForm()
        {
            this.settingCtrl();
            this.TransparencyKey = Color.Aqua;
            this.BackColor = Color.Aqua;
        }
        /// <summary>
        /// Clears the designer captions, shrinks the four corners to 10x10 and hides all handles.
        /// It also keeps the corners placed by BaseForm.placeCornerCtrls whenever panel2 resizes,
        /// and wires the drag math for each handle plus the monitor-change hooks.
        /// </summary>
        private void settingCtrl()
        {
            ctrlBottom.Text = "";
            ctrlRight.Text = "";
            ctrlLeft.Text = "";
            ctrlTop.Text = "";
            ctrlCornerLT.Text = "";
            ctrlCornerLB.Text = "";
            ctrlCornerRB.Text = "";
            ctrlCornerRT.Text = "";
            ctrlBottom.BackColor = Color.Transparent;
            ctrlRight.BackColor = Color.Transparent;
            ctrlLeft.BackColor = Color.Transparent;
            ctrlRight.BackColor = Color.Transparent;
            ctrlCornerLT.BackColor = Color.Transparent;
            ctrlCornerLT.Size = new Size(10, 10);
            ctrlCornerLB.BackColor = Color.Transparent;
            ctrlCornerLB.Size = new Size(10, 10);
            ctrlCornerRB.BackColor = Color.Transparent;
            ctrlCornerRB.Size = new Size(10, 10);
            ctrlCornerRT.BackColor = Color.Transparent;
            ctrlCornerRT.Size = new Size(10, 10);
            setCtrlVisible(false);
            panel2.Resize += (object s, EventArgs e) => BaseForm.placeCornerCtrls(panel2.Size, ctrlCornerLT, ctrlCornerRT, ctrlCornerLB, ctrlCornerRB);
            //底部
            ctrlBottom.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlBottom.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Bottom edge: y is start minus current, so dragging down 30px gives y = -30 and
            // height = H + 30. The top stays fixed, so Location is not touched. A drag below the
            // minimum is ignored rather than clamped.
            ctrlBottom.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;
                    int y = movablePoint.Y - newPoint.Y;

                    int width = movableSize.Width;
                    int height = movableSize.Height - y;
                    if (width < minWidth || height < minHeight)
                    {
                        return;
                    }
                    this.Size = new Size(width, height);
                }
            };
            //头部
            ctrlTop.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlTop.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Top edge: dragging up 30px gives y = 30, so the height grows by 30 and Y moves up by
            // 30, keeping the bottom edge where it was.
            ctrlTop.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;
                    int y = movablePoint.Y - newPoint.Y;

                    int width = movableSize.Width;
                    int height = movableSize.Height + y;
                    if (width < minWidth || height < minHeight)
                    {
                        return;
                    }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X, windowPoint.Y - y);
                }
            };
            //右边
            ctrlRight.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlRight.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Right edge: dragging right 40px gives x = -40 and width = W + 40. The left edge
            // stays put.
            ctrlRight.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;

                    int width = movableSize.Width - x;
                    int height = movableSize.Height;
                    if (width < minWidth || height < minHeight)
                    {
                        return;
                    }
                    this.Size = new Size(width, height);
                }
            };

            //左边
            ctrlLeft.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlLeft.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Left edge: width grows by x and X moves left by x so the right edge stays fixed. An
            // under-minimum width is rejected, which keeps Size and Location from disagreeing.
            ctrlLeft.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;

                    int width = movableSize.Width + x;
                    int height = movableSize.Height;
                    if (width < minWidth || height < minHeight)
                    {
                        return;
                    }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X - x, windowPoint.Y);
                }
            };

            //左上角的点
            ctrlCornerLT.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerLT.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Corners clamp instead of rejecting, and they recompute x or y from the clamped size
            // so the location shift still matches. Example: W = 400, minWidth = 300, a drag right
            // by 150 gives x = -150 and width = 250. Width is clamped to 300 and x becomes -100,
            // so X moves right by only 100 and the right edge stays fixed.
            ctrlCornerLT.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;
                    int y = movablePoint.Y - newPoint.Y;

                    int width = movableSize.Width + x;
                    int height = movableSize.Height + y;
                    if (width < minWidth)
                    {
                        width = minWidth;
                        x = width - movableSize.Width;
                    }
                    if (height < minHeight)
                    {
                        height = minHeight;
                        y = height - movableSize.Height;
                    }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X - x, windowPoint.Y - y);
                }
            };
            //左下角的点
            ctrlCornerLB.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerLB.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Bottom-left: only X moves, because the top edge is the fixed side vertically. The
            // clamped y is not used for Location.
            ctrlCornerLB.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;
                    int y = movablePoint.Y - newPoint.Y;

                    int width = movableSize.Width + x;
                    int height = movableSize.Height - y;
                    if (width < minWidth)
                    {
                        width = minWidth;
                        x = width - movableSize.Width;
                    }
                    if (height < minHeight)
                    {
                        height = minHeight;
                        y = height - movableSize.Height;
                    }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X - x, windowPoint.Y);

                }
            };

            //右上角的点
            ctrlCornerRT.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerRT.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Top-right: only Y moves, because the left edge is the fixed side horizontally.
            ctrlCornerRT.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;
                    int y = movablePoint.Y - newPoint.Y;

                    int width = movableSize.Width - x;
                    int height = movableSize.Height + y;
                    if (width < minWidth)
                    {
                        width = minWidth;
                        x = width - movableSize.Width;
                    }
                    if (height < minHeight)
                    {
                        height = minHeight;
                        y = height - movableSize.Height;
                    }
                    this.Size = new Size(width, height);
                    this.Location = new Point(windowPoint.X, windowPoint.Y - y);

                }
            };
            //右下角的点
            ctrlCornerRB.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerRB.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Bottom-right: top-left stays fixed, so only Size changes, after clamping.
            ctrlCornerRB.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point newPoint = MousePosition;
                    int x = movablePoint.X - newPoint.X;
                    int y = movablePoint.Y - newPoint.Y;

                    int width = movableSize.Width - x;
                    int height = movableSize.Height - y;
                    if (width < minWidth)
                    {
                        width = minWidth;
                        x = width - movableSize.Width;
                    }
                    if (height < minHeight)
                    {
                        height = minHeight;
                        y = height - movableSize.Height;
                    }
                    this.Size = new Size(width, height);
                }
            };
            // Screens are compared by DeviceName. The "moving" hooks fire each time the form's
            // screen changes during a move, with true as the argument.
            this.Move += (object s, EventArgs e) =>
            {
                // lastScreen must already be set before the first Move; the constructor sets it.
                Screen newScreen = Screen.FromControl(this);
                if (newScreen.DeviceName != lastScreen.DeviceName)
                {
                    this.lastScreen = newScreen;
                    this.movedOtherDisplayer = true;
                    invokeBindFuns(this.cef.movingToOtherDisplayerFuns, true);
                    invokeBindCodes(this.formMovingToOtherDisplayerCodes);
                }
            };
            // ResizeEnd ends a user move as well as a resize. The "moved" hooks therefore fire
            // once, after the drag that crossed monitors ends, and not on every crossing.
            this.ResizeEnd += (object s, EventArgs e) =>
            {
                if (this.movedOtherDisplayer)
                {
                    this.movedOtherDisplayer = false;
                    invokeBindFuns(this.cef.movedToOtherDisplayerFuns, true);
                    invokeBindCodes(this.formMovedToOtherDisplayerCodes);
                }
            };
        }

        //可拖动窗体设定
        public void setWindowMinSize(int width, int height)
        {
            // Only stores the limits; they take effect on the next handle drag and do not shrink
            // or grow the current window.
            this.minWidth = width;
            this.minHeight = height;
        }
        /// <summary>
        /// Hiding the handles also sets MaximizedBounds to the current screen's working area,
        /// offset relative to that screen's own origin, so a maximized borderless window is limited
        /// to the working area. popupWeb is brought to the front because docking is laid out in
        /// reverse z-order, which lets the Fill-docked browser take only the space left inside the
        /// docked edge strips.
        /// </summary>
        public void setCtrlVisible(bool visible)
        {
            if (!visible)
            {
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
            this.popupWeb.BringToFront();
        }
        /// <summary>
        /// All eight handles are always toggled together, so one corner's visibility stands for all
        /// of them.
        /// </summary>
        public bool getCtrlVisible()
        {
            return ctrlCornerLT.Visible;
        }
        /// <summary>
        /// Only a left-button press starts a drag. The cursor position is in screen coordinates,
        /// matching MousePosition in the move handlers.
        /// </summary>
        private void CtrlMouseDownEvent(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isMovable = true;
                movablePoint = Control.MousePosition;
                this.windowPoint = this.Location;
                this.movableSize = this.Size;
            }
        }

        private void CtrlMouseUpEvent(object sender, MouseEventArgs e)
        {
            isMovable = false;
        }

        /// <summary>
        /// Application.Exit asks the message loops to close; Environment.Exit(0) then ends the
        /// process with exit code 0 regardless of what is still running.
        /// </summary>
        public void exitApplication()
        {
            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>
        /// Handles are shown only when the window is not maximized; a maximized window keeps them
        /// hidden.
        /// </summary>
        public void setWindowFormNoneBorderStyle()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            if (this.WindowState != FormWindowState.Maximized)
            {
                setCtrlVisible(true);
            }
        }
        /// <summary>
        /// A sizable border gives native resizing, so the custom handles are hidden and
        /// MaximizedBounds is reset through setCtrlVisible(false).
        /// </summary>
        public void setWindowFormSizeableBorderStyle()
        {
            this.FormBorderStyle = FormBorderStyle.Sizable;
            setCtrlVisible(false);
        }
        /// <summary>
        /// Ticks are 100 ns units, so dividing by 10000 gives milliseconds. For example, 25,000,000
        /// elapsed ticks prints "2500ms". Each line also goes to the console and is appended to the
        /// public log.
        /// </summary>
        private void tick(string msg)
        {
            string r = msg + ": " + ((DateTime.Now.ToUniversalTime().Ticks - ts) / 10000).ToString() + "ms";
            Console.WriteLine(r);
            this.log += (r + "\n");
        }

        /// <summary>
        /// The condition reads UserClose || (no closing callbacks &amp;&amp; no closing scripts),
        /// since &amp;&amp; binds tighter. The window closes at once when UserClose is set, or when
        /// the page registered neither kind of closing hook for this FormID. On a real close, the
        /// callbacks are disposed, both registry entries are dropped, an open serial port is
        /// closed, and the form leaves ChildrenWebs and ChildrenForms. Otherwise the close is
        /// cancelled and the page hooks run through ParentForm's debounce instead.
        /// </summary>
        private void GoBackForm_FormClosing(object sender,
        FormClosingEventArgs e)
        {
            if (UserClose || (!Form.FormClosingFuns.ContainsKey(this.FormID)
            || Form.FormClosingFuns[this.FormID].Count < 1) &&
            (!Form.FormClosingCodes.ContainsKey(this.FormID) ||
            Form.FormClosingCodes[this.FormID].Count < 1))
            {
                // 释放
                if (Form.FormClosingFuns.ContainsKey(this.FormID))
                {
                    foreach (var kvp in Form.FormClosingFuns[this.FormID])
                    {
                        kvp.Value.Dispose();
                    }
                    Form.FormClosingFuns.TryRemove(this.FormID, out _);
                }
                if (Form.FormClosingCodes.ContainsKey(this.FormID))
                {
                    Form.FormClosingCodes.TryRemove(this.FormID, out _);
                }
                // 关闭串口
                if (serialPort != null && serialPort.getSerialPortIsOpen())
                {
                    serialPort.closeSerialPort();
                }
                // 删除对象
                Form.ChildrenWebs.TryRemove(this.FormID, out
                _);
                          Form.ChildrenForms.TryRemove(this.FormID, out _);
            }
            else
            {
                
                Form.ParentForm.FormClosingDebounce(new
                FormClosingDelegate(formClosing), sender, e);
                // Cancelling here keeps the window open; the page's closing hooks decide what
                // happens next.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs through the debounce and calls this form's closing callbacks with true, then runs
        /// its closing scripts.
        /// </summary>
        private void formClosing(object sender, FormClosingEventArgs e)
        {
            // 绑定函数
            if (Form.FormClosingFuns.ContainsKey(this.FormID))
            {
                invokeBindFuns(Form.FormClosingFuns[this.FormID],
                true);
            }
            // npc函数
            if (Form.FormClosingCodes.ContainsKey(this.FormID))
            {
                invokeBindCodes(Form.FormClosingCodes[this.FormID]);
            }
        }

        /// <summary>
        /// Activation passes true to the shared callbacks and Deactivate passes false, so
        /// JavaScript can tell them apart.
        /// </summary>
        private void GoBackForm_Activated(object sender, EventArgs e)
        {
            invokeBindFuns(this.cef.activatedAndDeacticatedFormFuns, true);
            invokeBindCodes(formActivatedAndDeacticatedFormCodes);
        }

        private void GoBackForm_Deactivate(object sender, EventArgs e)
        {
            invokeBindFuns(this.cef.activatedAndDeacticatedFormFuns, false);
            invokeBindCodes(formActivatedAndDeacticatedFormCodes);
        }
        ///<summary>
        ///触发绑定函数JS
        ///</summary>
        private void invokeBindFuns(ConcurrentDictionary<int, IJavascriptCallback> funs, params object[] parms)
        {
            foreach (var item in funs)
            {
                if (item.Value != null && item.Value.CanExecute && !item.Value.IsDisposed)
                {
                    item.Value.ExecuteAsync(parms);
                }
            }
        }
        ///<summary>
        ///触发绑定函数Code
        ///</summary>
        private void invokeBindCodes(ConcurrentDictionary<int, string> codes)
        {
            foreach (var item in codes)
            {
                this.popupWeb.ExecuteScriptAsync(item.Value);
            }
        }
        /// <summary>
        /// Order matters here. InitializeComponent creates popupWeb before JLCef and the binder use
        /// it. lastScreen is captured before settingForm wires the Move handler that reads it. The
        /// field dictionaries exist before AddressChanged is hooked.
        /// </summary>
        public GoBackForm(string[] args)
        {
            InitializeComponent();
            this.ts = DateTime.Now.ToUniversalTime().Ticks;
            this.formStorage = new ConcurrentDictionary<string, object>();
            this.cef = new CefModel.JLCef(this.popupWeb, this);
            this.serialPort = CefModel.CefBinder.Bind(this.popupWeb, this, this.cef);
            this.lastScreen = Screen.FromControl(this);
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.setWindowFormNoneBorderStyle();
            this.Size = new Size(800, 500);
            this.StartPosition = FormStartPosition.Manual;
            this.InitTitle();
            this.InitFieldInfo();
            this.settingForm();
            this.popupWeb.AddressChanged += PopupWeb_AddressChanged;
            this.popupWeb.FrameLoadStart += (object s, FrameLoadStartEventArgs e) =>
            {
                tick("start " + e.Url);
                // Each frame load start and end resets the process working directory to
                // Form.SYSTEM_PATH. That directory is shared by the whole process, not only by
                // this form.
                Directory.SetCurrentDirectory(Form.SYSTEM_PATH);
            };
            this.popupWeb.FrameLoadEnd += (object s, FrameLoadEndEventArgs e) =>
            {
                tick("end " + e.Url);
                Directory.SetCurrentDirectory(Form.SYSTEM_PATH);
            };
        }

        /// <summary>
        /// FormID must be set before the form is shown. TryAdd leaves an existing entry in place,
        /// so a second form with the same ID is not registered.
        /// </summary>
        private void GoBack_Load(object sender, EventArgs e)
        {
            Form.ChildrenWebs.TryAdd(FormID, popupWeb);
            Form.ChildrenForms.TryAdd(FormID, this);
        }

        #region InitTitle
        /// <summary>
        /// The three toolbar picture boxes act as buttons: a click goes to JLCef navigation, and
        /// hovering shades the background while the cursor is over it.
        /// </summary>
        private void InitTitle()
        {
            pictureBoxBtn_Back.Click += new EventHandler(PictureBoxBtn_Back_Click);
            pictureBoxBtn_Refresh.Click += new EventHandler(PictureBoxBtn_Refresh_Click);
            pictureBoxBtn_Forward.Click += new EventHandler(PictureBoxBtn_Forward_Click);
            pictureBoxBtn_Back.MouseEnter += new EventHandler(pictureBoxBtn_MouseEnter);
            pictureBoxBtn_Refresh.MouseEnter += new EventHandler(pictureBoxBtn_MouseEnter);
            pictureBoxBtn_Forward.MouseEnter += new EventHandler(pictureBoxBtn_MouseEnter);
            pictureBoxBtn_Back.MouseLeave += new EventHandler(pictureBoxBtn_MouseLeave);
            pictureBoxBtn_Refresh.MouseLeave += new EventHandler(pictureBoxBtn_MouseLeave);
            pictureBoxBtn_Forward.MouseLeave += new EventHandler(pictureBoxBtn_MouseLeave);
        }
        // 前进
        private void PictureBoxBtn_Forward_Click(object sender, EventArgs e)
        {
            this.cef.forward();
        }
        // 刷新
        private void PictureBoxBtn_Refresh_Click(object sender, EventArgs e)
        {
            this.cef.refresh();
        }
        // 后退
        private void PictureBoxBtn_Back_Click(object sender, EventArgs e)
        {
            this.cef.back();
        }
        // 鼠标进入
        private void pictureBoxBtn_MouseEnter(object sender, EventArgs e)
        {
            (sender as PictureBox).BackColor = Color.FromArgb(224, 224, 224);
        }
        // 鼠标离开
        private void pictureBoxBtn_MouseLeave(object sender, EventArgs e)
        {
            (sender as PictureBox).BackColor = Color.Transparent;
        }
        // 检测当前是否能够前进或后退
        private void popupWeb_LoadingStateChanged(object sender,
        LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading || e.Browser == null || e.Browser.IsDisposed ||
            e.Browser.IsPopup)
            {
                return;
            }
            Invoke(new MethodInvoker(() =>
            {
                pictureBoxBtn_Forward.Enabled = e.Browser.CanGoForward;
                pictureBoxBtn_Back.Enabled = e.Browser.CanGoBack;
            }));
        }
        #endregion

        #region 组件初始化
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.PictureBox pictureBoxBtn_Back;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.PictureBox pictureBoxBtn_Forward;
        private System.Windows.Forms.PictureBox pictureBoxBtn_Refresh;
        private CefSharp.WinForms.ChromiumWebBrowser popupWeb;
        private System.Windows.Forms.Label ctrlCornerRB;
        private System.Windows.Forms.Label ctrlCornerRT;
        private System.Windows.Forms.Label ctrlCornerLB;
        private System.Windows.Forms.Label ctrlCornerLT;
        private System.Windows.Forms.Label ctrlRight;
        private System.Windows.Forms.Label ctrlBottom;
        private System.Windows.Forms.Label ctrlLeft;
        private System.Windows.Forms.Label ctrlTop;

        /// <summary>
        /// Disposes only the designer container; the browser and labels are disposed as child
        /// controls by base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// panel1 is a 24px white strip docked to the top with the three buttons. panel2 fills the
        /// rest with the browser and eight labels; the four edges dock and the corners float. The
        /// designer sizes, captions and positions of the corners are replaced at runtime by
        /// settingCtrl and placeCornerCtrls.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBoxBtn_Forward = new System.Windows.Forms.PictureBox();
            this.pictureBoxBtn_Refresh = new System.Windows.Forms.PictureBox();
            this.pictureBoxBtn_Back = new System.Windows.Forms.PictureBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.popupWeb = new CefSharp.WinForms.ChromiumWebBrowser();
            this.ctrlCornerRB = new System.Windows.Forms.Label();
            this.ctrlCornerRT = new System.Windows.Forms.Label();
            this.ctrlCornerLB = new System.Windows.Forms.Label();
            this.ctrlCornerLT = new System.Windows.Forms.Label();
            this.ctrlRight = new System.Windows.Forms.Label();
            this.ctrlBottom = new System.Windows.Forms.Label();
            this.ctrlLeft = new System.Windows.Forms.Label();
            this.ctrlTop = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBtn_Forward)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBtn_Refresh)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBtn_Back)).BeginInit();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.pictureBoxBtn_Forward);
            this.panel1.Controls.Add(this.pictureBoxBtn_Refresh);
            this.panel1.Controls.Add(this.pictureBoxBtn_Back);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(862, 24);
            this.panel1.TabIndex = 0;
            // 
            // pictureBoxBtn_Forward
            // 
            this.pictureBoxBtn_Forward.BackgroundImageLayout =
            System.Windows.Forms.ImageLayout.Center;
            this.pictureBoxBtn_Forward.Image =
            global::CefTools.Properties.Resources.direction_right;
            this.pictureBoxBtn_Forward.Location = new System.Drawing.Point(36, 0);
            this.pictureBoxBtn_Forward.Name = "pictureBoxBtn_Forward";
            this.pictureBoxBtn_Forward.Padding = new
            System.Windows.Forms.Padding(6);
            this.pictureBoxBtn_Forward.Size = new System.Drawing.Size(32, 24);
            this.pictureBoxBtn_Forward.SizeMode =
            System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxBtn_Forward.TabIndex = 4;
            this.pictureBoxBtn_Forward.TabStop = false;
            // 
            // pictureBoxBtn_Refresh
            // 
            this.pictureBoxBtn_Refresh.BackgroundImageLayout =
            System.Windows.Forms.ImageLayout.Center;
            this.pictureBoxBtn_Refresh.Image =
            global::CefTools.Properties.Resources.refresh;
            this.pictureBoxBtn_Refresh.Location = new System.Drawing.Point(72, 0);
            this.pictureBoxBtn_Refresh.Name = "pictureBoxBtn_Refresh";
            this.pictureBoxBtn_Refresh.Padding = new
            System.Windows.Forms.Padding(6);
            this.pictureBoxBtn_Refresh.Size = new System.Drawing.Size(32, 24);
            this.pictureBoxBtn_Refresh.SizeMode =
            System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxBtn_Refresh.TabIndex = 3;
            this.pictureBoxBtn_Refresh.TabStop = false;
            // 
            // pictureBoxBtn_Back
            // 
            this.pictureBoxBtn_Back.BackgroundImageLayout =
            System.Windows.Forms.ImageLayout.Center;
            this.pictureBoxBtn_Back.Image =
            global::CefTools.Properties.Resources.direction_left;
            this.pictureBoxBtn_Back.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxBtn_Back.Name = "pictureBoxBtn_Back";
            this.pictureBoxBtn_Back.Size = new System.Drawing.Size(32, 24);
            this.pictureBoxBtn_Back.SizeMode =
            System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxBtn_Back.TabIndex = 2;
            this.pictureBoxBtn_Back.TabStop = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.popupWeb);
            this.panel2.Controls.Add(this.ctrlCornerRB);
            this.panel2.Controls.Add(this.ctrlCornerRT);
            this.panel2.Controls.Add(this.ctrlCornerLB);
            this.panel2.Controls.Add(this.ctrlCornerLT);
            this.panel2.Controls.Add(this.ctrlRight);
            this.panel2.Controls.Add(this.ctrlBottom);
            this.panel2.Controls.Add(this.ctrlLeft);
            this.panel2.Controls.Add(this.ctrlTop);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 24);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(862, 517);
            this.panel2.TabIndex = 1;
            // 
            // popupWeb
            // 
            this.popupWeb.ActivateBrowserOnCreation = false;
            this.popupWeb.Dock = System.Windows.Forms.DockStyle.Fill;
            this.popupWeb.Location = new System.Drawing.Point(10, 10);
            this.popupWeb.Name = "popupWeb";
            this.popupWeb.Size = new System.Drawing.Size(842, 497);
            this.popupWeb.TabIndex = 17;
            this.popupWeb.LoadingStateChanged += new
            System.EventHandler<CefSharp.LoadingStateChangedEventArgs>(this.popupWeb_LoadingStateChanged);
            // 
            // ctrlCornerRB
            // 
            this.ctrlCornerRB.Cursor = System.Windows.Forms.Cursors.SizeNWSE;
            this.ctrlCornerRB.Location = new System.Drawing.Point(652, 363);
            this.ctrlCornerRB.Name = "ctrlCornerRB";
            this.ctrlCornerRB.Size = new System.Drawing.Size(23, 12);
            this.ctrlCornerRB.TabIndex = 25;
            this.ctrlCornerRB.Text = "Cor";
            // 
            // ctrlCornerRT
            // 
            this.ctrlCornerRT.Cursor = System.Windows.Forms.Cursors.SizeNESW;
            this.ctrlCornerRT.Location = new System.Drawing.Point(652, 341);
            this.ctrlCornerRT.Name = "ctrlCornerRT";
            this.ctrlCornerRT.Size = new System.Drawing.Size(23, 12);
            this.ctrlCornerRT.TabIndex = 24;
            this.ctrlCornerRT.Text = "Cor";
            // 
            // ctrlCornerLB
            // 
            this.ctrlCornerLB.Cursor = System.Windows.Forms.Cursors.SizeNESW;
            this.ctrlCornerLB.Location = new System.Drawing.Point(623, 363);
            this.ctrlCornerLB.Name = "ctrlCornerLB";
            this.ctrlCornerLB.Size = new System.Drawing.Size(23, 12);
            this.ctrlCornerLB.TabIndex = 23;
            this.ctrlCornerLB.Text = "Cor";
            // 
            // ctrlCornerLT
            // 
            this.ctrlCornerLT.Cursor = System.Windows.Forms.Cursors.SizeNWSE;
            this.ctrlCornerLT.Location = new System.Drawing.Point(623, 341);
            this.ctrlCornerLT.Name = "ctrlCornerLT";
            this.ctrlCornerLT.Size = new System.Drawing.Size(23, 12);
            this.ctrlCornerLT.TabIndex = 22;
            this.ctrlCornerLT.Text = "Cor";
            // 
            // ctrlRight
            // 
            this.ctrlRight.BackColor = System.Drawing.Color.Transparent;
            this.ctrlRight.Cursor = System.Windows.Forms.Cursors.SizeWE;
            this.ctrlRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.ctrlRight.Location = new System.Drawing.Point(852, 10);
            this.ctrlRight.Name = "ctrlRight";
            this.ctrlRight.Size = new System.Drawing.Size(10, 497);
            this.ctrlRight.TabIndex = 21;
            this.ctrlRight.Text = "Right";
            // 
            // ctrlBottom
            // 
            this.ctrlBottom.Cursor = System.Windows.Forms.Cursors.SizeNS;
            this.ctrlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ctrlBottom.Location = new System.Drawing.Point(10, 507);
            this.ctrlBottom.Name = "ctrlBottom";
            this.ctrlBottom.Size = new System.Drawing.Size(852, 10);
            this.ctrlBottom.TabIndex = 20;
            this.ctrlBottom.Text = "Bottom";
            // 
            // ctrlLeft
            // 
            this.ctrlLeft.BackColor = System.Drawing.Color.Transparent;
            this.ctrlLeft.Cursor = System.Windows.Forms.Cursors.SizeWE;
            this.ctrlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this.ctrlLeft.Location = new System.Drawing.Point(0, 10);
            this.ctrlLeft.Name = "ctrlLeft";
            this.ctrlLeft.Size = new System.Drawing.Size(10, 507);
            this.ctrlLeft.TabIndex = 19;
            this.ctrlLeft.Text = "Left";
            // 
            // ctrlTop
            // 
            this.ctrlTop.Cursor = System.Windows.Forms.Cursors.SizeNS;
            this.ctrlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.ctrlTop.Location = new System.Drawing.Point(0, 0);
            this.ctrlTop.Name = "ctrlTop";
            this.ctrlTop.Size = new System.Drawing.Size(862, 10);
            this.ctrlTop.TabIndex = 18;
            this.ctrlTop.Text = "Top";
            // 
            // GoBackForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(862, 541);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Name = "GoBackForm";
            this.Text = "GoBackForm";
            this.Activated += new System.EventHandler(this.GoBackForm_Activated);
            this.Deactivate += new System.EventHandler(this.GoBackForm_Deactivate);
            this.FormClosing += new
            System.Windows.Forms.FormClosingEventHandler(this.GoBackForm_FormClosing);
            this.Load += new System.EventHandler(this.GoBack_Load);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBtn_Forward)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBtn_Refresh)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBtn_Back)).EndInit();
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Any address change runs the JLCef address callbacks with true and this form's address
        /// scripts; the new URL itself is not passed on.
        /// </summary>
        private void PopupWeb_AddressChanged(object s, AddressChangedEventArgs e)
        {
            invokeBindFuns(this.cef.addressChangedFuns, true);
            invokeBindCodes(formAddressChangedCodes);
        }
    }
}
