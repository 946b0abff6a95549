/*
 * A modal dialog for editing an export profile: it works on a clone of the profile it is given,
 * and on acceptance it hands that clone back to the caller. OK returns the edited copy as is. Save
 * As may first register it in the application's custom profile list under a unique name. Close and
 * Cancel discard the edits. The static Show method builds the dialog, runs it modally and turns
 * the WPF dialog result plus the extra result field into a single ProfileSettingsResult.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using VideoConverterUI.Data;
using System.Windows.Controls.Primitives;
using VCUtils;


namespace VideoConverterUI
{
    /// <summary>
    /// Interaction logic for ProfileSettings.xaml
    /// </summary>
    public partial class ProfileSettings : BBDialogBase
    {
        public enum ProfileSettingsResult
        {
            Cancel,
            NewProfile,
            EditedProfile
        }

        /// <summary>
        /// Starts as Cancel, the enum's zero value, and is read by Show only when ShowDialog
        /// returns true.
        /// </summary>
        private ProfileSettingsResult DialogResultEx;

        /// <summary>
        /// Looked up on every access; the as cast yields null if the application's main window is
        /// some other type.
        /// </summary>
        private MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        private TaskManager taskManager => mainWindow.TaskManager;

        public ProfileItem Profile
        {
            get { return (ProfileItem)GetValue(ProfileProperty); }
            set { SetValue(ProfileProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Profile.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ProfileProperty =
            DependencyProperty.Register("Profile", typeof(ProfileItem), typeof(ProfileSettings));


        App app = (App)Application.Current;

        public ProfileSettings(Window owner, VCExportProfile profile)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();

            Owner = owner;
            // Cloning keeps the caller's profile unchanged until Show copies the result back on
            // acceptance.
            Profile = new ProfileItem(profile.Clone() as VCExportProfile,
                                     null, taskManager.ExportFormats, null, null);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A false DialogResult makes ShowDialog return false, so Show reports Cancel.
            btnClose.Click += (sender, e) => { DialogResult = false; };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string profileName = Profile.Description;

            // Built-in profiles get a suggested custom name: the formatted name, then that name
            // plus " 1", " 2" and so on until no custom or built-in description matches it,
            // ignoring case.
            if (!Profile.IsCustom)
            {
                profileName = String.Format(Properties.Resources.Custom_name_p, Profile.Description);

                for (int postfix=1; 
                     app.mainSettings.CustomProfiles.Any(x => x.descr.Equals(profileName, StringComparison.InvariantCultureIgnoreCase)) || 
                     taskManager.ExportFormats.profiles.Any(x => x.descr.Equals(profileName, StringComparison.InvariantCultureIgnoreCase));
                    profileName = String.Format(Properties.Resources.Custom_name_p, Profile.Description) + " " + postfix++)  {}
            }
                
            // The user may change the proposed name through the ref argument; a false return
            // leaves the dialog open.
            if (SaveCustomProfile.Show(this, ref profileName))
            {
                var sourceProfile = Profile.profile;
                // Saving a custom profile under its own description overwrites the stored entry
                // with the same internal name instead of adding a copy.
                if (Profile.IsCustom && profileName.Equals(Profile.Description, StringComparison.InvariantCultureIgnoreCase))
                {
                    int index = app.mainSettings.CustomProfiles.FindIndex(x => x.name == sourceProfile.name);
                    app.mainSettings.CustomProfiles[index] = sourceProfile;
                }
                else
                {
                    var newProfile = sourceProfile.Clone() as VCExportProfile;

                    // A profile derived from another custom profile keeps pointing at the first
                    // base profile rather than at the intermediate one.
                    newProfile.base_profile = String.IsNullOrEmpty(sourceProfile.base_profile) ? sourceProfile.name : sourceProfile.base_profile;
                    newProfile.descr = profileName;
                    newProfile.icon = "custom.png";
                    // The internal name is the lowercased description with spaces as underscores,
                    // e.g. "My Clip" becomes "my_clip", then "my_clip_1", "my_clip_2" while a name
                    // is taken.
                    profileName = profileName.ToLower().Replace(" ", "_");
                    newProfile.name = profileName;

                    for (int num = 1;
                        app.mainSettings.CustomProfiles.Any(x => x.name == newProfile.name) ||
                        taskManager.ExportFormats.profiles.Any(x => x.name == newProfile.name); newProfile.name = profileName + "_" + num++) {}

                    // The user-edited settings become the new profile's own settings.
                    newProfile.video_settings = sourceProfile.user.video_settings;
                    newProfile.audio_settings = sourceProfile.user.audio_settings;

                    app.mainSettings.CustomProfiles.Add(newProfile);
                    Profile = new ProfileItem(newProfile, null, 
                        taskManager.ExportFormats, null, null);
                }

                DialogResult = true;
                // Both branches, overwrite included, report NewProfile.
                DialogResultEx = ProfileSettingsResult.NewProfile;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DialogResult = true;
            DialogResultEx = ProfileSettingsResult.EditedProfile;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Closing without setting DialogResult makes ShowDialog return false, so Show reports
            // Cancel.
            Close();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Hides the base Show. The ref profile is replaced only when the dialog is accepted; on
        /// Cancel it keeps the caller's original object.
        /// </summary>
        new public static ProfileSettingsResult Show(Window owner, ref VCExportProfile profile)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            ProfileSettings settings = new ProfileSettings(owner, profile);

            var result = ProfileSettingsResult.Cancel;
            if (settings.ShowDialog() == true)
            {
                profile = settings.Profile.profile;
                result = settings.DialogResultEx;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
    }
}
