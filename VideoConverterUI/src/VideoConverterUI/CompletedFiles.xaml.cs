/*
 * Dialog that lists finished conversions from a TaskManager, with buttons on each row to rename,
 * remove and open the folder, and a button to clear all. Renaming swaps a row's text block for its
 * sibling text box. btnRename_Click calls StartEditVideoName, the box's GotFocus records the
 * current name in videoNameValue, and Return or loss of focus calls StopEditVideoName.
 * StopEditVideoName compares the text against that value and, on a change, moves the file on disk
 * and updates the CompletedItem. Show opens the window modally over its owner.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VideoConverterUI.Data;
using VideoConverterUI.Properties;
using FBThirdPartyToolkit.MahApps;
using System.IO;
using System.Reflection;

namespace VideoConverterUI
{
    /// <summary>
    /// Interaction logic for CompletedFiles.xaml
    /// </summary>
    public partial class CompletedFiles : MetroWindow
    {
        // Using a DependencyProperty as the backing store for TaskManager.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TaskManagerProperty =
            DependencyProperty.Register("TaskManager", typeof(TaskManager), typeof(CompletedFiles));

        ///<summary>
        /// Get or set TaskManager
        ///</summary>
        public TaskManager TaskManager
        {
            get { return (TaskManager)GetValue(TaskManagerProperty); }
            set { SetValue(TaskManagerProperty, value); }
        }

        private App app = (App)Application.Current;

        ///<summary>
        /// .ctor
        ///</summary>
        public CompletedFiles(Window owner, TaskManager taskManager)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InitializeComponent();

            this.Owner = owner;
            TaskManager = taskManager;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Holds the name as it was when the text box took focus. StopEditVideoName sets it to the
        /// new text after a change, so a repeated stop on the same box finds no difference and does
        /// nothing.
        /// </summary>
        private string videoNameValue;
        private void textBoxVideoName_GotFocus(object sender, RoutedEventArgs e)
        {
            // Runs when the deferred Focus from StartEditVideoName fires, after the box text was
            // set from the text block, so the recorded value is the displayed name.
            videoNameValue = (sender as TextBox).Text;
        }

        private void textBoxVideoName_LostFocus(object sender, RoutedEventArgs e)
        {
            StopEditVideoName(sender as TextBox);
        }

        private void textBoxVideoName_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    StopEditVideoName(sender as TextBox);
                    break;
                // Restoring the old text before stopping means the compare in StopEditVideoName
                // finds no change, so nothing is renamed.
                // Handled, so the key does not reach the window, which closes on Escape.
                case Key.Escape:
                    (sender as TextBox).Text = videoNameValue;
                    StopEditVideoName(sender as TextBox);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Copies the displayed name into the sibling text box and swaps their visibility; Hidden
        /// keeps the text block's layout slot. Nothing happens if no sibling box is found.
        /// </summary>
        private void StartEditVideoName(TextBlock videoName)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var edtVideoName = FindVideoNameSibling(videoName) as TextBox;
            if (edtVideoName != null)
            {
                edtVideoName.Text = videoName.Text;

                videoName.Visibility = Visibility.Hidden;
                edtVideoName.Visibility = Visibility.Visible;

                // Focus and caret placement are queued on the dispatcher instead of run here, so
                // they happen after this handler returns and the newly visible box can take focus;
                // the caret goes after the last character.
                Dispatcher.BeginInvoke(new Action(() => 
                    {
                        edtVideoName.Focus();
                        edtVideoName.CaretIndex = edtVideoName.Text.Length;
                    }));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void StopEditVideoName(TextBox edtVideoName)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A null box logs an error and returns without touching the row.
            if (edtVideoName == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, edtVideoName == null");
                return;
            }
            if (videoNameValue != edtVideoName.Text)
            {
                videoNameValue = edtVideoName.Text;
                var item = edtVideoName.DataContext as CompletedItem;
                // Keeps the folder and the original extension and replaces only the base name,
                // after BBUtils.GetSafeFileName. Example: typing holiday for C:\v\clip.mp4 targets
                // C:\v\holiday.mp4, provided GetSafeFileName leaves the name as typed.
                var path = Path.Combine(Path.GetDirectoryName(item.Path), BBUtils.GetSafeFileName(videoNameValue, false) + Path.GetExtension(item.Path));
                // When the built path matches the current one under BBUtils.PathsEqual, no file is
                // moved and only the display name changes.
                if (!BBUtils.PathsEqual(item.Path, path))
                {
                    // An existing target is not overwritten; the user is warned, and the item
                    // keeps its name and path.
                    if (File.Exists(path))
                    {
                        BBDialog.Show(string.Format(Properties.Resources.Error_file_already_exists_p, Path.GetFileName(path)), 
                            this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                    }
                    else
                    {
                        // A file that is locked, in use or read-only keeps its name, and the
                        // user is told why.
                        try
                        {
                            File.Move(item.Path, path);
                            // Name and Path are updated only after File.Move succeeds, so the item
                            // goes on pointing at the file on disk.
                            item.Name = videoNameValue;
                            item.Path = path;
                            BBLog.Info(MethodBase.GetCurrentMethod(), "File renamed to: {0}", item.Path);
                        }
                        catch (Exception ex)
                        {
                            BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                            BBDialog.Show(ex.Message, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                        }
                    }
                }
                else
                {
                    item.Name = videoNameValue;
                }
            }

            // show sibling
            BBLog.Info(MethodBase.GetCurrentMethod(), "Update sibling");
            // Runs whether or not a rename happened, so the row leaves edit mode even when nothing
            // changed or the rename failed.
            var videoName = FindVideoNameSibling(edtVideoName) as TextBlock;
            if (videoName != null)
            {
                
                videoName.Visibility = Visibility.Visible;
                edtVideoName.Visibility = Visibility.Collapsed;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns the partner of the rename pair by name, searched among the children of the
        /// element's parent; any other name, or null, gives null.
        /// </summary>
        private FrameworkElement FindVideoNameSibling(FrameworkElement element)
        {
            if (element != null)
            {
                if (element.Name == "textBlockVideoName")
                {
                    return element.Parent.FindChild<TextBox>("textBoxVideoName");
                }
                else if (element.Name == "textBoxVideoName")
                {
                    return element.Parent.FindChild<TextBlock>("textBlockVideoName");
                }
            }
            return null;
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var item = ((FrameworkElement)sender).DataContext as CompletedItem;
            // A file moved or deleted outside the app cannot be renamed, so edit mode is not
            // entered.
            if (!File.Exists(item.Path))
            {
                BBDialog.Show(Properties.Resources.The_file_does_not_exist, 
                    this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
            }
            else
            {
                // The text block is looked up among the children of the button's parent, so the
                // button has to share a parent with it.
                StartEditVideoName(((FrameworkElement)sender).Parent.FindChild<TextBlock>("textBlockVideoName"));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnDeleteItem_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var item = (CompletedItem)((FrameworkElement)sender).DataContext;
            // Passes the item's path to TaskManager.RemoveCompletedItem to drop the entry.
            TaskManager.RemoveCompletedItem(item.Path);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnClearAll_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            TaskManager.RemoveAllCompletedItems();
            Close();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var item = (CompletedItem)((FrameworkElement)sender).DataContext;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Open folder for file: {0}", item.Path);
            // Checked first, so a missing file shows an error instead of opening a folder.
            if (!File.Exists(item.Path))
            {
                BBDialog.Show(Properties.Resources.The_file_does_not_exist,
                    this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
            }
            else
            {
                BBUtils.OpenFileFolder(item.Path);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        ///<summary>
        /// Show the completed files dialog
        ///</summary>
        public static void Show(Window owner, TaskManager taskManager)
        {
            // ShowDialog blocks until the window closes, so Show returns only after the user is
            // done with it.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            CompletedFiles completedFiles = new CompletedFiles(owner, taskManager);
            completedFiles.ShowDialog();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
