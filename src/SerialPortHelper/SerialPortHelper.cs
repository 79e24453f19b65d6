using System;
using RJCP.IO.Ports;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using Newtonsoft.Json;

namespace CefTools.SerialPortHelper
{
    public enum SerialFormat
    {
        None, Hex, String
    }


    public enum enumSerialError
    {
        LinkError,  //串口链接状态错误
        WriteError, //写数据异常
        ReceivedError   //接受数据异常
    }


    /// <summary>
    /// 配置参数对象
    /// </summary>
    public struct ConfigComType
    {
        public string PortName; //串口名称
        public int BaudRate; //波特率
        public int DataBits; //数据位
        public StopBits StopBits; //停止位
        public Parity Parity; //校验位
        public int ReadBufferSize; ////队列缓冲区最大的字节数
        public int ReceivedBytesThreshold;  //队列缓冲区中最小的字节数

    }





}
