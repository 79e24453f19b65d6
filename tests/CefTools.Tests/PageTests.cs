/*
 * Each test writes a script, loads it into the shared main window with AppFixture.Run, and
 * compares the logged lines with exact expected strings, including the Chinese messages the calls
 * return. File operations are nested in callbacks, so each step starts only after the previous one
 * has answered. Paths pass through Js before they are pasted into single-quoted JavaScript
 * strings. The last test starts a separate copy of the program, because exitApplication would end
 * the shared one.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CefSharp;
using CefSharp.Enums;
using Xunit;

namespace CefTools.Tests
{
    /// <summary>
    /// Pages calling JLCef, JLCodec and JLMessage as the main window registers them.
    /// </summary>
    [Collection("app")]
    public class PageTests
    {
        private readonly AppFixture app;

        public PageTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Turns backslashes into slashes, so a Windows path such as C:\tmp does not become
        /// C:&lt;tab&gt;mp inside a JavaScript string literal.
        /// </summary>
        private string Js(string path)
        {
            return path.Replace("\\", "/");
        }

        [Fact]
        public void TextFilesAreWrittenAppendedReadRenamedAndRemoved()
        {
            string f = Js(Path.Combine(app.Dir, "text.txt"));
            List<string> lines = app.Run(@"
JLCef.createFile('" + f + @"', function (c) {
  JLCef.writeFile('" + f + @"', 'hello', function (w) {
    JLCef.WriteFileAppend('" + f + @"', ' world', function (a) {
      JLCef.readFile('" + f + @"', function (t) {
        console.log('read ' + t + ' ' + JSON.parse(JLCef.getFileInfo('" + f + @"')).Length);
        JLCef.renameFile('" + f + @"', '" + f + @".2', function (r) {
          JLCef.existsFile('" + f + @".2', function (e) {
            JLCef.removeFile('" + f + @".2', function (d) {
              JLCef.existsFile('" + f + @".2', function (e2) { console.log('exists ' + e + ' ' + e2); console.log('done'); });
            });
          });
        });
      });
    });
  });
});");
            // 'hello' plus ' world' is 11 characters, which getFileInfo reports as Length.
            Assert.Contains("read hello world 11", lines);
            Assert.Contains("exists true false", lines);
        }

        [Fact]
        public void EmptyAndMissingPathsGiveTheirAnswers()
        {
            string missing = Js(Path.Combine(app.Dir, "missing.txt"));
            // An empty path and a missing file are tried on each call; the answers mix plain false
            // with result objects whose msg carries the reason.
            List<string> lines = app.Run(@"
console.log('info ' + JSON.parse(JLCef.getFileInfo('')).code + ' ' + JSON.parse(JLCef.getFileInfo('" + missing + @"')).Exists);
JLCef.readFile('', function (a) {
  JLCef.readFile('" + missing + @"', function (b) {
    JLCef.readBinFile('" + missing + @"', function (c) {
      JLCef.renameFile('', 'x', function (d) {
        JLCef.getFileList('" + missing + @"', function (e) {
          console.log('answers ' + a + ' ' + b + ' ' + c.msg + ' ' + d.msg + ' ' + e);
          console.log('done');
        });
      });
    });
  });
});");
            Assert.Contains("info -1 false", lines);
            Assert.Contains("answers false false 文件不存在 文件不能为空 false", lines);
        }

        [Fact]
        public void BinaryFilesAreWrittenAndReadAsHex()
        {
            string f = Js(Path.Combine(app.Dir, "bin.dat"));
            List<string> lines = app.Run(@"
JLCef.writeBinFile('" + f + @"', [1, 2, 255], function (w) {
  JLCef.readBinFile('" + f + @"', function (h) {
    JLCef.writeBinFileByString('" + f + @"', '0A 0B', function (s) {
      JLCef.writeBinFileByString('" + f + @"', '0C ', function (bad) {
        JLCef.readBinFile('" + f + @"', function (h2) { console.log('hex ' + h + ' | ' + h2 + ' ' + bad.code); console.log('done'); });
      });
    });
  });
});");
            // The second writeBinFileByString call passes '0C ' with a trailing space, which is
            // expected to fail with -1 and leave the two bytes from '0A 0B' untouched; writing
            // replaces the file rather than appending to it.
            Assert.Equal(new byte[] { 0x0A, 0x0B }, File.ReadAllBytes(f));
            // Bytes come back as uppercase two-digit hex joined by spaces, so [1, 2, 255] reads as
            // 01 02 FF.
            Assert.Contains("hex 01 02 FF | 0A 0B -1", lines);
        }

        [Fact]
        public void FoldersAreCreatedListedRenamedAndRemoved()
        {
            string d = Js(Path.Combine(app.Dir, "folder"));
            // createDirectory on folder/sub is expected to create the missing parent too,
            // getDirectoryList to give bare names, and removeDirectory to remove the folder while
            // sub2 is still in it.
            List<string> lines = app.Run(@"
JLCef.createDirectory('" + d + @"/sub', function (c) {
  JLCef.getDirectoryList('" + d + @"', function (l) {
    JLCef.renameDirectory('" + d + @"/sub', '" + d + @"/sub2', function (r) {
      JLCef.existsDirectory('" + d + @"/sub2', function (e) {
        JLCef.removeDirectoryAtom('" + d + @"/none', function (m) {
          JLCef.removeDirectory('" + d + @"', function (x) {
            JLCef.existsDirectory('" + d + @"', function (e2) {
              console.log('dirs ' + JSON.stringify(l) + ' ' + r.code + ' ' + e + ' ' + m.msg + ' ' + e2);
              console.log('done');
            });
          });
        });
      });
    });
  });
});");
            Assert.Contains("dirs [\"sub\"] 0 true 文件夹不存在 false", lines);
        }

        [Fact]
        public void AppInfoAndPathsAndFirstProject()
        {
            // reloadProject's callback prints done, so the open callback is expected to have run
            // before it.
            List<string> lines = app.Run(@"
console.log('info ' + JLCef.getAppSettingByKey('AppName') + ' ' + JSON.parse(JLCef.readVersionInfo().msg).name + ' ' + JLCef.getCefToolVersion());
console.log('paths ' + (JLCef.getSystemPath() == JLCef.getWorkspace()) + ' ' + JLCef.getCachePath().indexOf('CefTools') + ' ' + (JLCef.getTickDebug().indexOf('start ') >= 0));
console.log('workspace ' + JLCef.setWorkspace('/no/such/dir').code);
console.log('first ' + JLCef.getFirstProject().msg);
JLCef.setFirstProject('second.proj');
console.log('first ' + JLCef.getFirstProject().msg);
JLCef.bindOpenProjectCallback(function (r) { console.log('open ' + r.msg); });
JLCef.bindReloadProjectCallback(function (r) { console.log('reload ' + r.msg); console.log('done'); });
JLCef.openProject('a.proj');
JLCef.reloadProject('b.proj');");
            Assert.Contains("info CefTools 1.7.1 1.0.0", lines);
            // The cache-path index sits between the two trues; excluding " -1 " requires that
            // indexOf found CefTools.
            Assert.Contains(lines, l => l.StartsWith("paths true ") && l.EndsWith(" true") && !l.Contains(" -1 "));
            Assert.Contains("workspace -1", lines);
            // first.proj is the -p argument AppFixture starts the program with; setFirstProject is
            // expected to take effect at once.
            Assert.Equal(new[] { "first first.proj", "first second.proj" }, lines.Where(l => l.StartsWith("first ")));
            Assert.Contains("open a.proj", lines);
            Assert.Contains("reload b.proj", lines);
        }

        [Fact]
        public void CallbackOfALeftPageDoesNotRun()
        {
            // The first page binds an open-project callback and is then replaced by the next Run's
            // page.
            app.Run("JLCef.bindOpenProjectCallback(function (r) { console.log('stale ' + r.msg); }); console.log('done');");
            // The 300 ms delay gives a callback still bound to the old page time to show up before
            // done.
            List<string> lines = app.Run("JLCef.openProject('late.proj'); setTimeout(function () { console.log('done'); }, 300);");
            Assert.DoesNotContain("stale late.proj", lines);
        }

        [Fact]
        public void CodecConvertsBothWays()
        {
            List<string> lines = app.Run(@"
var u = JLCodec.tranUTF8ToBytes('hé'), w = JLCodec.tranUnicodeToBytes('AB');
console.log('bytes ' + JSON.stringify(u.data) + ' ' + JSON.stringify(w.data));
console.log('text ' + JLCodec.tranBytesToUTF8(u.data).data + ' ' + JLCodec.tranBytesToUnicode(w.data).data + ' ' + JLCodec.tranUTF8ToBytes(null).code);
console.log('done');");
            // 'hé' in UTF-8 is 104, then 195 169 for é; 'AB' in little-endian UTF-16 is 65 0 66 0.
            Assert.Contains("bytes [104,195,169] [65,0,66,0]", lines);
            Assert.Contains("text hé AB -1", lines);
        }

        private class Drop : IDragData
        {
            public bool IsFile { get { return true; } }
            public IList<string> FileNames { get; set; }
        }

        [Fact]
        public void DroppedFilesAreReadByThePage()
        {
            // Loads a page first so the drop reaches a page that has finished starting; the
            // dropped paths must then still be there after the next page loads.
            app.Run("console.log('done');");
            ChromiumWebBrowserAccess.Drop(app.Main, new Drop { FileNames = new[] { "/tmp/dropped.txt" } });
            List<string> lines = app.Run("console.log('drag ' + JSON.stringify(JLCef.getCurrentDragPaths().data)); console.log('done');");
            Assert.Contains("drag [\"/tmp/dropped.txt\"]", lines);
        }

        [Fact]
        public void MessagesReachAnotherWindowsPage()
        {
            // Only written here; newWindow opens it. The seq handler logs once all 40 messages are
            // in, in arrival order, so the assertion also checks their order.
            string child = app.Page(@"
JLMessage.bindMessage('greet', function (r) { console.log('child got ' + r.msg); });
var seq = [];
JLMessage.bindMessage('seq', function (r) { seq.push(r.msg); if (seq.length == 40) console.log('child seq ' + seq.join()); });
console.log('child ready ' + JLCef.getCurFormID());");
            // The 500 ms delay lets the child load and bind its handlers; the child is closed 300
            // ms after sending and done is printed then, so its lines must arrive within that time
            // to be in lines.
            List<string> lines = app.Run(@"
var id = JLCef.newWindow('" + Js(child) + @"', {});
setTimeout(function () {
  JLMessage.sendMessage('greet', 'hi');
  for (var i = 1; i <= 40; i++) JLMessage.sendMessage('seq', '' + i);
  JLMessage.sendMessageToAll('all');
  setTimeout(function () { JLCef.runChildrenCode(id, ""JLCef.closeWindow()""); console.log('done'); }, 300);
}, 500);", "done");
            Assert.Contains(lines, l => l.StartsWith("child ready "));
            Assert.Contains("child got hi", lines);
            Assert.Contains("child got all", lines);
            Assert.Contains("child seq " + string.Join(",", Enumerable.Range(1, 40)), lines);
        }

        [Fact]
        public void ExitApplicationEndsTheProgram()
        {
            string dir = Path.Combine(app.Dir, "exit");
            Directory.CreateDirectory(dir);
            // Copies the program's binaries and config into a fresh folder, so the copy can get
            // its own StartUrl and be ended without touching the shared app.
            foreach (string f in Directory.GetFiles(CefTools.Form.SYSTEM_PATH).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".so") || f.EndsWith(".config")))
            {
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            }
            string page = app.Page("console.log('bye'); JLCef.exitApplication();");
            string config = Path.Combine(dir, "CefTools.exe.config");
            // Replaces the value of the StartUrl entry in the copied config with the page path.
            File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), "key=\"StartUrl\" value=\"[^\"]*\"", "key=\"StartUrl\" value=\"" + page + "\""));
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "CefTools.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            bool exited = p.WaitForExit(30000);
            // Killed after 30 s so a hung copy does not outlive the test; the Assert below then
            // fails and shows its output.
            if (!exited) p.Kill();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(exited, output);
            // exitApplication is expected to end the process with exit code 0.
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("bye", output);
        }
    }
}
