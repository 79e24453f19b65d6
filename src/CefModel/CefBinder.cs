/*
 * Wires one browser control to the window that hosts it. It creates the page-facing objects and
 * registers each under a fixed global name so page scripts can call into .NET. It then installs
 * the keyboard, drag, popup and download handlers on the same control. Finally it returns the
 * serial port object so the caller can keep working with the port that pages also use.
 */
using CefSharp.WinForms;

namespace CefTools.CefModel
{
    /// <summary>
    /// 三个窗体共用：向浏览器注册页面可调用的对象，并设置浏览器的处理器
    /// </summary>
    static class CefBinder
    {
        public static JLSerialPort Bind(ChromiumWebBrowser web, System.Windows.Forms.Form form, JLCef cef)
        {
            // The serial port object is held in a local because the same instance is both
            // registered for pages and returned to the caller.
            JLSerialPort serialPort = new JLSerialPort(web);
            // One keyboard handler instance serves two roles: it is exposed to pages as
            // CefKeyBoardHander and also installed as the control's KeyboardHandler below.
            CefKeyBoardHander keyBoardHander = new CefKeyBoardHander(web);
            web.JavascriptObjectRepository.Register("JLCef", cef, false);
            web.JavascriptObjectRepository.Register("JLSerialPort", serialPort, false);
            web.JavascriptObjectRepository.Register("JLProcess", new JLProcess(web), false);
            web.JavascriptObjectRepository.Register("JLMedia", new JLMedia(web), false);
            web.JavascriptObjectRepository.Register("JLCodec", new JLCodec(web), false);
            web.JavascriptObjectRepository.Register("JLUtils", new JLUtils(web, form), false);
            web.JavascriptObjectRepository.Register("JLWin32Api", new JLWin32Api(form), false);
            web.JavascriptObjectRepository.Register("JLUsb", new JLUsb(), false);
            web.JavascriptObjectRepository.Register("JLMessage", new JLMessage(), false);
            web.JavascriptObjectRepository.Register("CefKeyBoardHander", keyBoardHander, false);
            web.KeyboardHandler = keyBoardHander;
            web.DragHandler = new CefDragHandler(web, form, cef);
            web.LifeSpanHandler = new CefLifespanHandler(form);
            web.DownloadHandler = new CefDownloadHander(web);
            return serialPort;
        }
    }
}
