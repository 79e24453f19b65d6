/*
 * Opens pages that request a popup in this application's own PopupForm instead of a native CEF
 * popup window. Closing the browser and its create and close notifications keep CEF's default
 * behaviour. A new form is built and shown on the UI thread of the owning form, and it takes a
 * free ID from a shared counter.
 */
using CefSharp;
using System.Windows.Forms;

namespace CefTools.CefModel
{
    class CefLifespanHandler : ILifeSpanHandler
    {
        public System.Windows.Forms.Form form;

        public CefLifespanHandler(System.Windows.Forms.Form form)
        {
            this.form = form;
        }

        bool ILifeSpanHandler.DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // Returning false lets CEF close the browser normally.
            return false;
        }

        void ILifeSpanHandler.OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        void ILifeSpanHandler.OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // Invoke runs the form creation on the thread that owns form and blocks until it has
            // finished.
            form.Invoke((MethodInvoker)delegate {
                PopupForm popupForm = new PopupForm(targetUrl);
                int i = Form.ParentForm.SonFormID;
                // Skips IDs that a child browser already uses. For example, if SonFormID is 3 and
                // keys 3 and 4 are taken, the popup gets 5 and the counter moves to 6.
                while (Form.ChildrenWebs.ContainsKey(i))
                {
                    i++;
                }
                Form.ParentForm.SonFormID = i + 1;
                popupForm.FormID = i;
                popupForm.Show();
            });
            newBrowser = null;

            // Returning true cancels CEF's own popup, so newBrowser stays null and only the
            // PopupForm shows the page.
            return true;
        }
    }
}
