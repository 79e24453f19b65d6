// Stand-in for CefSharp, the embedded Chromium browser (a renderer, not served, not rebuilt):
// only the types and members that CefTools calls. Pages are not drawn; their scripts run with
// Jint in CefSharp.WinForms.ChromiumWebBrowser (ChromiumWebBrowser.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser { }

    public interface IFrame { }

    public interface IBrowser
    {
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        bool IsDisposed { get; }
        bool IsPopup { get; }
        void Reload(bool ignoreCache = false);
        void ShowDevTools();
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public interface IJavascriptCallback : IDisposable
    {
        bool CanExecute { get; }
        bool IsDisposed { get; }
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(string url) { Url = url; }
        public string Url { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(string url) { Url = url; }
        public string Url { get; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(string address) { Address = address; }
        public string Address { get; }
    }

    public class TitleChangedEventArgs : EventArgs
    {
        public string Title { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool isLoading)
        {
            Browser = browser;
            IsLoading = isLoading;
        }
        public IBrowser Browser { get; }
        public bool IsLoading { get; }
    }

    public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }

    [Flags]
    public enum CefEventFlags { None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8 }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public interface IDragData
    {
        bool IsFile { get; }
        IList<string> FileNames { get; }
    }

    public struct DraggableRegion { }

    public interface IDragHandler
    {
        bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, Enums.DragOperationsMask mask);
        void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
    }

    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }
    public interface IPopupFeatures { }
    public interface IWindowInfo { }
    public interface IBrowserSettings { }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    // Downloads never start in this stand-in.
    public class DownloadItem
    {
        public string FullPath { get; set; }
        public long TotalBytes { get; set; }
        public int PercentComplete { get; set; }
        public string SuggestedFileName { get; set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback : IDisposable { }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface ICallback : IDisposable
    {
        void Continue();
    }

    public enum CefReturnValue { Cancel, Continue, ContinueAsync }

    public interface IResourceHandler { }

    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType = "text/html", Stream stream = null)
        {
            MimeType = mimeType;
            Stream = stream;
        }

        public string MimeType { get; set; }
        public Stream Stream { get; set; }

        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Continue();
            return CefReturnValue.Continue;
        }

        /// <summary>
        /// Only nine extensions are recognised here (htm, html, js, css, json, txt, png, jpg,
        /// jpeg). Any other extension, such as svg or gif, gives application/octet-stream, whereas
        /// CefSharp maps a long list of extensions to their types.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            switch ((extension ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "htm":
                case "html": return "text/html";
                case "js": return "text/javascript";
                case "css": return "text/css";
                case "json": return "application/json";
                case "txt": return "text/plain";
                case "png": return "image/png";
                case "jpg":
                case "jpeg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();
        public string CachePath { get; set; }
        public void RegisterScheme(CefCustomScheme scheme) { Schemes.Add(scheme); }
    }

    public static class Cef
    {
        internal static CefSettings Settings;
        public static bool IsInitialized { get { return Settings != null; } }

        /// <summary>
        /// This stub only stores the settings, and their schemes are used later when pages are
        /// fetched; it starts no browser process, unlike CefSharp, which starts Chromium here. A
        /// second call returns false and leaves the first settings in place.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            if (Settings != null) return false;
            Settings = settings;
            return true;
        }
    }
}

namespace CefSharp.Enums
{
    [Flags]
    public enum DragOperationsMask : uint { None = 0, Copy = 1, Link = 2, Generic = 4, Private = 8, Move = 16, Delete = 32, Every = uint.MaxValue }
}
