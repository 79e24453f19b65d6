using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.VisualBasic.FileIO;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using ListView = System.Windows.Forms.ListView;

namespace CefTools.CefModel
{
    /// <summary>
    /// One instance is built per hosting window, since the constructor takes that window's browser
    /// and form. Its public members are what page script calls. The instance itself holds only
    /// per-window state; anything that spans windows is read from or written to static members of
    /// Form.
    /// </summary>
    public class JLCef
    {
        #region CefCode的变量
        /// <summary>
        /// The browser this bridge drives. runCode, reload, navigation and setZoomLevel act on it,
        /// and its Invoke is what puts the save, open and folder dialogs on the UI thread.
        /// </summary>
        public ChromiumWebBrowser web;
        /// <summary>
        /// Declared as the WinForms base type, so most methods test for the concrete Form,
        /// PopupForm or GoBackForm before they touch members of those classes. For any other type
        /// those methods return -1, null or a failure response, or do nothing.
        /// </summary>
        public System.Windows.Forms.Form form;
        /// <summary>
        /// Five registries of page callbacks, each keyed by the id that bindFun returns, counting
        /// from 1. They are public fields. In this class, code only adds entries to them and
        /// removes entries from them; nothing here invokes the stored callbacks.
        /// </summary>
        public ConcurrentDictionary<int, IJavascriptCallback> activatedAndDeacticatedFormFuns;
        public ConcurrentDictionary<int, IJavascriptCallback> movingToOtherDisplayerFuns;
        public ConcurrentDictionary<int, IJavascriptCallback> movedToOtherDisplayerFuns;
        public ConcurrentDictionary<int, IJavascriptCallback> addressChangedFuns;
        public ConcurrentDictionary<int, IJavascriptCallback> notifyIconClickFuns;
        
        /// <summary>
        /// The returned window handle is carried as an int, which is the same type GetWindowRect
        /// below takes for its first argument.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto)]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// GetWindowRect writes a Win32 RECT, whose fields are left, top, right and bottom.
        /// Marshalled into System.Drawing.Rectangle, whose fields are X, Y, Width and Height in
        /// that order, the Width and Height fields receive the right and bottom edges, not a size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect", CharSet = CharSet.Auto)]
        public static extern int GetWindowRect(int hwnd, ref System.Drawing.Rectangle lpRect);
        #endregion

        /// <summary>
        /// Paths of dropped files. This class only reads the field; getCurrentDragPaths returns it
        /// as response data with code 0, and the data is null if nothing has assigned it yet.
        /// </summary>
        public string[] CurrentDrapFiles;
        public JLResponse getCurrentDragPaths()
        {
            return JLResponse.newInstance(0, CurrentDrapFiles);
        }
       
        /// <summary>
        /// Returned unchanged by getCefToolVersion.
        /// </summary>
        public string cefToolVersion = "1.0.0";
        
        /// <summary>
        /// Page zoom in percent, read by JLCef_FrameLoadEnd. The default of 100 maps to CEF zoom
        /// level 0. setWindowConfig writes this value on a new child window's bridge when its
        /// options include zoomLevel.
        /// </summary>
        public int ZoomLevel { get; set; } = 100;
        /// <summary>
        /// Held in memory only and empty until setFirstProject runs; getFirstProject hands it back
        /// as response data.
        /// </summary>
        public string FIRST_PROJECT = "";
        /// <summary>
        /// Each slot holds one page callback. Calling the bind method again replaces the stored
        /// callback. reloadProject and openProject fire whatever callback is stored at the time
        /// they run.
        /// </summary>
        private IJavascriptCallback reloadProjectCB = null;
        private IJavascriptCallback openProjectCB = null;
        #region 构造JLCef实例
        /// <summary>
        /// Creates the five empty registries and then applies AppName and AppIcon from the
        /// application config, so the window's title and icon are in place as soon as its bridge
        /// has been constructed.
        /// </summary>
        public JLCef(ChromiumWebBrowser web, System.Windows.Forms.Form form)
        {
            this.web = web;
            this.form = form;
            activatedAndDeacticatedFormFuns = new ConcurrentDictionary<int, IJavascriptCallback>();
            movingToOtherDisplayerFuns = new ConcurrentDictionary<int, IJavascriptCallback>();
            movedToOtherDisplayerFuns = new ConcurrentDictionary<int, IJavascriptCallback>();
            addressChangedFuns = new ConcurrentDictionary<int, IJavascriptCallback>();
            notifyIconClickFuns = new ConcurrentDictionary<int, IJavascriptCallback>();
            InitFormByConfig(form);
        }

        #endregion

        #region InitFormByConfig
        //配置文件读取app名称和app图标
        private void InitFormByConfig(System.Windows.Forms.Form form)
        {
            // AppSettings returns null for a missing key, so without an AppName entry the form
            // keeps its existing title.
            string appName = ConfigurationManager.AppSettings["AppName"];
            if (appName != null)
            {
                // Here Form is the project's main window class, not the WinForms base. The main
                // window gets the name exactly as configured. Every other window gets the name
                // with a tab appended, so its title string is never equal to the main window's.
                if(form is Form)
                    form.Text = appName;
                else
                    form.Text = appName + "\t";
            }
            string appIcon = ConfigurationManager.AppSettings["AppIcon"];
            if (appIcon != null)
            {
                string iconPath = appIcon;


                // A relative path resolves against the process working directory, which
                // setWorkspace and refresh change. If the icon file is missing, the method returns
                // here and the form keeps its default icon.
                FileInfo fi = new FileInfo(iconPath);

                if (!fi.Exists)
                {
                    return;
                }

                // ExtractAssociatedIcon yields the icon Windows shows for that file. The result is
                // assigned directly to the form.
                Icon iconForFile = System.Drawing.Icon.ExtractAssociatedIcon(iconPath);

                form.Icon = iconForFile;
            }
        }
        #endregion

        #region CefBrowser处理
        #region AppInfo
        //读取某个配置项
        public string getAppSettingByKey(string key)
        {
            // Passes straight through to the page, so a key that is not configured comes back as
            // null.
            return ConfigurationManager.AppSettings[key];
        }

        public JLResponse readVersionInfo()
        {
            // These are fixed values. The dictionary is serialized to a JSON string and passed as
            // the third argument of the response, so the page receives text and has to parse it
            // itself.
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("code", 10701);
            data.Add("name", "1.7.1");

            return JLResponse.newInstance(0, "", JsonConvert.SerializeObject(data));
        }
        #endregion
        
        #region 文件系统
        /// <summary>
        /// Returns at once; the listing reaches the page later through callback. The result holds
        /// bare file names, not full paths, and covers only the folder's direct files, without
        /// subfolders or recursion. A missing folder yields false and an exception yields a -1
        /// response, so the page must check the type of the result before treating it as an array.
        /// </summary>
        public void getFileList(string path, IJavascriptCallback callback)
        {
            // StartNew with an async lambda returns a task wrapping another task, and nothing
            // awaits it. The method therefore returns before any disk work is done, and the only
            // way the outcome reaches script is through callback. The same pattern is used by
            // every callback-based file method below.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (path == null || path == "")
                    {
                        // An empty or null path becomes ".", which is the current working
                        // directory. That directory can be changed by setWorkspace and reset by
                        // refresh or refreshWindow.
                        path = ".";
                    }

                    DirectoryInfo folder = new DirectoryInfo(path);

                    if (!folder.Exists)
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }

                    // Names come in the order the file system returns them; nothing sorts them.
                    FileInfo[] files = folder.GetFiles();

                    List<string> names = new List<string>();
                    for (int i = 0; i < files.Length; i++)
                    {
                        names.Add(files[i].Name);
                    }

                    await callback.ExecuteAsync(names);
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }
        /// <summary>
        /// Works like getFileList but lists subfolder names: the same default of "." for an empty
        /// path, the same false for a missing folder, and the same -1 response when an exception is
        /// thrown.
        /// </summary>
        public void getDirectoryList(string path, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (path == null || path == "")
                    {
                        path = ".";
                    }
                    DirectoryInfo folder = new DirectoryInfo(path);

                    if (!folder.Exists)
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }

                    DirectoryInfo[] directories = folder.GetDirectories();

                    List<string> names = new List<string>();
                    for (int i = 0; i < directories.Length; i++)
                    {
                        names.Add(directories[i].Name);
                    }

                    await callback.ExecuteAsync(names);
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }

            });
        }
        /// <summary>
        /// Creates an empty file only when no file exists at the path. An existing file keeps its
        /// contents and still reports true. The parent folder must already exist; otherwise
        /// File.Create throws and the page gets a -1 response.
        /// </summary>
        public void createFile(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filepath == null || filepath == "")
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }
                    if (!File.Exists(filepath))
                    {
                        // File.Create returns an open stream. Closing it immediately releases the
                        // handle, so later writes to the same path are not blocked by this call.
                        File.Create(filepath).Close();
                    }
                    await callback.ExecuteAsync(true);
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }

            });
        }
        /// <summary>
        /// 将文本信息追加到文件中
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="context"></param>
        /// <param name="callback"></param>
        public void WriteFileAppend(string filePath, string context, IJavascriptCallback callback)
        {
            // File.AppendAllText creates the file when it is missing and writes UTF-8 without a
            // byte order mark, so repeated appends never insert a BOM into the middle of the file.
            // The parent folder must exist.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filePath == null || filePath == "")
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }
                    File.AppendAllText(filePath, context);
                    await callback.ExecuteAsync(true);
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }
        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders, so "a/b/c" succeeds when
        /// only "a" exists. A folder that already exists still reports true.
        /// </summary>
        public void createDirectory(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filepath == null || filepath == "")
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }
                    if (!Directory.Exists(filepath))
                    {
                        Directory.CreateDirectory(filepath);
                    }
                    await callback.ExecuteAsync(true);
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }
        /// <summary>
        /// Deletes the folder and everything inside it permanently, with no Recycle Bin. A missing
        /// folder reports true. If any file inside cannot be deleted, Delete throws and the page
        /// gets -1; files removed before the failure stay removed.
        /// </summary>
        public void removeDirectory(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filepath == null || filepath == "")
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }

                    if (Directory.Exists(filepath))
                    {
                        // The second argument, true, makes the delete recursive. Without it,
                        // Delete throws for any folder that is not empty.
                        Directory.Delete(filepath, true);
                    }

                    await callback.ExecuteAsync(true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }

        /// <summary>
        /// Uses the same true, false and -1 contract as removeDirectory, but the VisualBasic
        /// FileSystem helper sends the folder to the Recycle Bin instead of erasing it. The shell
        /// shows error dialogs only, with no confirmation prompt.
        /// </summary>
        public void removeDirectoryToRecycleBin(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (String.IsNullOrEmpty(filepath))
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }
                
                    if (Directory.Exists(filepath))
                    {                       
                        FileSystem.DeleteDirectory(filepath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    }

                    await callback.ExecuteAsync(true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }
        
        /// <summary>
        /// Reads the whole file as UTF-8 text. A missing file gives false while an empty file gives
        /// "", so the page has to tell the two apart by type. StreamReader still detects a byte
        /// order mark at the start and drops it. FileShare.Read lets other readers open the file at
        /// the same time, but the open fails if another handle is already writing.
        /// </summary>
        public void readFile(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filepath == null || filepath == "")
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }
                    FileInfo file_info = new FileInfo(filepath);
                    if (!file_info.Exists)
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }
                    using FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8);

                    String data = sr.ReadToEnd().ToString();
                    // The explicit Close calls release the file before the page is told the
                    // result. The using declarations would otherwise dispose the streams only when
                    // the lambda ends, which is after the callback has been awaited.
                    sr.Close();
                    fs.Close();

                    await callback.ExecuteAsync(data);
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }

        /// <summary>
        /// FileMode.Create creates the file or truncates an existing one, so the old contents are
        /// replaced entirely, not merged. The parent folder must exist. A null data string writes
        /// nothing and leaves an empty file.
        /// </summary>
        public void writeFile(string filepath, string data, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                if (filepath == null || filepath == "")
                {
                    await callback.ExecuteAsync(false);
                    return;
                }
                try
                {
                    using FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);

                    //不带BOM的UTF-8格式
                    UTF8Encoding encoding = new UTF8Encoding(false);
                    using StreamWriter sw = new StreamWriter(fs, encoding);

                    sw.Write(data);
                    // The writer is flushed and closed before callback(true), so by the time the
                    // page hears of success the text has been written and the handle released. The
                    // later dispose by the using declarations has no effect on streams that are
                    // already closed.
                    sw.Flush();
                    sw.Close();
                    fs.Close();
                    await callback.ExecuteAsync(true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }

            });
        }
        /// <summary>
        /// Returns the bytes as upper-case hex pairs separated by single spaces; for example, bytes
        /// 0x0A, 0xFF and 0x00 become "0A FF 00", and an empty file gives "". Unlike readFile,
        /// every failure here is reported as a -1 response with a message, never as false.
        /// </summary>
        public void readBinFile(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filepath == null || filepath == "")
                    {
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "传入文件名为空"));
                        return;
                    }
                    FileInfo file_info = new FileInfo(filepath);
                    if (!file_info.Exists)
                    {
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "文件不存在"));
                        return;
                    }
                    using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                    {
                        long len = fs.Length;
                        // 104857600 bytes is 100 × 1024 × 1024, matching the message. The limit
                        // keeps len small enough for the int cast in ReadBytes. It also bounds the
                        // result string, which needs about three characters per byte: a file at
                        // the limit gives roughly 315 million characters.
                        if (len > 104857600)
                        {
                            await callback.ExecuteAsync(JLResponse.newInstance(-1, "该二进制文件超出100M"));
                            return;
                        }

                        BinaryReader binReader = new BinaryReader(fs);
                        byte[] buffers = binReader.ReadBytes((int)len);

                        StringBuilder buffAsiccii = new StringBuilder();
                        for (int i = 0; i < buffers.Length; i++)
                        {
                            buffAsiccii.Append(buffers[i].ToString("X2"));
                            // No separator is added after the last byte, so the text has no
                            // trailing space. writeBinFileByString can therefore split it back
                            // into exactly one token per byte.
                            if (i < buffers.Length - 1)
                            {
                                buffAsiccii.Append(" ");
                            }
                        }

                        binReader.Close();
                        fs.Close();
                        await callback.ExecuteAsync(buffAsiccii.ToString());
                    }
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });

        }
        /// <summary>
        /// Writes the raw byte array, replacing any existing file because of FileMode.Create. A
        /// null array reports false, and a zero-length array leaves an empty file. The callback is
        /// awaited inside the using block, so the stream is flushed but still open while the page
        /// receives true.
        /// </summary>
        public void writeBinFile(string filepath, byte[] bytes, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (String.IsNullOrEmpty(filepath) || bytes == null)
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }

                    using (FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush();
                        await callback.ExecuteAsync(true);
                    }                                     

                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }

            });
        }
        /// <summary>
        /// Reverses readBinFile: the text is split on single spaces and each token is parsed as a
        /// base-16 byte, so "0A FF 00" becomes {10, 255, 0}. Every token is parsed before the file
        /// is opened. A token that is not hex, or one above FF such as "100", throws at that point,
        /// which leaves any existing file untouched and reports -1.
        /// </summary>
        public void writeBinFileByString(string filepath, string bytesString, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (String.IsNullOrEmpty(filepath) || String.IsNullOrEmpty(bytesString))
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }

                    string[] buffString = bytesString.Split(' ');
                    byte[] buffByte = new byte[buffString.Length];
                    for (int i = 0; i < buffString.Length; i++)
                    {
                        buffByte[i] = Convert.ToByte(buffString[i], 16);
                    }

                    using (FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        fs.Write(buffByte, 0, buffByte.Length);
                        fs.Flush();
                        await callback.ExecuteAsync(true);
                    }                   
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }

        /// <summary>
        /// Shows a save dialog and writes the bytes to the path the user picks. The options in dic
        /// are initDirectory, title, filter (WinForms filter syntax of description and pattern,
        /// with all files as the default) and fileName. The page receives code 0 with the chosen
        /// path in data, code 1 if the user cancels, or -1 with a message if an exception is
        /// thrown. A null dic answers false immediately, without starting a task.
        /// </summary>
        public void openFolderAndWriteBinFile(Dictionary<string, object> dic, byte[] bytes, IJavascriptCallback callback)
        {
            if (dic == null)
            {
                callback.ExecuteAsync(false);
                return;
            }
            Task.Factory.StartNew(async () =>
            {

                #region initDirectory
                // Option values go through ToString, so a non-string value from script becomes its
                // .NET text form before it reaches the dialog.
                string init = string.Empty;
                if (dic.ContainsKey("initDirectory"))
                {
                    init = dic["initDirectory"].ToString();
                }
                #endregion

                #region title
                string title = "";
                if (dic.ContainsKey("title"))
                {
                    title = dic["title"].ToString();
                }
                #endregion

                #region filter
                string filter = "所有文件|*.*";
                if (dic.ContainsKey("filter"))
                {
                    filter = dic["filter"].ToString();
                }
                #endregion

                #region fileName
                string fileName = "";
                if (dic.ContainsKey("fileName"))
                {
                    fileName = dic["fileName"].ToString();
                }
                #endregion
                JLResponse resp = JLResponse.newInstance(0, "");
                // The dialog is shown on the browser's UI thread. Invoke blocks this worker until
                // the lambda returns, so resp holds the final outcome when the callback below
                // runs.
                web.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        SaveFileDialog fileDialog = new SaveFileDialog();
                        fileDialog.Title = title;
                        fileDialog.Filter = filter;
                        fileDialog.FileName = fileName;
                        if (String.IsNullOrEmpty(init))
                        {
                            // RestoreDirectory makes the dialog put the process working directory
                            // back after it closes. This is set only when no initial directory is
                            // given; with an initial directory the flag stays false.
                            fileDialog.RestoreDirectory = true;
                        }
                        else
                        {
                            Console.WriteLine("init:" + init);
                            fileDialog.InitialDirectory = init;
                        }
                        if (fileDialog.ShowDialog() == DialogResult.OK)
                        {
                            string filePath = fileDialog.FileName;
                            using FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                            // A null bytes array throws here, inside the try, and the page
                            // receives the -1 response with the exception message.
                            fs.Write(bytes, 0, bytes.Length);
                            fs.Close();
                            resp = JLResponse.newInstance(0, "保存成功");
                            resp.data = filePath;
                        }
                        else
                        {
                            resp = JLResponse.newInstance(1, "取消保存");
                        }
                    }
                    catch (Exception e)
                    {
                        resp = JLResponse.newInstance(-1, "保存文件异常: " + e.Message);
                    }
                }));

                await callback.ExecuteAsync(resp);
            });
        }
        /// <summary>
        /// Encodes msg as UTF-8 and hands the bytes to openFolderAndWriteBinFile; Encoding.GetBytes
        /// writes no byte order mark. msg must not be null, because GetBytes would throw on the
        /// calling thread before any dialog appears.
        /// </summary>
        public void openFolderAndWriteFile(Dictionary<string, object> dic, string msg, IJavascriptCallback callback)
        {
            if (dic == null)
            {
                callback.ExecuteAsync(false);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(msg);
            openFolderAndWriteBinFile(dic, bytes, callback);
        }
        /// <summary>
        /// Deletes the file permanently. A missing file still reports true. A read-only or locked
        /// file makes Delete throw, and the page gets -1.
        /// </summary>
        public void removeFile(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filepath == null || filepath == "")
                    {
                        await callback.ExecuteAsync(false);
                        return;
                    }
                    FileInfo file_info = new FileInfo(filepath);
                    if (file_info.Exists)
                    {
                        file_info.Delete();
                    }

                    await callback.ExecuteAsync(true);

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }
        /// <summary>
        /// Reports false for an empty path and also when the path names a folder, because
        /// FileInfo.Exists is true only for files.
        /// </summary>
        public void existsFile(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {

                if (filepath == null || filepath == "")
                {
                    await callback.ExecuteAsync(false);
                    return;
                }
                FileInfo file_info = new FileInfo(filepath);
                bool exists = file_info.Exists;

                await callback.ExecuteAsync(exists);
            });
        }
        /// <summary>
        /// The counterpart of existsFile: DirectoryInfo.Exists is false when the path names a file.
        /// </summary>
        public void existsDirectory(string path, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                if (path == null || path == "")
                {
                    await callback.ExecuteAsync(false);
                    return;
                }

                DirectoryInfo folder = new DirectoryInfo(path);
                bool exists = folder.Exists;

                await callback.ExecuteAsync(exists);
            });
        }
        /// <summary>
        /// Shows a folder picker. The options are initDirectory, initName and description, which
        /// becomes the dialog title. initName is applied only together with initDirectory. The page
        /// receives the chosen folder path as a string, or false when the user cancels or nothing
        /// is selected.
        /// </summary>
        public void selectDirectory(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            if (dic == null)
            {
                callback.ExecuteAsync(false);
                return;
            }
            Task.Factory.StartNew(async () =>
            {
                #region initDirectory
                string init = string.Empty;
                if (dic.ContainsKey("initDirectory"))
                {
                    init = dic["initDirectory"].ToString();
                }
                #endregion

                #region initName
                string initName = string.Empty;
                if (dic.ContainsKey("initName"))
                {
                    initName = dic["initName"].ToString();
                }
                #endregion

                #region title
                string desc = "";
                if (dic.ContainsKey("description"))
                {
                    desc = dic["description"].ToString();
                }
                #endregion

                string file = "";
                // The dialog is shown on the UI thread through the browser's Invoke. The worker
                // waits there until the user closes the dialog, so file is final when it is tested
                // below.
                web.Invoke(new MethodInvoker(() =>
                {
                    CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                    dialog.IsFolderPicker = true;
                    dialog.Title = desc;
                    if (!String.IsNullOrEmpty(init))
                    {
                        dialog.InitialDirectory = init;
                        dialog.DefaultFileName = initName;
                    }
                    dialog.Multiselect = false;
                    // Passing the form's handle as owner makes the picker modal to this window.
                    CommonFileDialogResult result = dialog.ShowDialog(form.Handle);
                    dialog.ResetUserSelections();
                    if (result == CommonFileDialogResult.Ok)
                    {
                        List<string> Files = dialog.FileNames.ToList<string>();
                        // Multiselect is off, so the list holds at most one path, and only the
                        // first entry is used.
                        if (Files.Count >= 1)
                        {
                            file = Files[0];
                        }
                    }
                }));
                if (String.IsNullOrEmpty(file))
                {
                    await callback.ExecuteAsync(false);
                }
                else
                {
                    await callback.ExecuteAsync(file);
                }
            });
        }
        /// <summary>
        /// Shows an open-file dialog. The options are initDirectory, title, filter and multiselect.
        /// multiselect must be text that Boolean.Parse accepts, such as "true" or "False" in any
        /// letter case. The page receives a list of full paths, which has one element unless
        /// multiselect is true, or false when the user cancels.
        /// </summary>
        public void selectFile(Dictionary<string, object> dic, IJavascriptCallback callback)
        {
            if (dic == null)
            {
                callback.ExecuteAsync(false);
                return;
            }

            Task.Factory.StartNew(async () =>
            {
                List<string> files = new List<string>();
                #region initDirectory
                string init = string.Empty;
                if (dic.ContainsKey("initDirectory"))
                {
                    init = dic["initDirectory"].ToString();
                }
                #endregion

                #region title
                string title = "";
                if (dic.ContainsKey("title"))
                {
                    title = dic["title"].ToString();
                }
                #endregion

                #region filter
                string filter = "所有文件|*.*";
                if (dic.ContainsKey("filter"))
                {
                    filter = dic["filter"].ToString();
                }
                #endregion

                #region multiselect
                string multi = "false";
                if (dic.ContainsKey("multiselect"))
                {
                    multi = dic["multiselect"].ToString();
                }
                #endregion

                // The dialog runs on the UI thread, and the worker waits for it to close. files is
                // replaced only when the user confirms, so a cancel leaves the list empty and the
                // branch below sends false.
                web.Invoke(new MethodInvoker(() =>
                {
                    OpenFileDialog fileDialog = new OpenFileDialog();
                    fileDialog.Title = title;
                    fileDialog.Filter = filter;
                    if (!String.IsNullOrEmpty(init))
                    {
                        fileDialog.InitialDirectory = init;
                    }
                    fileDialog.Multiselect = Boolean.Parse(multi);
                    if (fileDialog.ShowDialog() == DialogResult.OK)
                    {
                        files = fileDialog.FileNames.ToList<string>();
                    }
                }));

                if (files.Count > 0)
                {
                    await callback.ExecuteAsync(files);
                }
                else
                {
                    await callback.ExecuteAsync(false);
                }
            });

        }

        /// <summary>
        /// Starts Explorer with /select, which opens the containing folder with the item
        /// highlighted. Quote characters are stripped from the name so it cannot close the quoted
        /// argument early. Null is treated as empty. The method returns as soon as the process has
        /// been launched and sends no result.
        /// </summary>
        public void openFolderAndSelectFile(string filename)
        {
            var pinfo = new ProcessStartInfo("explorer.exe");
            pinfo.Arguments = "/e,/select,\"" + (filename ?? "").Replace("\"", "") + "\"";
            Process.Start(pinfo);
        }

        /// <summary>
        /// Tries to open the file for reading with FileShare.None, which succeeds only when no
        /// other handle has the file open; success is reported as code 0. Any failure, whether the
        /// file is locked, missing or access is denied, is reported as -1 with the message, so -1
        /// by itself does not mean the file is in use. The lambda is synchronous, and the callback
        /// is started without being awaited.
        /// </summary>
        public void checkFileInUse(string filename, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(() =>
            {
                FileStream stream = null;
                try
                {
                    // try to open the file with no sharing
                    stream = new FileStream(
                        filename,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.None);

                    callback.ExecuteAsync(JLResponse.newInstance(0, ""));
                }
                catch (Exception e)
                {
                    string msg = "错误异常: " + e.Message;
                    callback.ExecuteAsync(JLResponse.newInstance(-1, msg));
                }
                finally
                {
                    // cleanup
                    if (stream != null)
                        stream.Close();
                }
            });
        }

        /// <summary>
        /// Renames the folder to a free sibling name and then deletes it. The original path
        /// therefore disappears in a single Move before the slower recursive delete starts. If the
        /// delete fails partway, the leftover contents remain under the temporary name and the
        /// original path stays free. An empty path or a missing folder gives -1.
        /// </summary>
        public void removeDirectoryAtom(string filepath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (filepath == null || filepath == "")
                    {
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "文件夹不存在"));
                        return;
                    }

                    if (!Directory.Exists(filepath))
                    {                       
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "文件夹不存在"));
                        return;
                    }

                    // For example, "D:\\w\\proj" first tries "proj.tmp", then "proj.tmp1",
                    // "proj.tmp2" and so on. old holds the ".tmp" base throughout the loop, so
                    // each new suffix replaces the previous one instead of being appended to it.
                    string tmp = filepath + ".tmp";
                    string old = tmp;
                    int idx = 1;
                    while (Directory.Exists(tmp))
                    {
                        tmp = old + idx.ToString();
                        idx += 1;
                    }
                    old = tmp;

                    // The target sits in the same parent folder, so it is on the same volume as
                    // the source, which Directory.Move requires.
                    Directory.Move(filepath, old);

                    Directory.Delete(old, true);
                    await callback.ExecuteAsync(JLResponse.newInstance(0, ""));
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }

        /// <summary>
        /// Directory.Move throws when topath already exists, when topath is null, or when the two
        /// paths are on different volumes. Each of these cases reaches the catch block and is
        /// reported as -1 with the message.
        /// </summary>
        public void renameDirectory(string frompath, string topath, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (String.IsNullOrEmpty(frompath))
                    {
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "文件夹不存在"));
                        return;
                    }

                    if (!Directory.Exists(frompath))
                    {
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "文件夹不存在"));
                        return;
                    }

                    Directory.Move(frompath, topath);
                    await callback.ExecuteAsync(JLResponse.newInstance(0, ""));
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }
        /// <summary>
        /// The two-argument File.Move throws when tofile already exists, so this method never
        /// overwrites another file; that case is reported as -1.
        /// </summary>
        public void renameFile(string fromfile, string tofile, IJavascriptCallback callback)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    if (String.IsNullOrEmpty(fromfile))
                    {
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "文件不能为空"));
                        return;
                    }

                    if (!File.Exists(fromfile))
                    {
                        await callback.ExecuteAsync(JLResponse.newInstance(-1, "文件不存在"));
                        return;
                    }
                    
                    File.Move(fromfile, tofile);
                    await callback.ExecuteAsync(JLResponse.newInstance(0, ""));                    
                }
                catch (Exception e)
                {
                    await callback.ExecuteAsync(JLResponse.newInstance(-1, e.Message));
                }
            });
        }

        #endregion

        #region Child function
        /// <summary>
        /// ConcurrentDictionary.Keys returns a snapshot. The count and every ElementAt call
        /// therefore read the same set of keys, even if windows open or close while the loop runs.
        /// The ids come back in the dictionary's order, not sorted.
        /// </summary>
        public int[] getChildFormIds()
        {
            ConcurrentDictionary<int, System.Windows.Forms.Form> dic = Form.ChildrenForms;
            ICollection<int> keys = dic.Keys;
            int[] ids = new int[keys.Count];
            for(int i = 0;i < ids.Length; i++)
            {
                ids[i] = keys.ElementAt(i);
            }
            return ids;
        }
        #endregion

        #region CefTool ECD

        #region FirstProject
        /// <summary>
        /// Stores the project name in memory only. It is not written to disk and is lost when the
        /// process ends.
        /// </summary>
        public JLResponse setFirstProject(string project)
        {
            FIRST_PROJECT = project;
            return JLResponse.newInstance(0, "");
        }

        public JLResponse getFirstProject()
        {
            return JLResponse.newInstance(0, "", FIRST_PROJECT);
        }

        public void bindReloadProjectCallback(IJavascriptCallback callback)
        {
            reloadProjectCB = callback;
        }

        /// <summary>
        /// Fires the page callback stored by bindReloadProjectCallback, with the project name as
        /// response data. Nothing happens when no callback is bound, when it can no longer execute,
        /// or when it has been disposed. The call is not awaited and returns at once.
        /// </summary>
        public void reloadProject(string projname)
        {
            if (reloadProjectCB != null && reloadProjectCB.CanExecute && !(reloadProjectCB.IsDisposed == true))
            {
                reloadProjectCB.ExecuteAsync(JLResponse.newInstance(0, "", projname));
            }
        }


        #endregion

        #region OpenProject

        public void bindOpenProjectCallback(IJavascriptCallback callback)
        {
            openProjectCB = callback;            
        }

        /// <summary>
        /// Follows the same rules as reloadProject, but uses the callback stored by
        /// bindOpenProjectCallback.
        /// </summary>
        public void openProject(string projname)
        {
            if (openProjectCB != null && openProjectCB.CanExecute && !(openProjectCB.IsDisposed == true))
            {
                openProjectCB.ExecuteAsync(JLResponse.newInstance(0, "", projname));
            }
        }
        #endregion

        #region Workspace
        /// <summary>
        /// Changes the process-wide working directory, so it affects every window and every
        /// relative path used by this class, for example the default "." in getFileList and
        /// relative names in readFile. refreshWindow and refresh set it back to Form.SYSTEM_PATH.
        /// </summary>
        public JLResponse setWorkspace(string workspace)
        {
            if (!Directory.Exists(workspace))
            {
                return JLResponse.newInstance(-1, "目录不存在");
            }
            Directory.SetCurrentDirectory(workspace);
            return JLResponse.newInstance(0, "");
        }

        public string getWorkspace()
        {
            return Directory.GetCurrentDirectory();
        }
        public string getUserPath()
        {
            // Returns the current user's profile folder as reported by Environment, not the
            // working directory.
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        public string getCachePath()
        {
            // Both getters return static paths kept on Form. This class only reads them, and
            // refresh uses SYSTEM_PATH as its working directory.
            return Form.CACHE_PATH;
        }
        public string getSystemPath()
        {
            return Form.SYSTEM_PATH;
        }

        #endregion

        #region Exit Process
        /// <summary>
        /// Runs the concrete window's own exitApplication on its UI thread, and Invoke blocks until
        /// it returns. For a form of any other type, nothing is done.
        /// </summary>
        public void exitApplication()
        {
            if(form is Form)
            {
                Form mainForm = (Form)form;
                mainForm.Invoke(new MethodInvoker(() => {
                    mainForm.exitApplication();
                }));
            }
            else if (form is PopupForm)
            {
                PopupForm popupForm = (PopupForm)form;
                popupForm.Invoke(new MethodInvoker(() => {
                    popupForm.exitApplication();
                }));
            }
            else if (form is GoBackForm)
            {
                GoBackForm goBackForm = (GoBackForm)form;
                goBackForm.Invoke(new MethodInvoker(() => {
                    goBackForm.exitApplication();
                }));
            }
        }
        #endregion

        #region Get Info
        /// <summary>
        /// Runs the WMI query synchronously on the caller's thread and returns a JSON array with
        /// one object per Win32_Volume instance, holding every property it can read. A property
        /// that throws, including a repeated name rejected by Add, is logged and skipped; the rest
        /// of that volume is still kept.
        /// </summary>
        public string getSystemDriveInfo()
        {
            List<Dictionary<string, object>> dics = new List<Dictionary<string, object>>();
            ManagementObjectSearcher searcher
                = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_Volume");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                foreach (PropertyData property in queryObj.Properties)
                {
                    try
                    {
                        dic.Add(property.Name, property.Value);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error getting property " + property.Name + ": " + e.Message);
                    }
                }
                dics.Add(dic);
            }

            return JsonConvert.SerializeObject(dics);
        }
        /// <summary>
        /// Returns JSON describing the file. For a missing file, Exists is false and Length is
        /// forced to 0, because FileInfo.Length throws for a file that does not exist. An empty
        /// path instead returns a serialized -1 JLResponse, so the page receives one of two
        /// different shapes.
        /// </summary>
        public string getFileInfo(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return JsonConvert.SerializeObject(JLResponse.newInstance(-1, "文件路径为空"));
            }
            FileInfo fi = new FileInfo(path);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            bool exists = fi.Exists;
            dic.Add("Exists", exists);

            dic.Add("CreationTime", fi.CreationTime);
            dic.Add("Directory", fi.Directory);
            dic.Add("DirectoryName", fi.DirectoryName);
            dic.Add("Extension", fi.Extension);
            dic.Add("FullName", fi.FullName);
            dic.Add("IsReadOnly", fi.IsReadOnly);
            dic.Add("LastAccessTime", fi.LastAccessTime);
            dic.Add("LastWriteTime", fi.LastWriteTime);
            // This check is needed because Length is the only property in this list that throws
            // when the file is missing; the others return defaults.
            dic.Add("Length", exists == true? fi.Length : 0);
            dic.Add("Name", fi.Name);

            return JsonConvert.SerializeObject(dic);
        }
        public string getCefToolVersion()
        {
            return cefToolVersion;
        }
        #endregion

        #region 重启程序
        public bool refreshWindow(bool isCache)
        {
            // The working directory is reset before the reload, so any folder chosen with
            // setWorkspace is dropped for the reloaded page. isCache is passed as CefSharp's
            // ignoreCache argument, so true reloads without using the cache.
            Directory.SetCurrentDirectory(Form.SYSTEM_PATH);
            web.Reload(isCache);
            return true;
        }
        #endregion

        #region 加载外部URL
        public bool loadUrlWindow(string url)
        {
            // Starts navigation and returns. true means only that Load was called, not that the
            // page loaded.
            web.Load(url);
            return true;
        }
        #endregion

        #region 查看窗口tick调用情况
        public string getTickDebug()
        {
            // Returns the log text kept by the concrete window. For any other form type, it
            // returns a fixed failure message.
            if (this.form is Form)
            {
                Form f = (Form)this.form;
                return f.log;
            }else if (this.form is PopupForm)
            {
                PopupForm f = (PopupForm)this.form;
                return f.log;
            }
            else if (this.form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)this.form;
                return f.log;
            }
            return "函数调用失败";
        }
        #endregion

        #region 设置窗口参数
        public void setWindowTitle(string title)
        {
            // Invoke is synchronous, so the title has changed by the time the method returns.
            form.Invoke(new Action(() =>
            {
                form.Text = title;
            }));

        }
        #endregion

        #region 创建窗口
        /// <summary>
        /// 创建新窗口并返回formId
        /// </summary>
        /// <param name="url">新窗口的url</param>
        /// <param name="dic">新窗口的配置</param>
        public int newWindow(string url, Dictionary<string, object> dic)
        {
            // Picks the next id from the counter on the main window and skips ids already present
            // in ChildrenWebs; the counter is then advanced past the chosen id. For example, if
            // SonFormID is 3 and ChildrenWebs holds 3 and 4, id becomes 5 and SonFormID becomes 6.
            int id = Form.ParentForm.SonFormID;

            while (Form.ChildrenWebs.ContainsKey(id))
            {
                id++;
            }
            //保证这次分配的id是唯一的
            Form.ParentForm.SonFormID = id + 1;

            // The child is created on this window's UI thread. Invoke blocks until it has been
            // shown and configured, so the id returned to script refers to a window that already
            // exists. The three branches differ only in which window type hosts the call.
            if (this.form is Form)
            {
                Form f = (Form)this.form;
                f.Invoke(new MethodInvoker(() =>
                {
                    //创建一个新的自窗口
                    PopupForm childForm = new PopupForm(url);
                    // FormID is set before Show, so it is already in place when the child's load
                    // and show events run.
                    childForm.FormID = id;
                    childForm.Show();

                    // The configuration is applied after Show. setWindowConfig works through the
                    // child's own bridge, whose Invoke calls run inline because this lambda is
                    // already on the UI thread.
                    if (dic != null && dic.Count > 0)
                    {
                        setWindowConfig(dic, childForm);
                    }
                }));
                return id;
            }
            else if (this.form is PopupForm)
            {
                PopupForm f = (PopupForm)this.form;
                f.Invoke(new MethodInvoker(() =>
                {
                    //创建一个新的自窗口
                    PopupForm childForm = new PopupForm(url);
                    childForm.FormID = id;
                    childForm.Show();

                    if (dic != null && dic.Count > 0)
                    {
                        setWindowConfig(dic, childForm);
                    }
                }));
                return id;
            }
            else if (this.form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)this.form;
                f.Invoke(new MethodInvoker(() =>
                {
                    //创建一个新的自窗口
                    PopupForm childForm = new PopupForm(url);
                    childForm.FormID = id;
                    childForm.Show();

                    if (dic != null && dic.Count > 0)
                    {
                        setWindowConfig(dic, childForm);
                    }
                }));
                return id;
            }
            return -1;
        }

        /// <summary>
        /// Uses the same id scheme and the same configuration step as newWindow, but creates a
        /// GoBackForm. Both methods draw from the same SonFormID counter and check the same
        /// ChildrenWebs table.
        /// </summary>
        public int newGoBackWindow(string url, Dictionary<string, object> dic)
        {
            int id = Form.ParentForm.SonFormID;

            while (Form.ChildrenWebs.ContainsKey(id))
            {
                id++;
            }
            //保证这次分配的id是唯一的
            Form.ParentForm.SonFormID = id + 1;

            if (this.form is Form)
            {
                Form f = (Form)this.form;
                f.Invoke(new MethodInvoker(() =>
                {
                    //创建一个新的自窗口
                    GoBackForm childForm = new GoBackForm(url);
                    childForm.FormID = id;
                    childForm.Show();

                    if (dic != null && dic.Count > 0)
                    {
                        setWindowConfig(dic, childForm);
                    }
                }));
                return id;
            }
            else if (this.form is PopupForm)
            {
                PopupForm f = (PopupForm)this.form;
                f.Invoke(new MethodInvoker(() =>
                {
                    //创建一个新的自窗口
                    GoBackForm childForm = new GoBackForm(url);
                    childForm.FormID = id;
                    childForm.Show();

                    if (dic != null && dic.Count > 0)
                    {
                        setWindowConfig(dic, childForm);
                    }
                }));
                return id;
            }
            else if (this.form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)this.form;
                f.Invoke(new MethodInvoker(() =>
                {
                    //创建一个新的自窗口
                    GoBackForm childForm = new GoBackForm(url);
                    childForm.FormID = id;
                    childForm.Show();

                    if (dic != null && dic.Count > 0)
                    {
                        setWindowConfig(dic, childForm);
                    }
                }));
                return id;
            }
            return -1;
        }
        /// <summary>
        /// 设置窗口的属性
        /// </summary>
        /// <param name="dic">属性字典</param>
        /// <param name="form">目标窗口</param>
        private void setWindowConfig(Dictionary<string, object> dic, PopupForm form)
        {
            //设置窗口大小
            if (dic.ContainsKey("windowSize"))
            {
                // windowSize must hold a nested Dictionary<string, object>; any other value makes
                // the cast throw. Each value goes through ToString and then int.Parse, so 800 and
                // "800" both work, while 800.5 throws.
                Dictionary<string, object> subDic = (Dictionary<string, object>)dic["windowSize"];
                if (subDic.ContainsKey("w") && subDic.ContainsKey("h"))
                {
                    int width = int.Parse(subDic["w"].ToString());
                    int height = int.Parse(subDic["h"].ToString());
                    // The call goes through the child's own bridge, so its Invoke targets the
                    // child form, not the window that asked for it.
                    form.GetJLCef().setWindowSize(width, height);
                }
            }
            //设置窗口位置
            if (dic.ContainsKey("windowPosition"))
            {
                Dictionary<string, object> subDic = (Dictionary<string, object>)dic["windowPosition"];
                if (subDic.ContainsKey("x") && subDic.ContainsKey("y"))
                {
                    int x = int.Parse(subDic["x"].ToString());
                    int y = int.Parse(subDic["y"].ToString());
                    form.GetJLCef().setWindowPos(x, y);
                }
            }


            if (dic.ContainsKey("zoomLevel"))
            {
                // The percentage is stored on the child's bridge. JLCef_FrameLoadEnd applies it
                // when the next frame finishes loading and then unsubscribes, so each
                // configuration sets the zoom once. Subscribing goes through the browser's Invoke.
                form.GetJLCef().ZoomLevel = int.Parse(dic["zoomLevel"].ToString());
                form.GetWebInstance().Invoke(new Action(() =>
                {
                    form.GetWebInstance().FrameLoadEnd += form.GetJLCef().JLCef_FrameLoadEnd;
                }));
            }

            if (dic.ContainsKey("windowTitle"))
            {
                string title = dic["windowTitle"].ToString();
                form.GetJLCef().setWindowTitle(title);
            }

            if (dic.ContainsKey("windowState"))
            {
                int state = int.Parse(dic["windowState"].ToString());
                // The numbers match the FormWindowState values that getWindowState returns: 0 is
                // Normal, 1 is Minimized and 2 is Maximized. Any other number is ignored.
                switch (state)
                {
                    case 0:
                        form.GetJLCef().setWindowStateNormal();
                        break;
                    case 1:
                        form.GetJLCef().setWindowStateMinimized();
                        break;
                    case 2:
                        form.GetJLCef().setWindowStateMaximized();
                        break;
                }
            }

            // The value is parsed as text, so true, "true" and "True" all switch to the borderless
            // style. false leaves the border unchanged.
            if (dic.ContainsKey("isNoneBorderStyle") && Boolean.Parse(dic["isNoneBorderStyle"].ToString()) == true)
            {
                form.GetJLCef().setWindowFormNoneBorderStyle();
            }
        }
        /// <summary>
        /// 设置窗口的属性
        /// </summary>
        /// <param name="dic">属性字典</param>
        /// <param name="form">目标窗口</param>
        private void setWindowConfig(Dictionary<string, object> dic, GoBackForm form)
        {
            //设置窗口大小
            if (dic.ContainsKey("windowSize"))
            {
                // Performs the same steps as the PopupForm overload, and the two differ only in
                // parameter type. A change to one overload needs the same change in the other to
                // keep PopupForm and GoBackForm children configured alike.
                Dictionary<string, object> subDic = (Dictionary<string, object>)dic["windowSize"];
                if (subDic.ContainsKey("w") && subDic.ContainsKey("h"))
                {
                    int width = int.Parse(subDic["w"].ToString());
                    int height = int.Parse(subDic["h"].ToString());
                    form.GetJLCef().setWindowSize(width, height);
                }
            }
            //设置窗口位置
            if (dic.ContainsKey("windowPosition"))
            {
                Dictionary<string, object> subDic = (Dictionary<string, object>)dic["windowPosition"];
                if (subDic.ContainsKey("x") && subDic.ContainsKey("y"))
                {
                    int x = int.Parse(subDic["x"].ToString());
                    int y = int.Parse(subDic["y"].ToString());
                    form.GetJLCef().setWindowPos(x, y);
                }
            }


            if (dic.ContainsKey("zoomLevel"))
            {
                // As in the PopupForm overload, the zoom waits for the child's next FrameLoadEnd.
                form.GetJLCef().ZoomLevel = int.Parse(dic["zoomLevel"].ToString());
                form.GetWebInstance().Invoke(new Action(() =>
                {
                    form.GetWebInstance().FrameLoadEnd += form.GetJLCef().JLCef_FrameLoadEnd;
                }));
            }

            if (dic.ContainsKey("windowTitle"))
            {
                string title = dic["windowTitle"].ToString();
                form.GetJLCef().setWindowTitle(title);
            }

            if (dic.ContainsKey("windowState"))
            {
                int state = int.Parse(dic["windowState"].ToString());
                switch (state)
                {
                    case 0:
                        form.GetJLCef().setWindowStateNormal();
                        break;
                    case 1:
                        form.GetJLCef().setWindowStateMinimized();
                        break;
                    case 2:
                        form.GetJLCef().setWindowStateMaximized();
                        break;
                }
            }

            if (dic.ContainsKey("isNoneBorderStyle") && Boolean.Parse(dic["isNoneBorderStyle"].ToString()) == true)
            {
                form.GetJLCef().setWindowFormNoneBorderStyle();
            }
        }

        #endregion

        #region Alive
        public bool isAliveByFormId(int formId)
        {
            // Id 0 stands for the main window and is reported alive without any lookup. Every
            // other id counts as alive while it is present in ChildrenForms.
            if(formId == 0)
            {
                return true;
            }
            return Form.ChildrenForms.ContainsKey(formId);
        }
        #endregion

        #region JLCef 私有函数
        private void JLCef_FrameLoadEnd(Object sender, FrameLoadEndEventArgs e)
        {

            double zoomLevelIncrement;
            // CEF zoom levels are base-1.2 logarithms of the zoom factor. A ZoomLevel of 144 gives
            // log1.2(1.44) = 2, 100 gives 0, 120 gives 1, and 50 gives about −3.8.
            zoomLevelIncrement = Math.Log(ZoomLevel / (double)100, 1.2);

            ((ChromiumWebBrowser)sender).SetZoomLevel(zoomLevelIncrement);
            ((ChromiumWebBrowser)sender).FrameLoadEnd -= JLCef_FrameLoadEnd;
        }
        #endregion

        #region icon相关函数
        /// <summary>
        /// Each bind method returns the id that the page must pass back to the matching unbind
        /// call.
        /// </summary>
        public int bindActivateAndDeactivateFormFun(IJavascriptCallback callback)
        {
            return bindFun(callback, activatedAndDeacticatedFormFuns);
        }

        public void unbindActivateAndDeactivateFormFun(int id)
        {
            unbindFun(id, activatedAndDeacticatedFormFuns);
        }

        public int bindNotifyIconClick(IJavascriptCallback callback)
        {
            return bindFun(callback, notifyIconClickFuns);
        }
        public void unbindNotifyIconClick(int id)
        {
            unbindFun(id, notifyIconClickFuns);
        }

        /// <summary>
        /// Stores the script text in the concrete window's own table, under an id from bindCode.
        /// For a form of any other type, nothing is stored and the method returns -1.
        /// </summary>
        public int bindActivateAndDeactivateFormCodeToForm(string code)
        {
            if(form is Form)
            {
                Form f = (Form)form;
                return bindCode(code, f.formActivatedAndDeacticatedFormCodes);
            }
            else if(form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                return bindCode(code, f.formActivatedAndDeacticatedFormCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                return bindCode(code, f.formActivatedAndDeacticatedFormCodes);
            }
            return -1;
        }
        /// <summary>
        /// Removes the entry from the same per-window table that the bind call used. An unknown id
        /// does nothing.
        /// </summary>
        public void unbindActivateAndDeactivateFormCodeToForm(int id)
        {
            if (form is Form)
            {
                Form f = (Form)form;
                unbindCode(id, f.formActivatedAndDeacticatedFormCodes);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                unbindCode(id, f.formActivatedAndDeacticatedFormCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                unbindCode(id, f.formActivatedAndDeacticatedFormCodes);
            }

        }
        #endregion

        #region 窗口移动到另一个屏幕事件
        public JLCefSize getCurDisplayerSize()
        {
            // Screen.GetWorkingArea gives the area of the monitor that holds the form, excluding
            // the taskbar. Invoke runs synchronously, so size has been replaced before the method
            // returns.
            JLCefSize size = new JLCefSize(0, 0);
            form.Invoke(new Action(() =>
            {
                Rectangle r = Screen.GetWorkingArea(form);
                size = new JLCefSize(r.Width, r.Height);
            }));
            return size;
        }

        /// <summary>
        /// Fills the same id-keyed registry pattern as the other bind methods, here the registry
        /// for moving to another display.
        /// </summary>
        public int bindFormMoveToOtherDisplayerFun(IJavascriptCallback callback)
        {
            return bindFun(callback, movingToOtherDisplayerFuns);
        }

        public void unbindFormMoveToOtherDisplayerFun(int id)
        {
            unbindFun(id, movingToOtherDisplayerFuns);
        }

        /// <summary>
        /// Follows the same per-window dispatch as bindActivateAndDeactivateFormCodeToForm, using
        /// the table for moving to another display.
        /// </summary>
        public int bindFormMoveToOtherDisplayerCodeToForm(string code)
        {
            if (form is Form)
            {
                Form f = (Form)form;
                return bindCode(code, f.formMovingToOtherDisplayerCodes);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                return bindCode(code, f.formMovingToOtherDisplayerCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                return bindCode(code, f.formMovingToOtherDisplayerCodes);
            }
            return -1;
        }

        public void unbindFormMoveToOtherDisplayerCodeToForm(int id)
        {
            if (form is Form)
            {
                Form f = (Form)form;
                unbindCode(id, f.formMovingToOtherDisplayerCodes);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                unbindCode(id, f.formMovingToOtherDisplayerCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                unbindCode(id, f.formMovingToOtherDisplayerCodes);
            }

        }
        #endregion

        #region 窗口从另一个显示屏返回
        public int bindFormMovedToOtherDisplayerFun(IJavascriptCallback callback)
        {
            return bindFun(callback, movedToOtherDisplayerFuns);
        }

        public void unbindFormMovedToOtherDisplayerFun(int id)
        {
            unbindFun(id, movedToOtherDisplayerFuns);
        }

        /// <summary>
        /// Follows the same dispatch as the moving variant, storing into the table for having moved
        /// to another display.
        /// </summary>
        public int bindFormMovedToOtherDisplayerCodeToForm(string code)
        {
            if (form is Form)
            {
                Form f = (Form)form;
                return bindCode(code, f.formMovedToOtherDisplayerCodes);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                return bindCode(code, f.formMovedToOtherDisplayerCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                return bindCode(code, f.formMovedToOtherDisplayerCodes);
            }
            return -1;
        }

        public void unbindFormMovedToOtherDisplayerCodeToForm(int id)
        {
            if (form is Form)
            {
                Form f = (Form)form;
                unbindCode(id, f.formMovedToOtherDisplayerCodes);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                unbindCode(id, f.formMovedToOtherDisplayerCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                unbindCode(id, f.formMovedToOtherDisplayerCodes);
            }

        }
        #endregion

        #region 窗口地址变化事件
        /// <summary>
        /// Registers the callback in the registry kept for address changes.
        /// </summary>
        public int bindPageAddressChangedFun(IJavascriptCallback callback)
        {
            return bindFun(callback, addressChangedFuns);
        }

        public void unbindPageAddressChangedFun(int id)
        {
            unbindFun(id, addressChangedFuns);
        }

        /// <summary>
        /// Stores the code snippet in the concrete window's address-change table; for a form of any
        /// other type, it returns -1.
        /// </summary>
        public int bindPageAddressChangedCodeToForm(string code)
        {
            if (form is Form)
            {
                Form f = (Form)form;
                return bindCode(code, f.formAddressChangedCodes);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                return bindCode(code, f.formAddressChangedCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                return bindCode(code, f.formAddressChangedCodes);
            }
            return -1;
        }

        public void unbindPageAddressChangedCodeToForm(int id)
        {
            if (form is Form)
            {
                Form f = (Form)form;
                unbindCode(id, f.formAddressChangedCodes);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                unbindCode(id, f.formAddressChangedCodes);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                unbindCode(id, f.formAddressChangedCodes);
            }

        }
        #endregion

        #region 窗口关闭事件
        /// <summary>
        /// The closing registries are static tables on Form, keyed by window id, and the per-window
        /// table is created on the first bind for that id. Any window's bridge can register a
        /// callback for any formId, including the id of another window.
        /// </summary>
        public int bindFormClosingFun(int formId, IJavascriptCallback callback)
        {
            if (Form.FormClosingFuns.ContainsKey(formId))
            {
                return bindFun(callback, Form.FormClosingFuns[formId]);
            }
            else
            {
                ConcurrentDictionary<int, IJavascriptCallback> funs = new ConcurrentDictionary<int, IJavascriptCallback>();
                int id = bindFun(callback, funs);
                Form.FormClosingFuns.TryAdd(formId, funs);
                return id;
            }
        }

        public void unbindFormClosingFun(int formId, int id)
        {
            if (Form.FormClosingFuns.ContainsKey(formId))
            {
                unbindFun(id, Form.FormClosingFuns[formId]);
            }
        }

        /// <summary>
        /// Follows the same lazy per-id table scheme as bindFormClosingFun, but stores script text
        /// instead of callbacks.
        /// </summary>
        public int bindFormClosingCode(int formId, string code)
        {
            if (Form.FormClosingCodes.ContainsKey(formId))
            {
                return bindCode(code, Form.FormClosingCodes[formId]);
            }
            else
            {
                var funs = new ConcurrentDictionary<int, string>();
                var id = bindCode(code, funs);
                Form.FormClosingCodes.TryAdd(formId, funs);
                return id;
            }
        }

        public void unbindFormClosingCode(int formId, int id)
        {
            if (Form.FormClosingCodes.ContainsKey(formId))
            {
                unbindCode(id, Form.FormClosingCodes[formId]);
            }
        }

        #endregion

        #region icon事件相关函数
        private int bindFun(IJavascriptCallback callback, ConcurrentDictionary<int, IJavascriptCallback> funs)
        {
            // Walks the entries once and moves the candidate id up by one whenever it meets a key
            // equal to it. If the keys 1, 2 and 3 come back in that order, id ends as 4. With the
            // keys {1, 3}, id ends as 2, reusing the gap. The result depends on the order in which
            // the dictionary yields its keys.
            int id = 1;

            foreach (KeyValuePair<int, IJavascriptCallback> kv in funs)
            {
                if (kv.Key == id)
                {
                    id = id + 1;
                }
            }
            // Indexer assignment replaces any existing entry with the same key instead of throwing
            // as Add would.
            funs[id] = callback;
            return id;
        }

        private void unbindFun(int id, ConcurrentDictionary<int, IJavascriptCallback> funs)
        {
            if (funs.ContainsKey(id))
            {
                // Disposing releases the CEF-side handle to the script function before the entry
                // is taken out of the dictionary. An unknown id does nothing.
                funs[id].Dispose();
                funs[id] = null;
                funs.TryRemove(id, out IJavascriptCallback callback);
            }
        }

        private int bindCode(String code, ConcurrentDictionary<int, string> funs)
        {
            // Uses the same id search as bindFun, applied to tables of code strings.
            int id = 1;

            foreach (KeyValuePair<int, string> kv in funs)
            {
                if (kv.Key == id)
                {
                    id = id + 1;
                }
            }
            funs[id] = code;
            return id;
        }

        private void unbindCode(int id, ConcurrentDictionary<int, string> funs)
        {
            if (funs.ContainsKey(id))
            {

                // Code strings hold no native handle, so unlike unbindFun nothing has to be
                // disposed here.
                funs.TryRemove(id, out string code);
            }
        }

        #endregion

        #region formStorage
        /// <summary>
        /// Id 0 targets the main window; any other id is looked up in ChildrenForms. The window is
        /// shown if hidden, restored to Normal even if it was maximized, and activated. The method
        /// returns false only when the id is neither 0 nor a known child.
        /// </summary>
        public bool setForegroundWindow(int formId)
        {
            if (formId == 0)
            {
                // The work runs on this window's UI thread through Invoke, even when the target is
                // a different window.
                form.Invoke(new Action(() =>
                {
                    if (!Form.ParentForm.Visible)
                    {
                        Form.ParentForm.Show();
                    }
                    Console.WriteLine("set states 4");
                    Form.ParentForm.WindowState = FormWindowState.Normal;
                    Form.ParentForm.Activate();
                }));
            }
            else if (Form.ChildrenForms.ContainsKey(formId))
            {
                form.Invoke(new Action(() =>
                {
                    if (!Form.ChildrenForms[formId].Visible)
                    {
                        Form.ChildrenForms[formId].Show();
                    }
                    Console.WriteLine("set states 3");
                    Form.ChildrenForms[formId].WindowState = FormWindowState.Normal;
                    Form.ChildrenForms[formId].Activate();

                    //强行弹窗设置顶层，激活窗体相关代码经常失效，几乎无效
                    Utils.Win32.ForceToFront(Form.ChildrenForms[formId].Handle);
                }));
            }else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Storage is per window, so a value set through one window's bridge is not seen by the
        /// others. A key that is already present has its value replaced.
        /// </summary>
        public void setFormStorageItem(string key, object data)
        {
            if(form is Form)
            {
                Form f = (Form)form;
                if (f.formStorage.ContainsKey(key))
                {
                    f.formStorage[key] = data;
                }
                else
                {
                    f.formStorage.TryAdd(key, data);
                }
            }else if(form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                if (f.formStorage.ContainsKey(key))
                {
                    f.formStorage[key] = data;
                }
                else
                {
                    f.formStorage.TryAdd(key, data);
                }
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                if (f.formStorage.ContainsKey(key))
                {
                    f.formStorage[key] = data;
                }
                else
                {
                    f.formStorage.TryAdd(key, data);
                }
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a key whose stored value is null, so the
        /// page cannot tell those two cases apart.
        /// </summary>
        public Object getFormStorageItem(string key)
        {
            if(form is Form)
            {
                Form f = (Form)form;
                if (!f.formStorage.ContainsKey(key))
                {
                    return null;
                }
                return f.formStorage[key];
            }else if(form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                if (!f.formStorage.ContainsKey(key))
                {
                    return null;
                }
                return f.formStorage[key];
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                if (!f.formStorage.ContainsKey(key))
                {
                    return null;
                }
                return f.formStorage[key];
            }
            return null;
        }

        /// <summary>
        /// Returns the whole storage of this window serialized as a JSON string, or null for a form
        /// of any other type.
        /// </summary>
        public Object getFormStorageItems()
        {
            if (form is Form)
            {
                Form f = (Form)form;

                return JsonConvert.SerializeObject(f.formStorage);
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;

                return JsonConvert.SerializeObject(f.formStorage);
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;

                return JsonConvert.SerializeObject(f.formStorage);
            }
            return null;
        }
        #endregion

        #region formID
        public int getCurFormID()
        {
            // -1 is the result only when the form is none of the three known types.
            int formID = -1;
            if (form is Form)
            {
                Form f = (Form)form;
                formID = f.FormID;
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                formID = f.FormID;
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                formID = f.FormID;
            }
            return formID;
        }
        #endregion

        #region windowEval和windowParenrEval和windowChildEval
        public void runCode(string code)
        {
            // Queues the script on this window's browser and returns. No result or script error is
            // reported back.
            web.ExecuteScriptAsync(code);
        }

        public void runParentCode(string code)
        {
            // Runs the script in the main window's browser, whichever window made the call.
            Form.ParentWeb.ExecuteScriptAsync(code);
        }

        public void runChildrenCode(int formId, String code)
        {
            // An id that is not in ChildrenWebs is ignored without any response.
            if (Form.ChildrenWebs.ContainsKey(formId))
            {
                Form.ChildrenWebs[formId].ExecuteScriptAsync(code);
            }
        }
        #endregion

        #region 窗体状态相关函数
        /// <summary>
        /// For a borderless window whose ctrl flag is visible, the flag is turned off before
        /// maximizing. setWindowStateNormal turns it back on, and the pair keeps that flag in step
        /// with the window state.
        /// </summary>
        public JLResponse setWindowStateMaximized()
        {
            form.Invoke(new MethodInvoker(() => {

                if (form is Form)
                {
                    Form f = (Form)form;
                    if (f.getCtrlVisible() == true && f.FormBorderStyle == FormBorderStyle.None)
                    {
                        f.setCtrlVisible(false);
                    }
                }
                else if (form is PopupForm)
                {
                    PopupForm f = (PopupForm)form;
                    if (f.getCtrlVisible() == true && f.FormBorderStyle == FormBorderStyle.None)
                    {
                        f.setCtrlVisible(false);
                    }
                }
                else if (form is GoBackForm)
                {
                    GoBackForm f = (GoBackForm)form;
                    if (f.getCtrlVisible() == true && f.FormBorderStyle == FormBorderStyle.None)
                    {
                        f.setCtrlVisible(false);
                    }
                }

                Console.WriteLine("set states 2");
                form.WindowState = FormWindowState.Maximized;
            }));
            return JLResponse.newInstance(0, "");
        }
        public JLResponse setWindowStateMinimized()
        {
            // Minimizing leaves the ctrl flag unchanged; only Normal and Maximized adjust it.
            form.Invoke(new MethodInvoker(() => {

                Console.WriteLine("set states 1");
                form.WindowState = FormWindowState.Minimized;
                
            }));
            return JLResponse.newInstance(0, "");
        }
        public JLResponse setWindowStateNormal()
        {
            form.Invoke(new MethodInvoker(() => {

                // This mirrors the maximize case: the ctrl flag is turned back on only for a
                // borderless window where it is currently hidden.
                if (form is Form)
                {
                    Form f = (Form)form;
                    if (f.getCtrlVisible() == false && f.FormBorderStyle == FormBorderStyle.None)
                    {
                        f.setCtrlVisible(true);
                    }
                }
                else if (form is PopupForm)
                {
                    PopupForm f = (PopupForm)form;
                    if (f.getCtrlVisible() == false && f.FormBorderStyle == FormBorderStyle.None)
                    {
                        f.setCtrlVisible(true);
                    }
                }
                else if (form is GoBackForm)
                {
                    GoBackForm f = (GoBackForm)form;
                    if (f.getCtrlVisible() == false && f.FormBorderStyle == FormBorderStyle.None)
                    {
                        f.setCtrlVisible(true);
                    }
                }

                Console.WriteLine("set states");
                form.WindowState = FormWindowState.Normal;

            }));
            return JLResponse.newInstance(0, "");
        }

        public JLResponse getWindowState()
        {
            
            // The state is cast to its enum value: 0 for Normal, 1 for Minimized and 2 for
            // Maximized. These are the same numbers that setWindowConfig accepts for windowState.
            int ret = (int)form.WindowState;
            return JLResponse.newInstance(0, "", ret);
        }
        public JLResponse closeWindow()
        {
            form.Invoke(new MethodInvoker(() => {
                // UserClose is set before Close, so the flag is already true when the form's
                // closing events run.
                if(form is Form)
                {
                    Form f = (Form)form;
                    f.UserClose = true;
                }else if (form is PopupForm)
                {
                    PopupForm f = (PopupForm)form;
                    f.UserClose = true;
                }
                else if (form is GoBackForm)
                {
                    GoBackForm f = (GoBackForm)form;
                    f.UserClose = true;
                }

                form.Close();
            }));
            return JLResponse.newInstance(0, "");
        }
        /// <summary>
        /// The target can be any window by id, and the work runs on this window's UI thread. An
        /// unknown id does nothing, yet the method still returns code 0.
        /// </summary>
        public JLResponse hideWindow(int formId)
        {
            form.Invoke(new MethodInvoker(() => {
                if(formId == 0)
                {
                    Form.ParentForm.Hide();
                }else if(Form.ChildrenForms.ContainsKey(formId))
                {
                    Form.ChildrenForms[formId].Hide();
                }
            }));
            return JLResponse.newInstance(0, "");
        }
        public JLResponse showWindow(int formId)
        {
            // The counterpart of hideWindow: the same id rules and the same unconditional code 0.
            form.Invoke(new MethodInvoker(() => {
                if (formId == 0)
                {
                    Form.ParentForm.Show();
                }
                else if (Form.ChildrenForms.ContainsKey(formId))
                {
                    Form.ChildrenForms[formId].Show();
                }
            }));
            return JLResponse.newInstance(0, "");
        }

        /// <summary>
        /// Delegates to the concrete window's own method on its UI thread. For any other form type,
        /// the page gets -1.
        /// </summary>
        public JLResponse setWindowFormNoneBorderStyle()
        {
            if(form is Form)
            {
                Form mainForm = (Form)form;
                mainForm.Invoke(new MethodInvoker(() =>
                {
                    mainForm.setWindowFormNoneBorderStyle();
                }));
                return JLResponse.newInstance(0, "");
            }else if(form is PopupForm)
            {
                PopupForm popupForm = (PopupForm)form;
                popupForm.Invoke(new MethodInvoker(() =>
                {
                    popupForm.setWindowFormNoneBorderStyle();
                }));
                return JLResponse.newInstance(0, "");
            }else if(form is GoBackForm)
            {
                GoBackForm goBackForm = (GoBackForm)form;
                goBackForm.Invoke(new MethodInvoker(() =>
                {
                    goBackForm.setWindowFormNoneBorderStyle();
                }));

                return JLResponse.newInstance(0, "");
            }

            return JLResponse.newInstance(-1, "函数调用失败");
        }

        /// <summary>
        /// Follows the same delegation as setWindowFormNoneBorderStyle, restoring a resizable
        /// border.
        /// </summary>
        public JLResponse setWindowFormSizeableBorderStyle()
        {
            if (form is Form)
            {
                Form mainForm = (Form)form;
                mainForm.Invoke(new MethodInvoker(() =>
                {
                    mainForm.setWindowFormSizeableBorderStyle();
                }));
                return JLResponse.newInstance(0, "");
            }
            else if (form is PopupForm)
            {
                PopupForm popupForm = (PopupForm)form;
                popupForm.Invoke(new MethodInvoker(() =>
                {
                    popupForm.setWindowFormSizeableBorderStyle();
                }));
                return JLResponse.newInstance(0, "");
            }
            else if (form is GoBackForm)
            {
                GoBackForm goBackForm = (GoBackForm)form;
                goBackForm.Invoke(new MethodInvoker(() =>
                {
                    goBackForm.setWindowFormSizeableBorderStyle();
                }));

                return JLResponse.newInstance(0, "");
            }

            return JLResponse.newInstance(-1, "函数调用失败");
        }
        #endregion

        #region 调整窗口大小
        #region 窗体位置
        public JLCefPoint getWindowPos()
        {
            // The location is read directly, without Invoke. It gives the screen coordinates of
            // the window's top-left corner.
            Point p = form.Location;
            return new JLCefPoint(p.X, p.Y);
        }
        public JLResponse setWindowPos(int x, int y)
        {
            // Coordinates are screen coordinates, the same ones getWindowPos returns.
            form.Invoke(new MethodInvoker(() => {
                form.Location = new Point(x, y);
            }));
            return JLResponse.newInstance(0, "");
        }

        #endregion

        #region 窗体大小
        public JLCefSize getWindowSize()
        {
            // Form.Size is the outer size, including border and title bar, not the client area.
            Size size = form.Size;
            return new JLCefSize(size.Width, size.Height);
        }

        public JLResponse setWindowSize(int w, int h)
        {
            // Invoke is synchronous, so the new size is in place when the response is returned.
            form.Invoke(new MethodInvoker(() => {
                form.Size = new Size(w, h);
            }));
            return JLResponse.newInstance(0, "");
        }
        
        /// <summary>
        /// Delegates to the concrete window's own setWindowMinSize on its UI thread; for any other
        /// form type, it returns -1.
        /// </summary>
        public JLResponse setWindowMinSize(int w, int h)
        {
            if (form is Form)
            {
                Form mainForm = (Form)form;
                mainForm.Invoke(new MethodInvoker(() => {
                    mainForm.setWindowMinSize(w, h);
                }));
                return JLResponse.newInstance(0, "");
            }else if(form is PopupForm)
            {
                PopupForm popupForm = (PopupForm)form;
                popupForm.Invoke(new MethodInvoker(() => {
                    popupForm.setWindowMinSize(w, h);
                }));
                return JLResponse.newInstance(0, "");
            }else if(form is GoBackForm)
            {
                GoBackForm goBackForm = (GoBackForm)form;
                goBackForm.Invoke(new MethodInvoker(() => {
                    goBackForm.setWindowMinSize(w, h);
                }));
                return JLResponse.newInstance(0, "");
            }
            return JLResponse.newInstance(-1, "函数调用失败");
        }
        #endregion
        #endregion

        #region 设置窗体置顶 zoomLevel
        public JLResponse setWindowOnTop(bool status)
        {
            form.Invoke(new MethodInvoker(() => {
                // Sets or clears always-on-top for this window only.
                form.TopMost = status;
            }));
            return JLResponse.newInstance(0, "");
        }

        /// <summary>
        /// Applies the zoom to this browser immediately, unlike the ZoomLevel field, which waits
        /// for FrameLoadEnd; ZoomLevel is not updated. The percentage uses the same base-1.2
        /// logarithm, so 120 gives level 1 and 144 gives level 2.
        /// </summary>
        public JLResponse setZoomLevel(int percent)
        {
            form.Invoke(new MethodInvoker(() => {
                double zoomLevelIncrement;
                zoomLevelIncrement = Math.Log(percent / (float)100, 1.2);
                web.SetZoomLevel(zoomLevelIncrement);
            }));

            return JLResponse.newInstance(0, "");
        }
        #endregion

        #region setF5Enable&setF12Enable
        public void setF5KeyEnabled(bool enable)
        {
            // Only sets the window's flag; handling of the F5 key itself is left to the concrete
            // form.
            if(form is Form)
            {
                Form f = (Form)form;
                f.IsEnableF5 = enable;
            }
            else if(form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                f.IsEnableF5 = enable;
            }
            else if(form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                f.IsEnableF5 = enable;
            }
        }

        public void setF12KeyEnabled(bool enable)
        {
            // Only sets the window's flag; handling of the F12 key itself is left to the concrete
            // form.
            if (form is Form)
            {
                Form f = (Form)form;
                f.IsEnableF12 = enable;
            }
            else if (form is PopupForm)
            {
                PopupForm f = (PopupForm)form;
                f.IsEnableF12 = enable;
            }
            else if (form is GoBackForm)
            {
                GoBackForm f = (GoBackForm)form;
                f.IsEnableF12 = enable;
            }
        }
        #endregion

        #region 浏览器前进后退
        public void forward()
        {
            // Does nothing when there is no forward history entry; the same holds for back with no
            // earlier entry.
            if (web.CanGoForward)
            {
                web.Forward();
            }
        }
        public void back()
        {
            if (web.CanGoBack)
            {
                web.Back();
            }
        }
        public void refresh()
        {
            // Like refreshWindow(false): the working directory goes back to SYSTEM_PATH, and the
            // page reloads without ignoring the cache.
            Directory.SetCurrentDirectory(Form.SYSTEM_PATH);
            web.Reload();
        }
        #endregion

        #endregion

        #endregion
    }
}
