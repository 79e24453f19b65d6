// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: draws nothing of the page; loads it, runs
// its <script> blocks with Jint on the control's UI thread and exposes the registered objects
// as globals, converting values between JavaScript and .NET.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace CefSharp.WinForms
{
    public class JavascriptObjectRepository
    {
        internal readonly Dictionary<string, object> Objects = new Dictionary<string, object>();

        /// <summary>
        /// Here isAsync is ignored, and registering a name again replaces the earlier object,
        /// whereas CefSharp throws on a duplicate name. Objects only reach a page when its engine
        /// is built at the next load, and every page gets them as globals without first binding
        /// them, unlike CefSharp, where the page binds objects itself.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false)
        {
            Objects[name] = objectToBind;
        }
    }

    public class ChromiumWebBrowser : Control, IWebBrowser, IBrowser
    {
        private readonly List<string> history = new List<string>();
        private int historyIndex = -1;
        private string pendingUrl;
        private Engine engine;
        private readonly Dictionary<int, Timer> timers = new Dictionary<int, Timer>();
        private int timerId;
        private readonly Queue<Action> pending = new Queue<Action>();
        internal int Generation;

        public ChromiumWebBrowser()
        {
            SetStyle(ControlStyles.Selectable, true);
            BackColor = System.Drawing.Color.White;
            TabStop = true;
            AllowDrop = true;
        }

        public bool ActivateBrowserOnCreation { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IDragHandler DragHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public string Address { get; private set; }
        public double ZoomLevel { get; private set; }
        public bool CanGoBack { get { return historyIndex > 0; } }
        public bool CanGoForward { get { return historyIndex < history.Count - 1; } }
        public bool IsPopup { get { return false; } }

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        public void Load(string url)
        {
            Navigate(url, true);
        }

        public void Reload(bool ignoreCache = false)
        {
            if (historyIndex >= 0) Navigate(history[historyIndex], false);
        }

        public void Back()
        {
            if (CanGoBack) Navigate(history[--historyIndex], false);
        }

        public void Forward()
        {
            if (CanGoForward) Navigate(history[++historyIndex], false);
        }

        /// <summary>
        /// Only stores the level and scales nothing, unlike CefSharp, which zooms the page.
        /// </summary>
        public void SetZoomLevel(double zoomLevel)
        {
            ZoomLevel = zoomLevel;
        }

        /// <summary>
        /// Writes the address to the console instead of opening a DevTools window as CefSharp does.
        /// </summary>
        public void ShowDevTools()
        {
            Console.WriteLine("DevTools: " + Address);
        }

        public void ExecuteScriptAsync(string code)
        {
            RunOnUi(() => Run(code));
        }

        private void Navigate(string url, bool addToHistory)
        {
            if (addToHistory)
            {
                url = Resolve(url);
                if (historyIndex < history.Count - 1) history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                history.Add(url);
                historyIndex = history.Count - 1;
            }
            if (!IsHandleCreated)
            {
                pendingUrl = history[historyIndex];
                return;
            }
            string target = history[historyIndex];
            BeginInvoke(new Action(() => LoadPage(target)));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (pendingUrl != null)
            {
                string url = pendingUrl;
                pendingUrl = null;
                BeginInvoke(new Action(() => LoadPage(url)));
            }
        }

        // A relative address is taken from the current page's folder.
        private string Resolve(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Contains("://") || Path.IsPathRooted(url) || Address == null) return url;
            if (Address.Contains("://") && !Address.StartsWith("file://")) return new Uri(new Uri(Address), url).ToString();
            string current = Address.StartsWith("file://") ? new Uri(Address).LocalPath : Address;
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(current), url));
        }

        private void LoadPage(string url)
        {
            Generation++;
            foreach (Timer t in timers.Values) t.Dispose();
            timers.Clear();
            Address = url;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(this, true));
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(url));
            AddressChanged?.Invoke(this, new AddressChangedEventArgs(url));
            string html = Fetch(url);
            engine = NewEngine();
            if (html != null)
            {
                Match title = Regex.Match(html, @"<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (title.Success) TitleChanged?.Invoke(this, new TitleChangedEventArgs { Title = title.Groups[1].Value });
                foreach (Match m in Regex.Matches(html, @"<script\b([^>]*)>(.*?)</script\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    Match src = Regex.Match(m.Groups[1].Value, @"src\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
                    Run(src.Success ? Fetch(Resolve(src.Groups[1].Value)) : m.Groups[2].Value);
                }
            }
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(url));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(this, false));
        }

        /// <summary>
        /// Unless a custom scheme is registered for it, any address is read as a file path. An http
        /// or https page therefore fails, is logged and gives null, where CefSharp would fetch it
        /// over the network. A registered handler runs synchronously here, and it must have set
        /// Stream when ProcessRequestAsync returns Continue.
        /// </summary>
        private string Fetch(string url)
        {
            try
            {
                int sep = url.IndexOf("://", StringComparison.Ordinal);
                string scheme = sep > 0 ? url.Substring(0, sep) : "file";
                CefCustomScheme custom = Cef.Settings?.Schemes.FirstOrDefault(s => string.Equals(s.SchemeName, scheme, StringComparison.OrdinalIgnoreCase));
                if (custom != null)
                {
                    Request request = new Request(url);
                    ResourceHandler handler = custom.SchemeHandlerFactory.Create(this, null, scheme, request) as ResourceHandler;
                    if (handler == null || handler.ProcessRequestAsync(request, new Callback()) != CefReturnValue.Continue || handler.Stream == null)
                    {
                        Console.WriteLine("Failed to load " + url);
                        return null;
                    }
                    using (StreamReader reader = new StreamReader(handler.Stream, Encoding.UTF8)) return reader.ReadToEnd();
                }
                return File.ReadAllText(scheme == "file" && sep > 0 ? new Uri(url).LocalPath : url, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to load " + url + ": " + e.Message);
                return null;
            }
        }

        private Engine NewEngine()
        {
            Engine e = new Engine(options => options.CatchClrExceptions());
            ObjectInstance console = new JsObject(e);
            console.Set("log", new ClrFunction(e, "log", (self, args) => Log(args)));
            console.Set("error", new ClrFunction(e, "error", (self, args) => Log(args)));
            e.SetValue("console", console);
            e.SetValue("window", e.Global);
            // In this stub, window.open only passes the resolved address to the LifeSpanHandler's
            // OnBeforePopup, ignores its answer, opens nothing and always returns null. In a
            // browser, by contrast, a window opens unless the handler cancels it.
            e.SetValue("open", new ClrFunction(e, "open", (self, args) =>
            {
                bool noJavascriptAccess = false;
                LifeSpanHandler?.OnBeforePopup(this, this, null, Resolve(args.Length > 0 ? args[0].ToString() : ""), "", WindowOpenDisposition.NewPopup, true, null, null, null, ref noJavascriptAccess, out IWebBrowser newBrowser);
                return JsValue.Null;
            }));
            e.SetValue("setTimeout", new ClrFunction(e, "setTimeout", (self, args) => SetTimeout(args)));
            e.SetValue("clearTimeout", new ClrFunction(e, "clearTimeout", (self, args) =>
            {
                int id = args.Length > 0 && args[0].IsNumber() ? (int)args[0].AsNumber() : 0;
                if (timers.TryGetValue(id, out Timer t)) { t.Dispose(); timers.Remove(id); }
                return JsValue.Undefined;
            }));
            foreach (KeyValuePair<string, object> bound in JavascriptObjectRepository.Objects)
            {
                e.SetValue(bound.Key, Bind(e, bound.Value));
            }
            return e;
        }

        /// <summary>
        /// Accepts only a function as the first argument and drops any arguments after the delay,
        /// whereas browsers also take a code string and pass the extra arguments on to the
        /// function.
        /// </summary>
        private JsValue SetTimeout(JsValue[] args)
        {
            if (args.Length == 0 || !(args[0] is Function)) return JsValue.Undefined;
            JsValue fn = args[0];
            int id = ++timerId;
            int generation = Generation;
            Timer timer = new Timer { Interval = Math.Max(1, args.Length > 1 && args[1].IsNumber() ? (int)args[1].AsNumber() : 0) };
            timer.Tick += (s, a) =>
            {
                timer.Dispose();
                timers.Remove(id);
                if (generation == Generation) Call(fn, new JsValue[0]);
            };
            timers[id] = timer;
            timer.Start();
            return id;
        }

        private JsValue Log(JsValue[] args)
        {
            Console.WriteLine(string.Join(" ", args.Select(Describe)));
            Console.Out.Flush();
            return JsValue.Undefined;
        }

        private string Describe(JsValue v)
        {
            if (v.IsString()) return v.AsString();
            if (v.IsObject() && !(v is Function))
            {
                JsValue json = new Jint.Native.Json.JsonSerializer(engine).Serialize(v);
                if (!json.IsUndefined()) return json.ToString();
            }
            return v.ToString();
        }

        private void Run(string code)
        {
            if (code == null || engine == null) return;
            try
            {
                engine.Execute(code);
            }
            catch (Exception e)
            {
                Console.WriteLine("Uncaught " + e.Message);
            }
        }

        internal JsValue Call(JsValue fn, JsValue[] args)
        {
            try
            {
                return engine.Invoke(fn, JsValue.Undefined, args);
            }
            catch (Exception e)
            {
                Console.WriteLine("Uncaught " + e.Message);
                return JsValue.Undefined;
            }
        }

        internal Task<T> RunOnUi<T>(Func<T> action)
        {
            TaskCompletionSource<T> done = new TaskCompletionSource<T>();
            Action run = () =>
            {
                try { done.SetResult(action()); }
                catch (Exception e) { done.SetException(e); }
            };
            if (IsDisposed || !IsHandleCreated) done.SetException(new InvalidOperationException("browser is not ready"));
            else
            {
                lock (pending) pending.Enqueue(run);
                BeginInvoke(new Action(RunNext));
            }
            return done.Task;
        }

        // Mono's BeginInvoke does not keep the order of its calls: each runs the oldest pending action.
        private void RunNext()
        {
            Action next;
            lock (pending) next = pending.Dequeue();
            next();
        }

        private void RunOnUi(Action action)
        {
            RunOnUi(() => { action(); return true; });
        }

        // A registered .NET object as a page sees it: one function per public method name.
        private ObjectInstance Bind(Engine e, object target)
        {
            ObjectInstance obj = new JsObject(e);
            foreach (IGrouping<string, MethodInfo> group in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.DeclaringType != typeof(object) && !m.IsSpecialName).GroupBy(m => m.Name))
            {
                MethodInfo[] overloads = group.ToArray();
                obj.Set(group.Key, new ClrFunction(e, group.Key, (self, args) => Invoke(target, overloads, args)));
            }
            return obj;
        }

        private JsValue Invoke(object target, MethodInfo[] overloads, JsValue[] args)
        {
            MethodInfo method = overloads.Where(m => m.GetParameters().Length >= args.Length
                    && m.GetParameters().Count(p => !p.IsOptional) <= args.Length)
                .OrderBy(m => m.GetParameters().Length).FirstOrDefault() ?? overloads[0];
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (i < args.Length) values[i] = ToClr(args[i], type);
                else if (parameters[i].IsOptional) values[i] = parameters[i].DefaultValue;
                else values[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            try
            {
                return ToJs(method.Invoke(target, values), 0);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        internal object ToClr(JsValue v, Type type)
        {
            object value;
            if (v.IsNull() || v.IsUndefined()) value = null;
            else if (v.IsBoolean()) value = v.AsBoolean();
            else if (v.IsString()) value = v.AsString();
            else if (v.IsNumber())
            {
                double d = v.AsNumber();
                value = d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? (object)(int)d : d;
            }
            else if (v is Function) value = new JavascriptCallback(this, v);
            else if (v.IsArray())
            {
                JsArray array = v.AsArray();
                if (type == typeof(byte[]))
                {
                    byte[] bytes = new byte[array.Length];
                    for (uint i = 0; i < array.Length; i++) bytes[i] = Convert.ToByte(array[i].AsNumber());
                    return bytes;
                }
                object[] items = new object[array.Length];
                for (uint i = 0; i < array.Length; i++) items[i] = ToClr(array[i], typeof(object));
                value = items;
            }
            else if (v.IsObject())
            {
                ObjectInstance o = v.AsObject();
                Dictionary<string, object> dic = new Dictionary<string, object>();
                foreach (JsValue key in o.GetOwnPropertyKeys(Types.String)) dic[key.ToString()] = ToClr(o.Get(key), typeof(object));
                value = dic;
            }
            else value = v.ToString();
            if (value == null || type == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return Enum.ToObject(type, value);
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }

        internal JsValue ToJs(object value, int depth)
        {
            if (value == null) return JsValue.Null;
            if (value is JsValue js) return js;
            if (value is string s) return s;
            if (value is bool b) return b;
            if (value is char c) return c.ToString();
            if (value is Enum) return Convert.ToDouble(value);
            if (value.GetType().IsPrimitive || value is decimal) return Convert.ToDouble(value);
            if (depth > 8) return value.ToString();
            if (value is DateTime || value is Type || value is Delegate) return value.ToString();
            if (value is IDictionary dictionary)
            {
                ObjectInstance o = new JsObject(engine);
                foreach (DictionaryEntry entry in dictionary) o.Set(entry.Key.ToString(), ToJs(entry.Value, depth + 1));
                return o;
            }
            if (value is IEnumerable list)
            {
                return new JsArray(engine, list.Cast<object>().Select(item => ToJs(item, depth + 1)).ToArray());
            }
            ObjectInstance obj = new JsObject(engine);
            foreach (PropertyInfo p in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
            {
                obj.Set(p.Name, ToJs(p.GetValue(value), depth + 1));
            }
            return obj;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            e.Handled = Key(KeyType.RawKeyDown, e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            e.Handled = Key(KeyType.KeyUp, e);
        }

        /// <summary>
        /// Every press and release reaches OnPreKeyEvent only, as RawKeyDown or KeyUp. Here
        /// OnKeyEvent and Char events are never raised, and isKeyboardShortcut is not read back.
        /// CEF, by contrast, follows an unhandled OnPreKeyEvent with OnKeyEvent and sends Char
        /// events for typed text.
        /// </summary>
        private bool Key(KeyType type, KeyEventArgs e)
        {
            if (KeyboardHandler == null) return false;
            CefEventFlags flags = (e.Shift ? CefEventFlags.ShiftDown : 0) | (e.Control ? CefEventFlags.ControlDown : 0) | (e.Alt ? CefEventFlags.AltDown : 0);
            bool isKeyboardShortcut = false;
            return KeyboardHandler.OnPreKeyEvent(this, this, type, (int)e.KeyCode, e.KeyValue, flags, e.Alt, ref isKeyboardShortcut);
        }

        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            if (drgevent.Data.GetData(DataFormats.FileDrop) is string[] files && DragHandler != null
                && !DragHandler.OnDragEnter(this, this, new DragData(files), Enums.DragOperationsMask.Copy))
            {
                drgevent.Effect = DragDropEffects.Copy;
            }
        }

        private class Request : IRequest
        {
            public Request(string url) { Url = url; }
            public string Url { get; }
        }

        private class Callback : ICallback
        {
            public void Continue() { }
            public void Dispose() { }
        }

        private class DragData : IDragData
        {
            public DragData(string[] files) { FileNames = files; }
            public bool IsFile { get { return true; } }
            public IList<string> FileNames { get; }
        }
    }

    // A page's function handed to .NET; it runs on the page's UI thread while that page is shown.
    internal class JavascriptCallback : IJavascriptCallback
    {
        private readonly ChromiumWebBrowser browser;
        private readonly JsValue function;
        private readonly int generation;

        public JavascriptCallback(ChromiumWebBrowser browser, JsValue function)
        {
            this.browser = browser;
            this.function = function;
            generation = browser.Generation;
        }

        public bool IsDisposed { get; private set; }
        public bool CanExecute { get { return !IsDisposed && !browser.IsDisposed && browser.Generation == generation; } }

        public Task<JavascriptResponse> ExecuteAsync(params object[] parms)
        {
            if (!CanExecute) return Task.FromResult(new JavascriptResponse { Success = false, Message = "callback is no longer executable" });
            return browser.RunOnUi(() =>
            {
                if (!CanExecute) return new JavascriptResponse { Success = false, Message = "callback is no longer executable" };
                JsValue result = browser.Call(function, (parms ?? new object[] { null }).Select(p => browser.ToJs(p, 0)).ToArray());
                return new JavascriptResponse { Success = true, Result = browser.ToClr(result, typeof(object)) };
            });
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
