/*
 * Lets page JavaScript launch and stop external programs, feed them input, play or inspect WAV
 * files and recode strings, answering through CefSharp callbacks and JLResponse objects.
 * startProcess sends output to the functions set by the bind methods, while startProcessAsync and
 * startProcessShell send everything to a per-call callback tagged procId, output, warning, error,
 * exited or exception. Processes from startProcess and startProcessAsync are registered by id in
 * the shared Form.RunningProcesses, where the stop methods find them; shells live in the private
 * shells map for writeProcessShell and stopProcessShell. With a timeout, startProcessAsync adds a
 * one-second timer to processTimeouts that each output line resets and that kills the process once
 * the count reaches zero. Each start appends the workspace to PATH only around Start.
 */
using CefSharp;
using CefSharp.WinForms;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace CefTools.CefModel
{
    class JLProcess
    {
        public ChromiumWebBrowser web;
        /// <summary>
        /// Set by the bind methods and read only by the Process_ handlers that startProcess
        /// attaches; null until bound, and skipped while null. They are shared, so output from
        /// several processes started by startProcess reaches the same functions.
        /// </summary>
        private IJavascriptCallback exitedFunctionName;
        private IJavascriptCallback errorFunctionName;
        private IJavascriptCallback warningFunctionName;
        private IJavascriptCallback outputFunctionName;
        /// <summary>
        /// Keyed by the Process instance; an entry exists only for a startProcessAsync call with
        /// timeout above 0, from after its input is written until it exits or times out.
        /// </summary>
        private ConcurrentDictionary<Process, ProcessTimeout> processTimeouts = new ConcurrentDictionary<Process, ProcessTimeout>();
        /// <summary>
        /// Processes from startProcessShell by OS id, so later calls can write to or kill them; the
        /// Exited handler removes each entry.
        /// </summary>
        private ConcurrentDictionary<int, Process> shells = new ConcurrentDictionary<int, Process>();
        public JLProcess(ChromiumWebBrowser web)
        {
            this.web = web;
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <returns></returns>
        public int getCodePage()
        {
            // Code page of Encoding.Default, the encoding the start methods use for output when
            // the options carry no encoding key.
            return Encoding.Default.CodePage;
        }

        /// <summary>
        /// 开启进程
        /// </summary>
        /// <param name="dic"></param>
        public void startProcess(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            String workspace = Directory.GetCurrentDirectory(); ;
            Console.WriteLine(workspace);
            String execute ="";
            String args = "";
            String cmd = "";
            Encoding encoding = Encoding.Default;
            var cmdList = new List<string>();

            if (dic.ContainsKey("workspace"))
            {
                workspace = dic["workspace"].ToString();
            }
            if (dic.ContainsKey("execute"))
            {
                execute = dic["execute"].ToString();
            }
            if (dic.ContainsKey("args"))
            {
                args = dic["args"].ToString();
            }
            if (dic.ContainsKey("cmdList"))
            {              
                foreach (var s in (object[])dic["cmdList"])
                {
                    cmdList.Add(s.ToString());
                }
            }
            if (dic.ContainsKey("cmd"))
            {
                cmd = dic["cmd"].ToString();
            }
            if (dic.ContainsKey("encoding"))
            {
                string encodingString = dic["encoding"].ToString();
                encoding = Encoding.GetEncoding(encodingString);
            }
            Directory.GetCurrentDirectory();
            // The work runs on a pool thread and the method returns at once; callback then gets a
            // procId response and true once all input is written, or an exception response.
            // Output, errors and exit go only to the bound functions.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    Process process = new Process();
                    process.StartInfo.FileName = execute;
                    process.StartInfo.Arguments = args;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;  //不创建进程窗口
                    process.StartInfo.RedirectStandardOutput = true;//重定向标准输出  
                    process.StartInfo.RedirectStandardError = true; //重定向错误输出  
                    process.StartInfo.RedirectStandardInput = true; //接受来自调用程序的输入信息  
                    process.StartInfo.StandardOutputEncoding = encoding; //设置标准输出的编码  
                    process.StartInfo.StandardErrorEncoding = encoding; //设置标准错误输出的编码  
                    // Needed for Exited to fire, which drives Process_Exited.
                    process.EnableRaisingEvents = true;
                    process.StartInfo.WorkingDirectory = workspace;
                    process.OutputDataReceived += Process_OutputDataReceived;
                    process.ErrorDataReceived += Process_ErrorDataReceived;
                    process.Exited += Process_Exited;
                    // The child takes its environment at Start, so widening PATH only around that
                    // call puts the workspace on the child's PATH and in the lookup of execute;
                    // PATH is set back right after, and in the catch if Start throws.
                    Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH + ";" + workspace);
                    process.Start();
                    Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                    int processId = process.Id;
                    // Registers the process under its OS id so stopProcess can find it;
                    // Process_Exited removes the entry.
                    Form.RunningProcesses.TryAdd(processId, process);
                    callback.ExecuteAsync(JLResponse.newInstance(0, "procId", process.Id));
                    // Output and error events, and so the bound callbacks, begin only after these
                    // calls.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Each non-empty cmdList entry becomes one line, then cmd (an empty line if
                    // none was given) and exit, which ends a command interpreter such as cmd.exe
                    // when that is what execute names. E.g. cmdList of cd src and an empty entry
                    // with cmd make sends the lines cd src, make, exit.
                    if (cmdList.Count>0)
                    {
                        for (int i = 0; i < cmdList.Count; i++)
                        {
                            if (cmdList.Count > i && !string.IsNullOrEmpty(cmdList[i]))
                            {
                                process.StandardInput.WriteLine(cmdList[i]);
                            }
                        }
                    }
                    process.StandardInput.WriteLine(cmd);
                    process.StandardInput.WriteLine("exit");

                    // True means the input was written, not that the process has ended.
                    await callback.ExecuteAsync(true);
                }
                catch (Exception e)
                {
                    Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                    // Failures come with code 0 and type exception, not -1.
                    await callback.ExecuteAsync(JLResponse.newInstance(0, "exception", e.Message));
                }
            });
        }


        /// <summary>
        /// 同步开启进程
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public JLResponse startProcessSync(Dictionary<string, object> dic)
        {
            Directory.GetCurrentDirectory();
            try
            {
                String workspace = Directory.GetCurrentDirectory();
                String execute = "";
                String args = "";
                int timeout = 0;
                Encoding encoding = Encoding.Default;
                if (dic.ContainsKey("workspace"))
                {
                    workspace = dic["workspace"].ToString();
                }
                if (dic.ContainsKey("execute"))
                {
                    execute = dic["execute"].ToString();
                }
                if (dic.ContainsKey("args"))
                {
                    args = dic["args"].ToString();
                }
                if (dic.ContainsKey("timeout"))
                {
                    timeout = int.Parse(dic["timeout"].ToString());
                }
                if (dic.ContainsKey("encoding"))
                {
                    string encodingString = dic["encoding"].ToString();
                    encoding = Encoding.GetEncoding(encodingString);
                }
                Process process = new Process()
                {
                    StartInfo = {
                        FileName = execute,
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,  //不创建进程窗口
                        RedirectStandardOutput = true,//重定向标准输出  
                        RedirectStandardError = true, //重定向错误输出  
                        StandardOutputEncoding = encoding, //设置标准输出的编码  
                        StandardErrorEncoding = encoding, //设置标准错误输出的编码  
                        WorkingDirectory = workspace
                    }
                };
               
                Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH + ";" + workspace);
                process.Start();
                Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                // The asynchronous reads drain both pipes, but with no handlers attached the text
                // is discarded.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // timeout is in milliseconds and the bool result is ignored, so code 0 comes back
                // whether the process ended or the wait ran out; with the default 0 this returns
                // at once, and e.g. 5000 waits at most five seconds and leaves a slower process
                // running.
                process.WaitForExit(timeout);
                return JLResponse.newInstance(0, "");
            }
            catch (Exception e)
            {
                Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                return JLResponse.newInstance(-1, e.Message);
            }
           
        }


        /// <summary>
        /// 异步在结合定时进程超时
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public JLResponse startProcessAsync(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            String workspace = Directory.GetCurrentDirectory();
            Console.WriteLine(workspace);
            String execute = "";
            String args = "";
            String cmd = "";
            Encoding encoding = Encoding.Default;
            var cmdList = new List<string>();
            int timeout = 0;
            if (dic.ContainsKey("workspace"))
            {
                workspace = dic["workspace"].ToString();
            }
            if (dic.ContainsKey("execute"))
            {
                execute = dic["execute"].ToString();
            }
            if (dic.ContainsKey("args"))
            {
                args = dic["args"].ToString();
            }
            if (dic.ContainsKey("cmdList"))
            {
                foreach (var s in (object[])dic["cmdList"])
                {
                    cmdList.Add(s.ToString());
                }
            }
            if (dic.ContainsKey("cmd"))
            {
                cmd = dic["cmd"].ToString();
            }
            if (dic.ContainsKey("encoding"))
            {
                string encodingString = dic["encoding"].ToString();
                encoding = Encoding.GetEncoding(encodingString);
            }
            if (dic.ContainsKey("timeout"))
            {
                timeout = (int)dic["timeout"];
            }
            Directory.GetCurrentDirectory();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Process process = new Process();
                    process.StartInfo.FileName = execute;
                    process.StartInfo.Arguments = args;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;  //不创建进程窗口
                    process.StartInfo.RedirectStandardOutput = true;//重定向标准输出  
                    process.StartInfo.RedirectStandardError = true; //重定向错误输出  
                    process.StartInfo.RedirectStandardInput = true; //接受来自调用程序的输入信息  
                    process.StartInfo.StandardOutputEncoding = encoding; //设置标准输出的编码  
                    process.StartInfo.StandardErrorEncoding = encoding; //设置标准错误输出的编码  
                    process.EnableRaisingEvents = true;
                    process.StartInfo.WorkingDirectory = workspace;
                    // Captured by the Exited handler and filled after Start, so the handler
                    // removes the right Form.RunningProcesses entry.
                    int processId = 0;
                    // Each line sets the countdown back to the full timeout, so the timeout
                    // measures silence, not total run time. e.Data is forwarded even when null, as
                    // it is at the end of the stream.
                    process.OutputDataReceived += (object s, DataReceivedEventArgs e) =>
                    {
                        // The entry is added only after all input has been written, so lines
                        // arriving before that reset nothing.
                        if (timeout > 0 && processTimeouts.ContainsKey(process))
                        {
                            processTimeouts[process].Timeout = timeout;
                        }
                        string output = e.Data;
                        if (callback.CanExecute && !callback.IsDisposed)
                        {
                            callback.ExecuteAsync(JLResponse.newInstance(0, "output", output));
                        }
                    };
                    // Null becomes an empty string; lines containing warning: (case-sensitive) are
                    // tagged warning, all others error, including the empty one at the end of the
                    // stream.
                    process.ErrorDataReceived += (object s, DataReceivedEventArgs e) =>
                    {
                        if (timeout > 0 && processTimeouts.ContainsKey(process))
                        {
                            processTimeouts[process].Timeout = timeout;
                        }
                        string error = e.Data?? "";
                        if (error.Contains("warning:"))
                        {
                            if (callback.CanExecute && !callback.IsDisposed)
                            {
                                callback.ExecuteAsync(JLResponse.newInstance(0, "warning", error));
                            }
                        }
                        else
                        {
                            if (callback.CanExecute && !callback.IsDisposed)
                            {
                                callback.ExecuteAsync(JLResponse.newInstance(0, "error", error));
                            }
                        }
                    };
                    // Disposes and drops this process's timer if one exists, unregisters the
                    // process and reports exited.
                    process.Exited += (object sender, EventArgs e) =>
                    {
                        if (timeout > 0 && processTimeouts.ContainsKey(process)){
                            processTimeouts[process].Timer.Dispose();
                            processTimeouts.TryRemove(process, out _);
                        }
                        if (Form.RunningProcesses.ContainsKey(processId))
                        {
                            Process temp;
                            Form.RunningProcesses.TryRemove(processId, out temp);
                        }
                        if (callback.CanExecute && !callback.IsDisposed)
                        {
                            callback.ExecuteAsync(JLResponse.newInstance(0, "exited", ""));
                        }
                    };
                    Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH + ";" + workspace);
                    process.Start();
                    Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                    processId = process.Id;
                    Form.RunningProcesses.TryAdd(processId, process);
                    callback.ExecuteAsync(JLResponse.newInstance(0, "procId", process.Id));
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (cmdList.Count > 0)
                    {
                        foreach (var item in cmdList.ToList())
                        {
                            if (!string.IsNullOrEmpty(item))
                            {
                                process.StandardInput.WriteLine(item);
                            }
                        }
                    }
                    process.StandardInput.WriteLine(cmd);
                    process.StandardInput.WriteLine("exit");
                    // The Process is the timer state; the first tick is immediate, then one per
                    // second, each taking one off Timeout. E.g. timeout 3: ticks at 0, 1 and 2 s
                    // bring it to 0 and the tick at 3 s stops the process, about 3 s after the
                    // last output line.
                    if (timeout > 0)
                    {
                        System.Threading.Timer timer = new System.Threading.Timer(timer_Tick, process, 0, 1000);
                        processTimeouts.TryAdd(process, new ProcessTimeout(timer, timeout));
                    }
                }
                catch (Exception error)
                {
                    Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                    if (callback.CanExecute && !callback.IsDisposed)
                    {
                        callback.ExecuteAsync(JLResponse.newInstance(0, "exception", error.Message));
                    }
                }
            });
            return JLResponse.newInstance(0, "");
        }

        /// <summary>
        /// 进程退出事件
        /// </summary>
        /// <param name="func"></param>
        public void bindProcessExited(IJavascriptCallback func)
        {
            // Replaces any earlier binding, like the other bind methods; used for every process
            // startProcess launches.
            this.exitedFunctionName = func;
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            // Reverse lookup by reference; with no match FirstOrDefault yields key 0.
            int processId = Form.RunningProcesses.FirstOrDefault(item => item.Value == sender).Key;
            if (Form.RunningProcesses.ContainsKey(processId))
            {
                Process temp;
                Form.RunningProcesses.TryRemove(processId, out temp);
            }
            if (exitedFunctionName != null)
            {
                // Receives only true, so the page cannot tell which process ended.
                if (exitedFunctionName.CanExecute && !exitedFunctionName.IsDisposed) exitedFunctionName.ExecuteAsync(true);
            }
        }

        /// <summary>
        /// 进程输出结果事件
        /// </summary>
        /// <param name="func"></param>
        public void bindProcessOutput(IJavascriptCallback func)
        {
            this.outputFunctionName = func;
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Null and empty lines are dropped here, whereas startProcessAsync forwards them.
            if (!string.IsNullOrEmpty(e.Data))
            {
                string data = e.Data;
                if (outputFunctionName != null)
                {
                    if (outputFunctionName.CanExecute && !outputFunctionName.IsDisposed) outputFunctionName.ExecuteAsync(data);
                }
            }
        }

        /// <summary>
        /// 进程错误输出事件
        /// </summary>
        /// <param name="func"></param>
        public void bindProcessError(IJavascriptCallback func)
        {
            this.errorFunctionName = func;
        }

        /// <summary>
        /// 进程警告输出事件
        /// </summary>
        /// <param name="func"></param>
        public void bindProcessWarning(IJavascriptCallback func)
        {
            this.warningFunctionName = func;
        }
        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                string error = e.Data;
                // Lines containing warning: go to the warning function, all others to the error
                // function; each is skipped while unbound.
                if (error.Contains("warning:"))
                {
                    if (warningFunctionName != null)
                    {
                        if (warningFunctionName.CanExecute && !warningFunctionName.IsDisposed) warningFunctionName.ExecuteAsync(error);
                    }
                }
                else
                {
                    if (errorFunctionName != null)
                    {
                        if (errorFunctionName.CanExecute && !errorFunctionName.IsDisposed) errorFunctionName.ExecuteAsync(error);
                    }
                }
            };
        }

        /// <summary>
        /// 进程超时定时器
        /// </summary>
        /// <param name="state"></param>
        private void timer_Tick(object state)
        {
            
            Process process = (Process)state;
            ProcessTimeout processTimeout = null;
            foreach (var item in processTimeouts)
            {
                if (process==item.Key)
                {
                    processTimeout = item.Value;
                    break;
                }
            }
            if (processTimeout == null)
            {
                return;
            }
            if (processTimeout.Timeout <= 0)
            {
                StopProcess(process.Id);
                //程序超时
                processTimeout.Timer.Dispose();
                processTimeouts.TryRemove(process, out _);
                return;
            }
            processTimeout.Timeout--;
            Console.WriteLine("Timeout:" + processTimeout.Timeout);
        }


        /// <summary>
        /// 异步
        /// </summary>
        /// <param name="procId"></param>
        private void StopProcess(int procId)
        {
            Task.Factory.StartNew(() =>
            {
                if (!Form.RunningProcesses.ContainsKey(procId))
                {
                    return;
                }
                Process proc = Form.RunningProcesses[procId];
                Console.WriteLine(proc.HasExited);
                // A process that has already ended is left alone, but its entry is still removed
                // below.
                if (proc != null && !proc.HasExited)
                {
                    proc.Kill();
                    proc.Close();
                    proc.Dispose();
                }
                foreach (var process in Process.GetProcesses().Where(HasName))
                {
                   Console.WriteLine(process.ProcessName);
                    if (process.ProcessName == "PING" || process.ProcessName == "ping" || process.ProcessName == "make")
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                            // One this user may not end is passed over.
                        }
                    }
                }
                Process temp;
                Form.RunningProcesses.TryRemove(procId, out temp);
            });
        }




        // A process that has just ended has no name to read any more (Mono throws); it is passed over.
        private static bool HasName(Process process)
        {
            try
            {
                return process.ProcessName != null;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// 异步结束进程
        /// </summary>
        /// <param name="procId"></param>
        public void stopProcess(int procId, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                if (!Form.RunningProcesses.ContainsKey(procId)) {
                    await callback.ExecuteAsync(true);
                    return;
                }
                Process proc = Form.RunningProcesses[procId];
                Console.WriteLine(proc.HasExited);
                if (proc != null && !proc.HasExited)
                {
                    proc.Kill();
                    proc.Close();
                    proc.Dispose();
                }
                foreach (var process in Process.GetProcesses().Where(HasName))
                {
                    Console.WriteLine(process.ProcessName);
                    if (process.ProcessName == "PING" || process.ProcessName == "ping" || process.ProcessName == "make")
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                            // One this user may not end is passed over.
                        }
                    }
                }
                Process temp;
                Form.RunningProcesses.TryRemove(procId, out temp);
                await callback.ExecuteAsync(true);
            });
        }


        /// <summary>
        /// 用默认的应用浏览器打开URL网址
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public JLResponse openUrlByDefaultApp(string url, bool isUrl=false)
        {
            try
            {
                if (isUrl)
                {
                    url = Uri.EscapeUriString(url);
                }
                Process.Start(url);
            }
            catch (Exception e)
            {
                return JLResponse.newInstance(-1, e.Message);
            }
            return JLResponse.newInstance(0, "");
        }


        /// <summary>
        /// 打开进程
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public void startProcessShell(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            String workspace = Directory.GetCurrentDirectory(); ;
            Console.WriteLine(workspace);
            String execute = "";
            String args = "";
            Encoding encoding = Encoding.Default;

            if (dic.ContainsKey("workspace"))
            {
                workspace = dic["workspace"].ToString();
            }
            if (dic.ContainsKey("execute"))
            {
                execute = dic["execute"].ToString();
            }
            if (dic.ContainsKey("args"))
            {
                args = dic["args"].ToString();
            }
            if (dic.ContainsKey("encoding"))
            {
                string encodingString = dic["encoding"].ToString();
                encoding = Encoding.GetEncoding(encodingString);
            }
            Directory.GetCurrentDirectory();
            Task.Factory.StartNew(() =>
             {
                 try
                 {
                     Process proc = new Process();
                     proc.StartInfo.FileName = execute;
                     proc.StartInfo.Arguments = args;
                     proc.StartInfo.UseShellExecute = false;
                     proc.StartInfo.CreateNoWindow = true;  //不创建进程窗口
                     proc.StartInfo.RedirectStandardOutput = true;//重定向标准输出  
                     proc.StartInfo.RedirectStandardError = true; //重定向错误输出  
                     proc.StartInfo.RedirectStandardInput = true; //接受来自调用程序的输入信息  
                     proc.StartInfo.StandardOutputEncoding = encoding; //设置标准输出的编码  
                     proc.StartInfo.StandardErrorEncoding = encoding; //设置标准错误输出的编码  
                     proc.EnableRaisingEvents = true;
                     proc.StartInfo.WorkingDirectory = workspace;
                     proc.OutputDataReceived += (object s, DataReceivedEventArgs e) =>
                     {
                         string output = e.Data;
                         if (callback.CanExecute && !callback.IsDisposed)
                         {
                             callback.ExecuteAsync(JLResponse.newInstance(0, "output", output));
                         }
                     };
                     proc.ErrorDataReceived += (object s, DataReceivedEventArgs e) =>
                     {
                         string error = e.Data ?? "";
                         if (error.Contains("warning:"))
                         {
                             if (callback.CanExecute && !callback.IsDisposed)
                             {
                                 callback.ExecuteAsync(JLResponse.newInstance(0, "warning", error));
                             }
                         }
                         else
                         {
                             if (callback.CanExecute && !callback.IsDisposed)
                             {
                                 callback.ExecuteAsync(JLResponse.newInstance(0, "error", error));
                             }
                         }
                     };
                     // Reports exited, then removes the shell from shells by its still readable
                     // Id.
                     proc.Exited += (object s, EventArgs e) =>
                     {
                         if (callback.CanExecute && !callback.IsDisposed)
                         {
                             callback.ExecuteAsync(JLResponse.newInstance(0, "exited", ""));
                         }
                         int procId = proc.Id;
                         if (shells.ContainsKey(procId))
                         {
                             shells.TryRemove(procId, out _);
                         }
                     };
                     Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH + ";" + workspace);
                     proc.Start();
                     Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                     proc.BeginOutputReadLine();
                     proc.BeginErrorReadLine();

                     // Added before procId is sent, so the id the page receives already works with
                     // writeProcessShell.
                     shells.TryAdd(proc.Id, proc);
                     callback.ExecuteAsync(JLResponse.newInstance(0, "procId", proc.Id));


                 }
                 catch (Exception e)
                 {
                     Environment.SetEnvironmentVariable("PATH", Form.ENVIRONMENT_PATH);
                     if (callback.CanExecute && !callback.IsDisposed)
                     {
                         callback.ExecuteAsync(JLResponse.newInstance(0, "exception", e.Message));
                     }
                 }
             });
        }


        /// <summary>
        /// Writes cmd plus a newline to the shell's stdin; an id not in shells, never started or
        /// already exited, gives -1.
        /// </summary>
        public JLResponse writeProcessShell(int id,string cmd)
        {
            if (shells.ContainsKey(id))
            {
                shells[id].StandardInput.WriteLine(cmd);
                return JLResponse.newInstance(0, "");
            }
            return JLResponse.newInstance(-1, "进程ID不存在");
        }
        /// <summary>
        /// Returns code 0 even for an unknown id; the shells entry is removed by the Exited
        /// handler, not here.
        /// </summary>
        public JLResponse stopProcessShell(int id)
        {
            if (shells.ContainsKey(id))
            {
                  shells[id].Kill();
            }
            return JLResponse.newInstance(0, "");
        }

        /// <summary>
        /// 播放WAV文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public JLResponse playAudioWav(string filename,IJavascriptCallback callback)
        {
            try
            {
                WaveFileReader reader = new WaveFileReader(filename);
                WaveOutEvent waveout = new WaveOutEvent();
                waveout.Init(reader);
                waveout.Play();
                waveout.PlaybackStopped += (object sender, NAudio.Wave.StoppedEventArgs e) =>
                {
                    Console.WriteLine("播放完成");
                    waveout.Dispose();
                    reader.Close();
                    callback.ExecuteAsync(true);
                };
                return JLResponse.newInstance(0, "");
            }
            catch (Exception e)
            {
                return JLResponse.newInstance(-1, e.Message);
            }
        }

        /// <summary>
        /// 获取WAV文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public WAVFormat formatAudioWav(string filename)
        {
            WAVFormat info = new WAVFormat();
            try {
                using WaveFileReader reader = new WaveFileReader(filename);
                var format = reader.WaveFormat;
                info.SampleRate = format.SampleRate;
                info.Channels = format.Channels;
                info.BitsPerSample = format.BitsPerSample;
                info.Encoding = format.Encoding.ToString();
                info.code = 0;
                return info;
            }
            catch (Exception e)
            {
                info.code = -1;
                info.msg =e.Message;
                return info;
            }
        }

        #region 编码转换
        /// <summary>
        /// Encodes str with srcEncoding, converts the bytes and decodes them with destEncoding. A
        /// .NET string is UTF-16 either way, so text both encodings hold comes back unchanged, e.g.
        /// 中 is E4 B8 AD in UTF-8 and D6 D0 in GBK yet decodes to 中; characters either side cannot
        /// hold are replaced. Any exception is logged and yields an empty string.
        /// </summary>
        private string ConvertString(Encoding srcEncoding, Encoding destEncoding, string str)
        {
            try
            {
                byte[] bytes = srcEncoding.GetBytes(str);
                byte[] destBytes = Encoding.Convert(srcEncoding, destEncoding, bytes);
                return destEncoding.GetString(destBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("字符串编码转换失败，原因是：" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// UTF8转GB2312编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string UTF8ToGBK(string str)
        {
            // 65001 is UTF-8 and 936 is GBK; GetEncoding runs before ConvertString's try, so if
            // code page 936 is unavailable the exception reaches the caller.
            return ConvertString(Encoding.GetEncoding(65001), Encoding.GetEncoding(936), str);
        }

        /// <summary>
        /// GB2312转UTF8编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string GBKToUTF8(string str)
        {
            return ConvertString(Encoding.GetEncoding(936), Encoding.GetEncoding(65001), str);
        }

        /// <summary>
        /// 系统编码转GB2312编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string ToGBK(string str)
        {
            // Encoding.Default is the same encoding whose code page getCodePage reports.
            return ConvertString(Encoding.Default, Encoding.GetEncoding(936), str);
        }

        /// <summary>
        /// 系统编码转UTF8编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string ToUTF8(string str)
        {
            return ConvertString(Encoding.Default, Encoding.UTF8, str);
        }


        /// <summary>
        /// 系统编码转Unicode
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string ToUnicode(string str)
        {
            return ConvertString(Encoding.Default, Encoding.Unicode, str);
        }

        #endregion
    }
    /// <summary>
    /// Countdown for one timed process: Timer fires timer_Tick, and Timeout holds the seconds left,
    /// reset to the full value by each output line and lowered by one per tick.
    /// </summary>
    class ProcessTimeout
    {
        public System.Threading.Timer Timer { get; set; }
        public int Timeout { get; set; }

        public ProcessTimeout(System.Threading.Timer timer, int timeout)
        {
            Timer = timer;
            Timeout = timeout;
        }
    }
}
