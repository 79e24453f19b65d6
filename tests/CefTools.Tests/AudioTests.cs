/*
 * Checks the audio calls that pages make through JLProcess and JLMedia, loading each script into
 * the shared main window and asserting on the lines it logs. Make renders a one-second 440 Hz sine
 * with ffmpeg. Playback tests point the process-wide WINMM_OUT variable at a file around the run.
 * They then require at least 16000 * 4 = 64000 bytes in that file. This relies on xUnit running
 * the "app" collection one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CefTools.Tests
{
    [Collection("app")]
    public class AudioTests
    {
        private readonly AppFixture app;

        public AudioTests(AppFixture app)
        {
            this.app = app;
        }

        private string Make(string name, string args)
        {
            string path = Path.Combine(app.Dir, name);
            // -v 8 keeps ffmpeg to fatal messages; -y overwrites a file left from a previous run.
            Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v 8 -y -f lavfi -i sine=frequency=440:duration=1 " + args + " \"" + path + "\"") { UseShellExecute = false });
            // Waits for ffmpeg to finish so the page never reads a half-written file.
            p.WaitForExit();
            return path;
        }

        [Fact]
        public void FormatAudioWavReadsTheFormat()
        {
            string wav = Make("format.wav", "-ar 8000 -ac 2");
            List<string> lines = app.Run(@"
var f = JLProcess.formatAudioWav('" + wav + @"'), m = JLProcess.formatAudioWav('" + wav + @".none');
console.log('format ' + f.code + ' ' + f.SampleRate + ' ' + f.Channels + ' ' + f.BitsPerSample + ' ' + f.Encoding + ' ' + m.code);
console.log('done');");
            // 8000 and 2 come from -ar and -ac, 16 and Pcm are ffmpeg's default for .wav, and -1
            // is the answer for the missing .none file.
            Assert.Contains("format 0 8000 2 16 Pcm -1", lines);
        }

        [Fact]
        public void RecordingsAreConvertedToWavAndPlayedToTheEnd()
        {
            string mp3 = Make("in.mp3", "-ar 16000 -ac 1");
            string sbc = Make("in.sbc", "-ar 16000 -ac 1 -c:a sbc");
            string played = Path.Combine(app.Dir, "played.pcm");
            Environment.SetEnvironmentVariable("WINMM_OUT", played);
            // Only the ended callback prints done, so Run returns after the tested mp3 has played;
            // the wav line is read right after formatAudio returns, so the sbc file must exist by
            // then.
            List<string> lines = app.Run(@"
JLMedia.bindEnded(function (e) { console.log('ended ' + e); console.log('done'); });
JLMedia.formatAudio({fromFile: '" + mp3 + "', fromType: 'MP3', toFile: '" + mp3 + @".wav', toType: 'wav'}, function (r) { console.log('mp3 ' + r); });
JLMedia.formatAudio({fromFile: '" + sbc + "', fromType: 'sbc', toFile: '" + sbc + @".wav', toType: 'wav'}, function (r) { console.log('sbc ' + r); });
console.log('wav ' + JLProcess.formatAudioWav('" + sbc + @".wav').SampleRate);
JLMedia.testAudio({fromFile: '" + mp3 + @"', fromType: 'mp3'}, function (r) { console.log('test ' + r); });");
            Environment.SetEnvironmentVariable("WINMM_OUT", null);
            Assert.Contains("mp3 true", lines);
            Assert.Contains("sbc true", lines);
            Assert.Contains("wav 16000", lines);
            Assert.Contains("test true", lines);
            // A WAV file starts with the ASCII bytes RIFF.
            Assert.Equal("RIFF", new string(File.ReadAllBytes(mp3 + ".wav").Take(4).Select(b => (char)b).ToArray()));
            Assert.True(new FileInfo(played).Length >= 16000 * 4, "samples reached the device");
        }

        [Fact]
        public void ASecondTestAudioWhileOnePlaysIsPlayedToItsEnd()
        {
            // apad pads the first recording to six seconds, so it is still playing when the second
            // starts.
            string first = Make("long.mp3", "-af apad=whole_dur=6 -ar 16000 -ac 1"), second = Make("second.mp3", "-ar 16000 -ac 1");
            string played = Path.Combine(app.Dir, "second.pcm");
            // Run stops at "first true", returning while the first recording plays; done comes
            // later from the page's second ended event.
            app.Run(@"
var ended = 0;
JLMedia.bindEnded(function (e) { console.log('ended ' + e); if (++ended == 2) console.log('done'); });
JLMedia.testAudio({fromFile: '" + first + @"', fromType: 'mp3'}, function (r) { console.log('first ' + r); });", "first true");
            Thread.Sleep(500);
            int from = app.Output.Count;
            // Set only now, so second.pcm is meant to hold just the second recording.
            Environment.SetEnvironmentVariable("WINMM_OUT", played);
            app.Exec("JLMedia.testAudio({fromFile: '" + second + "', fromType: 'mp3'}, function (r) {});");
            app.Output.WaitFor(from, l => l == "done");
            Environment.SetEnvironmentVariable("WINMM_OUT", null);
            Assert.True(new FileInfo(played).Length >= 16000 * 4, "the second recording reached the device");
        }

        [Fact]
        public void PlayAudioWavCallsBackWhenPlayed()
        {
            string wav = Make("play.wav", "-ar 8000 -ac 1");
            List<string> lines = app.Run(@"
console.log('play ' + JLProcess.playAudioWav('" + wav + @"', function (r) { console.log('played ' + r); console.log('done'); }).code);");
            Assert.Contains("play 0", lines);
            Assert.Contains("played true", lines);
        }

        [Fact]
        public void UnsupportedTypesReachTheErrorCallbackWithTheirMessage()
        {
            string mp3 = Make("bad.mp3", "-ar 8000");
            bool dismissing = true;
            // Every 200 ms closes, on the UI thread, any form whose type name contains MessageBox,
            // so a modal box raised while errors are reported does not hold up the run.
            Thread dismiss = new Thread(() =>
            {
                while (dismissing)
                {
                    Thread.Sleep(200);
                    app.Main.BeginInvoke(new Action(() =>
                    {
                        // ToList first, since closing a form removes it from
                        // Application.OpenForms.
                        foreach (System.Windows.Forms.Form f in Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList()) f.Close();
                    }));
                }
            });
            dismiss.Start();
            List<string> lines;
            try
            {
                // Each of the three failing calls is expected to reach bindError; the third report
                // prints done.
                lines = app.Run(@"
var n = 0;
JLMedia.bindError(function (e) { console.log('error ' + e.code + ' ' + e.msg); if (++n == 3) console.log('done'); });
JLMedia.formatAudio({fromFile: '" + mp3 + "', fromType: 'mp3', toFile: '" + mp3 + @".x', toType: 'mp3'}, function (r) { console.log('converted ' + r); });
JLMedia.testAudio({fromFile: '" + mp3 + @"', fromType: 'wts'}, function (r) { console.log('tested ' + r); });
JLMedia.formatAudio({fromFile: '" + mp3 + ".none', fromType: 'mp3', toFile: '" + mp3 + @".wav', toType: 'wav'}, function (r) { console.log('converted ' + r); });");
            }
            finally
            {
                // Ends the loop even when Run throws.
                dismissing = false;
            }
            Assert.Contains("error -1 当前格式不支持转换.", lines);
            Assert.Contains("error -1 暂不支持wts文件试听", lines);
            Assert.Contains("error -1 转换失败: ffmpeg.exe 退出码 1", lines);
            // Failures must never reach the success callbacks.
            Assert.DoesNotContain(lines, l => l.StartsWith("converted") || l.StartsWith("tested"));
        }
    }
}
