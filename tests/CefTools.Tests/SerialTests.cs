/*
 * Drives JLSerialPort from pages against a socat pseudo-terminal pair: bytes the program sends
 * appear on the peer file, and bytes the test writes there reach the page as received data. Open
 * sets 115200 baud, 8 data bits, one stop bit, no parity, String formats and processed receive
 * data. It then binds a callback that logs "recv " plus JSON, opens the port and runs the extra
 * script. Later settings go through Exec on the page that is still loaded. Each wait counts from
 * the Output.Count taken just before the write it waits for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CefTools.Tests
{
    /// <summary>
    /// A socat pty pair: the port at /dev/ttyUSB&lt;n&gt;, its peer end read and written by the test.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// Starts at 40 to 79 and is incremented before use, so the first pair gets one of
        /// /dev/ttyUSB41 to /dev/ttyUSB80 and later pairs in the run get new names.
        /// </summary>
        private static int next = 40 + new Random().Next(40);
        private readonly Process socat;
        public readonly string Port, Peer;
        private readonly FileStream peerIn, peerOut;

        public PtyPair(string dir)
        {
            Port = "/dev/ttyUSB" + Interlocked.Increment(ref next);
            Peer = Path.Combine(dir, Path.GetFileName(Port) + ".peer");
            // socat joins two pseudo-terminals, raw and without echo, and links one to Port and
            // the other to Peer.
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + Peer) { UseShellExecute = false });
            // Polls every 100 ms, for up to 5 s, until both links exist; after that it goes on
            // regardless.
            for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(Peer)); i++) Thread.Sleep(100);
            Process.Start(new ProcessStartInfo("stty", "-F " + Peer + " raw -echo") { UseShellExecute = false }).WaitForExit();
            // A buffer size of 1 turns FileStream buffering off, so reads see bytes as they arrive
            // and writes are not held back.
            peerIn = new FileStream(Peer, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            peerOut = new FileStream(Peer, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        }

        public byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            Task<int> read = null;
            while (done < count)
            {
                // A pty read blocks until data arrives, so it runs in a task that the test waits
                // on for at most 10 s; a short read continues at offset done.
                read = Task.Run(() => peerIn.Read(buffer, done, count - done));
                Assert.True(read.Wait(10000), "peer received " + done + " of " + count + " bytes");
                done += read.Result;
            }
            return buffer;
        }

        public void Write(params byte[] bytes)
        {
            peerOut.Write(bytes, 0, bytes.Length);
            peerOut.Flush();
        }

        public void Dispose()
        {
            // Ending socat removes the pty pair; Dispose may run twice, as the disconnect test
            // calls it inside its using, and the second Kill's exception is swallowed.
            try { socat.Kill(); } catch (Exception) { }
        }
    }

    [Collection("app")]
    public class SerialTests
    {
        private readonly AppFixture app;

        public SerialTests(AppFixture app)
        {
            this.app = app;
        }

        private List<string> Open(PtyPair pair, string more = "")
        {
            return app.Run(@"
JLSerialPort.setSerialPortConfig({PortName: '" + pair.Port + @"', BaudRate: 115200, DataBits: 8, StopBits: 'One', Parity: 'None'});
JLSerialPort.setSendFormat('String'); JLSerialPort.setReceiveFormat('String'); JLSerialPort.setIsProcessRecvData(true);
JLSerialPort.bindProcessOutput(function (d) { console.log('recv ' + JSON.stringify(d)); });
console.log('open ' + JLSerialPort.openSerialPort().code);
" + more + "\nconsole.log('done');");
        }

        [Fact]
        public void SettingsAndListsAreKept()
        {
            // Formats go back to String at the end, so later pages in the shared app find them as
            // Open sets them.
            List<string> lines = app.Run(@"
console.log('enc ' + JLSerialPort.getEncoding());
JLSerialPort.setSerialPortConfig({PortName: '/dev/ttyUSB9', BaudRate: 9600, DataBits: 7, StopBits: 'Two', Parity: 'Even'});
JLSerialPort.setSendFormat('Hex'); JLSerialPort.setReceiveFormat('Hex'); JLSerialPort.setSendLoopInterval(250);
console.log('config ' + JSON.stringify(JLSerialPort.getSerialPortConfig()) + ' ' + JLSerialPort.getSendFormat() + JLSerialPort.getReceiveFormat() + ' ' + JLSerialPort.getSendLoopInterval());
console.log('lists ' + JSON.stringify([JLSerialPort.getBaudRateList().length, JLSerialPort.getDataBitsList(), JLSerialPort.getStopBitsList(), JLSerialPort.getParityList(), JLSerialPort.getMsgFormatList(), JLSerialPort.getEncodingList()]));
JLSerialPort.setSendFormat('String'); JLSerialPort.setReceiveFormat('String');
console.log('done');");
            Assert.Contains("enc UTF-8", lines);
            // ReadBufferSize and ReceivedBytesThreshold were never set and are expected as 0.
            Assert.Contains("config {\"PortName\":\"/dev/ttyUSB9\",\"BaudRate\":9600,\"DataBits\":7,\"StopBits\":\"Two\",\"Parity\":\"Even\",\"ReadBufferSize\":0,\"ReceivedBytesThreshold\":0} HexHex 250", lines);
            Assert.Contains("lists [12,[5,6,7,8],[\"One\",\"One5\",\"Two\"],[\"None\",\"Odd\",\"Even\",\"Mark\",\"Space\"],[\"Hex\",\"String\"],[\"ASCII\",\"GB2312\",\"UNICODE\",\"UTF-8\",\"BIG5\"]]", lines);
        }

        [Fact]
        public void SentMessagesReachThePeerAndReceivedBytesReachThePage()
        {
            using (PtyPair pair = new PtyPair(app.Dir))
            {
                // 'héllo' goes out as UTF-8 (68 C3 A9 6C 6C 6F, 6 bytes), '01 02 FF' in Hex format
                // as 3 bytes and [65, 66] as 2, so the peer must read 11 bytes in that order.
                List<string> lines = Open(pair, @"
console.log('send ' + JLSerialPort.sendMsg('héllo').code);
JLSerialPort.setSendFormat('Hex');
console.log('send ' + JLSerialPort.sendMsg('01 02 FF').code);
console.log('send ' + JLSerialPort.sendMsg([65, 66]).code + ' ' + JLSerialPort.getSerialPortIsOpen());");
                Assert.Contains("open 0", lines);
                Assert.Equal(new byte[] { 0x68, 0xC3, 0xA9, 0x6C, 0x6C, 0x6F, 1, 2, 0xFF, 65, 66 }, pair.Read(11));
                int from = app.Output.Count;
                // 77 is w and C3 A9 is é in UTF-8, so the page should log "wé".
                pair.Write(0x77, 0xC3, 0xA9);
                app.Output.WaitFor(from, l => l == "recv \"wé\"");
                app.Exec("JLSerialPort.setReceiveFormat('Hex')");
                // Exec does not wait for the script, so the sleep gives the format change time to
                // take effect before bytes are written; the later 200 ms sleep serves the same
                // purpose.
                Thread.Sleep(200);
                from = app.Output.Count;
                pair.Write(1, 2, 0xAB);
                // In Hex receive format the bytes arrive as uppercase hex joined by dashes.
                app.Output.WaitFor(from, l => l == "recv \"01-02-AB\"");
                app.Exec("JLSerialPort.setIsProcessRecvData(false)");
                Thread.Sleep(200);
                from = app.Output.Count;
                pair.Write(7, 8);
                app.Output.WaitFor(from, l => l == "recv [7,8]");
                from = app.Output.Count;
                app.Exec("console.log('close ' + JLSerialPort.closeSerialPort().msg + ' ' + JLSerialPort.getSerialPortIsOpen())");
                app.Output.WaitFor(from, l => l == "close 关闭" + pair.Port + "端口成功 false");
            }
        }

        [Fact]
        public void LoopSendsAgainUntilStopped()
        {
            using (PtyPair pair = new PtyPair(app.Dir))
            {
                // At a 150 ms interval, 12 bytes are three sends of the 4-byte ping.
                Open(pair, "JLSerialPort.setSendLoopInterval(150); console.log('loop ' + JLSerialPort.sendMsgLoop('ping').code);");
                Assert.Equal("pingpingping", System.Text.Encoding.ASCII.GetString(pair.Read(12)));
                int from = app.Output.Count;
                app.Exec("console.log('stop ' + JLSerialPort.stopLoopSend().code); JLSerialPort.closeSerialPort(); console.log('stopped');");
                app.Output.WaitFor(from, l => l == "stopped");
            }
        }

        [Fact]
        public void ReceiveLogRollsOverPastItsMaximum()
        {
            string log = Path.Combine(app.Dir, "serial.log");
            using (PtyPair pair = new PtyPair(app.Dir))
            {
                // A maximum of 8 bytes: abc (3) fits, but defghijk (8) would take the file to 11,
                // which is expected to move the old content to another serial*.log and start
                // serial.log again.
                Open(pair, "JLSerialPort.setLogFilePath('" + log + "'); JLSerialPort.enableLogFile(); JLSerialPort.setLogFileMaxSize(8);");
                int from = app.Output.Count;
                pair.Write(System.Text.Encoding.ASCII.GetBytes("abc"));
                app.Output.WaitFor(from, l => l == "recv \"abc\"");
                // The sleeps let the log write land before the file is read, since the recv line
                // comes from the page, not from the log.
                Thread.Sleep(300);
                Assert.Equal("abc", File.ReadAllText(log));
                from = app.Output.Count;
                pair.Write(System.Text.Encoding.ASCII.GetBytes("defghijk"));
                app.Output.WaitFor(from, l => l.StartsWith("recv "));
                Thread.Sleep(500);
                // serial*.log also matches serial.log itself, hence the f != log test.
                Assert.Contains(Directory.GetFiles(app.Dir, "serial*.log"), f => f != log && File.ReadAllText(f).StartsWith("abc"));
                from = app.Output.Count;
                pair.Write(System.Text.Encoding.ASCII.GetBytes("xy"));
                app.Output.WaitFor(from, l => l == "recv \"xy\"");
                string moved = Path.Combine(app.Dir, "moved.log");
                // After the path moves, 1234567 (7 bytes) fits within 8, so it is expected in
                // moved.log alone, with no roll-over file and serial.log left at xy.
                app.Exec("JLSerialPort.setLogFilePath('" + moved + "');");
                Thread.Sleep(300);
                from = app.Output.Count;
                pair.Write(System.Text.Encoding.ASCII.GetBytes("1234567"));
                app.Output.WaitFor(from, l => l.StartsWith("recv "));
                Thread.Sleep(500);
                Assert.Equal("xy", File.ReadAllText(log));
                Assert.Equal(new[] { moved }, Directory.GetFiles(app.Dir, "moved*.log"));
                Assert.Equal("1234567", File.ReadAllText(moved));
                app.Exec("JLSerialPort.disableLogFile(); JLSerialPort.closeSerialPort();");
            }
        }

        [Fact]
        public void BurstOfLinesArrivesInOrderAndIsLogged()
        {
            string log = Path.Combine(app.Dir, "burst.log");
            string expected = string.Concat(Enumerable.Range(0, 300).Select(i => "line " + i.ToString("000") + "\n"));
            using (PtyPair pair = new PtyPair(app.Dir))
            {
                // The page gathers everything and logs it once 2700 characters are in, with
                // newlines turned into | because OutputLines splits lines at each newline.
                Open(pair, "JLSerialPort.setLogFilePath('" + log + "'); JLSerialPort.setLogFileMaxSize(100000); JLSerialPort.enableLogFile(); var all = '';" +
                    "JLSerialPort.bindProcessOutput(function (d) { all += d; if (all.length >= " + expected.Length + ") console.log('all ' + all.split('\\n').join('|')); });");
                int from = app.Output.Count;
                // Writes three lines (27 bytes) at a time, 100 writes 1 ms apart; i counts lines
                // and i * 9 is the character offset.
                for (int i = 0; i < 300; i += 3) { pair.Write(System.Text.Encoding.ASCII.GetBytes(expected.Substring(i * 9, 27))); Thread.Sleep(1); }
                Assert.Contains("all " + expected.Replace("\n", "|"), app.Output.WaitFor(from, l => l.StartsWith("all ")));
                // With a 100000-byte maximum the log never rolls over, so it must hold the whole
                // burst in order.
                Assert.Equal(expected, File.ReadAllText(log));
                app.Exec("JLSerialPort.disableLogFile(); JLSerialPort.closeSerialPort();");
            }
        }

        [Fact]
        public void DeviceThatGoesAwayReachesTheErrorCallbackAndSendFails()
        {
            using (PtyPair pair = new PtyPair(app.Dir))
            {
                Open(pair, "JLSerialPort.bindProcessError(function (e) { console.log('error ' + e); });");
                int from = app.Output.Count;
                pair.Dispose();
                app.Output.WaitFor(from, l => l.StartsWith("error 接收错误："));
                // On the lost port, sendMsg is expected to throw in the page instead of returning
                // an error code.
                app.Exec("try { JLSerialPort.sendMsg('x'); } catch (e) { console.log('send failed ' + e.message); } JLSerialPort.closeSerialPort();");
                app.Output.WaitFor(from, l => l.StartsWith("send failed "));
            }
        }

        [Fact]
        public void MissingPortAndClosedPortAndEmptyMessageGiveErrors()
        {
            // closeSerialPort first, so no port from an earlier test is still open; only PortName
            // is set before opening.
            List<string> lines = app.Run(@"
JLSerialPort.closeSerialPort();
JLSerialPort.setSerialPortConfig({PortName: '/dev/ttyUSB999'});
var o = JLSerialPort.openSerialPort(), s = JLSerialPort.sendMsg('x'), l = JLSerialPort.sendMsgLoop('x');
console.log('errors ' + o.code + ' ' + o.msg + ' | ' + s.msg + ' | ' + l.msg + ' | ' + JLSerialPort.setLogFilePath('').code + ' ' + JLSerialPort.setLogFileMaxSize(-1).code);
console.log('done');");
            // Each failure comes back as code -1 with a message naming the port;
            // setLogFilePath('') and setLogFileMaxSize(-1) also give -1.
            Assert.Contains("errors -1 打开/dev/ttyUSB999端口失败，原因是：端口号不存在，无法开启端口。 | /dev/ttyUSB999端口未打开，发送失败 | /dev/ttyUSB999端口未打开，发送失败 | -1 -1", lines);
            using (PtyPair pair = new PtyPair(app.Dir))
            {
                lines = Open(pair, "console.log('empty ' + JLSerialPort.sendMsg('').msg + ' | ' + JLSerialPort.sendMsg([]).msg); JLSerialPort.closeSerialPort();");
                Assert.Contains("empty 发送信息不能为空，发送失败 | 发送信息不能为空，发送失败", lines);
            }
        }
    }
}
