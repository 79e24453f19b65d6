using System;
using CefSharp;
using CefSharp.Enums;

namespace CefTools.Tests
{
    public static class ChromiumWebBrowserAccess
    {
        /// <summary>
        /// A file drop on the main window's page, handed to its DragHandler as the browser does.
        /// </summary>
        public static void Drop(CefTools.Form main, IDragData data)
        {
            main.Invoke(new Action(() => CefTools.Form.ParentWeb.DragHandler.OnDragEnter(CefTools.Form.ParentWeb, CefTools.Form.ParentWeb, data, DragOperationsMask.Copy)));
        }
    }
}
