/*
 * A WPF control for browsing export profiles: it groups them into four categories (file types,
 * devices, platforms, audio) and a custom list, and lets the user pick, delete or add one.
 * SetProfiles wraps the task manager's export formats in the category lists, then UpdateProfile
 * selects the groups and the tab that hold SelectedProfile. Selecting a group fills the items
 * control beside that list with the group's profiles. Clicking a profile sets the SelectedProfile
 * dependency property, whose callback raises SelectedProfileChanged. Deleting or adding a profile
 * edits the shared ExportFormats lists or the custom profiles in app.mainSettings in place, and
 * most of these paths then raise ProfilesUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VCUtils;
using VideoConverterUI.Data;
using BBLogLibraryCore;
using System.Reflection;
using PrideVex;

namespace VideoConverterUI
{
    public partial class ProfilesControl : UserControl
    {
        /// <summary>
        /// Used only to reach mainSettings.CustomProfiles, which are read, listed and edited here.
        /// </summary>
        private App app = (App)Application.Current;
        /// <summary>
        /// Stays true until the first SetProfiles call has cycled through each category tab once;
        /// later calls skip that pass.
        /// </summary>
        private bool needUpdateSharedGroup = true;

        public MainWindow mainWindow { get => Application.Current.MainWindow as MainWindow; }
        /// <summary>
        /// Resolved on each access through the current main window, so it works only while that
        /// window is a MainWindow.
        /// </summary>
        private TaskManager taskManager { get => mainWindow.TaskManager; }

        public ProfilesControl()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// No default value is given, so the property starts as null, and the callback runs only
        /// when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty SelectedProfileProperty =
    DependencyProperty.Register("SelectedProfile",
        typeof(VCExportProfile),
        typeof(ProfilesControl),
        new PropertyMetadata(new PropertyChangedCallback(PropertyChangedCallback)));

        public VCExportProfile SelectedProfile
        {
            get { return (VCExportProfile)GetValue(SelectedProfileProperty); }
            set { SetValue(SelectedProfileProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<VCExportProfile> SelectedProfileChanged;
        public event RoutedEventHandler ProfilesUpdated;

        /// <summary>
        /// Forwards every change, including a reset to null, to SelectedProfileChanged with the old
        /// and new values; a handler must be attached before the property first changes.
        /// </summary>
        static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProfilesControl s = d as ProfilesControl;
            s.SelectedProfileChanged(s, new RoutedPropertyChangedEventArgs<VCExportProfile>(e.OldValue as VCExportProfile, e.NewValue as VCExportProfile));
        }

        public void SetProfiles()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Each call builds new ProfileGroupItem wrappers over the current category lists, so
            // edits to ExportFormats show up after the next call.
            this.lvFileType.ItemsSource = this.taskManager.ExportFormats.file_types.Select(x => new ProfileGroupItem(this.taskManager, x));
            this.lvDevice.ItemsSource = this.taskManager.ExportFormats.devices.Select(x => new ProfileGroupItem(this.taskManager, x));
            this.lvPlatform.ItemsSource = this.taskManager.ExportFormats.platforms.Select(x => new ProfileGroupItem(this.taskManager, x));
            this.lvAudio.ItemsSource = this.taskManager.ExportFormats.audio.Select(x => new ProfileGroupItem(this.taskManager, x));
            // On the first call only, each of the four tabs is selected in turn and passed to
            // BBUtils.UpdateWPFContolActualSize. UpdateProfile then sets the tab that stays
            // selected.
            if (needUpdateSharedGroup)
            {
                this.tabControl.SelectedItem = this.tiFileType;
                BBUtils.UpdateWPFContolActualSize(this.tabControl);
                this.tabControl.SelectedItem = this.tiDevice;
                BBUtils.UpdateWPFContolActualSize(this.tabControl);
                this.tabControl.SelectedItem = this.tiPlatform;
                BBUtils.UpdateWPFContolActualSize(this.tabControl);
                this.tabControl.SelectedItem = this.tiAudio;
                BBUtils.UpdateWPFContolActualSize(this.tabControl);
                needUpdateSharedGroup = false;
            }
            UpdateProfile();
            // Runs at ContextIdle priority, after the new item sources and selections have been
            // processed. It scrolls each list to its selected group and brings the profile item
            // matching SelectedProfile into view in all five item controls; FirstOrDefault gives
            // null where none matches.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                lvFileType.ScrollIntoView(lvFileType.SelectedItem);
                BBUtils.BringControlIntoView(icFileType, icFileType.Items.Cast<ProfileItem>().FirstOrDefault(x => x.profile == this.SelectedProfile));
                lvDevice.ScrollIntoView(lvDevice.SelectedItem);
                BBUtils.BringControlIntoView(icDevice, icDevice.Items.Cast<ProfileItem>().FirstOrDefault(x => x.profile == this.SelectedProfile));
                lvPlatform.ScrollIntoView(lvPlatform.SelectedItem);
                BBUtils.BringControlIntoView(icPlatform, icPlatform.Items.Cast<ProfileItem>().FirstOrDefault(x => x.profile == this.SelectedProfile));
                lvAudio.ScrollIntoView(lvAudio.SelectedItem);
                BBUtils.BringControlIntoView(icAudio, icAudio.Items.Cast<ProfileItem>().FirstOrDefault(x => x.profile == this.SelectedProfile));
                BBUtils.BringControlIntoView(icCustom, icCustom.Items.Cast<ProfileItem>().FirstOrDefault(x => x.profile == this.SelectedProfile));
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateProfile()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The tab is cleared first so the checks below can tell whether an earlier category
            // already claimed it.
            tabControl.SelectedItem = null;
            // UpdateSelectedListView runs before the tab test, so every category list is synced
            // even after a tab is chosen. For example, a profile listed in both a device group and
            // an audio group selects the device tab, and still sets the audio list to its group.
            if (UpdateSelectedListView(lvFileType) && tabControl.SelectedItem == null)
            {
                tabControl.SelectedItem = tiFileType;
            }
            if (UpdateSelectedListView(lvDevice) && tabControl.SelectedItem == null)
            {
                tabControl.SelectedItem = tiDevice;
            }
            if (UpdateSelectedListView(lvPlatform) && tabControl.SelectedItem == null)
            {
                tabControl.SelectedItem = tiPlatform;
            }
            if (UpdateSelectedListView(lvAudio) && tabControl.SelectedItem == null)
            {
                tabControl.SelectedItem = tiAudio;
            }
            // The custom list is rebuilt before the check below, which looks at the same settings
            // list.
            UpdateCustomProfiles();
            if (tabControl.SelectedItem == null && app.mainSettings.CustomProfiles.Any(x => x.Equals(this.SelectedProfile)))
            {
                tabControl.SelectedItem = tiCustom;
            }
            // If no category or custom profile matches, as when SelectedProfile is null, the
            // file-type tab is the fallback.
            if (tabControl.SelectedItem == null)
            {
                tabControl.SelectedItem = tiFileType;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateCustomProfiles()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Custom profiles are wrapped with null as the second ProfileItem argument, the same
            // as the grouped profiles.
            icCustom.ItemsSource = app.mainSettings.CustomProfiles.Select(x => new ProfileItem(x, null, taskManager.ExportFormats));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns true when the list ends up on a group containing SelectedProfile. An already
        /// selected group that contains it is kept, even if an earlier group also does; otherwise
        /// the first matching group is chosen. With no match the first group is selected and false
        /// is returned.
        /// </summary>
        private bool UpdateSelectedListView(ListView lv)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (lv.SelectedItem != null && (lv.SelectedItem as ProfileGroupItem).Profiles.Any(x => x.Equals(this.SelectedProfile)))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, with true");
                return true;
            }
            foreach (ProfileGroupItem item in lv.Items.Cast<ProfileGroupItem>())
            {
                if (item.Profiles.Any(x => x.Equals(this.SelectedProfile)))
                {
                    lv.SelectedItem = item;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, with true");
                    return true;
                }
            }
            lv.SelectedIndex = 0;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false");
            return false;
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Handles selection changes for all four category lists.
            ProfileGroupItem group = (sender as ListView).SelectedItem as ProfileGroupItem;
            if (group != null)
            {
                ItemsControl ic = null;
                // Finds the items control by layout: the list's parent must be a Grid, and the
                // content of the first ScrollViewer among its children is used.
                foreach (var item in ((sender as ListView).Parent as Grid).Children)
                {
                    if (item.GetType() == typeof(ScrollViewer))
                    {
                        ic = (item as ScrollViewer).Content as ItemsControl;
                        break;
                    }
                }
                // Group entries hold profile names, which are matched by name against
                // ExportFormats.profiles. A name with no match gives a ProfileItem with a null
                // profile, which the delete handler skips.
                ic.ItemsSource = group?.Profiles.Select(x => new ProfileItem(taskManager.ExportFormats.profiles.FirstOrDefault(y =>  y.name == x.name) ,null, taskManager.ExportFormats));
                (ic.Parent as ScrollViewer).VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                (ic.Parent as ScrollViewer).ScrollToVerticalOffset(0);
                // The scroll bar is turned off and the view reset to the top while the new items
                // are set, then set back to Auto on a later dispatcher pass.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    (ic.Parent as ScrollViewer).VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void brdProfileItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            ProfileItem pi = (sender as FrameworkElement).DataContext as ProfileItem;
            // Clearing first makes the callback fire even when the clicked profile is already
            // selected, since a dependency property reports only real changes. Selecting the same
            // profile twice thus raises SelectedProfileChanged for the reset to null and again for
            // the profile.
            SelectedProfile = null;
            SelectedProfile = pi.profile;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            ProfileItem pi = (sender as FrameworkElement).DataContext as ProfileItem;
            // A custom profile is removed from the settings list and the custom view rebuilt; this
            // path does not raise ProfilesUpdated.
            if (pi.IsCustom)
            {
                if (pi.profile.Equals(SelectedProfile))
                {
                    this.SelectedProfile = null;
                }
                app.mainSettings.CustomProfiles.Remove(pi.profile);
                UpdateCustomProfiles();
            }
            else if (pi.profile != null)
            {
                // A built-in profile is removed by value from the profile list, and by name from
                // every group in all four categories, since a profile may be listed in more than
                // one group. A group entry whose name matches no profile has nothing to remove.
                int i = this.taskManager.ExportFormats.profiles.FindIndex(x => x.Equals(pi.profile));
                this.taskManager.ExportFormats.profiles.RemoveAt(i);
                // Group entries are compared to the profile name with string equality, and only
                // the first matching entry in each group is removed.
                foreach (var profileGroup in this.taskManager.ExportFormats.file_types)
                {
                    i = profileGroup.profiles.FindIndex(x => x == pi.profile.name);
                    if (i >= 0)
                    {
                        profileGroup.profiles.RemoveAt(i);
                    }
                }
                foreach (var profileGroup in this.taskManager.ExportFormats.devices)
                {
                    i = profileGroup.profiles.FindIndex(x => x == pi.profile.name);
                    if (i >= 0)
                    {
                        profileGroup.profiles.RemoveAt(i);
                    }
                }
                foreach (var profileGroup in this.taskManager.ExportFormats.platforms)
                {
                    i = profileGroup.profiles.FindIndex(x => x == pi.profile.name);
                    if (i >= 0)
                    {
                        profileGroup.profiles.RemoveAt(i);
                    }
                }
                foreach (var profileGroup in this.taskManager.ExportFormats.audio)
                {
                    i = profileGroup.profiles.FindIndex(x => x == pi.profile.name);
                    if (i >= 0)
                    {
                        profileGroup.profiles.RemoveAt(i);
                    }
                }
                // The selection is cleared only after the lists are edited, and ProfilesUpdated is
                // raised last so that listeners see the final lists.
                if (pi.profile.Equals(this.SelectedProfile))
                {
                    this.SelectedProfile = null;
                }
                this.ProfilesUpdated(this, new RoutedEventArgs());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            VCProfileGroup profileGroup;
            // The new profile's group is the selected group of the active category. Any other tab,
            // including the custom one, falls through to the audio list's selected group.
            if (tiFileType.IsSelected)
            {
                profileGroup = (lvFileType.SelectedItem as ProfileGroupItem).profileGroup;
            }
            else if (tiDevice.IsSelected)
            {
                profileGroup = (lvDevice.SelectedItem as ProfileGroupItem).profileGroup;
            }
            else if (tiPlatform.IsSelected)
            {
                profileGroup = (lvPlatform.SelectedItem as ProfileGroupItem).profileGroup;
            }
            else
            {
                profileGroup = (lvAudio.SelectedItem as ProfileGroupItem).profileGroup;
            }
            // ProfilesUpdated is raised only when EditProfile.Show returns true.
            if (EditProfile.Show(null, null, profileGroup))
            {
                this.ProfilesUpdated(this, new RoutedEventArgs());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting Width explicitly to the measured width after loading stops later content
            // changes from resizing the control horizontally.
            this.Width = this.ActualWidth;
        }
    }
}
