// Replacement for RJCP.IO.Ports.SerialPortStream (RJCP.SerialPortStream is not served): only the
// members CefTools calls. It opens the port's device file (a tty such as /dev/ttyUSB0), sets the
// line with stty, and a reader thread raises DataReceived for what arrives.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace RJCP.IO.Ports
{
    public enum StopBits { One, One5, Two }

    public enum Parity { None, Odd, Even, Mark, Space }

    public class SerialDataReceivedEventArgs : EventArgs { }

    public class SerialPortStream : Stream
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, uint nfds, int timeout);

        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        private const short POLLIN = 1, POLLOUT = 4, POLLERR = 8, POLLHUP = 0x10;

        private int fd = -1;
        private Thread reader;
        private bool gone;
        private readonly Queue<byte> received = new Queue<byte>();

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public string PortName { get; set; } = "";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        /// <summary>
        /// DtrEnable and RtsEnable are only stored here and are never applied to the line, unlike
        /// RJCP's SerialPortStream, which drives DTR and RTS from them.
        /// </summary>
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public int ReadBufferSize { get; set; } = 4096;
        /// <summary>
        /// ReadBufferSize and ReceivedBytesThreshold are only stored. ReadLoop raises DataReceived
        /// after every chunk it reads, even a single byte, whereas RJCP waits until at least the
        /// threshold number of bytes has arrived.
        /// </summary>
        public int ReceivedBytesThreshold { get; set; } = 1;
        public override int ReadTimeout { get; set; } = -1;
        public bool IsOpen { get { return fd >= 0; } }

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public static string[] GetPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        public void Open()
        {
            if (IsOpen) throw new InvalidOperationException("Port already open");
            int handle = open(PortName, O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (handle < 0) throw new IOException("Cannot open " + PortName + " (errno " + Marshal.GetLastWin32Error() + ")");
            fd = handle;
            gone = false;
            Stty();
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "SerialPortStream " + PortName };
            reader.Start(handle);
        }

        // Raw line with the configured speed, data bits, parity and stop bits.
        private void Stty()
        {
            string parity = Parity == Parity.None ? "-parenb" : Parity == Parity.Odd ? "parenb parodd" : "parenb -parodd";
            string args = "-F " + PortName + " raw -echo " + BaudRate + " cs" + DataBits + " " + parity + (StopBits == StopBits.One ? " -cstopb" : " cstopb");
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("stty", args) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                }
            }
            catch (Exception) { }
        }

        private void ReadLoop(object state)
        {
            int handle = (int)state;
            byte[] buffer = new byte[4096];
            while (fd == handle)
            {
                PollFd p = new PollFd { fd = handle, events = POLLIN };
                int ready = poll(ref p, 1, 50);
                // The device went away: the next Read fails, once DataReceived has reported it.
                if (ready > 0 && (p.revents & (POLLERR | POLLHUP)) != 0)
                {
                    if (!gone)
                    {
                        gone = true;
                        DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
                    }
                    Thread.Sleep(50);
                    continue;
                }
                if (ready <= 0 || (p.revents & POLLIN) == 0)
                {
                    if (p.revents != 0) Thread.Sleep(50);
                    continue;
                }
                long n = read(handle, buffer, (IntPtr)buffer.Length).ToInt64();
                if (n <= 0 || fd != handle) continue;
                lock (received)
                {
                    for (int i = 0; i < n; i++) received.Enqueue(buffer[i]);
                    Monitor.PulseAll(received);
                }
                DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
            }
            close(handle);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                if (received.Count == 0 && gone) throw new IOException(PortName + " is gone");
                if (received.Count == 0 && IsOpen) Monitor.Wait(received, ReadTimeout < 0 ? Timeout.Infinite : ReadTimeout);
                int n = Math.Min(count, received.Count);
                for (int i = 0; i < n; i++) buffer[offset + i] = received.Dequeue();
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new InvalidOperationException("Port not open");
            int done = 0;
            while (done < count)
            {
                byte[] rest = new byte[count - done];
                Array.Copy(buffer, offset + done, rest, 0, rest.Length);
                long n = write(fd, rest, (IntPtr)rest.Length).ToInt64();
                if (n > 0)
                {
                    done += (int)n;
                    continue;
                }
                PollFd p = new PollFd { fd = fd, events = POLLOUT };
                if (poll(ref p, 1, 1000) <= 0 || (p.revents & (POLLERR | POLLHUP)) != 0) throw new IOException("Write to " + PortName + " failed");
            }
        }

        public void DiscardInBuffer()
        {
            lock (received) received.Clear();
        }

        public override void Close()
        {
            fd = -1;
            Thread t = reader;
            reader = null;
            if (t != null && t != Thread.CurrentThread) t.Join(1000);
            lock (received) Monitor.PulseAll(received);
            base.Close();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
