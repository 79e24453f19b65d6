/*
 * Wraps a native USB library loaded from ../JLTools/libjlusbC.dll, letting callers open a device
 * by path, query its name, and exchange command-and-data transfers with it. Native handles are
 * handed out as long values and recorded in a lock-protected set. Every method that takes a handle
 * checks that set first, so an unknown or already closed value never reaches the native code. The
 * most recently opened handle is also kept for getCurrentPtr, and listDevices separately
 * enumerates removable drives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CefTools.CefModel
{
    public class JLUsb
    {
 

        /// <summary>
        /// All imports use the C calling convention and keep the native last-error value.
        /// JL_openDevice signals failure with IntPtr.Zero; for the others, callers here treat 0 as
        /// success and any other value as an error code.
        /// </summary>
        [DllImport("../JLTools/libjlusbC.dll", SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr JL_openDevice(string devName);

        
        [DllImport("../JLTools/libjlusbC.dll", SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int JL_closeDevice(IntPtr handler);
        
        [DllImport("../JLTools/libjlusbC.dll", SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int JL_queryDeviceName(IntPtr handler, byte[] buffer, int len);

        [DllImport("../JLTools/libjlusbC.dll", SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int JL_readDataFromDevice(IntPtr handler, byte[] cmdBuf, int cmdLen, byte[] outBuf,
            int outLen);

        [DllImport("../JLTools/libjlusbC.dll", SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int JL_writeDataToDevice(IntPtr handler, byte[] cmdBuf, int cmdLen, byte[] inBuf,
            int inLen);

        /// <summary>
        /// Handle from the latest successful openDevice, cleared when that same handle is closed.
        /// </summary>
        private IntPtr currentPtr;

        /// <summary>
        /// Handles are stored as long addresses, and every access locks the set itself.
        /// </summary>
        private readonly HashSet<long> openHandles = new HashSet<long>();


        public JLUsb()
        {
            currentPtr = IntPtr.Zero;
        }

        
        public JLResponse openDevice(string dev)
        {
            // Backslashes are stripped and the Win32 \\?\ prefix is added, so "ab\cd" is opened as
            // \\?\abcd.
            var dev2 = dev.Replace("\\", "");
            var ptr= JL_openDevice(@"\\?\" + dev2);
            if (ptr == IntPtr.Zero)
            {
                // error
                Console.WriteLine("open fail"+ptr.ToInt32());
                return JLResponse.newInstance(-1, "open failed:");
            }
            else
            {
                currentPtr = ptr;
                lock (openHandles)
                {
                    openHandles.Add((long)ptr);
                }
                // The handle goes back to the caller as a long, the value the other methods take.
                return JLResponse.newInstance(0, (long)ptr);
            }
        }

        private bool IsOpenHandle(long ptrAddress)
        {
            lock (openHandles)
            {
                return openHandles.Contains(ptrAddress);
            }
        }

        public JLResponse closeDevice(long ptrAddress)
        {
            lock (openHandles)
            {
                // Removing first means a second close or an unknown value is rejected without
                // calling JL_closeDevice. The response reports success regardless of what
                // JL_closeDevice returns.
                if (!openHandles.Remove(ptrAddress))
                {
                    return JLResponse.newInstance(-1, "device is not open: " + ptrAddress);
                }
            }
            if (currentPtr.ToInt64() == ptrAddress)
            {
                currentPtr = IntPtr.Zero;
            }
            var ptr = new IntPtr(ptrAddress);
            JL_closeDevice(ptr);
            return JLResponse.newInstance(0, true);
        }

        public JLResponse getDevName(long ptrAddress)
        {
            if (!IsOpenHandle(ptrAddress))
            {
                return JLResponse.newInstance(-1, "device is not open: " + ptrAddress);
            }
            var ptr = new IntPtr(ptrAddress);
            Console.WriteLine("prt--------------->"+ptr.ToInt64());
            // Uses a fixed 512-byte buffer. The UTF-8 decode covers the whole buffer, and TrimEnd
            // removes the trailing zero padding.
            var buffer = new byte[512];
            int n = JL_queryDeviceName(ptr, buffer, buffer.Length);
            if (n != 0)
            {
                // error
                return JLResponse.newInstance(-1, "read msc name failed:" + n);
            }

            var name = Encoding.UTF8.GetString(buffer).TrimEnd('\0');

            var r= JLResponse.newInstance(0, "");
            r.data = name;
            return r;
        }

        public JLResponse readData(long ptrAddress,byte[] cmd,int readSize)
        {
            // Commands are padded into a fixed 15-byte buffer, so a 3-byte command is sent as
            // those bytes followed by 12 zeros. Command lengths 1–15 are accepted, and readSize
            // must be at least 16; the handle is checked only after both.
            var cmdBuffer = new byte[15];

            if (cmd.Length < 1 || cmd.Length > 15)
            {
                return JLResponse.newInstance(-1, "cmd length is illegal: " + cmd.Length);
            }

            if (readSize < 16)
            {
                return JLResponse.newInstance(-1, "readSize is less than 16,readSize: " + readSize);
            }

            if (!IsOpenHandle(ptrAddress))
            {
                return JLResponse.newInstance(-1, "device is not open: " + ptrAddress);
            }
            
            var ptr = new IntPtr(ptrAddress);
            var buffer = new byte[readSize];



            cmd.CopyTo(cmdBuffer,0);
            Console.WriteLine(cmdBuffer);
            // The native call fills buffer, and the whole readSize-byte buffer is returned on
            // success.
            int n = JL_readDataFromDevice(ptr, cmdBuffer, cmdBuffer.Length, buffer, buffer.Length);
            if (n != 0)
            {
                // error
                return JLResponse.newInstance(-1, "read data failed:" + n);
            }

            Console.WriteLine("read data from device:" + n);
            
            return JLResponse.newInstance(0, buffer);
        }
        public JLResponse writeData(long ptrAddress, byte[] cmd, byte[] data)
        {

            // Applies the same 15-byte command padding and checks as readData, with the 16-byte
            // minimum applied to the data being written.
            var cmdBuffer = new byte[15];
            if (cmd.Length < 1 || cmd.Length > 15)
            {
                return JLResponse.newInstance(-1, "cmd length is illegal: " + cmd.Length);
            }

            if (data.Length < 16)
            {
                return JLResponse.newInstance(-1, "data size  less than 16  size: " + data.Length);
            }

            if (!IsOpenHandle(ptrAddress))
            {
                return JLResponse.newInstance(-1, "device is not open: " + ptrAddress);
            }

            var ptr = new IntPtr(ptrAddress);
            var buffer = new byte[512];

            cmd.CopyTo(cmdBuffer, 0);
            int n = JL_writeDataToDevice(ptr, cmdBuffer, cmdBuffer.Length, data, data.Length);
            if (n != 0)
            {
                // error
                return JLResponse.newInstance(-1, "write data failed:" + n);
            }

            Console.WriteLine("read data from device:" + n);

            return JLResponse.newInstance(0, buffer);
        }

        public long getCurrentPtr()
        {
            return currentPtr.ToInt64();
        }

        /// <summary>
        /// Returns the root names of removable drives, such as "E:\". This is independent of the
        /// native handles tracked above.
        /// </summary>
        public string[] listDevices()
        {
            var list = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                Console.Write(drive.Name + "1---" + drive.DriveType + "\t" + drive.ToString() + "\t ready:" +drive.IsReady);
                Console.WriteLine();
                if(drive.DriveType== DriveType.Removable)
                {
                    list.Add(drive.Name);
                }
            }
            return list.ToArray();
        }


    }
}
