/*
 * Converts audio files of several formats to WAV by running external command-line decoders from
 * tools/JLTools under the working directory, and plays results through NAudio for a CefSharp page.
 * formatAudio and testAudio are the page's entry points: both pass a dictionary of fromFile,
 * fromType, toFile and toType to convertAudio, which picks one converter by format pair. testAudio
 * then plays the fixed temporary WAV it had written. Playback keeps one WaveOutEvent in
 * audioOutEvent, replaced on each play and used by pauseAudio and stopAudio. Failures reach the
 * page through onError and stops through onEnded, once bindError and bindEnded have set them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CefSharp;
using CefSharp.WinForms;
using NAudio.Wave;
using System.Windows.Forms;
using NAudio.Wave.SampleProviders;
using System.Diagnostics;

namespace CefTools.CefModel
{
    class JLMedia
    {
        public ChromiumWebBrowser web;

        /// <summary>
        /// Set by bindEnded and called with true whenever a player raises PlaybackStopped, whether
        /// the audio ran out or stopAudio stopped it. Until it is bound, stops go unreported.
        /// </summary>
        private IJavascriptCallback onEnded;
        /// <summary>
        /// Set by bindError; receives a dictionary with code -1 and msg when formatAudio or
        /// testAudio fails. While it is null, failures only show the message box.
        /// </summary>
        private IJavascriptCallback onError;

        private string TMP_TEST = "";
        private string TMP_DECODE = "";

        /// <summary>
        /// The current player, replaced by playStdAudio and playPCMBuffer. It is null until the
        /// first playback, which is why pauseAudio and stopAudio check it.
        /// </summary>
        private WaveOutEvent audioOutEvent;
        public JLMedia(ChromiumWebBrowser web)
        {
            this.web = web;
            // GetTempPath ends with a separator, so both paths sit in a CefTools folder inside the
            // user's temp directory. Each is one fixed path per instance, so every new decode or
            // test overwrites the last one.
            TMP_DECODE = Path.GetTempPath() + "CefTools\\tmp_decode_file";
            TMP_TEST = Path.GetTempPath() + "CefTools\\tmp_test_file.wav";
        }

        public void formatAudio(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            try
            {
                convertAudio(dic);
                // The callback only gets true once the external tools have finished. On failure it
                // is never called; the error goes to a message box and to onError instead.
                callback.ExecuteAsync(true);
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message);
                Dictionary<string, object> ret_dic = new Dictionary<string, object>();
                ret_dic.Add("code", -1);
                ret_dic.Add("msg", e.Message);
                // onError gets ret_dic with the code and message of the failure.
                if (onError != null)
                {
                    if (onError.CanExecute && !onError.IsDisposed)
                    {
                        onError.ExecuteAsync(ret_dic);
                    }
                }
            }
        }

        public void testAudio(Dictionary<string,object> dic,IJavascriptCallback callback)
        {
            Console.WriteLine(TMP_TEST);
            try
            {
                // The caller's dictionary is changed in place: any toFile or toType it held is
                // replaced, so output always goes to the temporary WAV.
                dic["toFile"] = TMP_TEST;
                dic["toType"] = "wav";
                convertAudio(dic);
                // Play returns as soon as playback starts, so the callback fires while the sound
                // is still playing; the end arrives later through onEnded.
                playAudioWAV(TMP_TEST);
                callback.ExecuteAsync(true);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                Dictionary<string, object> ret_dic = new Dictionary<string, object>();
                ret_dic.Add("code", -1);
                ret_dic.Add("msg", e.Message);
                if (onError != null)
                {
                    if (onError.CanExecute && !onError.IsDisposed)
                    {
                        onError.ExecuteAsync(ret_dic);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the four keys, treating a missing one as an empty string, and lowercases both
        /// types, so "MP3" and "WAV" select the mp3 branch. Every supported pair ends in wav. Any
        /// other pair throws, including one with a missing type, and so does wts, whose converter
        /// always refuses. Exceptions pass up to formatAudio or testAudio.
        /// </summary>
        private void convertAudio(Dictionary<string, object> dic)
        {

            try
            {
                string fromFile = "";
                string fromType = "";
                string toFile = "";
                string toType = "";
                if (dic.ContainsKey("fromFile"))
                {
                    fromFile = dic["fromFile"].ToString();
                }
                if (dic.ContainsKey("fromType"))
                {
                    fromType = dic["fromType"].ToString();
                }
                if (dic.ContainsKey("toFile"))
                {
                    toFile = dic["toFile"].ToString();
                }
                if (dic.ContainsKey("toType"))
                {
                    toType = dic["toType"].ToString();
                }

                fromType = fromType.ToLower();
                toType = toType.ToLower();
                if(fromType == "sin" && toType == "wav")
                {
                    fmt_sin_to_wav(fromFile, toFile);
                }
                else if(fromType == "wtg" && toType == "wav")
                {
                    fmt_wtg_to_wav(fromFile, toFile);
                }
                else if(fromType == "wts" && toType == "wav")
                {
                    fmt_wts_to_wav(fromFile, toFile);
                }
                else if(fromType =="msbc" && toType == "wav")
                {
                    fmt_msbc_to_wav(fromFile, toFile);
                }
                else if(fromType == "sbc" && toType == "wav")
                {
                    fmt_sbc_to_wav(fromFile, toFile);
                }
                else if(fromType == "mty" && toType == "wav")
                {
                    fmt_mty_to_wav(fromFile, toFile);
                }
                else if(fromType == "aac" && toType == "wav")
                {
                    fmt_aac_to_wav(fromFile, toFile);
                }
                else if(fromType == "mp3" && toType == "wav")
                {
                    fmt_mp3_to_wav(fromFile, toFile);
                }
                else
                {
                    throw new Exception("当前格式不支持转换.");
                }

            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Raised by the SampleChannel for each block it reads. A BufferedWaveProvider returns
        /// zeros once its data runs out, so a block whose first-channel peak is exactly 0 stops the
        /// player. That raises PlaybackStopped and onEnded. Only channel 0 is checked.
        /// </summary>
        private void SampleChannel_PreVolumeMeter(object sender, StreamVolumeEventArgs e)
        {
            Console.WriteLine("volume:" + e.MaxSampleValues[0].ToString());
            if (e.MaxSampleValues[0] == 0)
            {
                audioOutEvent.Stop();
            }
        }

        /// <summary>
        /// Runs on every stop of each player it is attached to: it disposes that player, then
        /// notifies the page if onEnded is still usable.
        /// </summary>
        private void AudioOutEvent_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            Console.WriteLine("stop..");
            ((IWavePlayer)sender).Dispose();
            if (onEnded != null)
            {
                if (onEnded.CanExecute && !onEnded.IsDisposed)
                {
                    onEnded.ExecuteAsync(true);
                }
            }
        }

        /// <summary>
        /// Both parameters are ignored and nothing is sent to the page. Pausing doesn't raise
        /// PlaybackStopped, so onEnded isn't called either.
        /// </summary>
        public void pauseAudio(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            if (audioOutEvent != null)
            {
                audioOutEvent.Pause();
            }
        }

        /// <summary>
        /// Stopping raises PlaybackStopped, which disposes the player and calls onEnded; for file
        /// playback it also closes the reader.
        /// </summary>
        public void stopAudio(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            if (audioOutEvent != null)
            {
                audioOutEvent.Stop();
            }
        }

        /// <summary>
        /// A later call replaces the earlier callback; one of each kind is kept.
        /// </summary>
        public void bindEnded(IJavascriptCallback callback)
        {
            onEnded = callback;
        }

        public void bindError(IJavascriptCallback callback)
        {
            onError = callback;
        }

        void playAudioMP3(string filename)
        {
            try
            {
                playStdAudio(filename);
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// This method and playAudioMP3 only forward to playStdAudio and rethrow its errors. Both
        /// formats can share that path because AudioFileReader chooses its decoder from the file
        /// extension.
        /// </summary>
        public void playAudioWAV(string filename)
        {
            try
            {
                playStdAudio(filename);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Disposes the previous player first so that only one output device stays open, then
        /// starts playback on a background thread. Two stop handlers run: the shared one, and a
        /// lambda that closes this call's reader. Returning true only means playback started.
        /// </summary>
        bool playStdAudio(string filename)
        {
            try
            {
                if (audioOutEvent != null)
                {
                    audioOutEvent.Dispose();
                }
                // The reader stays open while the device plays it, which keeps the WAV file locked
                // until the playback stops.
                var file = new AudioFileReader(filename);
                
                audioOutEvent = new WaveOutEvent();
                audioOutEvent.PlaybackStopped += AudioOutEvent_PlaybackStopped;
                audioOutEvent.PlaybackStopped += (object sender, StoppedEventArgs e) => file.Dispose();
                audioOutEvent.Init(file);
                audioOutEvent.Play();
                return true;
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Runs the decoder named toolname with the input file and TMP_DECODE as its two arguments,
        /// and waits for it. The old TMP_DECODE is deleted first, so a tool that writes nothing
        /// can't leave an earlier result behind. It returns true after the tool exits; the decoded
        /// file stays on disk.
        /// </summary>
        bool getStdBuffer(string filename,string toolname)
        {
            try
            {
                FileInfo fi = new FileInfo(TMP_DECODE);
                if (fi.Exists)
                {
                    fi.Delete();
                }

                // Tools are found from the current working directory, not the executable's folder,
                // so the process must be started from the folder holding tools.
                string tmpDir = Directory.GetCurrentDirectory();
                Process p = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                string cmdstr = tmpDir + "/tools/JLTools/" + toolname;
                info.FileName = cmdstr;
                info.Arguments = quoteArg(filename) + " " + quoteArg(TMP_DECODE);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                p.StartInfo = info;
                p.Start();
                p.WaitForExit();
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Plays raw PCM held in memory. A BufferedWaveProvider never ends by itself, so the
        /// PreVolumeMeter handler is what stops the player when the data is used up. Passing false
        /// to Init hands SampleChannel's float samples to the device without converting them to
        /// 16-bit.
        /// </summary>
        bool playPCMBuffer(BufferedWaveProvider buffer)
        {
            try
            {
                if (audioOutEvent != null)
                {
                    audioOutEvent.Dispose();
                }
                audioOutEvent = new WaveOutEvent();
                audioOutEvent.PlaybackStopped += AudioOutEvent_PlaybackStopped;
                SampleChannel sample = new SampleChannel(buffer);
                sample.PreVolumeMeter += SampleChannel_PreVolumeMeter;
                audioOutEvent.Init(sample, false);
                audioOutEvent.Play();
                return true;
            }catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Decodes with the external tool into TMP_DECODE, then loads the whole file as headerless
        /// 16-bit PCM at rate sample with channel channels. Example: 2 s of 16000 Hz mono is 64000
        /// bytes, so BufferLength becomes 64000 and the file arrives in reads of 16384, 16384,
        /// 16384 and 14848 bytes.
        /// </summary>
        BufferedWaveProvider getPCMBuffer(string filename,string toolname,int sample,int channel)
        {
            try
            {
                FileInfo fi = new FileInfo(TMP_DECODE);
                if (fi.Exists)
                {
                    fi.Delete();
                }
                string tmpDir = Directory.GetCurrentDirectory();
                Process p = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                string cmdstr = tmpDir + "/tools/JLTools/" + toolname;
                info.FileName = cmdstr;
                info.Arguments = quoteArg(filename) + " " + quoteArg(TMP_DECODE);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                p.StartInfo = info;
                p.Start();
                p.WaitForExit();
                // BufferedWaveProvider holds five seconds by default and throws when full, so the
                // buffer is made as long as the decoded file.
                BufferedWaveProvider buffer = new BufferedWaveProvider(new WaveFormat(sample, channel));
                using FileStream fs = new FileStream(TMP_DECODE, FileMode.Open);
                // This has to happen before the first AddSamples, because that call is when the
                // provider allocates its internal buffer at the current BufferLength.
                buffer.BufferLength = (int)fs.Length;
                byte[] bytes = new byte[16384];
                int read = fs.Read(bytes, 0, bytes.Length);
                while (read > 0)
                {
                    buffer.AddSamples(bytes, 0, read);
                    read = fs.Read(bytes, 0, bytes.Length);
                }
                fs.Close();
                return buffer;
            }catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// This and get3rdPath return the same folder under the working directory. The trailing
        /// slash lets a tool's file name be appended directly.
        /// </summary>
        string getJLToolsPath()
        {
            return Directory.GetCurrentDirectory() + "/tools/JLTools/";
        }

        string get3rdPath()
        {
            return Directory.GetCurrentDirectory() + "/tools/JLTools/";
        }

        void fmt_sin_to_wav(string from,string to)
        {
            string cmd = getJLToolsPath() + "sintonecvt.exe";
            string args = String.Format("{0} {1} 16", quoteArg(from), quoteArg(to));
            runProcess(cmd, args);
        }

        /// <summary>
        /// Two steps. ffmpeg reads TMP_DECODE as raw 16-bit little-endian mono PCM at 8000 Hz, so
        /// the decoder's output must have that layout, and ffmpeg wraps it in a WAV file at to. The
        /// -y flag overwrites an existing output, and -v 8 limits ffmpeg's console output to fatal
        /// errors.
        /// </summary>
        void fmt_wtg_to_wav(string from,string to)
        {
            string cmd = getJLToolsPath() + "wtg_decode.exe";
            string args = String.Format("{0} {1}", quoteArg(from), quoteArg(TMP_DECODE));
            runProcess(cmd, args);
            cmd = get3rdPath() + "ffmpeg.exe";
            args = String.Format("-f s16le -v 8 -y -ar 8000 -ac 1 -i {0} -f wav {1}", quoteArg(TMP_DECODE), quoteArg(to));
            runProcess(cmd, args);
        }

        void fmt_wts_to_wav(string from,string to)
        {
            throw new Exception("暂不支持wts文件试听");
        }

        void fmt_msbc_to_wav(string from,string to)
        {
            // Like the other one-step converters, the tool gets the quoted source and target paths
            // and writes the WAV directly; runProcess throws if it exits with a nonzero code.
            string cmd = getJLToolsPath() + "msbc_decode.exe";
            string args = String.Format("{0} {1}", quoteArg(from), quoteArg(to));
            runProcess(cmd, args);
        }

        void fmt_sbc_to_wav(string from,string to)
        {
            string cmd = getJLToolsPath() + "sbc_decode.exe";
            string args = String.Format("{0} {1}", quoteArg(from), quoteArg(to));
            runProcess(cmd, args);
        }

        void fmt_mty_to_wav(string from,string to)
        {
            string cmd = getJLToolsPath() + "mty2wav.exe";
            string args = String.Format("{0} {1}", quoteArg(from), quoteArg(to));
            runProcess(cmd, args);
        }

        void fmt_aac_to_wav(string from,string to)
        {
            string cmd = getJLToolsPath() + "BTAAC_DECODE.exe";
            string args = String.Format("{0} {1}", quoteArg(from), quoteArg(to));
            runProcess(cmd, args);
        }

        void fmt_mp3_to_wav(string from,string to)
        {
            // ffmpeg detects the source format from the file itself; -y allows overwriting, and -f
            // wav forces WAV output whatever extension to has.
            string cmd = get3rdPath() + "ffmpeg.exe";
            string args = String.Format("-i {0} -y -f wav {1}", quoteArg(from), quoteArg(to));
            runProcess(cmd, args);
        }

        void fmt_mp3_to_wav()
        {

        }

        void fmt_mp3_to_sin()
        {

        }

        /// <summary>
        /// Wraps the argument in double quotes and escapes inner quotes with a backslash, so a path
        /// with spaces stays one argument. Example: C:\My Files\a.mp3 becomes "C:\My Files\a.mp3",
        /// a"b becomes "a\"b", and null becomes an empty quoted argument.
        /// </summary>
        static string quoteArg(string arg)
        {
            if (arg == null)
            {
                return "\"\"";
            }
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Blocks the calling thread until the tool exits; a tool that fails (exit code other than
        /// 0) throws, so the page gets the error path. Its output is ignored.
        /// </summary>
        void runProcess(string filename,string args)
        {
            using Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = filename;
            info.Arguments = args;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            p.StartInfo = info;
            p.Start();
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                throw new Exception("转换失败: " + Path.GetFileName(filename) + " 退出码 " + p.ExitCode);
            }
        }
    }
}
