/*
 * Modal dialog that collects a custom profile name. The static Show opens it with a starting name,
 * and the Save handler rejects a changed name that a custom or export profile already uses. Show
 * then passes the trimmed text back through its ref parameter and reports whether Save was
 * accepted.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using BBCustomControlsNew;
using BBLogLibraryCore;

namespace VideoConverterUI
{
    /// <summary>
    /// Interaction logic for SaveCustomProfile.xaml
    /// </summary>
    public partial class SaveCustomProfile : BBDialogBase
    {
        private string origName;
        /// <summary>
        /// Both properties are evaluated on every access, so they follow whatever the application's
        /// main window is at that moment.
        /// </summary>
        private MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        private Data.TaskManager taskManager => mainWindow.TaskManager;
        private App app = (App)Application.Current;

        public SaveCustomProfile(Window owner, string name)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();
            Owner = owner;
            origName = name;
            edtName.Text = name;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The close button comes from the template, so it is wired here; closing this way
            // leaves DialogResult unset and Show returns false.
            btnClose.Click += (sender, e) => { Close(); };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(),"Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(),"Exit");
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = edtName.Text.Trim();
            // Keeping the starting name skips the check, so a profile can be saved under its own
            // name. Other names are compared case-insensitively, so "Fast" clashes with an
            // existing "fast".
            if (name != origName)
            {
                var mp = app.mainSettings.CustomProfiles.Any(x => x.descr.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                var tp = taskManager.ExportFormats.profiles.Any(x => x.descr.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                if (mp || tp)
                {
                    // Returning without setting DialogResult keeps the dialog open so the user can
                    // edit the name.
                    BBDialog.Show(Properties.Resources.Profile_with_such_name_already_exists, Title);
                    return;
                }
            }
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void edtName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Blank or whitespace-only text disables Save.
            btnSave.IsEnabled = !String.IsNullOrWhiteSpace(edtName.Text);
        }

        public static bool Show(Window owner, ref string profileName)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var opList = new SaveCustomProfile(owner, profileName);
            var res = opList.ShowDialog();
            // The trimmed text is copied back even when the dialog was cancelled, so callers must
            // check the return value; for example, "  Web  " comes back as "Web".
            profileName = opList.edtName.Text.Trim();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res != null && res.Value;
        }

    }
}
