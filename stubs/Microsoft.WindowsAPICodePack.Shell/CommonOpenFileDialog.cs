// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (package not served here), written from
// MainWindow's calls: a folder or file picker on WPF's own dialogs.
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0, Ok = 1, Cancel = 2
    }

    public class CommonFileDialogFilter
    {
        /// <summary>
        /// extensionList: extensions without "*.", separated by commas or semicolons.
        /// </summary>
        public CommonFileDialogFilter(string rawDisplayName, string extensionList)
        {
            DisplayName = rawDisplayName;
            Extensions = extensionList.Split(',', ';').Select(x => "*." + x.Trim().TrimStart('*', '.')).ToArray();
        }

        /// <summary>
        /// Gives the name as passed, without the list of extensions that the library's filter adds
        /// to its display name by default.
        /// </summary>
        public string DisplayName { get; }
        public string[] Extensions { get; }
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; private set; }
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        public CommonFileDialogResult ShowDialog()
        {
            bool? picked;
            if (IsFolderPicker)
            {
                OpenFolderDialog dialog = new OpenFolderDialog() { InitialDirectory = InitialDirectory };
                picked = dialog.ShowDialog();
                FileName = dialog.FolderName;
            }
            else
            {
                OpenFileDialog dialog = new OpenFileDialog()
                {
                    InitialDirectory = InitialDirectory,
                    Filter = string.Join("|", Filters.Select(x => x.DisplayName + "|" + string.Join(";", x.Extensions))),
                };
                picked = dialog.ShowDialog();
                FileName = dialog.FileName;
            }
            return picked == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }
}
