/*
 * Drives the host's script bridges (JLProcess, JLCef, JLUtils, JLWin32Api) from page scripts run
 * through the shared AppFixture, then asserts on the console lines those scripts log. Each test
 * builds a script that logs what it observes and logs 'done' after its last awaited callback. The
 * script goes to app.Run, and the returned lines are checked with Assert.Contains, so order is
 * checked only where a test compares indexes. Dialog tests pair a script with Answer, which
 * answers the native dialog from a background thread through xdotool. Download and zip tests first
 * prepare files or a local HTTP listener in app.Dir.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CefTools.Tests
{
    /// <summary>
    /// Processes, encodings, dialogs, download, zip, clipboard and the Win32 calls.
    /// </summary>
    [Collection("app")]
    public class ToolsTests
    {
        /// <summary>
        /// Shared fixture injected by xUnit for the "app" collection. Every class in that
        /// collection gets the same instance and their tests do not run in parallel, so window and
        /// process state carries from test to test.
        /// </summary>
        private readonly AppFixture app;

        public ToolsTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void ProcessesRunWithInputOutputErrorAndExit()
        {
            // mark logs each event and adds 'done' once five have arrived: out, err, warn, exited
            // and missing, the five callback lines asserted below. So the run ends only after all
            // of them. The sync call streams 200000 bytes to stdout and must finish within 5
            // seconds with code 0. Both 'oops' and 'warning: low' go to stderr, yet the test
            // expects them on the error and warning callbacks respectively.
            List<string> lines = app.Run(@"
var seen = 0;
function mark(line) { console.log(line); if (++seen == 5) console.log('done'); }
JLProcess.bindProcessOutput(function (d) { mark('out ' + d); });
JLProcess.bindProcessError(function (d) { mark('err ' + d); });
JLProcess.bindProcessWarning(function (d) { mark('warn ' + d); });
JLProcess.bindProcessExited(function (d) { mark('exited ' + d); });
console.log('codepage ' + JLProcess.getCodePage() + ' ' + JLProcess.startProcessSync({execute: '/bin/true'}).code);
var t0 = Date.now(), big = JLProcess.startProcessSync({execute: '/bin/sh', args: '-c ""head -c 200000 /dev/zero""', timeout: 20000});
console.log('sync ' + big.code + ' ' + (Date.now() - t0 < 5000));
JLProcess.startProcess({execute: '/no/such/tool'}, function (r) { mark('missing ' + r.type); });
JLProcess.startProcess({execute: '/bin/sh', cmdList: ['echo hi'], cmd: 'echo oops 1>&2; echo warning: low 1>&2'}, function (r) { console.log('started ' + JSON.stringify(r.type || r)); });");
            // 65001 is the UTF-8 code page number; the trailing 0 is the exit code of /bin/true.
            Assert.Contains("codepage 65001 0", lines);
            // JSON.stringify of r.type yields the quoted name, so this requires the first
            // startProcess callback to report type procId.
            Assert.Contains("started \"procId\"", lines);
            Assert.Contains("out hi", lines);
            Assert.Contains("err oops", lines);
            Assert.Contains("warn warning: low", lines);
            Assert.Contains("exited true", lines);
            Assert.Contains("sync 0 true", lines);
            // A missing executable must reach the callback as type 'exception' rather than
            // throwing into the script.
            Assert.Contains("missing exception", lines);
        }

        [Fact]
        public void AsyncProcessReportsEventsAndIsKilledAfterItsTimeout()
        {
            // timeout: 1 must get the shell killed long before its 20 second sleep ends. 'done' is
            // logged on the 'async' output line, so the run can return while the process is still
            // alive.
            List<string> lines = app.Run(@"
JLProcess.startProcessAsync({execute: '/bin/sh', cmd: 'echo async; sleep 20', timeout: 1}, function (r) {
  console.log('event ' + r.type + ' ' + (r.type == 'output' ? r.msg : r.data));
  if (r.msg == 'async') console.log('done');
});");
            // Substring(13) skips the 13 characters of 'event procId ', so 'event procId 4321'
            // yields 4321.
            int id = int.Parse(lines.First(l => l.StartsWith("event procId ")).Substring(13));
            Assert.Contains("event output async", lines);
            // Polls the OS process list every 200 ms for up to 10 seconds to give the kill time to
            // land; the assertion below fails if the id still exists then.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (Process.GetProcesses().Any(p => p.Id == id) && DateTime.UtcNow < end) Thread.Sleep(200);
            Assert.DoesNotContain(Process.GetProcesses(), p => p.Id == id);
        }

        [Fact]
        public void ShellTakesCommandsUntilStoppedAndUnknownIdsAreRefused()
        {
            // The shell prints 'banner' and then execs an interactive sh. On procId the script
            // writes 'echo shell' to it, and seeing 'shell' in the output stops it. The exited
            // branch probes id 999999, which the host is expected not to know: writeProcessShell
            // returns a refusal message at once, while stopProcess still calls back with true.
            List<string> lines = app.Run(@"
JLProcess.startProcessShell({execute: '/bin/sh', args: '-c ""echo banner; exec /bin/sh""'}, function (r) {
  if (r.type == 'procId') { JLProcess.writeProcessShell(r.data, 'echo shell'); window.shellId = r.data; }
  if (r.type == 'output' && r.msg) { console.log('shell ' + r.msg); if (r.msg == 'shell') JLProcess.stopProcessShell(window.shellId); }
  if (r.type == 'exited') {
    console.log('unknown ' + JLProcess.writeProcessShell(999999, 'x').msg);
    JLProcess.stopProcess(999999, function (s) { console.log('stop ' + s); console.log('done'); });
  }
});");
            // IndexOf gives -1 for a missing line, so the first clause requires the banner and the
            // second requires it to come before the echoed command's output.
            Assert.True(lines.IndexOf("shell banner") >= 0 && lines.IndexOf("shell banner") < lines.IndexOf("shell shell"));
            Assert.Contains("unknown 进程ID不存在", lines);
            Assert.Contains("stop true", lines);
        }

        [Fact]
        public void StopProcessCallsBackEveryTime()
        {
            // Six rounds are chained, each starting a 20 second sleep and stopping it as soon as
            // its id arrives. The next round starts only inside the stop callback, so 'stopped 6
            // true' shows the callback fired in each of the six rounds.
            List<string> lines = app.Run(@"
function round(n) {
  JLProcess.startProcess({execute: '/bin/sleep', args: '20'}, function (r) {
    if (r.type == 'procId') JLProcess.stopProcess(r.data, function (s) { console.log('stopped ' + n + ' ' + s); if (n < 6) round(n + 1); else console.log('done'); });
  });
}
round(1);");
            Assert.Contains("stopped 6 true", lines);
        }

        [Fact]
        public void TextConvertsBetweenEncodings()
        {
            // The Chinese sample must come back from UTF8ToGBK, GBKToUTF8 and ToGBK reading the
            // same in the page, and ASCII must pass through ToUTF8 and ToUnicode unchanged.
            List<string> lines = app.Run(@"
console.log('enc ' + [JLProcess.UTF8ToGBK('中文'), JLProcess.GBKToUTF8('中文'), JLProcess.ToGBK('中文'), JLProcess.ToUTF8('abc'), JLProcess.ToUnicode('abc')].join(','));
console.log('done');");
            Assert.Contains("enc 中文,中文,中文,abc,abc", lines);
        }

        /// <summary>
        /// Starts a background thread that waits for a window whose name matches title and then
        /// sends it xdotool commands, so that a modal dialog opened by the following app.Run can be
        /// answered while that call waits. It searches up to 100 times at 100 ms gaps, about 10
        /// seconds, and gives up silently if nothing appears. IsBackground keeps the thread from
        /// holding the test process open.
        /// </summary>
        private static void Answer(string title, params string[] xdotool)
        {
            new Thread(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    Process search = Process.Start(new ProcessStartInfo("xdotool", "search --name " + title) { UseShellExecute = false, RedirectStandardOutput = true });
                    // Only the first matching window id is used; an empty output means no window
                    // matches yet.
                    string window = search.StandardOutput.ReadToEnd().Trim().Split('\n')[0];
                    search.WaitForExit();
                    if (window.Length > 0)
                    {
                        // The half-second pause lets the dialog finish opening before focus and
                        // keys are sent.
                        Thread.Sleep(500);
                        Process.Start(new ProcessStartInfo("xdotool", "windowfocus " + window) { UseShellExecute = false }).WaitForExit();
                        // Each command is waited for before the next starts, so typed text lands
                        // before Return is pressed.
                        foreach (string command in xdotool) Process.Start(new ProcessStartInfo("xdotool", command) { UseShellExecute = false }).WaitForExit();
                        return;
                    }
                    Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void DialogsHandTheChosenPathOrFalseToTheCallback()
        {
            // The file must exist for the open dialog to accept the typed path. Answer types that
            // full path into the dialog titled PickOne and presses Return.
            string picked = Path.Combine(app.Dir, "pick.txt");
            File.WriteAllText(picked, "x");
            Answer("PickOne", "type --delay 20 " + picked, "key Return");
            List<string> lines = app.Run("JLCef.selectFile({title: 'PickOne', initDirectory: '" + app.Dir + "'}, function (r) { console.log('selected ' + JSON.stringify(r)); console.log('done'); });");
            // The callback receives an array of chosen paths, here holding the one file.
            Assert.Contains("selected [\"" + picked + "\"]", lines);

            // Return accepts the save dialog's suggested name, saved.txt in initDirectory. The
            // text is written there and the reply carries the full path in data.
            Answer("SaveOne", "key Return");
            lines = app.Run("JLCef.openFolderAndWriteFile({title: 'SaveOne', initDirectory: '" + app.Dir + "', fileName: 'saved.txt'}, 'saved text', function (r) { console.log('saved ' + r.msg + ' ' + r.data); console.log('done'); });");
            Assert.Contains("saved 保存成功 " + Path.Combine(app.Dir, "saved.txt"), lines);
            Assert.Equal("saved text", File.ReadAllText(Path.Combine(app.Dir, "saved.txt")));

            // Escape cancels the folder dialog, which must hand false to the callback.
            Answer("DirOne", "key Escape");
            lines = app.Run("JLCef.selectDirectory({description: 'DirOne', initDirectory: '" + app.Dir + "'}, function (r) { console.log('dir ' + r); console.log('done'); });");
            Assert.Contains("dir false", lines);
        }

        [Fact]
        public void DownloadReportsSizeProgressAndFinish()
        {
            // 300000 bytes cycling through 0 to 6 form a recognisable body that is compared byte
            // for byte at the end.
            byte[] body = Enumerable.Range(0, 300000).Select(i => (byte)(i % 7)).ToArray();
            // Picks a port in 20000..39999; if that port is already in use, Start throws.
            int port = 20000 + new Random().Next(20000);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Serves exactly one request, with a Content-Length of 300000, which is the size the
            // filesize event must report.
            listener.BeginGetContext(ar =>
            {
                HttpListenerContext context = listener.EndGetContext(ar);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            string target = Path.Combine(app.Dir, "downloaded.bin");
            // A stale file already sits at the target, so the final byte comparison passes only if
            // the download replaces it rather than appending.
            File.WriteAllText(target, "an older download");
            try
            {
                // The call with an empty url must fail at once with a message. The real download
                // logs each event and ends on finish or on any nonzero code, so a failure cannot
                // hang the run.
                List<string> lines = app.Run(@"
JLUtils.downloadHttpFile({url: '', path: 'x'}, function (r) { console.log('empty ' + r.msg); });
JLUtils.downloadHttpFile({url: 'http://127.0.0.1:" + port + "/file.bin', path: '" + target + @"'}, function (r) {
  console.log('download ' + r.type + ' ' + r.data);
  if (r.type == 'finish' || r.code != 0) console.log('done');
});");
                Assert.Contains("empty URL不能为空", lines);
                Assert.Contains("download filesize 300000", lines);
                // At least one progress event must carry the full 300000 byte count.
                Assert.Contains("download progress 300000", lines);
                // The finish event carries no data, which concatenates in the script as null.
                Assert.Contains("download finish null", lines);
                Assert.Equal(body, File.ReadAllBytes(target));
            }
            finally
            {
                // Closing the listener in finally frees the port even when an assertion fails.
                listener.Close();
            }
        }

        [Fact]
        public void ZipAndUnzipWithTheirRefusals()
        {
            // The inputs are a loose a.txt in app.Dir and a zipsrc folder with a nested sub/b.txt,
            // so the archive must hold both a single file and a folder tree.
            string src = Path.Combine(app.Dir, "zipsrc");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "bee");
            File.WriteAllText(Path.Combine(app.Dir, "a.txt"), "ay");
            string zip = Path.Combine(app.Dir, "out.zip"), dest = Path.Combine(app.Dir, "unzipped"), evil = Path.Combine(app.Dir, "evil.zip");
            // Builds an archive whose only entry is named ../outside.txt, which would land in
            // app.Dir itself if it were extracted into dest.
            using (ZipArchive archive = ZipFile.Open(evil, ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(archive.CreateEntry("../outside.txt").Open())) w.Write("x");
            }
            // step logs each result and waits 200 ms before the next call, so every call starts
            // after the previous callback. The expected chain is as follows: the first zip
            // succeeds, and the second is refused because the zip exists. The first unzip
            // succeeds, a second without overwrite fails on the existing files, and one with
            // overwrite succeeds. A plain text file is rejected as not a zip, the climbing entry
            // is refused even with overwrite, and an empty filename is refused.
            List<string> lines = app.Run(@"
function step(name, next) { return function (r) { console.log(name + ' ' + r.code + ' ' + r.msg); setTimeout(next, 200); }; }
var zip = { zipFileName: '" + zip + "', filePaths: ['" + Path.Combine(app.Dir, "a.txt") + "', '" + src + @"'] };
JLUtils.zipFiles(zip, step('zip', function () {
  JLUtils.zipFiles(zip, step('again', function () {
    JLUtils.unZipFile({ filename: zip.zipFileName, path: '" + dest + @"' }, step('unzip', function () {
      JLUtils.unZipFile({ filename: zip.zipFileName, path: '" + dest + @"' }, step('unzip-again', function () {
        JLUtils.unZipFile({ filename: zip.zipFileName, path: '" + dest + @"', overwrite: true }, step('overwrite', function () {
          JLUtils.unZipFile({ filename: '" + Path.Combine(app.Dir, "a.txt") + "', path: '" + dest + @"' }, step('notzip', function () {
            JLUtils.unZipFile({ filename: '" + evil + "', path: '" + dest + @"', overwrite: true }, step('evil', function () {
              JLUtils.unZipFile({ filename: '', path: 'x' }, step('missing', function () { console.log('done'); }));
            }));
          }));
        }));
      }));
    }));
  }));
}));");
            Assert.Contains("zip 0 压缩成功.", lines);
            Assert.Contains("again -1 已存在压缩文件: " + zip, lines);
            Assert.Contains("unzip 0 解压成功.", lines);
            // Only the prefix is fixed; the exception text after it is not checked.
            Assert.Contains(lines, l => l.StartsWith("unzip-again -1 异常: "));
            Assert.Contains("overwrite 0 解压成功.", lines);
            Assert.Contains("notzip -1 非法数据，不是标准的ZIP压缩格式", lines);
            Assert.Contains("evil -1 异常: 压缩条目路径超出解压目录: ../outside.txt", lines);
            Assert.Contains("missing -1 参数filename不能为空", lines);
            // The folder is stored under its own name zipsrc, while a.txt sits at the archive
            // root.
            Assert.Equal("bee", File.ReadAllText(Path.Combine(dest, "zipsrc", "sub", "b.txt")));
            Assert.Equal("ay", File.ReadAllText(Path.Combine(dest, "a.txt")));
            // The refused entry must leave nothing written outside dest.
            Assert.False(File.Exists(Path.Combine(app.Dir, "outside.txt")));
        }

        [Fact]
        public void TreeRelativePathAndClipboard()
        {
            string tree = Path.Combine(app.Dir, "tree");
            Directory.CreateDirectory(Path.Combine(tree, "d"));
            File.WriteAllText(Path.Combine(tree, "d", "f.txt"), "");
            // Clipboard calls need an STA thread, so the text is set on the main form's UI thread.
            app.Main.Invoke(new Action(() => Clipboard.SetText("clip text")));
            // getDirectoryTreeInfo returns the tree as JSON text in data: a root named after the
            // folder, nested children, and isFile on files. A missing folder yields only a
            // message. getRelativePath strips the system path and returns backslash separators
            // with spaces kept, so '/example/index.html' becomes example\index.html. After
            // clearClipBoard the text must read empty, giving 'clip text|' then '|'.
            List<string> lines = app.Run(@"
var t = JSON.parse(JLUtils.getDirectoryTreeInfo('" + tree + @"').data);
console.log('tree ' + t.name + '/' + t.children[0].name + '/' + t.children[0].children[0].name + ' ' + t.children[0].children[0].isFile + ' ' + JLUtils.getDirectoryTreeInfo('" + tree + @"/none').msg);
console.log('relative ' + JLUtils.getRelativePath(JLCef.getSystemPath() + '/example/index.html') + ' ' + JLUtils.getRelativePath(JLCef.getSystemPath() + '/my pages/a b.html'));
JLUtils.getClipBoardText('text', function (c) {
  JLUtils.clearClipBoard(function (x) {
    JLUtils.getClipBoardText('text', function (c2) { console.log('clip ' + c + '|' + c2 + '|'); console.log('done'); });
  });
});");
            Assert.Contains("tree tree/d/f.txt true 文件夹不存在", lines);
            Assert.Contains("relative example\\index.html my pages\\a b.html", lines);
            Assert.Contains("clip clip text||", lines);
        }

        [Fact]
        public void Win32CallsAnswerThroughTheShellStandIn()
        {
            // With numeric values, os.Major == code + os.Major holds only when getOsInfo's code is
            // 0; for example, Major 10 and code 0 give 10 == 10. SendDropCmd must return a full
            // result object with code 0 and the other fields null, while the resize calls need
            // only code 0.
            List<string> lines = app.Run(@"
var os = JSON.parse(JLWin32Api.getOsInfo().msg);
console.log('os ' + (os.Major == JLWin32Api.getOsInfo().code + os.Major) + ' ' + JSON.stringify(JLWin32Api.SendDropCmd()) + ' ' + JLWin32Api.SendTopResizeCmd().code + ' ' + JLWin32Api.SendResizeCmd(17, 10, 10).code);
JLWin32Api.GetScreenDpi(function (r) { console.log('dpi ' + r.code + ' ' + r.data); console.log('done'); });");
            Assert.Contains("os true {\"code\":0,\"type\":null,\"msg\":null,\"data\":null} 0 0", lines);
            // 96 is the standard Windows DPI at 100 percent scaling.
            Assert.Contains("dpi 0 96", lines);
        }
    }
}
