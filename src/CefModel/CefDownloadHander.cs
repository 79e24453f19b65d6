/*
 * Passes browser download events to subscribers and lets each download continue. Before a download
 * starts, the item is logged and OnBeforeDownloadFired is raised. The download then continues
 * under the suggested file name, with a save dialog. Each progress update is logged and passed on
 * through OnDownloadUpdatedFired.
 */
using System;
using CefSharp;
using CefSharp.WinForms;

namespace CefTools.CefModel
{
    class CefDownloadHander : IDownloadHandler
    {
        public event EventHandler<DownloadItem> OnBeforeDownloadFired;
        public event EventHandler<DownloadItem> OnDownloadUpdatedFired;

        public ChromiumWebBrowser web;
        public CefDownloadHander(ChromiumWebBrowser web)
        {
            this.web = web;
        }

        void IDownloadHandler.OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            Console.WriteLine("download.");
            Console.WriteLine(downloadItem.FullPath + "  " + downloadItem.TotalBytes.ToString());
            // Subscribers run before Continue is called, so they see the item before the save
            // dialog opens.
            OnBeforeDownloadFired?.Invoke(this, downloadItem);
            if (!callback.IsDisposed)
            {
                // The using block disposes the callback once Continue returns. The IsDisposed
                // check skips a callback that has already been released.
                using (callback)
                {
                    callback.Continue(downloadItem.SuggestedFileName, showDialog: true);
                }
            }

        }

        void IDownloadHandler.OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            Console.WriteLine(downloadItem);
            Console.WriteLine(downloadItem.FullPath + "  " + downloadItem.TotalBytes.ToString() + "  " + downloadItem.PercentComplete.ToString());
            // The item callback is never used, so subscribers cannot pause or cancel the download
            // through this handler.
            OnDownloadUpdatedFired?.Invoke(this, downloadItem);

        }
    }
}
