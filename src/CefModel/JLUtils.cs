/*
 * Exposes file, archive and clipboard helpers to page script in a CefSharp browser: HTTP download,
 * unzip, zip, a JSON directory tree, a path relative to the working directory, and clipboard read
 * and clear. Download, unzip and zip validate their dictionary arguments first, then run the work
 * with Task.Factory.StartNew and return at once. Each outcome, success or failure, goes back
 * through the passed IJavascriptCallback as a JLResponse with code 0 or -1. Missing dictionary
 * keys fall back to empty strings or false; empty required values are rejected before any work
 * starts. Clipboard calls are marshalled onto the form's thread with Invoke.
 */
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CefTools.CefModel
{
    /// <summary>
    /// 工具类
    /// </summary>
    internal class JLUtils
    {
        public ChromiumWebBrowser web;
        /// <summary>
        /// Window whose UI thread runs the clipboard work through Invoke.
        /// </summary>
        public System.Windows.Forms.Form form;

        public JLUtils(ChromiumWebBrowser web, System.Windows.Forms.Form form)
        {
            this.web = web;
            this.form = form;
        }

        /// <summary>
        /// 请求下载文件
        /// </summary>
        /// <param name="dic"></param>
        public void downloadHttpFile(Dictionary<string, object> dic, CefSharp.IJavascriptCallback callback)
        {
            string url = "";
            string path = "";
            if (dic.ContainsKey("url"))
            {
                url = dic["url"].ToString();
            }
            if (dic.ContainsKey("path"))
            {
                path = dic["path"].ToString();
            }
            if (string.IsNullOrEmpty(url))
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "URL不能为空"));
                return;
            }
            if (string.IsNullOrEmpty(path))
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "存放路径不能为空"));
                return;
            }

            // The download first goes to a temp file under the roaming AppData folder, named after
            // the target's file name plus ".temp". For example, a path of D:\x\a.zip gives
            // ...\CefTools\Cache\temp\a.zip.temp.
            string tmpDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            tmpDir += "\\CefTools\\Cache\\temp";
            System.IO.Directory.CreateDirectory(tmpDir);
            string tempFile = tmpDir + "\\" + System.IO.Path.GetFileName(path) + ".temp";
            // A leftover temp file is deleted so that the Append mode below starts from an empty
            // file.
            if (System.IO.File.Exists(tempFile))
            {
                System.IO.File.Delete(tempFile);
            }

            // The transfer runs on a pool thread, so the method returns before any bytes arrive
            // and every later result comes through the callback.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    using System.IO.FileStream fs = new System.IO.FileStream(tempFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);

                    System.Net.HttpWebRequest webRequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
                    using System.Net.HttpWebResponse httpResponse = webRequest.GetResponse() as System.Net.HttpWebResponse;
                    System.IO.Stream stream = httpResponse.GetResponseStream();
                    // ContentLength is -1 when the server sends no length, and that value is
                    // reported as the file size unchanged.
                    long totalLength = httpResponse.ContentLength;

                    callback.ExecuteAsync(JLResponse.newInstance(0, "filesize", totalLength));

                    byte[] buffer = new byte[1024];
                    long curPosition = 0;
                    int refreshCount = 0;
                    // curPosition counts bytes read. The loop writes the previous chunk before
                    // reading the next, so the zero-length read that ends the stream adds nothing.
                    int size = stream.Read(buffer, 0, buffer.Length);
                    curPosition += size;
                    while (size > 0)
                    {
                        fs.Write(buffer, 0, size);
                        size = stream.Read(buffer, 0, buffer.Length);
                        curPosition += size;
                        // Progress goes out when refreshCount is 0, 256, 512 and so on. The first
                        // report follows the second read and later ones come every 256 reads,
                        // which is about every 256 KiB when each read fills the 1 KiB buffer.
                        if (refreshCount % 256 == 0)
                        {
                            callback.ExecuteAsync(JLResponse.newInstance(0, "progress", curPosition));
                        }
                        refreshCount++;
                    }
                    fs.Close();
                    stream.Close();

                    // The finished temp file replaces the target. File.Delete does not throw when
                    // the target is absent, and Move needs the target gone.
                    System.IO.File.Delete(path);
                    System.IO.File.Move(tempFile, path);

                    // A last progress report with the full count comes before "finish", since the
                    // final chunks may fall between periodic reports.
                    callback.ExecuteAsync(JLResponse.newInstance(0, "progress", curPosition));
                    callback.ExecuteAsync(JLResponse.newInstance(0, "finish", ""));
                }
                catch (Exception ex)
                {
                    // Any failure, such as an invalid URL, a network error or a file error, ends
                    // with a single -1 response carrying the exception message.
                    callback.ExecuteAsync(JLResponse.newInstance(-1, "异常错误: " + ex.Message));
                }
            });
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="dic"></param>
        public void unZipFile(Dictionary<string, object> dic, CefSharp.IJavascriptCallback callback)
        {
            string filename = "";
            string path = "";
            bool overwrite = false;
            if (dic.ContainsKey("filename"))
            {
                filename = dic["filename"].ToString();
            }
            if (dic.ContainsKey("path"))
            {
                path = dic["path"].ToString();
            }
            if (dic.ContainsKey("overwrite"))
            {
                // overwrite accepts any value whose string form bool.Parse reads, such as true,
                // "true" or "False"; anything else leaves it false.
                var s = dic["overwrite"].ToString();
                try
                {
                    overwrite = bool.Parse(s);
                }
                catch (Exception)
                {
                }
            }
            if (string.IsNullOrEmpty(filename))
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "参数filename不能为空"));
                return;
            }
            if (string.IsNullOrEmpty(path))
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "参数path不能为空"));
                return;
            }
            // A trailing slash marks path as a directory, e.g. "D:/out" becomes "D:/out/".
            if (!path.EndsWith("/"))
            {
                path += "/";
            }
            // A missing archive is reported here, before any task is queued.
            if (!System.IO.File.Exists(filename))
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "文件: " + filename + " 不存在."));
                return;
            }

            System.Threading.Tasks.Task.Factory.StartNew(() => {
                FileStream zipStream = null;
                try
                {
                    // The archive is opened read-only with no sharing, so other writers are locked
                    // out while extracting.
                    zipStream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
                    System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(zipStream);
                    
                    // Without overwrite, ExtractToDirectory throws an IOException when a file it
                    // would write already exists, and the general catch below reports it.
                    if (!overwrite)
                    {
                        System.IO.Compression.ZipFileExtensions.ExtractToDirectory(zip, path);
                    }
                    else
                    {
                        string destDirectory = Path.GetFullPath(path);
                        // The trailing separator makes the prefix check below exact: without it,
                        // D:\out would also match D:\outside\...
                        if (!destDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            destDirectory += Path.DirectorySeparatorChar;
                        }
                        foreach (System.IO.Compression.ZipArchiveEntry entry in zip.Entries)
                        {
                            string entryFullPath = Path.GetFullPath(Path.Combine(destDirectory, entry.FullName));
                            // An entry whose name resolves outside the destination, for example
                            // "../x.txt", stops the whole extraction with an IOException. Files
                            // already written stay in place.
                            if (!entryFullPath.StartsWith(destDirectory, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException("压缩条目路径超出解压目录: " + entry.FullName);
                            }
                            string entryDirectory = Path.GetDirectoryName(entryFullPath);
                            
                            if (!Directory.Exists(entryDirectory))
                                Directory.CreateDirectory(entryDirectory);
                            // Entries with an empty Name end in a slash and stand for folders, so
                            // only their directory is created; all others are written with
                            // overwrite true.
                            if (entry.Name!="")
                            {
                                System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, entryFullPath, true);
                            }
                        }
                    }
                    callback.ExecuteAsync(JLResponse.newInstance(0, "解压成功."));
                }
                catch(InvalidDataException)
                {
                    callback.ExecuteAsync(JLResponse.newInstance(-1, "非法数据，不是标准的ZIP压缩格式"));
                }
                catch (Exception ex)
                {
                    callback.ExecuteAsync(JLResponse.newInstance(-1, "异常: " + ex.Message));
                }
                finally
                {
                    // Closing the stream releases the archive file whether extraction succeeded or
                    // failed.
                    if (zipStream != null)
                        zipStream.Close();
                }
            });
        }

        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="dic"></param>
        /// <param name="callback"></param>
        public void zipFiles(Dictionary<string, object> dic, CefSharp.IJavascriptCallback callback)
        {
            string zipFileName = "";
            string[] filePaths = Array.Empty<string>();
            bool overwrite = false;
            if (dic.ContainsKey("zipFileName"))
            {
                zipFileName = dic["zipFileName"].ToString();
            }
            if (dic.ContainsKey("filePaths"))
            {
                List<string> lst=new List<string>();

                // filePaths must arrive as an object[] and each element is turned into a string
                // with ToString. Any other type throws here, in the calling thread, rather than
                // producing a callback.
                object[] objs = (object[])dic["filePaths"];
                for (int i = 0; i < objs.Length; i++)
                {
                    lst.Add(objs[i].ToString());
                }
                filePaths = lst.ToArray();
            }
            if (dic.ContainsKey("overwrite"))
            {
                var s = dic["overwrite"].ToString();
                try
                {
                    overwrite = bool.Parse(s);
                }
                catch (Exception)
                {
                }
            }
            // An existing archive is refused unless overwrite is true. With an empty name
            // File.Exists is false, so the empty-name check below still reports it.
            if (!overwrite&&System.IO.File.Exists(zipFileName))
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "已存在压缩文件: " + zipFileName ));
                return;

            }
            if (string.IsNullOrEmpty(zipFileName))
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "参数zipFileName不能为空"));
                return;
            }
            if (filePaths.Length==0)
            {
                callback.ExecuteAsync(JLResponse.newInstance(-1, "参数filePaths不能为空"));
                return;
            }

            System.Threading.Tasks.Task.Factory.StartNew(() => {
                System.IO.Compression.ZipArchive zip = null;
                FileStream zipStream = null;
                try
                {
                    // FileMode.Create truncates an existing archive, which the check above allows
                    // only when overwrite is true.
                    zipStream = new FileStream(zipFileName, FileMode.Create);
                    zip = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create);

                    // Folders are added under their own name and files at the archive root; paths
                    // that are neither are skipped without error.
                    foreach (string path in filePaths)
                    {
                        if (System.IO.Directory.Exists(path))
                        {
                            AddDirectoryToZipArchive(zip, path, "");
                        }
                        else if(File.Exists(path))
                        {
                            AddFileToZipArchive(zip, path, "");
                        }
                    }
                    callback.ExecuteAsync(JLResponse.newInstance(0, "压缩成功."));
                }
                catch(Exception ex)
                {
                    callback.ExecuteAsync(JLResponse.newInstance(-1, "压缩失败，失败原因：" + ex.Message));
                }
                finally
                {
                    // The archive is disposed before its stream because ZipArchive writes its
                    // central directory on Dispose. The success message above is already sent by
                    // then.
                    zip?.Dispose();
                    zipStream?.Dispose();
                }
            });
        }
        /// <summary>
        /// Builds entry names by joining parentPath and the folder name. A top-level folder logs
        /// gives "logs/", its file a.txt gives "logs/a.txt", and its subfolder old gives
        /// "logs/old/". Path.Combine adds no separator after a trailing slash, so names keep
        /// forward slashes, and the explicit folder entry keeps empty folders in the archive.
        /// </summary>
        private void AddDirectoryToZipArchive(System.IO.Compression.ZipArchive zipArchive, string directoryPath, string parentPath)
        {
            var folderName = Path.GetFileName(directoryPath);
            var relativePath = Path.Combine(parentPath, folderName) + "/";
            // 在ZipArchive中创建文件夹条目
            zipArchive.CreateEntry(relativePath);

            // 添加目录中的文件
            foreach (var file in Directory.GetFiles(directoryPath))
                AddFileToZipArchive(zipArchive, file, relativePath);

            // 递归添加子目录
            foreach (var subDirectory in Directory.GetDirectories(directoryPath))
                AddDirectoryToZipArchive(zipArchive, subDirectory, relativePath);
        }
        /// <summary>
        /// Places the file at parentPath plus its file name: "logs/" and C:\x\a.txt give
        /// "logs/a.txt", and an empty parentPath puts it at the root.
        /// </summary>
        private void AddFileToZipArchive(System.IO.Compression.ZipArchive zipArchive, string filePath, string parentPath)
        {

            var fileName = Path.GetFileName(filePath);
            var entryName = Path.Combine(parentPath, fileName);

            // 使用CreateEntryFromFile方法添加文件
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zipArchive, filePath, entryName);
        }

        /// <summary>
        /// 获取目录结构
        /// </summary>
        /// <param name="dirPath"></param>
        /// <returns></returns>
        public JLResponse getDirectoryTreeInfo(string dirPath)
        {
            // A missing folder yields code -1 with a null payload. Otherwise the payload is the
            // tree serialized to a JSON string, not an object.
            if (!Directory.Exists(dirPath))
            {
                return JLResponse.newInstance(-1, "", "文件夹不存在", null);
            }
            var directoryInfo = new DirectoryInfo(dirPath);
            var root = BuildFileTree(directoryInfo);

            return JLResponse.newInstance(0, "", "success", JsonConvert.SerializeObject(root));
        }
        /// <summary>
        /// Recursively builds one node per folder, listing its files first with children null, then
        /// its subfolders. A folder's children list is empty, not null, when the folder is empty.
        /// Errors from GetFiles or GetDirectories, such as denied access, propagate to the caller
        /// of getDirectoryTreeInfo.
        /// </summary>
        private FileNode BuildFileTree(DirectoryInfo directoryInfo)
        {

            var node = new FileNode
            {
                name = directoryInfo.Name,
                path = directoryInfo.FullName,
                children = new List<FileNode>(),
                isFile = false
            };

            foreach (var file in directoryInfo.GetFiles())
            {
                node.children.Add(new FileNode
                {
                    name = file.Name,
                    path = file.FullName,
                    children = null,
                    isFile = true
                });
            }

            foreach (var subDirectory in directoryInfo.GetDirectories())
            {
                node.children.Add(BuildFileTree(subDirectory));
            }

            return node;
        }

        /// <summary>
        /// 获取相对路径
        /// </summary>
        /// <param name="absPath">绝对路径</param>
        public string getRelativePath(string absPath)
        {
            string curDir = Directory.GetCurrentDirectory();
            // The trailing backslash makes Uri treat the working directory as a folder; without it
            // MakeRelativeUri would resolve against the parent. Example: working directory C:\app
            // and absPath C:\app\data\a b.txt give "data/a%20b.txt", which is unescaped and
            // converted to data\a b.txt.
            if (!curDir.EndsWith("\\"))
            {
                curDir += "\\";
            }
            Uri curD = new Uri(curDir);
            // absPath must be absolute; a relative string makes the Uri constructor throw
            // UriFormatException.
            Uri destD = new Uri(absPath);

            Uri relD = curD.MakeRelativeUri(destD);

            return Uri.UnescapeDataString(relD.ToString()).Replace("/", "\\");
        }

        /// <summary>
        /// 获取剪贴板内容
        /// </summary>
        public void getClipBoardText(string type, CefSharp.IJavascriptCallback callback)
        {
            // Clipboard calls need a single-threaded apartment thread, so they run on the form's
            // UI thread through Invoke. Invoke returns once the lambda reaches its await, so the
            // callback may finish after this method returns. With type "file" the reply is the
            // clipboard's file path list, otherwise its text.
            form.Invoke(new Action(async () =>
            {
                object data;
                if (type == "file")
                {
                    data = System.Windows.Forms.Clipboard.GetFileDropList();
                }
                else
                {
                    data = System.Windows.Forms.Clipboard.GetText();
                }

                await callback.ExecuteAsync(data);
            }));
        }

        /// <summary>
        /// 清空剪贴板
        /// </summary>
        /// <param name="callback"></param>
        public void clearClipBoard(CefSharp.IJavascriptCallback callback)
        {
            // Uses the same marshalling as getClipBoardText; the callback receives true once the
            // clipboard is cleared.
            form.Invoke(new Action(async () =>
            {
                System.Windows.Forms.Clipboard.Clear();
                await callback.ExecuteAsync(true);
            }));
        }
    }

    /// <summary>
    /// Shape of each node in the JSON tree from getDirectoryTreeInfo; property names are serialized
    /// as written, in lower case.
    /// </summary>
    public class FileNode
    {
        public string name { get; set; }
        public string path { get; set; }
        public List<FileNode> children { get; set; }
        public bool isFile { get; set; }
    }
}
