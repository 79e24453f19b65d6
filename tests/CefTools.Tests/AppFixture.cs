using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CefTools.Tests
{
    /// <summary>
    /// Lines written to standard output, kept so a test can wait for what a page printed.
    /// </summary>
    public class OutputLines : TextWriter
    {
        private readonly List<string> lines = new List<string>();
        private readonly StringBuilder current = new StringBuilder();
        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public override void Write(char value)
        {
            lock (lines)
            {
                if (value == '\n')
                {
                    lines.Add(current.ToString().TrimEnd('\r'));
                    current.Clear();
                    Monitor.PulseAll(lines);
                }
                else current.Append(value);
            }
        }

        public int Count { get { lock (lines) return lines.Count; } }

        public List<string> WaitFor(int from, Func<string, bool> done, int timeoutMs = 20000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (lines)
            {
                while (!lines.Skip(from).Any(done))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("waited for output; got:\n" + string.Join("\n", lines.Skip(from)));
                    Monitor.Wait(lines, left);
                }
                return lines.Skip(from).ToList();
            }
        }
    }

    /// <summary>
    /// The program as Program.Main starts it: the main form on its own UI thread, with a first
    /// project argument.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly OutputLines Output = new OutputLines();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ceftools-tests-" + Guid.NewGuid().ToString("N"));
        public CefTools.Form Main;
        public string StartAddress;
        private int pages;

        public AppFixture()
        {
            Directory.CreateDirectory(Dir);
            Console.SetOut(Output);
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Main = new CefTools.Form(new[] { "-open", "-p", "first.proj" });
                Main.Shown += (s, e) => shown.Set();
                Application.Run(Main);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.WaitOne(30000), "main window shown");
            Output.WaitFor(0, l => l.StartsWith("end "));
            StartAddress = CefTools.Form.ParentWeb.Address;
        }

        public string Page(string script)
        {
            string path = Path.Combine(Dir, "page" + Interlocked.Increment(ref pages) + ".html");
            File.WriteAllText(path, "<html><body><script>\n" + script + "\n</script></body></html>");
            return path;
        }

        /// <summary>
        /// Loads a page with the script in the main window and returns what it printed up to a
        /// line "done".
        /// </summary>
        public List<string> Run(string script, string until = "done")
        {
            string path = Page(script);
            int from = Output.Count;
            Main.Invoke(new Action(() => CefTools.Form.ParentWeb.Load(path)));
            List<string> before = Output.WaitFor(from, l => l.StartsWith("start " + path + ":"));
            from += before.FindIndex(l => l.StartsWith("start " + path + ":"));
            return Output.WaitFor(from, l => l == until).ToList();
        }

        /// <summary>
        /// Runs code in the main window's page without waiting for it.
        /// </summary>
        public void Exec(string code)
        {
            Main.Invoke(new Action(() => CefTools.Form.ParentWeb.ExecuteScriptAsync(code)));
        }

        public void Dispose()
        {
            // The UI thread ends with the main window; one left waiting for X events can hold up the runner's unload.
            try { Main.Invoke(new Action(() => { Main.UserClose = true; Main.Close(); })); } catch (Exception) { }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
