/*
 * Shows a modal dialog that edits an export format and saves it into the task manager's export
 * formats. The constructor flattens every built-in group's profiles, plus the custom profiles,
 * into one list that the window can copy settings from. It then edits a clone of the given
 * profile, or of the first defined profile when none is given. Save overwrites the stored profile
 * that has the same name. For a new profile, Save goes through Save As instead, which picks a free
 * description and name and registers the profile under the dialog's group. A DialogResult of true
 * tells the Show caller that something was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Reflection;
using VideoConverterUI.Data;
using BBCustomControlsNew;
using BBLogLibraryCore;
using VCUtils;

namespace VideoConverterUI
{
    /// <summary>
    /// Interaction logic for EditProfile.xaml
    /// </summary>
    public partial class EditProfile : BBDialogBase
    {
        /// <summary>
        /// A dependency property, so XAML bindings follow when the whole edited item is swapped, as
        /// happens after copying from another format.
        /// </summary>
        public static readonly DependencyProperty ProfileProperty = DependencyProperty.Register(nameof(Profile), typeof(EditProfileItem), typeof(EditProfile));

        #region Properties

        /// <summary>
        /// Looked up on every access, so the application's main window must be a MainWindow
        /// whenever the task manager is used.
        /// </summary>
        private MainWindow mainWindow { get { return Application.Current.MainWindow as MainWindow; } }

        /// <summary>
        /// The group passed in: Save As appends the new profile's name to its list, and the window
        /// title uses it to pick the type label.
        /// </summary>
        VCProfileGroup ProfileGroup;

        private TaskManager taskManager { get { return mainWindow.TaskManager; } }

        private ProfileItem[] _Profiles;
        public ProfileItem[] Profiles { get { return _Profiles; } }

        public EditProfileItem Profile
        {
            get { return (EditProfileItem)GetValue(ProfileProperty); }
            set { SetValue(ProfileProperty, value); }
        }

        private App app = (App)App.Current;
        bool isNewProfile = false;
        #endregion

        public EditProfile(Window owner, VCExportProfile profile, VCProfileGroup group)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            this.Owner = owner;
            ProfileGroup = group;

            List<ProfileItem> pList = new List<ProfileItem>();

            foreach (VCProfileGroup pGroup in taskManager.ExportFormats.file_types)
            {
                foreach (string prof in pGroup.profiles)
                {
                    // Group entries are only names, resolved against the full profile list; an
                    // unmatched name gives the ProfileItem a null profile.
                    pList.Add(new ProfileItem(taskManager.ExportFormats.profiles.FirstOrDefault(x => x.name == prof), pGroup, taskManager.ExportFormats));
                }
            }

            foreach (VCProfileGroup pGroup in taskManager.ExportFormats.devices)
            {
                foreach (string prof in pGroup.profiles)
                {
                    pList.Add(new ProfileItem(taskManager.ExportFormats.profiles.FirstOrDefault(x => x.name == prof), pGroup, taskManager.ExportFormats));
                }
            }

            foreach (VCProfileGroup pGroup in taskManager.ExportFormats.platforms)
            {
                foreach (string prof in pGroup.profiles)
                {
                    pList.Add(new ProfileItem(taskManager.ExportFormats.profiles.FirstOrDefault(x => x.name == prof), pGroup, taskManager.ExportFormats));
                }
            }

            foreach (VCProfileGroup pGroup in taskManager.ExportFormats.audio)
            {
                foreach (string prof in pGroup.profiles)
                {
                    pList.Add(new ProfileItem(taskManager.ExportFormats.profiles.FirstOrDefault(x => x.name == prof), pGroup, taskManager.ExportFormats));
                }
            }

            foreach (VCExportProfile prof in app.mainSettings.CustomProfiles)
            {
                // Custom profiles belong to no group, so they are wrapped with a null group.
                pList.Add(new ProfileItem(prof, null, taskManager.ExportFormats));
            }

            _Profiles = pList.ToArray();

            // Recorded before the null profile is replaced below, so Save can still tell that this
            // is a new profile and route it to Save As.
            isNewProfile = profile == null;

            if (profile == null)
            {
                profile = taskManager.ExportFormats.profiles.FirstOrDefault();
            }
            // The dialog edits a clone, so cancelling leaves the stored profile unchanged.
            Profile = new EditProfileItem(profile.Clone() as VCExportProfile, taskManager.ExportFormats);

            InitializeComponent();

            if (!isNewProfile)
            {
                string type = "";

                // Only file types and devices are checked; a group found in neither, including
                // platform and audio groups, is labelled "Web".
                if (taskManager.ExportFormats.file_types.Contains(group))
                    type = "Video";
                else if (taskManager.ExportFormats.devices.Contains(group))
                    type = "Device";
                else
                    type = "Web";

                this.Title = "Edit Format - " + type + " - " + profile.container.ToUpper() + " - " + profile.descr;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template's close button cancels exactly as the Cancel button does.
            btnClose.Click += (sender, e) => { this.DialogResult = false; };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string profileName = "Untitled";

            int fileCounter = 1;
            // Finds a free description, ignoring case, across custom and built-in profiles. If
            // "Untitled" and "untitled 1" are taken, it tries "Untitled 1" and then settles on
            // "Untitled 2".
            while (app.mainSettings.CustomProfiles.Any(x => x.descr.Equals(profileName, StringComparison.InvariantCultureIgnoreCase))
                   || taskManager.ExportFormats.profiles.Any(x => x.descr.Equals(profileName, StringComparison.InvariantCultureIgnoreCase)))
                profileName = "Untitled " + fileCounter++;


            // The prompt may change profileName through ref, and nothing is saved unless it
            // returns true.
            if (SaveCustomProfile.Show(this, ref profileName))
            {
                var newProfile = Profile.profile;

                newProfile.descr = profileName;
                // The internal name is the lowercased description with spaces turned into
                // underscores, so "My Clip" becomes "my_clip".
                profileName = profileName.ToLower().Replace(" ", "_");
                newProfile.name = profileName;

                fileCounter = 1;
                // Names are compared case-sensitively across both lists. A taken "my_clip" becomes
                // "my_clip_1", then "my_clip_2", and so on.
                while (app.mainSettings.CustomProfiles.Any(x => x.name == newProfile.name)
                   || taskManager.ExportFormats.profiles.Any(x => x.name == newProfile.name))
                    newProfile.name = profileName + "_" + fileCounter++;


                // The edited clone itself is stored, in the built-in profile list, not in the
                // custom profiles.
                taskManager.ExportFormats.profiles.Add(newProfile);
                this.ProfileGroup.profiles.Add(newProfile.name);

                this.DialogResult = true;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void cbxCopyFromProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            ProfileItem sel = cbxCopyFromProfile.SelectedItem as ProfileItem;

            var edited = Profile.profile;
            Profile = null;
            // Copies from a clone so that edits never touch the format chosen in the list. The
            // copy keeps the edited format's name and description, so Save writes it back there.
            Profile = new EditProfileItem(sel.profile.Clone() as VCExportProfile, taskManager.ExportFormats);
            Profile.profile.name = edited.name;
            Profile.profile.descr = edited.descr;
            

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (this.isNewProfile)
            {
                // A new profile has no stored entry to overwrite, so it is saved through Save As,
                // which also asks the user for a name.
                btnSaveAs_Click(null, null);
            }
            else
            {
                // The entry is found by name, which stays the same even after copying from another
                // format, so the replacement lands on the profile that was opened.
                var prof = taskManager.ExportFormats.profiles.FindIndex(new Predicate<VCExportProfile>(x => { return x.name == Profile.profile.name; }));

                taskManager.ExportFormats.profiles[prof] = Profile.profile;
                this.DialogResult = true;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            this.DialogResult = false;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public static bool Show(Window owner, VCExportProfile profile, VCProfileGroup group)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // ShowDialog returns a nullable bool; only an explicit true counts as saved, and any
            // other way of closing yields false.
            bool result = new EditProfile(owner, profile, group).ShowDialog() == true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

            return result;

        }
    }
}
