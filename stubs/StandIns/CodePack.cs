// Stand-in for the Windows API Code Pack's dialogs (namespace Microsoft.WindowsAPICodePack.Dialogs),
// which the registry here does not serve. It hands the work over to WPF's own dialogs.
using System;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                var folderDialog = new OpenFolderDialog { Title = Title };
                if (folderDialog.ShowDialog() != true)
                    return CommonFileDialogResult.Cancel;
                FileName = folderDialog.FolderName;
                return CommonFileDialogResult.Ok;
            }

            var fileDialog = new OpenFileDialog { Title = Title };
            if (fileDialog.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;
            FileName = fileDialog.FileName;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
        }
    }
}
