/*
 * Lets page script move, resize and query the host form through user32 calls. Window messages are
 * posted from the form's UI thread after releasing mouse capture, so Windows starts its own move
 * or size loop as if the caption or border had been pressed. The drag and resize helpers build the
 * message arguments and route through SendMessageToSystem, which returns an empty JLResponse once
 * the message is queued. DPI and OS version queries report Windows version numbers, the DPI query
 * through a callback.
 */
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CefTools.CefModel
{
    /// <summary>
    /// win32 api类
    /// </summary>
    internal class JLWin32Api
    {
        System.Windows.Forms.Form form;
        /// <summary>
        /// Win32 hit-test codes, message ids and the system command used to start moves and
        /// resizes.
        /// </summary>
        const int HTCAPTION = 2;
        const int HTTOP = 12;
        const int WM_SYSCOMMAND = 0x0112;
        const int WM_NCLBUTTONDOWN = 0xA1;
        const int SC_MOVE = 0xF010;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();



        public JLWin32Api(System.Windows.Forms.Form form)
        {
            this.form = form;
        }

        public JLResponse SendMessageToSystem(int command, int wp, int lp)
        {
            form.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Console.WriteLine("SendSysCommand");

                if (!form.Focused)
                {
                    Console.WriteLine("SendSysCommand request focus");
                    form.Focus();
                }

                // Releasing capture hands the pressed mouse button over to the system's move or
                // size loop. PostMessage queues the message and returns without waiting for it.
                ReleaseCapture();
                var wparam = new IntPtr(wp);
                var lparam = new IntPtr(lp);
                PostMessage(form.Handle, command, wparam, lparam);
                Console.WriteLine("SendSysCommand:" + lparam.ToString());
            }));

            return new JLResponse();
        }

        /// <summary>
        /// 拖拽
        /// </summary>
        /// <returns></returns>
        public JLResponse SendDropCmd()
        {
            // WM_SYSCOMMAND with SC_MOVE plus HTCAPTION (0xF012) starts a drag of the whole
            // window.
            return SendMessageToSystem(WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
        }

        /// <summary>
        /// 发送窗口顶部大小调整指令
        /// </summary>
        /// <returns></returns>
        public JLResponse SendTopResizeCmd()
        {
            return SendResizeCmd(HTTOP, 100, 5);
        }

        /// <summary>
        /// 发送窗口调整指令
        /// </summary>
        /// <param name="type"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <returns></returns>
        public JLResponse SendResizeCmd(int type, int X, int Y)
        {
            form.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Console.WriteLine("SendTopResizeCmd");
                var point = new Point(X, Y);
                var windowPoint = form.PointToScreen(point);

                // lParam packs screen coordinates with Y in the high word and X in the low 16
                // bits: X 300 and Y 200 give (200 << 16) | 300 = 13107500. Invoke called from the
                // UI thread runs SendMessageToSystem directly.
                SendMessageToSystem(WM_NCLBUTTONDOWN, type, (windowPoint.Y << 16) | (windowPoint.X & 0xffff));
            }));

            return new JLResponse();
        }


        /// <summary>
        /// 获取当前系统窗口dpi
        /// </summary>
        public void GetScreenDpi(CefSharp.IJavascriptCallback callback)
        {
            // 检查操作系统版本是否支持 GetDpiForWindow
            form.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Version os = Environment.OSVersion.Version;
                // GetDpiForWindow is available from Windows 10 build 14393, and older systems get
                // the default 96. A result of 0 means failure and yields code -1.
                if (os.Major == 10 && os.Build >= 14393)
                {
                    uint dpi = GetDpiForWindow(form.Handle);

                    callback.ExecuteAsync(JLResponse.newInstance(dpi > 0 ? 0 : -1, dpi));
                }
                else
                {
                    callback.ExecuteAsync(JLResponse.newInstance(0, 96));
                }
            }));
        }


        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// 获取操作系统信息
        /// </summary>
        /// <returns></returns>
        public JLResponse getOsInfo()
        {
            Version os = Environment.OSVersion.Version;
            OsInfo osinfo = new OsInfo();
            osinfo.Major = os.Major;
            osinfo.Build = os.Build;

            // The payload is a JSON string holding the major version and build number.
            return JLResponse.newInstance(0, "read success", JsonConvert.SerializeObject(osinfo));
        }

    }

    class OsInfo
    {
        public int Major { get; set; }
        public int Build { get; set; }
    }
}
