/*
 * Runs page scripts through the shared fixture and checks the results in CefTools.Form's static
 * ChildrenForms and ChildrenWebs dictionaries, which are keyed by the form id that JLCef returns.
 * OpenChild writes a page, opens it with a JLCef opener and waits for the child's load line. Close
 * asks the child page to close itself and polls until its id leaves ChildrenForms. Private
 * WinForms members are reached by reflection: Field reads fields, and Raise fires Control's
 * protected On* methods. Form properties are read on the UI thread through OnUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace CefTools.Tests
{
    /// <summary>
    /// Child windows, geometry, navigation, window events and calls between windows.
    /// </summary>
    [Collection("app")]
    public class WindowTests
    {
        private readonly AppFixture app;

        public WindowTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Reads a private instance field by name through reflection. Private fields of base
        /// classes are not found this way, and an unknown name makes GetField return null, which
        /// then throws.
        /// </summary>
        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Invokes a protected Control handler such as OnMouseDown or OnClick, firing the control's
        /// event with no real input. Because the call is virtual, an override in the control's own
        /// class runs.
        /// </summary>
        private static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Runs f on the main form's UI thread; Invoke blocks until f returns, and the boxed result
        /// is cast back to T.
        /// </summary>
        private T OnUi<T>(Func<T> f)
        {
            return (T)app.Main.Invoke(f);
        }

        /// <summary>
        /// kind names the JLCef opener and settings is a JS object literal. The child page appends
        /// a line reporting its own form id. Backslashes become slashes so the path stays valid
        /// inside the single-quoted JS string. The id is parsed from 'opened &lt;id&gt;', with
        /// Substring(7) skipping 'opened ', and the method then blocks until that child's page has
        /// loaded and logged its id.
        /// </summary>
        private int OpenChild(string kind, string settings, string childScript)
        {
            string child = app.Page(childScript + "\nconsole.log('child loaded ' + JLCef.getCurFormID());");
            List<string> lines = app.Run("console.log('opened ' + JLCef." + kind + "('" + child.Replace("\\", "/") + "', " + settings + ")); console.log('done');");
            int id = int.Parse(lines.First(l => l.StartsWith("opened ")).Substring(7));
            app.Output.WaitFor(0, l => l == "child loaded " + id);
            return id;
        }

        /// <summary>
        /// Closes through the page's own JLCef.closeWindow, then polls for up to 10 seconds for the
        /// id to leave ChildrenForms. A timeout does not fail here; the caller's assertions catch
        /// it.
        /// </summary>
        private void Close(int id)
        {
            app.Main.Invoke(new Action(() => CefTools.Form.ChildrenWebs[id].ExecuteScriptAsync("JLCef.closeWindow()")));
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (CefTools.Form.ChildrenForms.ContainsKey(id) && DateTime.UtcNow < end) System.Threading.Thread.Sleep(50);
        }

        [Fact]
        public void ChildWindowsOpenWithTheirSettingsAndUniqueIds()
        {
            // Two children of different kinds must get distinct ids and the form type that matches
            // their opener, with size, position and title taken from settings.
            int a = OpenChild("newWindow", "{windowSize: {w: 500, h: 400}, windowPosition: {x: 30, y: 40}, windowTitle: 'Child A'}", "");
            int b = OpenChild("newGoBackWindow", "{windowSize: {w: 600, h: 450}, windowPosition: {x: 300, y: 60}, windowTitle: 'Child B', windowState: 0}", "");
            System.Windows.Forms.Form fa = CefTools.Form.ChildrenForms[a], fb = CefTools.Form.ChildrenForms[b];
            Assert.NotEqual(a, b);
            Assert.IsType<PopupForm>(fa);
            Assert.IsType<GoBackForm>(fb);
            Assert.Equal(new Size(500, 400), OnUi(() => fa.Size));
            Assert.Equal(new Point(300, 60), OnUi(() => fb.Location));
            Assert.Equal("Child B", OnUi(() => fb.Text));
            // getChildFormIds must list both ids. isAliveByFormId must be true for the live child
            // and for 0, the main form's id, and false for the unused 999.
            List<string> lines = app.Run("console.log('ids ' + JSON.stringify(JLCef.getChildFormIds()) + ' ' + JLCef.isAliveByFormId(" + a + ") + ' ' + JLCef.isAliveByFormId(0) + ' ' + JLCef.isAliveByFormId(999)); console.log('done');");
            Assert.Contains(lines, l => l.StartsWith("ids [") && l.Contains(a.ToString()) && l.Contains(b.ToString()) && l.EndsWith(" true true false"));
            Close(a);
            Close(b);
            // Once closed, both forms must be gone from the dictionaries and disposed.
            Assert.False(CefTools.Form.ChildrenForms.ContainsKey(a) || CefTools.Form.ChildrenWebs.ContainsKey(b));
            Assert.True(fa.IsDisposed && fb.IsDisposed);
        }

        [Fact]
        public void ChildrenOpenedTogetherKeepTheirZoomAndPlaceTheirCornerGrips()
        {
            string child = app.Page("console.log('zoom child ' + JLCef.getCurFormID());").Replace("\\", "/");
            // Both children are opened from one script line, and each must still end up with its
            // own zoom.
            List<string> lines = app.Run("console.log('pair ' + JLCef.newWindow('" + child + "', {zoomLevel: 125, isNoneBorderStyle: true}) + ' ' + JLCef.newGoBackWindow('" + child + "', {zoomLevel: 200, isNoneBorderStyle: true})); console.log('done');");
            int[] ids = lines.First(l => l.StartsWith("pair ")).Substring(5).Split(' ').Select(int.Parse).ToArray();
            foreach (int id in ids) app.Output.WaitFor(0, l => l == "zoom child " + id);
            PopupForm a = (PopupForm)CefTools.Form.ChildrenForms[ids[0]];
            GoBackForm b = (GoBackForm)CefTools.Form.ChildrenForms[ids[1]];
            // The zoom percentage becomes a CEF zoom level of log base 1.2 of the factor: 125
            // gives log(1.25)/log(1.2) ≈ 1.224 and 200 gives ≈ 3.802, compared to 6 decimals.
            Assert.Equal(Math.Log(1.25, 1.2), OnUi(() => a.GetWebInstance().ZoomLevel), 6);
            Assert.Equal(Math.Log(2, 1.2), OnUi(() => b.GetWebInstance().ZoomLevel), 6);
            // corners reads the locations of the four corner grip labels on the UI thread and
            // joins them into one string.
            Func<System.Windows.Forms.Form, string> corners = f => OnUi(() => string.Join(" ", new[] { "ctrlCornerLT", "ctrlCornerRT", "ctrlCornerLB", "ctrlCornerRB" }.Select(n => Field<Label>(f, n).Location)));
            app.Main.Invoke(new Action(() => { a.Size = new Size(420, 330); b.Size = new Size(500, 400); }));
            Size panel = OnUi(() => Field<Panel>(b, "panel2").Size);
            // At 420x330 the popup's right and bottom grips sit at 410 and 320, 10 pixels in from
            // the form size. The go-back form's grips follow its panel2 size instead.
            Assert.Equal("{X=0,Y=0} {X=410,Y=0} {X=0,Y=320} {X=410,Y=320}", corners(a));
            Assert.Equal(string.Format("{{X=0,Y=0}} {{X={0},Y=0}} {{X=0,Y={1}}} {{X={0},Y={1}}}", panel.Width - 10, panel.Height - 10), corners(b));
            Close(ids[0]);
            Close(ids[1]);
        }

        [Fact]
        public void WindowOpenMakesAPopupChild()
        {
            string popup = app.Page("console.log('popup ' + JLCef.getCurFormID());");
            // window.open in a page must create a PopupForm child, whose page logs its id. 'done'
            // comes from a 500 ms timer, so the run does not wait for the popup itself.
            List<string> lines = app.Run("window.open('" + popup.Replace("\\", "/") + "'); setTimeout(function () { console.log('done'); }, 500);");
            // Searching from index 0 can also match popup lines from earlier runs, so the last one
            // is taken.
            string line = app.Output.WaitFor(0, l => l.StartsWith("popup ")).Last(l => l.StartsWith("popup "));
            int id = int.Parse(line.Substring(6));
            Assert.IsType<PopupForm>(CefTools.Form.ChildrenForms[id]);
            Close(id);
        }

        [Fact]
        public void GeometryStateBorderAndTitleAreSetAndReadBack()
        {
            int id = OpenChild("newGoBackWindow", "{windowState: 0}", "");
            // The main page runs code in the child that sets position, size, title, normal state,
            // borderless style, zoom 120 and topmost, and then calls back into the parent. The
            // geometry line is logged from the child, and getWindowState's data of 0 follows
            // setWindowStateNormal.
            List<string> lines = app.Run(@"
JLCef.runChildrenCode(" + id + @", ""JLCef.setWindowPos(20, 30); JLCef.setWindowSize(640, 480); JLCef.setWindowTitle('T1'); JLCef.setWindowStateNormal(); JLCef.setWindowFormNoneBorderStyle(); JLCef.setZoomLevel(120); JLCef.setWindowOnTop(true); JLCef.runParentCode(\""console.log('child ' + JSON.stringify(JLCef.getChildFormIds()))\"");"" +
  ""console.log('geometry ' + JSON.stringify(JLCef.getWindowPos()) + JSON.stringify(JLCef.getWindowSize()) + JLCef.getWindowState().data); console.log('done')"");");
            GoBackForm f = (GoBackForm)CefTools.Form.ChildrenForms[id];
            Assert.Contains("geometry {\"x\":20,\"y\":30}{\"w\":640,\"h\":480}0", lines);
            Assert.Equal("T1", OnUi(() => f.Text));
            // Borderless style shows the custom grip controls, as reported by getCtrlVisible;
            // switching back to a sizeable border hides them again.
            Assert.True(OnUi(() => f.getCtrlVisible() && f.TopMost));
            // 120 percent is a factor of 1.2, and log base 1.2 of 1.2 is zoom level 1.
            Assert.Equal(Math.Log(1.2, 1.2), OnUi(() => f.GetWebInstance().ZoomLevel), 6);
            app.Main.Invoke(new Action(() => f.setWindowFormSizeableBorderStyle()));
            Assert.False(OnUi(() => f.getCtrlVisible()));
            Close(id);
        }

        [Fact]
        public void EdgeGripsRefuseToGoBelowTheMinimumSize()
        {
            // The child page sets a 300x300 minimum. drag moves the real cursor by dy between
            // mouse down and mouse move on the bottom grip, then releases it.
            int id = OpenChild("newGoBackWindow", "{windowSize: {w: 500, h: 400}, windowState: 0}", "JLCef.setWindowMinSize(300, 300);");
            GoBackForm f = (GoBackForm)CefTools.Form.ChildrenForms[id];
            Label bottom = Field<Label>(f, "ctrlBottom");
            Func<int, Size> drag = dy => OnUi(() =>
            {
                Cursor.Position = new Point(400, 500);
                Raise(bottom, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Cursor.Position = new Point(400, 500 + dy);
                Raise(bottom, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
                Raise(bottom, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                return f.Size;
            });
            // Dragging up by 150 would give a height of 250, below the minimum, so the size stays
            // 500x400. Dragging up by 50 gives 350, which is allowed.
            Assert.Equal(new Size(500, 400), drag(-150));
            Assert.Equal(new Size(500, 350), drag(-50));
            Close(id);
        }

        [Fact]
        public void NavigationLoadsGoesBackAndForwardAndReloads()
        {
            string second = app.Page("console.log('second page'); console.log('done');");
            app.Run("console.log('first page'); console.log('done');");
            // Each step records the output count first and waits only for lines after it, so a
            // line logged by an earlier load cannot satisfy the wait.
            int from = app.Output.Count;
            app.Exec("JLCef.loadUrlWindow('" + second.Replace("\\", "/") + "')");
            app.Output.WaitFor(from, l => l == "second page");
            // ParentWeb's address must equal the path exactly as app.Page returned it, though it
            // was loaded with forward slashes.
            Assert.Equal(second, CefTools.Form.ParentWeb.Address);
            from = app.Output.Count;
            app.Exec("JLCef.back()");
            app.Output.WaitFor(from, l => l == "first page");
            from = app.Output.Count;
            app.Exec("JLCef.forward()");
            app.Output.WaitFor(from, l => l == "second page");
            from = app.Output.Count;
            app.Exec("JLCef.refreshWindow(true)");
            app.Output.WaitFor(from, l => l == "second page");
        }

        [Fact]
        public void GoBackWindowButtonsAndF5NavigateItsPage()
        {
            // The Replace puts a JLCef.getCurFormID() call into the script, so the first page logs
            // its own form id.
            int id = OpenChild("newGoBackWindow", "{}", "console.log('goback page ' + location_marker);".Replace("location_marker", "JLCef.getCurFormID()"));
            GoBackForm f = (GoBackForm)CefTools.Form.ChildrenForms[id];
            ChromiumWebBrowser web = f.GetWebInstance();
            // The next page enables F5 and binds a shortcut callback that logs the ctrl, shift and
            // alt flags and the key code.
            string next = app.Page("console.log('next page'); JLCef.setF5KeyEnabled(true); CefKeyBoardHander.bindShortCutKey(function (c, s, a, k) { console.log('key ' + c + ' ' + s + ' ' + a + ' ' + k); });");
            int from = app.Output.Count;
            app.Main.Invoke(new Action(() => web.Load(next)));
            app.Output.WaitFor(from, l => l == "next page");
            from = app.Output.Count;
            // Clicking the back picture box returns to the first page, which must then leave the
            // forward box enabled.
            app.Main.Invoke(new Action(() => Raise(Field<PictureBox>(f, "pictureBoxBtn_Back"), "OnClick", EventArgs.Empty)));
            app.Output.WaitFor(from, l => l == "goback page " + id);
            Assert.True(OnUi(() => Field<PictureBox>(f, "pictureBoxBtn_Forward").Enabled));
            from = app.Output.Count;
            app.Main.Invoke(new Action(() => Raise(Field<PictureBox>(f, "pictureBoxBtn_Forward"), "OnClick", EventArgs.Empty)));
            app.Output.WaitFor(from, l => l == "next page");
            from = app.Output.Count;
            app.Main.Invoke(new Action(() =>
            {
                bool shortcut = false;
                // Raw key-downs go straight to the browser's keyboard handler. 75 with Control
                // must reach the bound shortcut as 'key true false false 75', and 116 is the F5
                // key code, which must reload the page.
                web.KeyboardHandler.OnPreKeyEvent(web, web, KeyType.RawKeyDown, 75, 0, CefEventFlags.ControlDown, false, ref shortcut);
                web.KeyboardHandler.OnPreKeyEvent(web, web, KeyType.RawKeyDown, 116, 0, CefEventFlags.None, false, ref shortcut);
            }));
            List<string> lines = app.Output.WaitFor(from, l => l == "next page");
            Assert.Contains("key true false false 75", lines);
            Close(id);
        }

        [Fact]
        public void ClosingIsCancelledHandedToThePageAndDebounced()
        {
            // The child binds a closing callback, so closing the form must be cancelled and the
            // page told true, leaving the form undisposed.
            int id = OpenChild("newWindow", "{}", "JLCef.bindFormClosingFun(JLCef.getCurFormID(), function (r) { console.log('child closing ' + r); });");
            System.Windows.Forms.Form child = CefTools.Form.ChildrenForms[id];
            int from = app.Output.Count;
            app.Main.Invoke(new Action(() => child.Close()));
            app.Output.WaitFor(from, l => l == "child closing true");
            Assert.False(child.IsDisposed);

            // Closing code bound to form 0 runs in the main page instead of letting the main form
            // close.
            app.Run("JLCef.bindFormClosingCode(0, \"console.log('main closing')\"); console.log('done');");
            from = app.Output.Count;
            // Three Close calls in one UI turn must run the bound code at least once and at most
            // twice. The 300 ms pause lets any extra runs appear before the count is taken.
            app.Main.Invoke(new Action(() => { app.Main.Close(); app.Main.Close(); app.Main.Close(); }));
            app.Output.WaitFor(from, l => l == "main closing");
            System.Threading.Thread.Sleep(300);
            Assert.InRange(app.Output.WaitFor(from, l => true).Count(l => l == "main closing"), 1, 2);
            Assert.True(app.Main.Visible);
            // The binding lives in the static FormClosingCodes, so it is cleared here to keep it
            // from reaching the tests that follow.
            CefTools.Form.FormClosingCodes.Clear();

            // closeWindow from the page closes the child even though its closing callback is still
            // bound.
            Close(id);
            Assert.True(child.IsDisposed);
            Assert.False(CefTools.Form.ChildrenWebs.ContainsKey(id));
        }

        [Fact]
        public void CodeRunsBetweenWindowsAndStorageKeepsValues()
        {
            int id = OpenChild("newWindow", "{}", "JLCef.setFormStorageItem('k', {v: 2});");
            // Setting 'a' twice keeps the last value, a missing key gives null, and
            // getFormStorageItems serialises the store as JSON. The child's 'k' is absent from the
            // main form's items yet readable in the child, so storage is held per form.
            // runParentCode from the child runs in form 0.
            List<string> lines = app.Run(@"
JLCef.setFormStorageItem('a', 1);
JLCef.setFormStorageItem('a', 'one');
console.log('storage ' + JLCef.getFormStorageItem('a') + ' ' + JLCef.getFormStorageItem('none') + ' ' + JLCef.getFormStorageItems());
JLCef.runCode(""console.log('self ' + JLCef.getCurFormID())"");
JLCef.runChildrenCode(" + id + @", ""console.log('child ' + JLCef.getFormStorageItem('k').v); JLCef.runParentCode(\""console.log('parent ' + JLCef.getCurFormID()); console.log('done')\"")"");");
            Assert.Contains("storage one null {\"a\":\"one\"}", lines);
            Assert.Contains("self 0", lines);
            Assert.Contains("child 2", lines);
            Assert.Contains("parent 0", lines);
            Close(id);
        }

        [Fact]
        public void WindowEventsReachBoundFunctionsAndCode()
        {
            // The move-to-other-display binding is removed at once through the id it returned.
            app.Run(@"
JLCef.bindActivateAndDeactivateFormFun(function (on) { console.log('activated ' + on); });
JLCef.bindActivateAndDeactivateFormCodeToForm(""console.log('activation code')"");
JLCef.bindPageAddressChangedFun(function () { console.log('address changed'); });
JLCef.bindNotifyIconClick(function (x) { console.log('tray ' + x); });
var id = JLCef.bindFormMoveToOtherDisplayerFun(function () { console.log('moving'); });
JLCef.unbindFormMoveToOtherDisplayerFun(id);
console.log('done');");
            int from = app.Output.Count;
            app.Main.Invoke(new Action(() =>
            {
                // OnDeactivate is raised directly, so the activation callback gets false and the
                // bound code runs. The tray handler is invoked with null sender and args, and its
                // 'tray false' line ends the wait.
                typeof(System.Windows.Forms.Form).GetMethod("OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Main, new object[] { EventArgs.Empty });
                typeof(CefTools.Form).GetMethod("notifyIcon_MouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Main, new object[] { null, null });
            }));
            List<string> lines = app.Output.WaitFor(from, l => l == "tray false");
            Assert.Contains("activated false", lines);
            Assert.Contains("activation code", lines);
        }
    
        [Fact]
        public void CustomSchemeRefusesAPathThatDoesNotExist()
        {
            int from = app.Output.Count;
            app.Exec("JLCef.loadUrlWindow('local://c/no/such/page.html')");
            app.Output.WaitFor(from, l => l == "Failed to load local://c/no/such/page.html");
        }
    }
}
