/*
 * Intercepts key presses for one ChromiumWebBrowser before the page sees them. On key-down it
 * reloads on F5 or opens DevTools on F12 when the owning form allows it. Every press except Shift,
 * Ctrl and Alt on their own is passed with its modifier state to a JavaScript function bound
 * through bindShortCutKey. The F5 and F12 permissions come from the shared Form registry: the
 * parent form for the main browser, or the child form that owns this browser.
 */
using CefSharp;
using CefSharp.WinForms;
using System.IO;
using System.Linq;

namespace CefTools.CefModel
{
    class CefKeyBoardHander : IKeyboardHandler
    {
        public ChromiumWebBrowser web;
        /// <summary>
        /// Null until bindShortCutKey is called; until then presses are not forwarded.
        /// </summary>
        private IJavascriptCallback shortcutFunctionName;
        public CefKeyBoardHander(ChromiumWebBrowser web)
        {
            this.web = web;
        }
        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            return true;
        }

        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)

        {
            // Only an exact match counts: with Alt alone held, the press is consumed here before
            // any handling below, while Alt with Ctrl or Shift goes on.
            if (modifiers==CefEventFlags.AltDown)
            {
                return true;
            }
            // 116 and 123 are the Windows virtual-key codes of F5 and F12; only RawKeyDown acts,
            // so the later events of the same press do not repeat it.
            if (windowsKeyCode == 116 && type == KeyType.RawKeyDown && GetF5KeyEnabled())
            {
                // Resets the working directory before reloading; the JLProcess start methods take
                // their default workspace from the current directory.
                Directory.SetCurrentDirectory(Form.SYSTEM_PATH);
                browser.Reload();
            }
            else if (windowsKeyCode == 123 && type == KeyType.RawKeyDown && GetF12KeyEnable())
            {
                browser.ShowDevTools();
            }
            if (type == KeyType.RawKeyDown)
            {
                switch (windowsKeyCode)
                {
                    // 16, 17 and 18 are Shift, Ctrl and Alt pressed alone. F5 and F12 fall through
                    // to default, so the page sees them too.
                    case 16:
                    case 17:
                    case 18:
                        break;
                    default:
                        bool ctrl = modifiers.HasFlag(CefEventFlags.ControlDown);
                        bool shift = modifiers.HasFlag(CefEventFlags.ShiftDown);
                        bool alt = modifiers.HasFlag(CefEventFlags.AltDown);
                        if (shortcutFunctionName != null)
                        {
                            // Not awaited; e.g. Ctrl+S arrives as (true, false, false, 83).
                            if (shortcutFunctionName.CanExecute && !shortcutFunctionName.IsDisposed)shortcutFunctionName.ExecuteAsync(ctrl, shift, alt, windowsKeyCode);
                        }
                        break;
                }
            }

            return false;
        }



        /// <summary>
        /// 绑定快捷键
        /// </summary>
        /// <param name="callback"></param>
        public void bindShortCutKey(IJavascriptCallback callback)
        {
            shortcutFunctionName = callback;
        }

        /// <summary>
        /// 获取F5是否可用
        /// </summary>
        /// <returns></returns>
        private bool GetF5KeyEnabled()
        {
            if (Form.ParentWeb == web)
            {
                return Form.ParentForm.IsEnableF5;
            }
            else
            {
                // Matches this browser by reference in ChildrenWebs and reads the form under the
                // same key in ChildrenForms, which must hold that key; the first PopupForm or
                // GoBackForm found decides.
                foreach(var chromiumWebBrowser in Form.ChildrenWebs.Where(chromiumWebBrowser => chromiumWebBrowser.Value == web))
                {
                    var targetForm = Form.ChildrenForms[chromiumWebBrowser.Key];
                    if (targetForm is PopupForm)
                    {
                        PopupForm popupForm = targetForm as PopupForm;
                        return popupForm.IsEnableF5;
                    }
                    else if (targetForm is GoBackForm)
                    {
                        GoBackForm goBackForm = targetForm as GoBackForm;
                        return goBackForm.IsEnableF5;
                    }
                }
                ///遍历集合  根据chromiumWebBrowser查找子窗口
                return true;
            }
        }
        /// <summary>
        /// 获取F12是否可用
        /// </summary>
        /// <returns></returns>
        private bool GetF12KeyEnable()
        {
            // Same lookup as GetF5KeyEnabled, reading IsEnableF12; an unmatched browser also
            // defaults to enabled.
            if (Form.ParentWeb == web)
            {
                return Form.ParentForm.IsEnableF12;
            }
            else
            {
                foreach(var chromiumWebBrowser in Form.ChildrenWebs.Where(chromiumWebBrowser => chromiumWebBrowser.Value == web))
                {
                    var targetForm = Form.ChildrenForms[chromiumWebBrowser.Key];
                    if (targetForm is PopupForm)
                    {
                        PopupForm popupForm = targetForm as PopupForm;
                        return popupForm.IsEnableF12;
                    }
                    else if (targetForm is GoBackForm)
                    {
                        GoBackForm goBackForm = targetForm as GoBackForm;
                        return goBackForm.IsEnableF12;
                    }
                }
                ///遍历集合  根据chromiumWebBrowser查找子窗口
                return true;
            }
        }

    }
}
