/*
 * Hosts a Chromium browser in a popup window that can run borderless with custom resize handles,
 * and forwards window events to script in the page. The constructor builds the controls and wires
 * the browser to CefModel objects. settingCtrl then attaches drag handlers to eight edge and
 * corner labels; every handler measures against one snapshot of cursor, location and size taken on
 * mouse-down. Activation, address changes, monitor moves, DPI changes and close requests each call
 * two things: JavaScript callbacks held by the JLCef instance or the static Form tables, and
 * script strings stored in this form's dictionaries. Load registers the form in Form's static
 * child tables under FormID, and a close that goes through removes it again.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
namespace CefTools
{
    public partial class PopupForm : BaseForm
    {
        /// <summary>
        /// Created in the constructor around popupWeb and this form; its callback collections are
        /// read every time a window event is forwarded to the page.
        /// </summary>
        private CefModel.JLCef cef;
        /// <summary>
        /// Returned by CefBinder.Bind; when a close goes through, it is closed if it is still open.
        /// </summary>
        private CefModel.JLSerialPort serialPort;
        /// <summary>
        /// Key for this form in Form's static ChildrenWebs, ChildrenForms, FormClosingFuns and
        /// FormClosingCodes tables; it must be set before Load fires, because Load registers the
        /// form under its current value.
        /// </summary>
        public int FormID { get; set; }
        public bool IsEnableF5 { get; set; }
        public bool IsEnableF12 { get; set; }
        /// <summary>
        /// When true, FormClosing lets the form close even if closing callbacks or scripts are
        /// registered for FormID.
        /// </summary>
        public bool UserClose { get; set; }
        /// <summary>
        /// Scripts run on both Activated and Deactivate; unlike the JLCef callbacks, they receive
        /// no argument that tells the two events apart.
        /// </summary>
        public ConcurrentDictionary<int, string> formActivatedAndDeacticatedFormCodes;
        /// <summary>
        /// Scripts run when a Move lands on another monitor and when a DPI-change message arrives.
        /// </summary>
        public ConcurrentDictionary<int, string> formMovingToOtherDisplayerCodes;
        /// <summary>
        /// Scripts run once a drag that crossed monitors has ended.
        /// </summary>
        public ConcurrentDictionary<int, string> formMovedToOtherDisplayerCodes;
        /// <summary>
        /// Scripts run on every address change of the browser.
        /// </summary>
        public ConcurrentDictionary<int, string> formAddressChangedCodes;
        public ConcurrentDictionary<string, object> formStorage;
        //control 
        private Size movableSize;
        /// <summary>
        /// Cursor position in screen coordinates captured on mouse-down; each drag handler measures
        /// the offset from it.
        /// </summary>
        private Point movablePoint;
        /// <summary>
        /// Form location at mouse-down; handlers that move the top or left edge place the form
        /// relative to it, so the opposite edge stays put.
        /// </summary>
        private Point windowPoint;
        /// <summary>
        /// Set by a left mouse-down on a handle and cleared on mouse-up; the MouseMove handlers do
        /// nothing while it is false.
        /// </summary>
        private bool isMovable;
        /// <summary>
        /// Lower bounds set by setWindowMinSize; both stay zero until that method is called.
        /// </summary>
        private int minWidth;
        private int minHeight;
        /// <summary>
        /// Monitor the form was last seen on; the Move handler compares device names against it to
        /// detect a crossing to another display.
        /// </summary>
        private Screen lastScreen;
        /// <summary>
        /// Set when a Move crosses monitors and cleared on the next ResizeEnd, which WinForms also
        /// raises when a user move ends, so the "moved" notifications fire once per drag.
        /// </summary>
        private bool movedOtherDisplayer = false;
        /// <summary>
        /// UTC tick count taken at construction; tick reports elapsed milliseconds since this
        /// moment.
        /// </summary>
        private long ts;
        /// <summary>
        /// Accumulates tick lines, each ending in a newline.
        /// </summary>
        public string log;//log

        private System.ComponentModel.IContainer components = null;
        private ChromiumWebBrowser popupWeb;
        private Label ctrlTop;
        private Label ctrlLeft;
        private Label ctrlBottom;
        private Label ctrlRight;
        private Label ctrlCornerRB;
        private Label ctrlCornerRT;
        private Label ctrlCornerLB;
        private Label ctrlCornerLT;

        public CefModel.JLCef GetJLCef()
        {
            return cef;
        }

        /// <summary>
        /// Chains to the array constructor first, so the browser and its bindings exist before the
        /// URL is loaded.
        /// </summary>
        public PopupForm(string url) : this(new string[] { })
        {
            this.popupWeb.Load(url);
        }

        public PopupForm(string[] args)
        {
            // Must run first, because JLCef, CefBinder and settingCtrl all use popupWeb and the
            // handle labels it creates.
            InitializeComponent();
            this.ts = DateTime.Now.ToUniversalTime().Ticks;
            // The script dictionaries are created before any handler that reads them is attached.
            this.InitFieldInfo();
            this.formStorage = new ConcurrentDictionary<string, object>();
            this.cef = new CefModel.JLCef(this.popupWeb, this);
            this.serialPort = CefModel.CefBinder.Bind(this.popupWeb, this, this.cef);
            this.settingForm();
            // Seeds the monitor comparison used by the Move handler.
            this.lastScreen = Screen.FromControl(this);
            this.popupWeb.AddressChanged += PopupWeb_AddressChanged;
            // At the start and end of each frame load, the elapsed time is logged through tick and
            // the process working directory is reset to Form.SYSTEM_PATH.
            this.popupWeb.FrameLoadStart += (object s, FrameLoadStartEventArgs e) =>
            {
                tick("start " + e.Url);
                System.IO.Directory.SetCurrentDirectory(Form.SYSTEM_PATH);
            };
            this.popupWeb.FrameLoadEnd += (object s, FrameLoadEndEventArgs e) =>
            {
                tick("end " + e.Url);
                System.IO.Directory.SetCurrentDirectory(Form.SYSTEM_PATH);
            };
        }

        private void PopupWeb_TitleChanged(object sender, TitleChangedEventArgs e)
        {
          
        }

        public ChromiumWebBrowser GetWebInstance()
        {
            return this.popupWeb;
        }
        private void InitFieldInfo()
        {
            formActivatedAndDeacticatedFormCodes = new ConcurrentDictionary<int, string>();
            formMovingToOtherDisplayerCodes = new ConcurrentDictionary<int, string>();
            formMovedToOtherDisplayerCodes = new ConcurrentDictionary<int, string>();
            formAddressChangedCodes = new ConcurrentDictionary<int, string>();
        }
        /// <summary>
        /// TransparencyKey equals BackColor, so every Aqua pixel becomes see-through, including the
        /// form background that shows through the Transparent handle labels.
        /// </summary>
        private void settingForm()
        {
            settingCtrl();
            this.TransparencyKey = Color.Aqua;
            this.BackColor = Color.Aqua;
        }
        /// <summary>
        /// Blanks the design-time label texts, makes the handles transparent, fixes the corner
        /// handles at 10x10, hides all handles, and attaches the drag, move and resize-end
        /// handlers. Each drag handler computes from the mouse-down snapshot rather than from the
        /// previous move, so small errors do not build up during a drag.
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
            //util setting ctrlVisible
            setCtrlVisible(false);
            // On every resize, the new size and the four corner labels are passed to
            // placeCornerCtrls.
            this.Resize += (object s, EventArgs e) => placeCornerCtrls(this.Size, ctrlCornerLT, ctrlCornerRT, ctrlCornerLB, ctrlCornerRB);
            ctrlBottom.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlBottom.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Bottom edge: moving the cursor down makes deatY negative, so the height grows and
            // the top stays where it is. A result below the minimum leaves the size unchanged
            // rather than clamping it.
            ctrlBottom.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deatX = movablePoint.X - mousePoint.X;
                    int deatY = movablePoint.Y - mousePoint.Y;
                    int width = movableSize.Width;
                    int height = movableSize.Height - deatY;
                    if (width < this.minWidth || height < this.minHeight)
                    {
                        return;
                    }
                    Size = new Size(width, height);
                }
            };
            ctrlTop.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlTop.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Top edge: dragging up 30 px gives deaY = 30, so the height grows by 30 and the form
            // moves up 30, which keeps the bottom edge fixed.
            ctrlTop.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deaX = movablePoint.X - mousePoint.X;
                    int deaY = movablePoint.Y - mousePoint.Y;
                    int width = movableSize.Width;
                    int height = movableSize.Height + deaY;
                    if (width < this.minWidth || height < this.minHeight)
                    {
                        return;
                    }
                    Size = new Size(width, height);
                    Location = new Point(windowPoint.X, windowPoint.Y - deaY);//refresh from
                }
            };
            //Mouse Event
            ctrlRight.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlRight.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Right edge: width = start width - (start X - cursor X), so dragging right 40 px from
            // a width of 500 gives 540.
            ctrlRight.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deaX = movablePoint.X - mousePoint.X;
                    int width = movableSize.Width - deaX;
                    int height = movableSize.Height;
                    if (width < minWidth || height < minHeight)
                    {
                        return;
                    }
                    Size = new Size(width, height);
                }
            };
            ctrlLeft.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlLeft.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Left edge: dragging left 50 px gives deaX = 50, so the width grows by 50 and X drops
            // by 50, leaving the right edge in place.
            ctrlLeft.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deaX = movablePoint.X - mousePoint.X;
                    int width = movableSize.Width + deaX;
                    int height = movableSize.Height;
                    if (width < minWidth || height < minHeight)
                    {
                        return;
                    }
                    Size = new Size(width, height);
                    Location = new Point(windowPoint.X - deaX, windowPoint.Y);
                }
            };
            ctrlCornerLT.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerLT.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Top-left corner: unlike the edges, corners clamp to the minimum. With a start width
            // of 400 and minWidth 200, dragging right 300 gives width 100, which is clamped to
            // 200. deaX then becomes -200, so X moves right by 200 and the right edge stays fixed.
            ctrlCornerLT.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deaX = movablePoint.X - mousePoint.X;
                    int deaY = movablePoint.Y - mousePoint.Y;
                    int width = movableSize.Width + deaX;
                    int height = movableSize.Height + deaY;
                    if (width < minWidth)
                    {
                        width = minWidth;
                        deaX = width - movableSize.Width;
                    }
                    if (height < minHeight)
                    {
                        height = minHeight;
                        deaY = height - movableSize.Height;
                    }
                    Size = new Size(width, height);
                    Location = new Point(windowPoint.X - deaX, windowPoint.Y - deaY);
                }
            };
            ctrlCornerLB.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerLB.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Bottom-left corner: the width grows leftward as on the left edge and the height
            // grows downward; only X moves, because the top edge is fixed.
            ctrlCornerLB.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deaX = movablePoint.X - mousePoint.X;
                    int deaY = movablePoint.Y - mousePoint.Y;
                    int width = movableSize.Width + deaX;
                    int height = movableSize.Height - deaY;
                    if (width < minWidth)
                    {
                        width = minWidth;
                        deaX = width - movableSize.Width;
                    }
                    if (height < minHeight)
                    {
                        height = minHeight;
                        deaY = height - movableSize.Height;
                    }
                    Size = new Size(width, height);
                    Location = new Point(windowPoint.X - deaX, windowPoint.Y);
                }
            };
            ctrlCornerRT.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerRT.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Top-right corner: the width grows rightward and the height upward; only Y moves, so
            // the bottom edge stays fixed.
            ctrlCornerRT.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deaX = movablePoint.X - mousePoint.X;
                    int deaY = movablePoint.Y - mousePoint.Y;
                    int width = movableSize.Width - deaX;
                    int height = movableSize.Height + deaY;
                    if (width < minWidth)
                    {
                        width = minWidth;
                        deaX = width - movableSize.Width;
                    }
                    if (height < minHeight)
                    {
                        height = minHeight;
                        deaY = height - movableSize.Height;
                    }
                    Size = new Size(width, height);
                    Location = new Point(windowPoint.X, windowPoint.Y - deaY);
                }
            };
            ctrlCornerRB.MouseDown += new MouseEventHandler(CtrlMouseDownEvent);
            ctrlCornerRB.MouseUp += new MouseEventHandler(CtrlMouseUpEvent);
            // Bottom-right corner: both dimensions follow the cursor and the location is never
            // set, because the top-left corner stays fixed.
            ctrlCornerRB.MouseMove += (object s, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left && isMovable)
                {
                    Point mousePoint = MousePosition;
                    int deaX = movablePoint.X - mousePoint.X;
                    int deaY = movablePoint.Y - mousePoint.Y;
                    int width = movableSize.Width - deaX;
                    int height = movableSize.Height - deaY;
                    if (width < this.minWidth)
                    {
                        width = this.minWidth;
                        deaX = width - movableSize.Width;
                    }
                    if (height < this.minHeight)
                    {
                        height = this.minHeight;
                        deaY = height - movableSize.Height;
                    }
                    Size = new Size(width, height);
                }
            };
            // Screen.FromControl picks the monitor that holds the largest part of the form. When
            // its device name differs from lastScreen, the "moving" callbacks and scripts fire
            // with true, and the flag is set for ResizeEnd.
            this.Move += (object s, EventArgs e) =>
            {
                Screen nextScreen = Screen.FromControl(this);
                if (nextScreen.DeviceName != lastScreen.DeviceName)
                {
                    lastScreen = nextScreen;
                    movedOtherDisplayer = true;
                    invokeBindFuns(cef.movingToOtherDisplayerFuns, new object[] { true });
                    invokeBindCodes(formMovingToOtherDisplayerCodes);
                }
            };
            // Completes the pair: once a drag that crossed monitors ends, the "moved" callbacks
            // and scripts fire once.
            this.ResizeEnd += (object s, EventArgs e) =>
            {
                if (movedOtherDisplayer)
                {
                    movedOtherDisplayer = false;
                    invokeBindFuns(cef.movedToOtherDisplayerFuns, new object[] { true });
                    invokeBindCodes(formMovedToOtherDisplayerCodes);
                }
            };

        }

        /// <summary>
        /// Setting windows min width and min height
        /// </summary>
        /// <param name="width">window min width</param>
        /// <param name="height">window min height</param>
        public void setWindowMinSize(int width, int height)
        {
            // Read on every mouse move: edge handlers reject a smaller size, while corner handlers
            // clamp to these values.
            this.minWidth = width;
            this.minHeight = height;
        }

        /// <summary>
        /// The method is setting 4 side control visible with be false or true
        /// </summary>
        /// <param name="visible">true for visible ,false for invisible</param>

        public void setCtrlVisible(bool visible)
        {
            if (!visible)
            {
                // When the edge handles are hidden, MaximizedBounds is set to the monitor's
                // working area, offset from that monitor's origin.
                Screen currentScreen = Screen.FromHandle(this.Handle);
                Rectangle screenWorkArea = currentScreen.WorkingArea;
                Rectangle screenArea = currentScreen.Bounds;
                // For example, Bounds (1920,0,1920,1080) with a WorkingArea of (1920,0,1920,1040)
                // gives MaximizedBounds (0,0,1920,1040), so a maximized window stops above the
                // taskbar.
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
            // Putting the Fill-docked browser at the front of the z-order makes WinForms dock it
            // after the edge labels, so it fills only the space they leave.
            this.popupWeb.BringToFront();
        }

        /// <summary>
        /// The method  who can gets side control visibility
        /// </summary>
        /// <returns>true mean  visible, false mean invisible</returns>

        public bool getCtrlVisible()
        {
            // setCtrlVisible toggles all eight handles together, so the top-left corner stands for
            // all of them.
            return ctrlCornerLT.Visible;
        }

        /// <summary>
        /// The method is invoking when ctrl mouse down
        /// this method will prepare for  set form movable
        /// </summary>
        /// <param name="sender">ctrl click  object</param>
        /// <param name="e">ctrl click  method</param>

        private void CtrlMouseDownEvent(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag; the values captured here are what every
            // MouseMove handler measures against until mouse-up.
            if (e.Button == MouseButtons.Left)
            {
                isMovable = true;
                movablePoint = MousePosition;
                windowPoint = Location;
                movableSize = Size;
            }
        }

        /// <summary>
        /// The method is invoking when ctrl mouse up
        /// This method will destroy the ability of resize form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CtrlMouseUpEvent(object sender, MouseEventArgs e)
        {
            isMovable = false;
        }

        /// <summary>
        /// The method is invoking when form closed or destoryed 
        /// This method will exit application
        /// </summary>

        public void exitApplication()
        {
            // Application.Exit asks the message loops to close; Environment.Exit(0) then ends the
            // process with exit code 0, even if other foreground threads are still running.
            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>
        /// The method is set the form border style for None border with out sizeable border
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
        /// The method is set the form border style for Sizable border with have sizeable border
        /// </summary>
        public void setWindowFormSizeableBorderStyle()
        {
            // Switching to the native sizable frame hides the custom handles, which also
            // recomputes MaximizedBounds for the current monitor.
            this.FormBorderStyle = FormBorderStyle.Sizable;
            setCtrlVisible(false);
        }
        /// <summary>
        /// build log  log ts 
        /// record time  describe the browse load time 
        /// </summary>
        /// <param name="msg"></param>

        private void tick(string msg)
        {
            // Ticks are 100 ns units, so dividing by 10000 gives milliseconds; a difference of
            // 25,000,000 ticks reports "2500ms".
            string s = msg + ": " + ((DateTime.Now.ToUniversalTime().Ticks - this.ts) / 10000) + "ms";
            Console.WriteLine(s);
            this.log += s + "\n";
        }

        private void PopupForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The close goes through if UserClose is set, or if FormID has neither closing
            // callbacks nor closing scripts registered. In that case the entries are cleaned up
            // and the form is removed from the child tables.
            if (UserClose || ((!Form.FormClosingFuns.ContainsKey(FormID) || Form.FormClosingFuns[FormID].Count < 1) && (!Form.FormClosingCodes.ContainsKey(FormID) || Form.FormClosingCodes[FormID].Count < 1)))
            {
                if (Form.FormClosingFuns.ContainsKey(FormID))
                {
                    // Registered closing callbacks are disposed before the FormID entry is
                    // removed.
                    foreach (KeyValuePair<int, IJavascriptCallback> item in Form.FormClosingFuns[FormID])
                    {
                        item.Value.Dispose();
                    }
                    ConcurrentDictionary<int, IJavascriptCallback> removecfs;
                    Form.FormClosingFuns.TryRemove(FormID, out removecfs);
                }
                if (Form.FormClosingCodes.ContainsKey(FormID))
                {
                    ConcurrentDictionary<int, string> removeccs;
                    Form.FormClosingCodes.TryRemove(FormID, out removeccs);
                }
                if (serialPort != null && serialPort.getSerialPortIsOpen())
                {
                    serialPort.closeSerialPort();
                }
                ChromiumWebBrowser rw;
                Form.ChildrenWebs.TryRemove(FormID, out rw);
                System.Windows.Forms.Form rf;
                Form.ChildrenForms.TryRemove(FormID, out rf);
                return;
            }
            // Otherwise the close is cancelled and formClosing is handed to the parent form's
            // FormClosingDebounce, so the window stays open until a later close passes the check
            // above.
            Form.ParentForm.FormClosingDebounce(formClosing, sender, e);
            e.Cancel = true;
        }

        /// <summary>
        /// Notifies the page of a close request: each registered callback receives true, and each
        /// registered script runs in this form's browser.
        /// </summary>
        private void formClosing(object sender, FormClosingEventArgs e)
        {
            if (Form.FormClosingFuns.ContainsKey(FormID))
            {
                invokeBindFuns(Form.FormClosingFuns[FormID], new object[] { true });
            }
            if (Form.FormClosingCodes.ContainsKey(FormID))
            {
                invokeBindCodes(Form.FormClosingCodes[FormID]);
            }
        }

        private void PopupForm_Activated(object sender, EventArgs e)
        {
            // Activated passes true and Deactivate passes false to the same callback set.
            invokeBindFuns(cef.activatedAndDeacticatedFormFuns, new object[] { true });
            invokeBindCodes(formActivatedAndDeacticatedFormCodes);
        }

        private void PopupForm_Deactivate(object sender, EventArgs e)
        {
            invokeBindFuns(cef.activatedAndDeacticatedFormFuns, new object[] { false });
            invokeBindCodes(formActivatedAndDeacticatedFormCodes);
        }

        /// <summary>
        /// This method is sent when high dpi value is changed;
        /// </summary>
        /// <param name="m"></param>

        protected override void WndProc(ref Message m)
        {
            //WM_DPICHANGED    0x02E0 
            if (m.Msg == 0x02E0)//this has to define the message 
            {
                Console.WriteLine("-----------WndProc-- sub dpi change---------------" + m.WParam + "\t" + m.LParam);
                // WM_DPICHANGED packs two DPI values into the low and high words of wParam, which
                // these lines split with a mask and a shift.
                int dpiY = (int)(m.WParam.ToInt64() & 0xFFFF);
                int dpiX = (int)(m.WParam.ToInt64() >> 16);

                // lParam points to a RECT holding the bounds Windows suggests for the new DPI. The
                // form adopts them, then fires the same "moving" notifications as a monitor change
                // in Move.
                RECT rect = (RECT)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(RECT));
                Console.WriteLine("-----------WndProc-- dpi change---------------\\t" + dpiY + "\t" + (rect.Right - rect.Left));
                Rectangle newRect = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
                this.Bounds = newRect;
                invokeBindFuns(cef.movingToOtherDisplayerFuns, new object[] { true });
                invokeBindCodes(formMovingToOtherDisplayerCodes);
            }
            // Every message, including WM_DPICHANGED, still reaches base processing.
            base.WndProc(ref m);
        }
        /// <summary>
        /// form trigger function
        /// </summary>
        /// <param name="funs"></param>
        /// <param name="parms"></param>
        private void invokeBindFuns(ConcurrentDictionary<int, IJavascriptCallback> funs, params object[] parms)
        {
            // Callbacks that are null, cannot execute or are already disposed are skipped;
            // ExecuteAsync is started without waiting, so the loop does not block on page script.
            foreach (KeyValuePair<int, IJavascriptCallback> item in funs)
            {
                if (item.Value != null && item.Value.CanExecute && !item.Value.IsDisposed)
                {
                    item.Value.ExecuteAsync(parms);
                }
            }
        }

        private void invokeBindCodes(ConcurrentDictionary<int, string> codes)
        {
            // Each stored script is queued in this form's browser; ConcurrentDictionary
            // enumeration order is not guaranteed, so scripts should not depend on running in a
            // particular order.
            foreach (KeyValuePair<int, string> item in codes)
            {
                this.popupWeb.ExecuteScriptAsync(item.Value);
            }
        }

        private void PopupForm_Load(object sender, EventArgs e)
        {
            // TryAdd keeps any entry already stored under this FormID.
            Form.ChildrenWebs.TryAdd(this.FormID, this.popupWeb);
            Form.ChildrenForms.TryAdd(this.FormID, this);//记录弹出窗口                         
        }

        private void PopupWeb_AddressChanged(object s, AddressChangedEventArgs e)
        {
            // Fires on every address change of the browser, passing true to the callbacks and then
            // running the address scripts.
            invokeBindFuns(cef.addressChangedFuns, new object[] { true });
            invokeBindCodes(formAddressChangedCodes);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the browser docked to fill, four edge labels docked to each side and four
        /// undocked corner labels. The texts and corner sizes set here are replaced in settingCtrl.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PopupForm));
            this.popupWeb = new ChromiumWebBrowser();
            this.ctrlTop = new Label();
            this.ctrlLeft = new Label();
            this.ctrlBottom = new Label();
            this.ctrlRight = new Label();
            this.ctrlCornerRB = new Label();
            this.ctrlCornerRT = new Label();
            this.ctrlCornerLB = new Label();
            this.ctrlCornerLT = new Label();
            this.SuspendLayout();
            // 
            // popupWeb
            // 
            this.popupWeb.ActivateBrowserOnCreation = false;
            this.popupWeb.Dock = DockStyle.Fill;
            this.popupWeb.Location = new Point(10, 10);
            this.popupWeb.Name = "popupWeb";
            this.popupWeb.Size = new Size(780, 430);
            this.popupWeb.TabIndex = 0;
            // 
            // ctrlTop
            // 
            this.ctrlTop.Cursor = Cursors.SizeNS;
            this.ctrlTop.Dock = DockStyle.Top;
            this.ctrlTop.Location = new Point(0, 0);
            this.ctrlTop.Name = "ctrlTop";
            this.ctrlTop.Size = new Size(800, 10);
            this.ctrlTop.TabIndex = 9;
            this.ctrlTop.Text = "Top";
            // 
            // ctrlLeft
            // 
            this.ctrlLeft.BackColor = Color.Transparent;
            this.ctrlLeft.Cursor = Cursors.SizeWE;
            this.ctrlLeft.Dock = DockStyle.Left;
            this.ctrlLeft.Location = new Point(0, 10);
            this.ctrlLeft.Name = "ctrlLeft";
            this.ctrlLeft.Size = new Size(10, 440);
            this.ctrlLeft.TabIndex = 10;
            this.ctrlLeft.Text = "Left";
            // 
            // ctrlBottom
            // 
            this.ctrlBottom.Cursor = Cursors.SizeNS;
            this.ctrlBottom.Dock = DockStyle.Bottom;
            this.ctrlBottom.Location = new Point(10, 440);
            this.ctrlBottom.Name = "ctrlBottom";
            this.ctrlBottom.Size = new Size(790, 10);
            this.ctrlBottom.TabIndex = 11;
            this.ctrlBottom.Text = "Bottom";
            // 
            // ctrlRight
            // 
            this.ctrlRight.BackColor = Color.Transparent;
            this.ctrlRight.Cursor = Cursors.SizeWE;
            this.ctrlRight.Dock = DockStyle.Right;
            this.ctrlRight.Location = new Point(790, 10);
            this.ctrlRight.Name = "ctrlRight";
            this.ctrlRight.Size = new Size(10, 430);
            this.ctrlRight.TabIndex = 12;
            this.ctrlRight.Text = "Right";
            // 
            // ctrlCornerRB
            // 
            this.ctrlCornerRB.Cursor = Cursors.SizeNWSE;
            this.ctrlCornerRB.Location = new Point(652, 363);
            this.ctrlCornerRB.Name = "ctrlCornerRB";
            this.ctrlCornerRB.Size = new Size(23, 12);
            this.ctrlCornerRB.TabIndex = 16;
            this.ctrlCornerRB.Text = "Cor";
            // 
            // ctrlCornerRT
            // 
            this.ctrlCornerRT.Cursor = Cursors.SizeNESW;
            this.ctrlCornerRT.Location = new Point(652, 341);
            this.ctrlCornerRT.Name = "ctrlCornerRT";
            this.ctrlCornerRT.Size = new Size(23, 12);
            this.ctrlCornerRT.TabIndex = 15;
            this.ctrlCornerRT.Text = "Cor";
            // 
            // ctrlCornerLB
            // 
            this.ctrlCornerLB.Cursor = Cursors.SizeNESW;
            this.ctrlCornerLB.Location = new Point(623, 363);
            this.ctrlCornerLB.Name = "ctrlCornerLB";
            this.ctrlCornerLB.Size = new Size(23, 12);
            this.ctrlCornerLB.TabIndex = 14;
            this.ctrlCornerLB.Text = "Cor";
            // 
            // ctrlCornerLT
            // 
            this.ctrlCornerLT.Cursor = Cursors.SizeNWSE;
            this.ctrlCornerLT.Location = new Point(623, 341);
            this.ctrlCornerLT.Name = "ctrlCornerLT";
            this.ctrlCornerLT.Size = new Size(23, 12);
            this.ctrlCornerLT.TabIndex = 13;
            this.ctrlCornerLT.Text = "Cor";
            // 
            // PopupForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Controls.Add(this.popupWeb);
            this.Controls.Add(this.ctrlCornerRB);
            this.Controls.Add(this.ctrlCornerRT);
            this.Controls.Add(this.ctrlCornerLB);
            this.Controls.Add(this.ctrlCornerLT);
            this.Controls.Add(this.ctrlRight);
            this.Controls.Add(this.ctrlBottom);
            this.Controls.Add(this.ctrlLeft);
            this.Controls.Add(this.ctrlTop);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "PopupForm";
            this.Text = "Popup From";
            this.Activated += new EventHandler(this.PopupForm_Activated);
            this.Deactivate += new EventHandler(this.PopupForm_Deactivate);
            this.FormClosing += new FormClosingEventHandler(this.PopupForm_FormClosing);
            this.Load += new EventHandler(this.PopupForm_Load);
            this.ResumeLayout(false);
        }
    }
}
