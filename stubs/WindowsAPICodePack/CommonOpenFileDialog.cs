// Replacement for WindowsAPICodePack's CommonOpenFileDialog (not served): only the members
// CefTools calls (a folder picker, as JLCef sets it), handing on to the WinForms folder dialog.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None = 0, Ok = 1, Cancel = 2 }

    public class CommonOpenFileDialog
    {
        private readonly List<string> fileNames = new List<string>();

        public bool IsFolderPicker { get; set; }
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultFileName { get; set; }
        public bool Multiselect { get; set; }
        public IEnumerable<string> FileNames { get { return fileNames; } }

        private class Owner : IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }

        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            fileNames.Clear();
            // Always a folder dialog in this stub, ignoring IsFolderPicker and Multiselect; the
            // library shows a file picker unless IsFolderPicker is set.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory ?? "" })
            {
                if (dialog.ShowDialog(new Owner(ownerWindowHandle)) != DialogResult.OK) return CommonFileDialogResult.Cancel;
                fileNames.Add(dialog.SelectedPath);
            }
            return CommonFileDialogResult.Ok;
        }

        public void ResetUserSelections() { }
    }
}
