/*
 * Records the file paths of a file drag entering the browser on the shared JLCef instance. The
 * drag itself is not blocked. The other drag callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using CefSharp;
using System.Windows.Forms;
using CefSharp.WinForms;
using CefSharp.Enums;
using System.Linq;

namespace CefTools.CefModel
{
    class CefDragHandler : IDragHandler
    {

        public ChromiumWebBrowser web;
        public System.Windows.Forms.Form form;
        JLCef jLCef;
        public CefDragHandler(ChromiumWebBrowser web, System.Windows.Forms.Form form, JLCef jLCef)
        {
            this.web = web;
            this.form = form;
            this.jLCef = jLCef;
        }

        public bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, DragOperationsMask mask)
        {
            // Only drags that carry files update the stored list. A text or link drag leaves the
            // previous CurrentDrapFiles value in place.
            if (dragData.IsFile)
            {
                Console.WriteLine("dragData.FileName:"+ dragData.FileNames[0]);
                string[] files = dragData.FileNames.ToArray();
                

                // The copied array replaces any earlier drag's list, so only the most recent file
                // drag is kept.
                jLCef.CurrentDrapFiles = files;

                // Both branches return false, which lets CEF carry on with its default drag
                // handling.
                return false;
            }
            return false;
        }

        public void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
        {

        }

		public void bindDragEvent(IJavascriptCallback callback)
        {

        }
    }
}
