/*
 * Wraps an RJCP SerialPortStream. Settings come from a ConfigComType, and OpenCom applies them.
 * The DataReceived handler reads all buffered bytes and passes them to a single bound receive
 * delegate. Failures go to an error delegate along with an enumSerialError code. Each write
 * overload turns its input into bytes and ends in Write(byte[]), which checks that the port is
 * open. Static helpers list port names, query WMI for device names that contain "COM", and map
 * stop-bit and parity names to RJCP enum values by array position. The receive delegate must be
 * bound before OpenCom, which refuses to open without it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using RJCP.IO.Ports;

namespace CefTools.SerialPortHelper
{
    public class SerialPortStreamHelper//串口工具类
    {
		public delegate void DelegateSerialPortDataReceivedProcessEvent(object sender, byte[] arrDataReceived);

		public delegate void DelegateSerialPortErrorEvent(object sender, enumSerialError enumError, string strError);

		public event DelegateSerialPortDataReceivedProcessEvent EventSerialPortDataReceivedProcess;

        public void BindSerialPortDataReceivedProcessEvent(DelegateSerialPortDataReceivedProcessEvent e)
        {
			// Uses plain assignment, so binding a delegate replaces any earlier one instead of
			// adding to it. OpenCom checks that this event is non-null.
			EventSerialPortDataReceivedProcess = e;
        }

		public event DelegateSerialPortErrorEvent EventSerialPortError;

        public void BindSerialPortErrorEvent(DelegateSerialPortErrorEvent e)
        {
            // Also replaces any earlier error delegate. Errors are raised with ?.Invoke, so they
            // are dropped when none is bound.
            EventSerialPortError = e;
        }

		/// <summary>
		/// Created once in the constructor and reused across every close and reopen, so the
		/// DataReceived subscription persists.
		/// </summary>
		private SerialPortStream serialPort;
		private ConfigComType _configSerialPort;

		public ConfigComType ConfigSerialPort
        {
            get { return _configSerialPort; }
            set { _configSerialPort = value; }
        }

		public string SerialMark//串口标志
        {
            get { return _serialMark; }
            set { _serialMark = value; }
        }

		public bool IsOpen
        {
            get { return serialPort.IsOpen; }
        }

        #region 串口初始化
        private string _serialMark =""; //串口标志
        public SerialPortStreamHelper()
        {
            InitSerialPort();
        }

		/// <summary>
		/// this() runs InitSerialPort first, then the config is stored. The port stays closed until
		/// OpenCom.
		/// </summary>
		public SerialPortStreamHelper(ConfigComType config) : this()
		{
			ConfigSerialPort = config;
		}

		void InitSerialPort()
		{
			serialPort = new SerialPortStream();
			// The handler is attached only here. Reopening the port does not subscribe it again,
			// which avoids duplicate deliveries.
			serialPort.DataReceived += SerialDataReceivedEventFunction;
			serialPort.DtrEnable = true;
			serialPort.RtsEnable = true;
			serialPort.Close();

		}
		#endregion


		/// <summary>
		/// A polling alternative to DataReceived. It reads on a pool thread, blocking on each
		/// BeginRead until it completes. After a delivery, the next buffer is sized to the bytes
		/// still waiting: if 200 remain, the next buffer holds 200, and if none remain, it holds
		/// 64.
		/// </summary>
		void startTask()
		{
			int BytesToRead = 64;
			System.Threading.Tasks.Task.Run(() =>
			{
				try
				{
					while (true)
					{
						long t1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
						byte[] arrData = new byte[BytesToRead];
						IAsyncResult iar = serialPort.BeginRead(arrData, 0, arrData.Length, null, null);
						iar.AsyncWaitHandle.WaitOne();
						int len = serialPort.EndRead(iar);//获取字节数组
						// A read that returns no bytes waits 10 ms before trying again.
						if (len < 1)
						{
							System.Threading.Thread.Sleep(10);
						}
						else
						{
							long t2 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
							Console.WriteLine("auto take time----->" + (t2 - t1).ToString() + "\tlen:" + len.ToString() + "\tbufferSize" + serialPort.BytesToRead);
                            EventSerialPortDataReceivedProcess(this, arrData);

							// BytesToRead is read after the receiver returns, so bytes that
							// arrived during delivery also count toward the next buffer size.
							if (serialPort.BytesToRead > 0)//这部分代码一定要放在最后
							{
								BytesToRead = serialPort.BytesToRead;
							}
							else
							{
								BytesToRead = 64;
							}
						}


					}
				}
				catch (Exception)
				{
					// The loop has no normal exit. Any exception, such as from EndRead after the
					// port closes, ends the task after printing this marker.
					Console.WriteLine("---------------end-----------------");
				}
			});
		}

		//接收数据
		void SerialDataReceivedEventFunction(object sender, RJCP.IO.Ports.SerialDataReceivedEventArgs e)
		{
			try
			{
				// The buffered count is read once and used to size both the array and the read.
				// OpenCom sets the threshold to at least 1, so the event fires only once at least
				// that many bytes are waiting.
				int BytesToRead = serialPort.BytesToRead;
				byte[] arrData = new byte[BytesToRead];
				long t1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				int len = serialPort.Read(arrData, 0, BytesToRead);//获取字节数组
				long t3 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				Console.WriteLine("take time----->" + (t3 - t1).ToString() + "\tsize:" + BytesToRead + "\tcount:" + len);
				
                // Called without a null check. OpenCom refuses to open while this event is
                // unbound. An exception thrown by the receiver is caught below and reported as
                // ReceivedError.
                EventSerialPortDataReceivedProcess(this, arrData);

				long t2 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				Console.WriteLine("take time 2----->" + (t2 - t3).ToString() + "\tsize:" + BytesToRead + "\tserialPort.ReceivedBytesThreshold =" + serialPort.ReceivedBytesThreshold);
			}
			catch (Exception ex)
			{
                EventSerialPortError?.Invoke(this, enumSerialError.ReceivedError, ex.Message);
			}
		}

		#region 数据发送

		public void Write(byte[] arrData)
		{
			// An empty array is ignored without raising an error. Only a closed port produces
			// LinkError.
			if (arrData.Length > 0)
			{
				if (serialPort.IsOpen)
				{
					serialPort.Write(arrData, 0, arrData.Length);//发送操作
				}
				else
				{
					EventSerialPortError?.Invoke(this, enumSerialError.LinkError, "端口未开启！");
				}
			}
		}

		public void Write(string strData)
		{
			if (strData.Length > 0)
			{
				// The text is turned into bytes by SerialData.ToByteArray. An empty string sends
				// nothing.
				Write(SerialData.ToByteArray(strData));
			}
		}


		//发送byte数组
		public void WriteByte(byte[] arrData)
		{
			Write(arrData);
		}

		//发送char数组
		public void WriteChar(char[] arrData)
		{
			// Encoding.Default is used, so the bytes sent depend on the platform's default
			// encoding.
			Write(System.Text.Encoding.Default.GetBytes(arrData));
		}

		//发送字符串
		public void WriteString(string strData)
		{
			Write(strData);
		}

		//发送16进制字符串
		public void WriteHexString(string hexData)
		{
			if (hexData.Length > 0)
			{
				// The hex text is parsed into bytes by SerialData.ToHexByteArray before sending.
				// Empty input sends nothing.
				Write(SerialData.ToHexByteArray(hexData));
			}
		}

		#endregion


		#region 核心函数
		//打开串口
		public bool OpenCom(out string strError)
        {
            // Both checks happen before any port setting is touched, so a failed check leaves the
            // stream unchanged.
            if (!IsCom(ConfigSerialPort.PortName))
            {
                strError = "端口号不存在，无法开启端口。";
                return false;
			}
			if(EventSerialPortDataReceivedProcess == null)
            {
                strError = "没有绑定接收数据事件";
                return false;
            }

            serialPort.PortName =  ConfigSerialPort.PortName;
            serialPort.BaudRate = ConfigSerialPort.BaudRate;
            serialPort.DataBits = ConfigSerialPort.DataBits;
            serialPort.StopBits = ConfigSerialPort.StopBits;
            serialPort.Parity = ConfigSerialPort.Parity;
            // Each read waits at most 20 ms.
            serialPort.ReadTimeout = 20;
			// A value of zero means unset: the buffer becomes 1024 bytes and the threshold 1. With
			// a threshold of 1, DataReceived fires as soon as any byte arrives.
			serialPort.ReadBufferSize = ConfigSerialPort.ReadBufferSize == 0 ? 1024 : ConfigSerialPort.ReadBufferSize;
			serialPort.ReceivedBytesThreshold = ConfigSerialPort.ReceivedBytesThreshold == 0 ? 1 : ConfigSerialPort.ReceivedBytesThreshold;
			// Closing first lets OpenCom on an already open port reopen it with the new settings.
			// Close's strError is always overwritten below.
			CloseCom(out strError);

			try
			{
				serialPort.Open();
				// Success is reported as the literal string "null", not a null reference.
				strError = "null";
				// Clears bytes that arrived before the open, so the first delivery holds only new
				// data.
				serialPort.DiscardInBuffer();

				return serialPort.IsOpen;
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				return false;
			}
		}

        //打开串口，并指定参数
        public bool OpenCom(ConfigComType config, out string strError)
        {
            // The config is kept, so a later call to OpenCom(out) reuses it.
            ConfigSerialPort = config;
            return (OpenCom(out strError));
        }

        //关闭串口
        public void CloseCom(out string strError)
        {
            try
            {
                // Exceptions from Close are caught and returned as text, so callers must check
                // strError rather than catch anything.
                serialPort.Close();
                strError = "null";
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }
        }

		public void Dispose()
		{
			(serialPort as IDisposable)?.Dispose();
		}
		#endregion

		#region 静态函数

		/// <summary>
		/// 获取当前计算机所有串口端口名数组
		/// </summary>
		public static string[] GetSerialProtNames { get { return SerialPortStream.GetPortNames(); } }

		
		/// <summary>
		/// Each member's name is a WMI class name, and its ToString text goes straight into the
		/// query. Win32_PnPEntity, for example, becomes "select * from Win32_PnPEntity".
		/// </summary>
		enum HardwareEnum
		{
			// 硬件
			Win32_Processor, // CPU 处理器
			Win32_PhysicalMemory, // 物理内存条
			Win32_Keyboard, // 键盘
			Win32_PointingDevice, // 点输入设备，包括鼠标。
			Win32_FloppyDrive, // 软盘驱动器
			Win32_DiskDrive, // 硬盘驱动器
			Win32_CDROMDrive, // 光盘驱动器
			Win32_BaseBoard, // 主板
			Win32_BIOS, // BIOS 芯片
			Win32_ParallelPort, // 并口
			Win32_SerialPort, // 串口
			Win32_SerialPortConfiguration, // 串口配置
			Win32_SoundDevice, // 多媒体设置，一般指声卡。
			Win32_SystemSlot, // 主板插槽 (ISA & PCI & AGP)
			Win32_USBController, // USB 控制器
			Win32_NetworkAdapter, // 网络适配器
			Win32_NetworkAdapterConfiguration, // 网络适配器设置
			Win32_Printer, // 打印机
			Win32_PrinterConfiguration, // 打印机设置
			Win32_PrintJob, // 打印机任务
			Win32_TCPIPPrinterPort, // 打印机端口
			Win32_POTSModem, // MODEM
			Win32_POTSModemToSerialPort, // MODEM 端口
			Win32_DesktopMonitor, // 显示器
			Win32_DisplayConfiguration, // 显卡
			Win32_DisplayControllerConfiguration, // 显卡设置
			Win32_VideoController, // 显卡细节。
			Win32_VideoSettings, // 显卡支持的显示模式。

			// 操作系统
			Win32_TimeZone, // 时区
			Win32_SystemDriver, // 驱动程序
			Win32_DiskPartition, // 磁盘分区
			Win32_LogicalDisk, // 逻辑磁盘
			Win32_LogicalDiskToPartition, // 逻辑磁盘所在分区及始末位置。
			Win32_LogicalMemoryConfiguration, // 逻辑内存配置
			Win32_PageFile, // 系统页文件信息
			Win32_PageFileSetting, // 页文件设置
			Win32_BootConfiguration, // 系统启动配置
			Win32_ComputerSystem, // 计算机信息简要
			Win32_OperatingSystem, // 操作系统信息
			Win32_StartupCommand, // 系统自动启动程序
			Win32_Service, // 系统安装的服务
			Win32_Group, // 系统管理组
			Win32_GroupUser, // 系统组帐号
			Win32_UserAccount, // 用户帐号
			Win32_Process, // 系统进程
			Win32_Thread, // 系统线程
			Win32_Share, // 共享
			Win32_NetworkClient, // 已安装的网络客户端
			Win32_NetworkProtocol, // 已安装的网络协议
			Win32_PnPEntity, //all device
		}

		/// <summary>
		/// 选择信息类型，获取当前计算机软硬件设备信息
		/// </summary>
		/// <param name="hardType">类别名称</param>
		/// <param name="propKey">详细信息名称</param>
		/// <returns>string[]</returns>
		static string[] MulGetHardwareInfo(HardwareEnum hardType, string propKey)
		{
			List<string> strs = new List<string>();
			try
			{
				using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("select * from " + hardType))
				{
					var hardInfos = searcher.Get();
					foreach (System.Management.ManagementBaseObject hardInfo in hardInfos)
					{
						// Skips objects whose property is null and keeps only values containing
						// "COM". A Name such as "USB Serial Port (COM3)" would be kept.
						if (hardInfo.Properties[propKey].Value != null)
						{
							if(hardInfo.Properties[propKey].Value.ToString().Contains("COM"))
							{
								strs.Add(hardInfo.Properties[propKey].Value.ToString());
							}
							
						}
					}
					searcher.Dispose();
				}
				return strs.ToArray();
			}
			catch
			{
				// Any failure, such as an unknown property name, returns whatever was collected
				// before it.
				return strs.ToArray();
			}
		}

		/// <summary>
		/// 默认是获取Win32_PnPEntity
		/// </summary>
		/// <returns></returns>
		public static string[] GetSerialPortFullNames()
		{
			return MulGetHardwareInfo(HardwareEnum.Win32_PnPEntity, "Name");
		}

		public static string[] GetSerialPortInfo(string type)
		{
			// The type may name any Win32_PnPEntity property, but the results are still filtered
			// to values containing "COM".
			return MulGetHardwareInfo(HardwareEnum.Win32_PnPEntity, type);
		}

		/// <summary>
		/// 判断计算机是否存在该串口
		/// </summary>
		/// <param name="strPotrName"></param>
		/// <returns></returns>
		public static bool IsCom(string strPotrName)
		{
			// The match is exact and case-sensitive against the names RJCP reports right now, so
			// "com3" does not match "COM3".
			if (Array.IndexOf(SerialPortStreamHelper.GetSerialProtNames, strPotrName) >= 0)
				return true;
			return false;
		}

		//波特率
		static int[] ARRAY_BAUD_RATE = { 1200, 2400, 4800, 7200, 9600, 14400, 19200, 38400, 57600, 74880 , 115200, 128000 };
		public static int[] GetBaudRateList()
		{
			// Returns a copy, so callers cannot change the shared static list.
			return ARRAY_BAUD_RATE.ToArray();
		}

		//数据位
		static int[] ARRAY_DATA_BITS = { 5, 6, 7, 8 };
		public static int[] GetDataBitsList()
		{
			return ARRAY_DATA_BITS.ToArray();
		}

		//校验位
		static string[] ARRAY_PARITY = { "None", "Odd", "Even", "Mark", "Space" };
		public static string[] GetParityList()
		{
			return ARRAY_PARITY.ToArray();
		}

		//停止位
		static string[] ARRAY_STOP_BITS = { "One", "One5", "Two" };
		public static string[] GetStopBitsList()
		{
			return ARRAY_STOP_BITS.ToArray();
		}

		#region 转换操作
		/// <summary>
		/// 以string类型获取StopBits属性
		/// </summary>
		/// <param name="stopBits"></param>
		/// <returns></returns>
		public static RJCP.IO.Ports.StopBits GetStopBitsFromString(string stopBits)
		{
			RJCP.IO.Ports.StopBits stopBits1 = RJCP.IO.Ports.StopBits.One;
			// The lookup is case-sensitive. Unknown text falls back to StopBits.One.
			if (ARRAY_STOP_BITS.ToList().Contains(stopBits))
			{
				// The position in the array becomes the enum value, so "Two" at index 2 becomes
				// (StopBits)2. This depends on the array order matching the enum's numeric values.
				stopBits1 = (RJCP.IO.Ports.StopBits)Array.IndexOf(ARRAY_STOP_BITS, stopBits);
			}

			return stopBits1;
		}

		/// <summary>
		/// 以string类型获取Parity属性
		/// </summary>
		/// <param name="parity"></param>
		/// <returns></returns>
		public static RJCP.IO.Ports.Parity GetParityFromString(string parity)
		{
			RJCP.IO.Ports.Parity parity1 = RJCP.IO.Ports.Parity.None;

			// The same position mapping as for stop bits: "Even" at index 2 becomes (Parity)2.
			// Unknown text falls back to Parity.None.
			if (ARRAY_PARITY.ToList().Contains(parity))
			{
				parity1 = (RJCP.IO.Ports.Parity)Array.IndexOf(ARRAY_PARITY, parity);
			}

			return parity1;
		}

		/// <summary>
		/// 以string类型获取StopBits属性
		/// </summary>
		/// <param name="stopBits"></param>
		/// <returns></returns>
		public static string GetStopBits(RJCP.IO.Ports.StopBits stopBits)
		{
			// The reverse of the position mapping. A value outside the array's range throws
			// IndexOutOfRangeException.
			return ARRAY_STOP_BITS[(int)stopBits];
		}

		/// <summary>
		/// 以string类型获取Parity属性
		/// </summary>
		/// <param name="parity"></param>
		/// <returns></returns>
		public static string GetParity(RJCP.IO.Ports.Parity parity)
		{
			return ARRAY_PARITY[(int)parity];
		}

		#endregion

		#endregion
	}
}
