/*
 * Starts the application as a single instance. Main installs error handlers that show formatted
 * message boxes, then checkexist looks for another running copy of the same executable. If one is
 * found, its window, located by the configured AppName title, is sent the third command-line
 * argument through WM_COPYDATA, and this process returns without showing a form. Otherwise
 * CefTools.Form is run with the arguments.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CefTools
{
    static class Program
    {

        /// <summary>
        /// WM_COPYDATA is the standard Windows message for handing a data block to another process;
        /// OPEN_PROJECT travels in its wParam.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        public const int OPEN_PROJECT = 10000;

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll ", SetLastError = true)]
        static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("User32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        [STAThread]
        static void Main(string[] args)
        {
            // Set the unhandled exception mode to force all Windows Forms errors to go through
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Handlers are attached before the instance check, so errors raised there are reported
            // too.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            if (checkexist(args))
            {
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CefTools.Form(args));
        }
       
        /// <summary>
        /// 判断软件是否已经启动了
        /// 若启动了则发送消息把窗口激活
        /// 并发送命令传递数据
        /// </summary>
        /// <param name="args">命令行参数</param>
        /// <returns></returns>
        private static bool checkexist(string[] args)
        {
            string title = ConfigurationManager.AppSettings["AppName"];
            Process currentProcess = Process.GetCurrentProcess();//当前进程
            string currentPath = currentProcess.MainModule.FileName;
            // ".vshost" is removed so that a debugger-hosted process name matches the plain
            // executable name.
            Process[] processList = Process.GetProcessesByName(currentProcess.ProcessName.Replace(".vshost", string.Empty));
            if (processList.Length < 1)//如果不存在实例则不处理
            {
                return false;
            }
            bool ret = false;
            string openFileName = "";
            // Only the third argument is forwarded; with fewer than three arguments, an empty
            // string is sent.
            if (args.Length >= 3)
            {
                openFileName = args[2];
            }
            foreach (Process process in processList)//把我们要启动的那个程序在这里过滤掉，否则会影响判断
            {
                // Only other processes running the exact same executable path count as an existing
                // instance.
                if (process.Id == currentProcess.Id)
                {
                    Console.WriteLine("same process  instanch :" + process.MainModule.FileName);
                    continue;
                }
                if (process.MainModule.FileName != currentPath)
                {
                    Console.WriteLine("not same process  :" + process.MainModule.FileName,currentProcess.MainModule.FileName);
                    continue;
                }
                // The target window is found by its title rather than through the process object.
                IntPtr handal = FindWindow(null, title);
                if (handal != IntPtr.Zero)
                {
                    ret = true;
                    SendMessage(handal, 0x1000, 0, 0);
                    string cmdText = openFileName;
                    int len = Encoding.Default.GetBytes(cmdText).Length;
                    COPYDATASTRUCT copyData;
                    copyData.dwData = (IntPtr)0;
                    // cbData counts the string bytes plus the null terminator added when lpData is
                    // marshaled as an ANSI string, so "x.proj" gives 6 + 1 = 7.
                    copyData.cbData = len + 1;
                    copyData.lpData = cmdText;

                    //已经有一个实例在运行，那么就发送该消息
         
                    SendMessage(handal, WM_COPYDATA, OPEN_PROJECT, ref copyData);
             
                }
            }
            return ret;
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            MessageBox.Show(GetExceptionMsg(e.Exception, e.ToString()), "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // When ExceptionObject is not an Exception, GetExceptionMsg falls back to the event
            // args text.
            MessageBox.Show(GetExceptionMsg(e.ExceptionObject as Exception, e.ToString()), "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      
        /// <summary>
        /// Builds a block with the time plus the exception type, message and stack trace, or the
        /// fallback text when no exception is given.
        /// </summary>
        private static string GetExceptionMsg(Exception ex, string backStr)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("****************************异常文本****************************");
            sb.AppendLine("【出现时间】：" + DateTime.Now.ToString());
            if (ex != null)
            {
                sb.AppendLine("【异常类型】：" + ex.GetType().Name);
                sb.AppendLine("【异常信息】：" + ex.Message);
                sb.AppendLine("【堆栈调用】：" + ex.StackTrace);
            }
            else
            {
                sb.AppendLine("【未处理异常】：" + backStr);
            }
            sb.AppendLine("***************************************************************");
            return sb.ToString();
        }

        /// <summary>
        /// Field order and types mirror the Win32 COPYDATASTRUCT, because SendMessage passes it by
        /// reference to the receiving window.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

    }
}
