/*
 * Exposes a serial port to JavaScript running in a CefSharp browser. The page configures port
 * settings, opens and closes the port, and sends data either once or repeatedly. Received bytes
 * are decoded and pushed back to the page through a registered JavaScript callback. All port I/O
 * goes through one SerialPortStreamHelper whose receive and error events are bound to this object;
 * a close or a link error disposes it and builds a fresh one with the same bindings, while the
 * stored configuration, formats and encoding are kept. Received text can also be appended to a
 * size-limited log that is rotated by copying it aside, and failures go to an hourly error log
 * written on a background task.
 */
using CefSharp;
using CefSharp.WinForms;
using CefTools.SerialPortHelper;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;



namespace CefTools.CefModel
{
    /// <summary>
    /// Each instance is tied to one browser control. The public lowercase methods return JLResponse
    /// objects built with 0 on success and -1 with a message on failure.
    /// </summary>
    public class JLSerialPort
    {
        /// <summary>
        /// Maps the encoding names offered to the page (via getEncodingList) to the names passed to
        /// Encoding.GetEncoding. getEncoding falls back to Encoding.Default for any key not listed,
        /// so an encoding must be added here before the page can use it.
        /// </summary>
        public static Dictionary<string, string> EncodingDir = new Dictionary<string, string>()
        {
            {"ASCII","ASCII"},
            {"GB2312","gb2312"},
            {"UNICODE","utf-16"},
            {"UTF-8","utf-8"},
            {"BIG5","big5"}
        };

        /// <summary>
        /// The browser control is checked for disposal before received data is delivered. Error
        /// handling is also marshalled onto its UI thread through Invoke.
        /// </summary>
        public ChromiumWebBrowser web;

        /// <summary>
        /// Order matters here. setSendFormat and setReceiveFormat cast an index in this array
        /// straight to SerialFormat, and the getters index back with the enum value, so positions
        /// 0, 1 and 2 must match the enum's numeric values.
        /// </summary>
        public static string[] SerialFormatList = new string[] { "None", "Hex", "String" };

        /// <summary>
        /// Drives repeated sending. It starts disabled with a 1000 ms interval and is switched on
        /// only by sendMsgLoop.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Dispose replaces this with a new instance, so references to it must not be cached across
        /// a close.
        /// </summary>
        public SerialPortStreamHelper serialPort;
        /// <summary>
        /// These settings are kept across helper replacements, and openSerialPort hands this object
        /// to OpenCom.
        /// </summary>
        private ConfigComType serialPortConfig;
        private SerialFormat sendFormat;
        private SerialFormat receiveFormat;
        /// <summary>
        /// Holds the message stored by sendMsgLoop for the timer. isStringMsg selects whether
        /// sendMsgStr or sendMsgByteArray is sent; the other one is emptied when a message is
        /// stored.
        /// </summary>
        private string sendMsgStr;
        private byte[] sendMsgByteArray;
        private bool isStringMsg;
        /// <summary>
        /// Key into EncodingDir, used both to encode outgoing strings and to decode incoming bytes.
        /// </summary>
        private string msgEncoding;
        /// <summary>
        /// When false, received bytes go to the page as raw arrays, skipping both decoding and the
        /// receive log.
        /// </summary>
        private bool isProcessRecvData = true;

        /// <summary>
        /// Receive logging needs both isWriteLog and a non-empty logPath. curLogFileSize counts
        /// what has been appended since the last rotation, and logMaxFileSize is the rotation
        /// threshold.
        /// </summary>
        private bool isWriteLog;
        private string logPath;
        private long logMaxFileSize;
        private long curLogFileSize;

        /// <summary>
        /// Callbacks registered by the page. Either may be null until bindProcessOutput or
        /// bindProcessError is called, so every use checks first.
        /// </summary>
        private IJavascriptCallback errorFunctionName;
        private IJavascriptCallback outputFunctionName;

        /// <summary>
        /// Sets the default rotation threshold of 10 * 1024 * 1024 = 10,485,760 before any log path
        /// exists. Builds the helper with defaults of COM1, 9600 baud, 8 data bits, one stop bit
        /// and no parity.
        /// </summary>
        public JLSerialPort(ChromiumWebBrowser web)
        {
            this.web = web;
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = true;
            timer.Enabled = false;
            logMaxFileSize = 10 * 1024 * 1024;
            InitSerialPortHelper();
        }
        /// <summary>
        /// Runs on a thread-pool thread at each tick of the loop timer.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A closed port turns the loop off rather than failing again on every tick. The
            // failure is reported only to the page callback, not to the error log.
            if (!serialPort.IsOpen)
            {
                timer.Enabled = false;
                errorFunctionName?.ExecuteAsync(serialPortConfig.PortName + "端口未打开，发送失败");
                return;
            }
            // Stops a loop whose stored data is empty. The buffer checked must match isStringMsg
            // because sendMsgLoop empties the other one.
            if ((isStringMsg && sendMsgStr.Length <= 0) || (!isStringMsg && sendMsgByteArray.Length == 0))
            {
                timer.Enabled = false;
                errorFunctionName?.ExecuteAsync("定时发送的数据为空，发送失败，请检查发送数据的格式是否与发送数据保存一致，且发送数据不能为空。");
                return;
            }
            // Resending goes through sendMsg, so a string is re-encoded on each tick using
            // whatever sendFormat and encoding are current at that moment. The JLResponse result
            // is discarded.
            if (isStringMsg)
            {
                sendMsg(sendMsgStr);
            }
            else
            {
                sendMsg(sendMsgByteArray);
            }
        }

        /// <summary>
        /// Both events must be bound on every new helper; Dispose repeats these two binding calls
        /// for that reason.
        /// </summary>
        private void InitSerialPortHelper()
        {
            serialPort = new SerialPortStreamHelper();
            serialPort.BindSerialPortDataReceivedProcessEvent(SerialPortDataReceivedProcess);
            serialPort.BindSerialPortErrorEvent(SerialPortErrorProcess);
            serialPortConfig = new ConfigComType()
            {
                PortName = "COM1",
                BaudRate = 9600,
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None
            };
            msgEncoding = "UTF-8";
            sendFormat = SerialFormat.String;
            receiveFormat = SerialFormat.String;
        }
        /// <summary>
        /// Leaves the object usable: it disposes the current helper, then immediately creates and
        /// rebinds a fresh one. A later openSerialPort therefore opens a new helper with the
        /// retained serialPortConfig.
        /// </summary>
        private void Dispose()
        {
            serialPort?.Dispose();
            serialPort = new SerialPortStreamHelper();
            serialPort.BindSerialPortDataReceivedProcessEvent(SerialPortDataReceivedProcess);
            serialPort.BindSerialPortErrorEvent(SerialPortErrorProcess);
        }

        /// <summary>
        /// Stores the page callback that receives decoded strings or raw byte arrays. A later call
        /// replaces the earlier callback.
        /// </summary>
        public void bindProcessOutput(IJavascriptCallback func)
        {
            outputFunctionName = func;
        }

        public void bindProcessError(IJavascriptCallback func)
        {
            errorFunctionName = func;
        }


        //--------------------------------------串口操作-----------------------------------------------

        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns></returns> 
        public JLResponse openSerialPort()
        {
            try
            {
                // OpenCom reports through its out parameter. Any value other than the literal text
                // "null" is treated as failure, logged, and returned with -1.
                serialPort.OpenCom(serialPortConfig, out string error);
                if (error != "null")
                {
                    var info = "打开" + serialPortConfig.PortName + "端口失败，原因是：" + error;
                    WriteErrorLog(info);
                    return JLResponse.newInstance(-1, info);
                }
                return JLResponse.newInstance(0, "开启" + serialPortConfig.PortName + "端口成功");
            }
            catch (Exception ex)
            {
                // Exceptions thrown while opening are logged with the port name, but the response
                // carries only the exception message.
                var error = "打开" + serialPortConfig.PortName + "端口失败，原因是：" + ex.Message;
                WriteErrorLog(error);
                return JLResponse.newInstance(-1, ex.Message);
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public JLResponse closeSerialPort()
        {
            // Dispose runs whether or not CloseCom reported an error, so the helper is always
            // replaced. The error string decides only the response code.
            serialPort.CloseCom(out string error);
            Dispose();
            if (error != "null")
            {
                var info = "关闭" + serialPortConfig.PortName + "端口失败，原因是：" + error;
                WriteErrorLog(info);
                return JLResponse.newInstance(-1, info);
            }
            return JLResponse.newInstance(0, "关闭" + serialPortConfig.PortName + "端口成功");
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="msg"></param>
        public JLResponse sendMsg(Object msg)
        {
            // Accepts three payload shapes, checked in order: object arrays of numbers, byte
            // arrays and strings; anything else is rejected with -1. Every path rejects empty
            // input before writing.
            if (!serialPort.IsOpen)
            {
                var error1 = serialPortConfig.PortName + "端口未打开，发送失败";
                WriteErrorLog(error1);
                return JLResponse.newInstance(-1, error1);
            }


            // 如果是数字数组则直接写入端口
            if (msg is object[] numArr)
            {
                if (numArr.Length == 0)
                {
                    var error1 = "发送信息不能为空，发送失败";
                    WriteErrorLog(error1);
                    return JLResponse.newInstance(-1, error1);
                }
                // Each element goes through Convert.ToByte, so [1, 2, 255] becomes bytes 01 02 FF.
                // A value such as 300, or a non-numeric string, throws, and that exception is not
                // caught here.
                var bytes = numArr.Select(Convert.ToByte).ToArray();
                serialPort.Write(bytes);
                return JLResponse.newInstance(0, "信息发送成功");
            }
            if (msg is byte[] byteArr)
            {
                if (byteArr.Length == 0)
                {
                    var error1 = "发送信息不能为空，发送失败";
                    WriteErrorLog(error1);
                    return JLResponse.newInstance(-1, error1);
                }
                serialPort.Write(byteArr);
                return JLResponse.newInstance(0, "信息发送成功");
            }


            if (msg is string strMsg)
            {
                if (strMsg.Length <= 0)
                {
                    var error1 = "发送信息不能为空，发送失败";
                    WriteErrorLog(error1);
                    return JLResponse.newInstance(-1, error1);
                }
                byte[] arrMsg;
                // Hex parses the text through SerialData.ToHexByteArray, while None and String
                // both encode the text with the current encoding.
                switch (sendFormat)
                {
                    case SerialFormat.Hex:
                        arrMsg = SerialData.ToHexByteArray(strMsg);
                        break;
                    case SerialFormat.None:
                    case SerialFormat.String:
                        arrMsg = SerialData.ToByteArray(strMsg, getEncoding(msgEncoding));
                        break;
                    // Reached for any sendFormat other than Hex, None or String.
                    default:
                        // 未指定发送格式，直接退出
                        var error1 = "发送信息格式有误，发送失败";
                        WriteErrorLog(error1);
                        return JLResponse.newInstance(-1, error1);
                }
                serialPort.Write(arrMsg);
                return JLResponse.newInstance(0, "信息发送成功");
            }
            var error = "发送信息不能转为字节数组或字符串，发送失败";
            WriteErrorLog(error);
            return JLResponse.newInstance(-1, error);
        }


        /// <summary>
        /// 串口发送数据
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public JLResponse sendMsgLoop(Object msg)
        {
            // Validates like sendMsg but writes nothing. It stores the payload for Timer_Elapsed
            // and enables the timer, so the first send happens one interval later, not
            // immediately.
            if (!serialPort.IsOpen)
            {
                var error = serialPortConfig.PortName + "端口未打开，发送失败";
                WriteErrorLog(error);
                return JLResponse.newInstance(-1, error);
            }

            if (msg is object[] numArr)
            {
                if (numArr.Length == 0)
                {
                    var error1 = "发送信息不能为空，发送失败";
                    WriteErrorLog(error1);
                    return JLResponse.newInstance(-1, error1);
                }
                // Numbers are converted to bytes once here, so a bad element throws now rather
                // than on each tick.
                var bytes = numArr.Select(Convert.ToByte).ToArray();
                if (bytes.Length == 0)
                {
                    return JLResponse.newInstance(-1, "发送信息不能为空，发送失败");
                }
                isStringMsg = false;
                sendMsgByteArray = bytes;
                sendMsgStr = "";
                timer.Enabled = true;
                return JLResponse.newInstance(0, "定时信息发送成功");

            }
            if (msg is byte[] byteArr)
            {
                if (byteArr.Length == 0)
                {
                    var error1 = "发送信息不能为空，发送失败";
                    WriteErrorLog(error1);
                    return JLResponse.newInstance(-1, error1);
                }
                isStringMsg = false;
                sendMsgByteArray = byteArr;
                sendMsgStr = "";
                timer.Enabled = true;
                return JLResponse.newInstance(0, "定时信息发送成功");

            }
            if (msg is string strMsg)
            {
                if (strMsg.Length <= 0)
                {
                    var error1 = "发送信息不能为空，发送失败";
                    WriteErrorLog(error1);
                    return JLResponse.newInstance(-1, error1);
                }
                // Strings are stored unconverted; encoding happens on each tick inside sendMsg.
                isStringMsg = true;
                sendMsgStr = strMsg;
                sendMsgByteArray = Array.Empty<byte>();
                timer.Enabled = true;
                return JLResponse.newInstance(0, "定时信息发送成功");
            }
            var error2 = "发送信息不能转为字节数组或字符串，发送失败";
            WriteErrorLog(error2);
            return JLResponse.newInstance(-1, error2);
        }

        public JLResponse stopLoopSend()
        {
            // Only stops the timer. The stored message stays until the next sendMsgLoop replaces
            // it.
            timer.Enabled = false;
            return JLResponse.newInstance(0, "关闭定时信息发送成功");
        }

        /// <summary>
        /// 串口是否已打开
        /// </summary>
        /// <returns></returns>
        public bool getSerialPortIsOpen()
        {
            return serialPort.IsOpen;
        }

        /// <summary>
        /// 异步串口接收数据处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="arrData"></param>
        private void SerialPortDataReceivedProcess(object sender, byte[] arrData)
        {
            // Called by the helper for each received chunk. Data is dropped once the browser
            // control is disposed, so no callback runs against a closed page.
            if (web.IsDisposed)
            {
                return;
            }
            {
                try
                {
                    // Without a live output callback the chunk is discarded, and it is not logged
                    // either.
                    if (outputFunctionName == null || outputFunctionName.IsDisposed)
                    {
                        Console.WriteLine("outputFunctionName is disposed");
                        return;
                    }
                    // Raw mode bypasses both decoding and the receive log.
                    if (!isProcessRecvData)
                    {
                        outputFunctionName.ExecuteAsync(arrData);
                        return;
                    }
                    var data = "";
                    // Hex output comes from BitConverter.ToString, so bytes 0x01 0xAB become
                    // "01-AB". None and String decode with the current encoding. Any other
                    // receiveFormat leaves data as an empty string.
                    switch (receiveFormat)
                    {
                        case SerialFormat.Hex:
                            var hex = BitConverter.ToString(arrData);
                            data = hex;
                            break;
                        case SerialFormat.None:
                        case SerialFormat.String:
                            var tmpStr = SerialData.ToString(arrData, getEncoding(msgEncoding));
                            data = tmpStr;
                            break;
                    }
                    // The counter grows by the decoded string's character count. Once it passes
                    // logMaxFileSize, copyLog copies the file aside and truncates it; with the
                    // default limit that happens after 10,485,760 characters since the last reset.
                    if (isWriteLog && !string.IsNullOrEmpty(logPath))
                    {
                        WriteFileAppend(logPath, data);
                        curLogFileSize += data.Length;
                        if (curLogFileSize > logMaxFileSize)
                        {
                            // 保存当前日志
                            copyLog();
                        }
                    }


                    outputFunctionName.ExecuteAsync(data);
                }
                catch (Exception ex)
                {
                    // Any exception from decoding, logging or the callback is written to the error
                    // log instead of propagating back to the helper.
                    WriteErrorLog("接收串口数据时出错，原因：" + ex.Message);
                }
            }

        }

        /// <summary>
        /// 串口异常消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="enumError"></param>
        /// <param name="strError"></param>
        private void SerialPortErrorProcess(object sender, enumSerialError enumError, string strError)
        {
            // Errors that arrive while the port is already closed are ignored.
            if (!getSerialPortIsOpen())
            {
                return;
            }
            // Invoke runs the handling synchronously on the browser control's UI thread.
            web.Invoke(new Action(() =>
            {
                switch (enumError)
                {
                    // A link error tears down the port: CloseCom runs, Dispose replaces the
                    // helper, and the page is told. Write and receive errors only report and leave
                    // the port open.
                    case enumSerialError.LinkError:
                        serialPort.CloseCom(out string error);
                        Dispose();
                        var tmpStr = "串口错误：" + strError;
                        WriteErrorLog(tmpStr);
                        errorFunctionName?.ExecuteAsync(tmpStr);
                        break;
                    case enumSerialError.WriteError:
                        var tmpStr1 = "发送错误：" + strError;
                        WriteErrorLog(tmpStr1);
                        errorFunctionName?.ExecuteAsync(tmpStr1);
                        break;
                    case enumSerialError.ReceivedError:
                        var tmpStr2 = "接收错误：" + strError;
                        WriteErrorLog(tmpStr2);
                        errorFunctionName?.ExecuteAsync(tmpStr2);
                        break;
                }
            }));
        }

        //------------------------------------------配置------------------------------------------------------------

        /// <summary>
        /// 设置串口参数
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public JLResponse setSerialPortConfig(Dictionary<string, object> dic)
        {
            // Only keys present in the dictionary change; absent keys keep their previous values.
            // Numbers are parsed from their string form with int.Parse, so a value like "abc"
            // throws FormatException out of this method.
            if (dic.ContainsKey("PortName"))
            {
                serialPortConfig.PortName = dic["PortName"].ToString();
            }
            if (dic.ContainsKey("BaudRate"))
            {
                serialPortConfig.BaudRate = int.Parse(dic["BaudRate"].ToString());
            }
            if (dic.ContainsKey("DataBits"))
            {
                serialPortConfig.DataBits = int.Parse(dic["DataBits"].ToString());
            }
            if (dic.ContainsKey("StopBits"))
            {
                // Stop bits and parity are mapped from their text by static helper methods.
                var stopbit = SerialPortStreamHelper.GetStopBitsFromString(dic["StopBits"].ToString());
                serialPortConfig.StopBits = stopbit;
            }
            if (dic.ContainsKey("Parity"))
            {
                var parity = SerialPortStreamHelper.GetParityFromString(dic["Parity"].ToString());
                serialPortConfig.Parity = parity;
            }
            if (dic.ContainsKey("ReadBufferSize"))
            {
                var readBufferSize = dic["ReadBufferSize"].ToString();
                serialPortConfig.ReadBufferSize = int.Parse(readBufferSize);
            }
            // The returned summary omits ReadBufferSize even when it was set.
            var msg = "PortName:" + serialPortConfig.PortName + "\n" +
                    $"BaudRate:{serialPortConfig.BaudRate}\n" +
                    $"DataBits:{serialPortConfig.DataBits}\n" +
                    $"StopBits:{serialPortConfig.StopBits}\n" +
                    $"Parity:{serialPortConfig.Parity}";
            return JLResponse.newInstance(0, msg);
        }

        /// <summary>
        /// 获取串口设置
        /// </summary>
        /// <returns></returns>
        public ConfigConTypeClass getSerialPortConfig()
        {
            return new ConfigConTypeClass(serialPortConfig);
        }

        /// <summary>
        /// 设置发送消息类型
        /// </summary>
        /// <param name="sendType"></param>
        /// <returns></returns>
        public JLResponse setSendFormat(string sendType)
        {
            // IndexOf is case-sensitive, so "hex" is rejected while "Hex" selects index 1.
            var sendFormatInt = Array.IndexOf(SerialFormatList, sendType);
            if (sendFormatInt < 0)
            {
                return JLResponse.newInstance(-1, "发送数据格式不存在：" + sendType);
            }
            sendFormat = (SerialFormat)sendFormatInt;
            return JLResponse.newInstance(0, "发送数据格式设置成功");
        }

        /// <summary>
        /// 获取发送消息格式
        /// </summary>
        /// <returns></returns>
        public string getSendFormat()
        {
            return SerialFormatList[(int)sendFormat];
        }


        /// <summary>
        /// 设置接收消息类型
        /// </summary>
        /// <param name="receiveType"></param>
        public JLResponse setReceiveFormat(string receiveType)
        {
            // Uses the same lookup as setSendFormat; the chosen format affects only data received
            // afterwards.
            var receiveFormatInt = Array.IndexOf(SerialFormatList, receiveType);
            if (receiveFormatInt < 0)
            {
                return JLResponse.newInstance(-1, "接收数据格式不存在：" + receiveType);
            }
            receiveFormat = (SerialFormat)receiveFormatInt;
            return JLResponse.newInstance(0, "接收数据格式设置成功");
        }

        /// <summary>
        /// 获取接收消息格式
        /// </summary>
        /// <returns></returns>
        public string getReceiveFormat()
        {
            return SerialFormatList[(int)receiveFormat];
        }

        /// <summary>
        /// 设置定时发送时间
        /// </summary>
        /// <param name="milisecond"></param>
        public JLResponse setSendLoopInterval(int milisecond)
        {
            // System.Timers.Timer rejects zero or negative intervals with ArgumentException, which
            // is not caught here. A new interval also applies to a timer that is already running.
            timer.Interval = milisecond;
            return JLResponse.newInstance(0, "定时发送时间设置成功");
        }


        /// <summary>
        /// 获取定时发送时间
        /// </summary>
        /// <returns></returns>
        public double getSendLoopInterval()
        {
            return timer.Interval;
        }

        /// <summary>
        /// 设置编码
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public JLResponse setEncoding(string name)
        {
            // The name is not checked. An unlisted name is stored as given, and getEncoding then
            // falls back to Encoding.Default for both sending and receiving.
            msgEncoding = name;
            return JLResponse.newInstance(0, "字符编码设置成功");
        }
        /// <summary>
        /// 获取当前编码
        /// </summary>
        /// <returns></returns>
        public string getEncoding()
        {
            return msgEncoding;
        }
        /// <summary>
        /// 设置是否处理接收到的数据
        /// </summary>
        /// <param name="flag"></param>
        /// <returns></returns>
        public JLResponse setIsProcessRecvData(bool flag)
        {
            isProcessRecvData = flag;
            return JLResponse.newInstance(0, "处理接收数据选项设置成功");
        }
        /// <summary>
        /// 获取是否处理串口接收到的数据
        /// </summary>
        /// <returns></returns>
        public bool getIsProcessRecvData()
        {
            return isProcessRecvData;
        }

        /// <summary>
        /// 获取操作系统的串口名
        /// </summary>
        /// <returns></returns>
        public string[] getPortNameList()
        {
            // Lists names through System.IO.Ports rather than through the helper used for I/O.
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        /// <summary>
        /// 获取操作系统全称的串口名
        /// </summary>
        /// <returns></returns>
        public string[] getPortFullNameList()
        {
            return SerialPortStreamHelper.GetSerialPortFullNames();
        }


        /// <summary>
        /// 获取串口相关信息
        /// </summary>
        /// <param name="type">args List(Caption:标题，Description：描述，Service：服务，Name：COM，PNPDeviceID：端口，DeviceID：序列号)</param>
        /// <returns></returns>
        public string[] GetSerialPortInfo(string type)
        {
            return SerialPortStreamHelper.GetSerialPortInfo(type);
        }

        /// <summary>
        /// 获取COM端口设备信息
        /// </summary>
        /// <returns></returns>
        public String getSerialDeviceInfos()
        {
            var list = new List<SerialConfig>();
            // Queries WMI for every Plug and Play entity whose Name contains "(COM". Any property
            // may be absent, so Value is read null-safely. The result is a JSON array of
            // SerialConfig objects, empty when nothing matches.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity where Name like '%(COM%'"))
            {
                foreach (var obj in searcher.Get())
                {
                    var info = new SerialConfig();
                    info.Service = obj.Properties["Service"].Value?.ToString();
                    info.Name = obj.Properties["Name"].Value?.ToString();
                    info.Caption = obj.Properties["Caption"].Value?.ToString();
                    info.Description = obj.Properties["Description"].Value?.ToString();
                    info.DeviceID = obj.Properties["DeviceID"].Value?.ToString();
                    info.ClassGuid = obj.Properties["ClassGuid"].Value?.ToString();
                    list.Add(info);
                }

            }

            return JsonConvert.SerializeObject(list);

        }

        /// <summary>
        /// 获取USB HID设备信息
        /// </summary>
        /// <returns></returns>
        public string getSpiDeviceInfos()
        {
            var list = new List<SerialConfig>();
            // Extracts the same fields as getSerialDeviceInfos, but selects entities whose Caption
            // is exactly 'USB Composite Device'.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity where   Caption='USB Composite Device'"))
            {
                foreach (var obj in searcher.Get())
                {

                    var info = new SerialConfig();
                    info.Service = obj.Properties["Service"].Value?.ToString();
                    info.Name = obj.Properties["Name"].Value?.ToString();
                    info.Caption = obj.Properties["Caption"].Value?.ToString();
                    info.Description = obj.Properties["Description"].Value?.ToString();
                    info.DeviceID = obj.Properties["DeviceID"].Value?.ToString();
                    info.ClassGuid = obj.Properties["ClassGuid"].Value?.ToString();

                    list.Add(info);
                }

            }

            return JsonConvert.SerializeObject(list);

        }

        /// <summary>
        /// 获取波特率列表字符串
        /// </summary>
        /// <returns></returns>
        public int[] getBaudRateList()
        {
            return SerialPortStreamHelper.GetBaudRateList();
        }

        /// <summary>
        /// 获取数据位列表字符串
        /// </summary>
        /// <returns></returns>
        public int[] getDataBitsList()
        {
            return SerialPortStreamHelper.GetDataBitsList();
        }

        /// <summary>
        /// 获取停止位列表字符串
        /// </summary>
        /// <returns></returns>
        public string[] getStopBitsList()
        {
            return SerialPortStreamHelper.GetStopBitsList();
        }

        /// <summary>
        /// 获取校验位列表字符串
        /// </summary>
        /// <returns></returns>
        public string[] getParityList()
        {
            return SerialPortStreamHelper.GetParityList();
        }


        /// <summary>
        /// 获取消息类型列表
        /// </summary>
        /// <returns></returns>
        public string[] getMsgFormatList()
        {
            // Drops the first entry, "None", so the page is offered only Hex and String.
            var list = new string[SerialFormatList.Length - 1];
            Array.Copy(SerialFormatList, 1, list, 0, SerialFormatList.Length - 1);
            return list;

        }

        /// <summary>
        /// 获取编码列表
        /// </summary>
        /// <returns></returns>
        public string[] getEncodingList()
        {
            // Returns the display keys of EncodingDir, not the names passed to
            // Encoding.GetEncoding.
            List<string> keys = new List<string>();

            foreach (KeyValuePair<string, string> kvp in EncodingDir)
            {
                keys.Add(kvp.Key);
            }
            return keys.ToArray();
        }
        private Encoding getEncoding(string name)
        {
            // "UNICODE" resolves to Encoding.GetEncoding("utf-16"), and "ASCII" is special-cased
            // to Encoding.ASCII. An empty or unlisted name yields Encoding.Default.
            if (name.Length <= 0 || !EncodingDir.ContainsKey(name))
            {
                return Encoding.Default;
            }
            if (name == "ASCII") return Encoding.ASCII;
            return Encoding.GetEncoding(EncodingDir[name]);
        }




        /// <summary>
        /// 是否保存日志
        /// </summary>
        /// <returns></returns>
        public bool enableLogFile()
        {
            // Only sets the flag; receive logging also needs a path from setLogFilePath.
            isWriteLog = true;
            return true;
        }
        /// <summary>
        /// 是否保存日志
        /// </summary>
        /// <returns></returns>
        public bool disableLogFile()
        {
            isWriteLog = false;
            return true;
        }

        /// <summary>
        /// 设置日志保存路径
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public JLResponse setLogFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return JLResponse.newInstance(-1, "日志路径不能为空，请你重新设置日志路径");
            }
            logPath = filePath;
            // An existing file's length is picked up so rotation counts from what it already
            // holds. A missing file is created empty and the counter reset.
            if (File.Exists(logPath))
            {
                var fileInfo = new FileInfo(logPath);
                curLogFileSize = fileInfo.Length;
            }
            else
            {
                using (var text = new StreamWriter(logPath, false))
                {
                    text.Write("");
                }
                curLogFileSize = 0;
            }
            return JLResponse.newInstance(0, "日志路径" + filePath + "设置成功");
        }

        /// <summary>
        /// 设置日志最大值
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public JLResponse setLogFileMaxSize(long length)
        {
            // Zero is allowed and makes the next non-empty received chunk trigger rotation.
            // Lowering the limit below the current size rotates right away.
            if (length < 0)
            {
                return JLResponse.newInstance(-1, "日志文件大小不能为负，请你重新设置日志文件大小");
            }
            logMaxFileSize = length;
            if (curLogFileSize > logMaxFileSize)
            {
                // 保存当前日志
                copyLog();
            }
            return JLResponse.newInstance(0, "日志文件大小设置成功");
        }

        //---------------------------------------------文件操作--------------------------------------------------

        /// <summary>
        /// 文本文件追加内容
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public JLResponse writeFileAppend(string filePath, string context)
        {
            // Unlike the private WriteFileAppend, this reports a missing file to the caller; in
            // both, a missing file is never created.
            if (!File.Exists(filePath))
            {
                return JLResponse.newInstance(-1, "当前文件不存在");
            }
            using (var text = new StreamWriter(filePath, true))
            {
                text.Write(context);
            }
            return JLResponse.newInstance(0, "文件追加内容成功");
        }

        /// <summary>
        /// 保存日志文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="context"></param>
        private void WriteFileAppend(string filePath, string context)
        {
            // Silently skips a missing file. If the log is deleted while logging is on, nothing
            // more is written, though the size counter keeps growing.
            if (!File.Exists(filePath))
            {
                return;
            }
            using (var text = new StreamWriter(filePath, true))
            {
                text.Write(context);
            }
        }
        private void copyLog()
        {
            // Inserts a yyyy-MM-dd HH-mm-ss-fff timestamp before the last dot, so recv.txt is
            // copied to recv<timestamp>.txt; with no dot the timestamp is appended at the end. The
            // original is then truncated and the counter reset.
            var newTime = DateTime.Now;
            var index = logPath.LastIndexOf('.');
            string copyPath;
            if (index < 0)
            {
                copyPath = logPath + newTime.ToString("yyyy-MM-dd HH-mm-ss-fff");
            }
            else
            {
                copyPath = logPath.Substring(0, index) + newTime.ToString("yyyy-MM-dd HH-mm-ss-fff") + logPath.Substring(index);
            }
            // Overwrite is true, so an existing copy with the same name is replaced.
            File.Copy(logPath, copyPath, true);
            using (var text = new StreamWriter(logPath, false))
            {
                text.Write("");
            }
            curLogFileSize = 0;
        }
        private void WriteErrorLog(string error)
        {
            // Runs on a background task so callers do not wait on file I/O. Messages are appended
            // to one file per hour, named with the current date and hour, under Form.CACHE_PATH,
            // and each line is prefixed with a timestamp.
            Task.Factory.StartNew(() =>
            {
                var nowTime = DateTime.Now;
                string fileName = $"串口错误日志{nowTime:yyyy-MM-dd HH}.txt";
                using (var text = new StreamWriter(Path.Combine(Form.CACHE_PATH, fileName), true))
                {
                    text.Write($"{nowTime:yyyy-MM-dd HH-mm-ss-ms}：{error}{Environment.NewLine}");
                }
            });
        }

    }
}
