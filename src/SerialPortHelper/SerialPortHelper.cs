/*
 * Holds serial port settings and data conversion helpers. ConfigComType carries settings using
 * RJCP.IO.Ports StopBits and Parity values. ConfigConTypeClass copies those settings into a form
 * page code can read, with the stop bits and parity turned into names by SerialPortStreamHelper.
 * SerialData converts hex text or plain text to bytes for sending, and bytes back to text.
 */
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

    /// <summary>
    /// 配置参数对象（页面读取用），停止位和校验位以名称表示
    /// </summary>
    public class ConfigConTypeClass
    {
        public ConfigConTypeClass(ConfigComType config)
        {
            PortName = config.PortName;
            BaudRate = config.BaudRate;
            DataBits = config.DataBits;
            StopBits = SerialPortStreamHelper.GetStopBits(config.StopBits);
            Parity = SerialPortStreamHelper.GetParity(config.Parity);
            ReadBufferSize = config.ReadBufferSize;
            ReceivedBytesThreshold = config.ReceivedBytesThreshold;
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public string StopBits { get; set; }
        public string Parity { get; set; }
        public int ReadBufferSize { get; set; }
        public int ReceivedBytesThreshold { get; set; }
    }

    /// <summary>
    /// 串口数据转换
    /// </summary>
    public static class SerialData
    {
        //16进制字符串转字节数组，如 "01 02 FF"
        public static byte[] ToHexByteArray(string hexString)
        {
            // Every character other than a hex digit is dropped, so any separators are allowed,
            // and an odd count gets a leading zero. For example, "1 2F" becomes "12F", then
            // "012F", giving bytes 0x01 and 0x2F. Input with no hex digits yields an empty array.
            string hex = System.Text.RegularExpressions.Regex.Replace(hexString, "[^0-9A-Fa-f]", "");
            if (hex.Length % 2 != 0)
            {
                hex = "0" + hex;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public static byte[] ToByteArray(string str, System.Text.Encoding encoding)
        {
            return encoding.GetBytes(str);
        }

        public static byte[] ToByteArray(string str)
        {
            // Uses Encoding.Default, whose code page depends on the runtime and system.
            return ToByteArray(str, System.Text.Encoding.Default);
        }

        public static string ToString(byte[] bytes, System.Text.Encoding encoding)
        {
            return encoding.GetString(bytes);
        }
    }
}
