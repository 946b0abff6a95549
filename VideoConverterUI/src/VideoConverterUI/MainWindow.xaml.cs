/*
 * Code-behind for the main converter window. It keeps a TaskManager of conversion tasks and feeds
 * it files from the open dialog or from drag-and-drop. After each change to the task list, audio
 * track, merge flag or profile, it passes the active export profile to
 * TaskManager.UpdateTasksProfile. ActiveProfile prefers EditedProfile, an unsaved override, over
 * SelectedProfile, and a shared property callback recomputes IsProfileEditable whenever either one
 * changes. Settings live on the App object: LoadSettings reads them at construction, and
 * DoOnWindowClose saves them once, guarded by closeEventCalled. Closing is refused while a
 * BBDialogBase dialog is shown, and the trial license hides or blocks the merge and upgrade
 * features.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using VCUtils;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;
using VideoConverterUI.Data;
using VideoConverterUI.Dialogs;
using MaterialDesignThemes.Wpf;
using FBStyleNew;
using FBThirdPartyToolkit.MahApps;

namespace VideoConverterUI
{
    public partial class MainWindow : MetroWindow {
        #region DependencyProperties

        /// <summary>
        /// The change callback for DevMode only logs entry and exit, so nothing in this class
        /// reacts to the value itself.
        /// </summary>
        public static readonly DependencyProperty DevModeProperty = DependencyProperty.Register("DevMode", typeof(bool), typeof(MainWindow), new PropertyMetadata(false, DevModeChanged));
        /// <summary>
        /// SelectedProfile and EditedProfile share SelectedProfileChanged, so IsProfileEditable is
        /// recomputed whenever either of them is assigned.
        /// </summary>
        public static readonly DependencyProperty SelectedProfileProperty = DependencyProperty.Register("SelectedProfile", typeof(ProfileItem), typeof(MainWindow), new PropertyMetadata(SelectedProfileChanged));
        public static readonly DependencyProperty EditedProfileProperty = DependencyProperty.Register("EditedProfile", typeof(ProfileItem), typeof(MainWindow), new PropertyMetadata(SelectedProfileChanged));
        /// <summary>
        /// No metadata is given, so IsProfileEditable starts false until the first profile
        /// assignment runs the shared callback.
        /// </summary>
        public static readonly DependencyProperty IsProfileEditableProperty = DependencyProperty.Register("IsProfileEditable", typeof(bool), typeof(MainWindow));
        /// <summary>
        /// Assigned once in the constructor; XAML can bind to it because it is a dependency
        /// property.
        /// </summary>
        public static readonly DependencyProperty TaskManagerProperty = DependencyProperty.Register("TaskManager", typeof(TaskManager), typeof(MainWindow));
        #endregion

        #region Public properties

        /* Language */

        public static string CurrentLanguage {
          get {
            // LocalizationCulture falls back to "EN" when it is null or empty, and the result is
            // lowercased, so "DE" becomes "de" and an empty value gives "en".
            string lang = (Application.Current as App).commonSettings.LocalizationCulture;
            if (String.IsNullOrEmpty(lang)) {
              lang = "EN";
            }

            return lang.ToLower();
          }
        }
        
        /// <summary>
        /// Each link joins the language-specific base from VCConst with a fixed path.
        /// CurrentLanguage is read on every get, so a culture change in settings shows up the next
        /// time a link is read.
        /// </summary>
        public static string HelpLink { get { return VCConst.HelpUrlLang(CurrentLanguage) + "/category/1wv4vcutci"; } }
        public static string LicenseFaqsLink { get { return VCConst.HelpUrlLang(CurrentLanguage) + "/article/iorpk9aqbg"; } }
        public static string ChangeLogLink { get { return VCConst.PrimeUrlLang(CurrentLanguage) + "/videoconverter/changehistory"; } }
        public static string LicenseHelpLink { get { return VCConst.HelpUrlLang(CurrentLanguage) + "/article/iorpk9aqbg"; } }
        public static string SupportLink { get { return VCConst.PrimeUrlLang(CurrentLanguage) + "/contact-support/"; } }
        public static string SalesLink { get { return VCConst.PrimeUrlLang(CurrentLanguage) + "/contact-sales/"; } }
        public static string UpgradeLink { get { return VCConst.PrimeUrlLang(CurrentLanguage) + "/video-converter/store/"; } }

        /* DP */
        public bool DevMode {
            get { return (bool)GetValue(DevModeProperty); }
            set { SetValue(DevModeProperty, value); }
        }

        public ProfileItem SelectedProfile {
            get { return (ProfileItem)GetValue(SelectedProfileProperty); }
            set { SetValue(SelectedProfileProperty, value); }
        }

        public ProfileItem EditedProfile {
            get { return (ProfileItem)GetValue(EditedProfileProperty); }
            set { SetValue(EditedProfileProperty, value); }
        }

        public bool IsProfileEditable {
            get { return (bool)GetValue(IsProfileEditableProperty); }
            set { SetValue(IsProfileEditableProperty, value); }
        }

        public ProfileItem ActiveProfile {
            // May be null when neither profile is set, which is why callers write
            // ActiveProfile?.profile.
            get { return EditedProfile ?? SelectedProfile; }
        }

        public TaskManager TaskManager {
            get { return (TaskManager)GetValue(TaskManagerProperty); }
            set { SetValue(TaskManagerProperty, value); }
        }

        /// <summary>
        /// Holds the part of VCConst.AppNameLong after the first space; it is set in the
        /// constructor and raises no change notification.
        /// </summary>
        public string Title2 { get; set; }
        #endregion

        /// <summary>
        /// Raises SessionChanged, which is subscribed in the constructor and updates
        /// CurrentSessionState.
        /// </summary>
        private WndProcUtil wndProcUtil;
        /// <summary>
        /// btnGoPro and miEnterLicenseKey are looked up by name in MetroWindow_Loaded and stay null
        /// until then. SetupUI dereferences both, so it must not run before Loaded.
        /// </summary>
        private Button btnGoPro;
        private MenuItem miEnterLicenseKey;

        private App app = Application.Current as App;
        /// <summary>
        /// Starts as Unlock and changes only through SessionNotificationUtil_SessionChanged.
        /// </summary>
        public SessionNotification CurrentSessionState { get; private set; } = SessionNotification.Unlock;
        #region Constructor
        /// <summary>
        /// InitializeComponent must come first so the named elements (brdEmptyList, tbMergeFiles,
        /// cbxSaveTo) exist before LoadSettings touches them.
        /// </summary>
        public MainWindow() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();
            app.vcStats.StartStatThread();

      // The long app name is split at its first space: for "A B C", Title gets "A" and Title2 gets
      // "B C".
      int index = VCConst.AppNameLong.IndexOf(' ');
      this.Title = VCConst.AppNameLong.Substring(0, index);
      this.Title2 = VCConst.AppNameLong.Substring(index + 1);

      wndProcUtil = new WndProcUtil(this);
      wndProcUtil.SessionChanged += SessionNotificationUtil_SessionChanged;

            // TaskManager is created before LoadSettings because UpdateSelectedProfile and
            // UpdateMergeOption read its ExportFormats and Tasks.
            TaskManager = new TaskManager();
            brdEmptyList.Visibility = TaskManager.Tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            LoadSettings();
            // Runs after LoadSettings so that any tasks already present receive the restored
            // default profile or override.
            TaskManager.UpdateTasksProfile(ActiveProfile?.profile);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The finalizer also calls DoOnWindowClose; if Closed already ran, closeEventCalled makes
        /// this call do nothing.
        /// </summary>
        ~MainWindow()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            DoOnWindowClose();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region DependencyProperties OnChanged

        private static void DevModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private static void SelectedProfileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            MainWindow window = d as MainWindow;
            // Editable only when the selected profile has a null or empty base_profile and no
            // override is active. If SelectedProfile is null, the ?. yields null, IsNullOrEmpty is
            // true, and the result depends only on EditedProfile being null.
            window.IsProfileEditable = string.IsNullOrEmpty(window.SelectedProfile?.profile.base_profile) && window.EditedProfile == null;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Window events

        /// <summary>
        /// windowClosing turns true once a Closing request is accepted; closeEventCalled keeps
        /// DoOnWindowClose's cleanup to a single run.
        /// </summary>
        private bool windowClosing = false;
        public bool closeEventCalled = false;
        /// <summary>
        /// Cleanup order: close the task manager, save all settings stores, stop the stats thread,
        /// then set the flag so that later calls from Closed or the finalizer skip everything.
        /// </summary>
        private void DoOnWindowClose() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter closeEventCalled = {0}", closeEventCalled);
            if (!closeEventCalled) {
                if (TaskManager != null) {
                    TaskManager.Close();
                }
                SaveSettings(true);
                app.vcStats.StopStatThread();

                closeEventCalled = true;
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Closing(object sender, CancelEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Cancels while a dialog is shown, since CanClose returns false then, and also on any
            // Closing after one has been accepted, because windowClosing is already true. With no
            // dialog open, the first close proceeds and sets the flag, and a second one is
            // cancelled.
            if (!CanClose() || windowClosing)
            {
                e.Cancel = true;
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, cancelled");
                return;
            }
            windowClosing = true;

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Closed(object sender, EventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // This is the path by which Close, and therefore ExitApplication, reaches cleanup.
            DoOnWindowClose();
          BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Activated and Deactivated only log.
        /// </summary>
        private void MetroWindow_Activated(object sender, EventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Deactivated(object sender, EventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The controls are looked up here rather than in the constructor; SetupUI, called
            // below, needs both to be non-null.
            btnGoPro = BBUtils.FindChild<Button>(this, "btnGoPro");

            /* Menu popup controls */
            FBPopupBox mainPopup = BBUtils.FindChild<FBPopupBox>(this, "popupMain");
            // The search starts at popupMain's PopupContent instead of at the window.
            miEnterLicenseKey = BBUtils.FindChild<MenuItem>(mainPopup.PopupContent as DependencyObject, "miEnterLicenseKey");


            SetupUI();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_ContentRendered(object sender, EventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            /* Remove always on top */
            this.Topmost = false;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }


        internal void ShowFromTray() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // When a modal BB dialog is open, that dialog is highlighted instead, and the main
            // window is not restored behind it.
            if (BBDialogBase.IsDialogShown) {
                BBDialogBase.HighlightTopmostDialog();
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, dialog shown");
                return;
            }
            this.WindowState = WindowState.Normal;
            // Restores the window from minimized and brings it to the foreground through its Win32
            // handle.
            BBUtils.win32SetForegroundWindow((new WindowInteropHelper(this)).Handle);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region UI settings

        private void SetupUI() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The upgrade button and the enter-license menu item are shown only under a trial
            // license. An open settings dialog is refreshed as well, so a license change made
            // inside it shows at once.
            btnGoPro.Visibility = app.IsLicenseTrial ? Visibility.Visible : Visibility.Collapsed;
            miEnterLicenseKey.Visibility = app.IsLicenseTrial ? Visibility.Visible : Visibility.Collapsed;
            if (settingsDialog != null) {
                settingsDialog.SetupUI();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Settings

        /// <summary>
        /// UpdateSelectedProfile resets EditedProfile to null first, then any override stored in
        /// mainSettings is restored on top. The override's group is looked up by the DefaultProfile
        /// name, not by the override itself.
        /// </summary>
        private void LoadSettings() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            UpdateSelectedProfile();
            if (app.mainSettings.EditedProfile != null) {
                EditedProfile = new ProfileItem(app.mainSettings.EditedProfile, TaskManager.GetProfileGroup(app.mainSettings.DefaultProfile), TaskManager.ExportFormats);
            }
            UpdateMergeOption();
            UpdateSaveToList();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Can only clear MergeFiles, never set it: it stays true only without a trial license and
        /// with at least two tasks. A trial with 3 tasks gives false, and a full license with 1
        /// task gives false. The toggle is then synced to the result.
        /// </summary>
        private void UpdateMergeOption() {
            app.mainSettings.MergeFiles = app.mainSettings.MergeFiles && !app.IsLicenseTrial;
            app.mainSettings.MergeFiles = app.mainSettings.MergeFiles && (TaskManager.Tasks.Count > 1);
            tbMergeFiles.IsChecked = app.mainSettings.MergeFiles;
        }

        private void SaveSettings(bool checkLoad) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The live override, or null when there is none, is copied into mainSettings before
            // saving, so the next LoadSettings restores it. checkLoad is passed unchanged to all
            // four stores.
            app.mainSettings.EditedProfile = EditedProfile?.profile;

            app.mainSettings.Save(checkLoad);
            app.commonSettings.Save(checkLoad);
            app.conversionList.Save(checkLoad);
            app.completedList.Save(checkLoad);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UpdateSelectedProfile() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Candidates are the built-in export profiles plus the user's custom profiles. If the
            // stored DefaultProfile name matches none of them, the first candidate's name becomes
            // the default.
            var defaultProfiles = TaskManager.ExportFormats.profiles.Union(app.mainSettings.CustomProfiles);

            if (!defaultProfiles.Any(x => x.name == app.mainSettings.DefaultProfile)) {
                app.mainSettings.DefaultProfile = defaultProfiles.FirstOrDefault().name;
            }

            SelectedProfile = new ProfileItem(TaskManager.GetProfile(app.mainSettings.DefaultProfile), TaskManager.GetProfileGroup(app.mainSettings.DefaultProfile), TaskManager.ExportFormats);
            // Clearing the override after the new SelectedProfile is set triggers the shared
            // callback again, so IsProfileEditable is recomputed with no override.
            EditedProfile = null;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Session
        private void SessionNotificationUtil_SessionChanged(object sender, SessionNotificationEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter {0}", e.Notification);
            // The state is stored only when it differs from the current one; repeated
            // notifications only log.
            if (CurrentSessionState != e.Notification) {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "SessionState changed");
                CurrentSessionState = e.Notification;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Public methods

        internal void ExitApplication() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Goes through Close, so the Closing check (which can cancel) and the Closed cleanup
            // both apply.
            this.Close();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        internal bool CanClose() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // A close already in progress is always allowed. Otherwise, any shown BB dialog blocks
            // closing and is brought to the user's attention.
            if (windowClosing) {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with true, windowClosing");
                return true;
            }

            if (BBDialogBase.IsDialogShown) {
                BBDialogBase.HighlightTopmostDialog();
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with false, dialog shown");
                return false;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        internal void UpdateLicenseState() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Skipped once closing has started, so that settings and UI are not reloaded during
            // shutdown. LoadSettings also reruns UpdateMergeOption, which clears merge when the
            // license becomes a trial.
            if (!windowClosing) {
                SetupUI();
                // LoadSettings restores the stored override, so the one in use now is stored first.
                app.mainSettings.EditedProfile = EditedProfile?.profile;
                LoadSettings();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region Tasks

        /// <summary>
        /// Returns the chosen folder, or the path passed in unchanged when the picker is cancelled
        /// or returns a blank name.
        /// </summary>
        public static string SelectFolder(string path)
        {
            CommonOpenFileDialog cd = new CommonOpenFileDialog {
                IsFolderPicker = true,
                InitialDirectory = path
            };

            if (cd.ShowDialog() == CommonFileDialogResult.Ok && !String.IsNullOrWhiteSpace(cd.FileName))
            {
                path = cd.FileName;
            }
                    
            return path;
        } 

        /// <summary>
        /// Declared async void, so callers do not wait for it. While files are imported, the top
        /// and bottom grids are disabled and brdFakeItem stands in for the item being created.
        /// Files are awaited one at a time, so tasks are added in input order, and each failure
        /// shows its own modal warning.
        /// </summary>
        private async void AddFiles(IEnumerable<string> files)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
          // Returns early on null or empty input; for example, a drop where no file has an allowed
          // extension arrives here empty.
          if (files == null || files.Count() == 0) {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, empty files list");
                return;
          }
          brdEmptyList.Visibility = Visibility.Collapsed;
          gridTop.IsEnabled = false;
          gridBottom.IsEnabled = false;

          foreach (var file in files) {
            brdFakeItem.Visibility = Visibility.Visible;
            TaskManager.CreateTaskResult res = await TaskManager.CreateNewTask(file, ActiveProfile?.profile);
            brdFakeItem.Visibility = Visibility.Collapsed;

            if (res.Result == TaskManager.CreateTaskError.Success) {
              ConversionTaskItem newTask = TaskManager.CreateTaskItem(res.Task);
              BBUtils.BringControlIntoView(lvTasks, newTask);
            } else {
              string msg;
              // With more than one file, the message names the failing file so the user can tell
              // which one failed. With a single file, a generic message is used. DRM-protected
              // files get their own wording in both cases.
              if (files.Count() > 1) {
                if (res.Result == TaskManager.CreateTaskError.DRMProtected) {
                  msg = Properties.Resources.Error_file_is_drm_protected_p;
                } else {
                  msg = Properties.Resources.Error_file_is_not_a_valid_p;
                }
                msg = string.Format(msg, Path.GetFileName(file), VCConst.AppNameLong);
              } else {
                if (res.Result == TaskManager.CreateTaskError.DRMProtected) {
                  msg = Properties.Resources.Error_drm_protected_video_file_p;
                } else {
                  msg = Properties.Resources.Error_invalid_video_file_p;
                }
                msg = string.Format(msg, VCConst.AppNameLong);
              }
              BBDialog.Show(msg, VCConst.AppNameLong, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
            }
          }
          // After the loop the controls are re-enabled and the empty-list placeholder is
          // re-evaluated. Merge availability depends on the task count, so it is checked again
          // before the profile is passed on.
          gridTop.IsEnabled = true;
          gridBottom.IsEnabled = true;
          brdEmptyList.Visibility = TaskManager.Tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

          UpdateMergeOption();

          TaskManager.UpdateTasksProfile(ActiveProfile?.profile);
        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

    /// <summary>
    /// Expects Win32-style "label|pattern|label|pattern" pairs, so the split must give an even
    /// number of segments. The " (pattern)" suffix is stripped from each label: "Video
    /// (*.mp4)|*.mp4" becomes a filter named "Video" with pattern "*.mp4".
    /// </summary>
    public static void SetCommonOpenFileDialogFilter(CommonOpenFileDialog od, string filter) {
      string[] _filter = filter.Split('|');

      for (int i = 0; i < _filter.Length; i += 2) {
        od.Filters.Add(new CommonFileDialogFilter(
          _filter[i].Replace(" (" + _filter[i+1] + ")", ""),
          _filter[i+1]));
      }
    }

    /// <summary>
    /// The chosen files go to AddFiles, which is not awaited, so this handler returns while the
    /// import is still running.
    /// </summary>
    private void btnAddVideo_Click(object sender, RoutedEventArgs e) {
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
      OpenFileDialog cd = new OpenFileDialog {
        Multiselect = true,
      };

      cd.Title = VideoConverterUI.Properties.Resources.Select_Video;
      // The filter is made of label|pattern pairs: one entry lists every supported extension
      // separated by ';', and the other matches all files.
      cd.Filter = "All Supported Formats|*.a64;*.a64;*.amv;*.apng;*.asf;*.wmv;*.wma;*.asf;*.wmv;*.wma;*.avi;*.avif;*.avs;*.avs2;*.avs3;*.cavs;*.mpd;*.drc;*.vc2;*.dnxhd;*.dnxhr;*.dv;*.f4v;*.flm;*.fits;*.flac;*.flv;*.gif;*.gxf;*.h261;*.h263;*.h264;*.264;*.hevc;*.h265;*.265;*.m3u8;*.ico;*.bmp;*.dpx;*.exr;*.jls;*.jpeg;*.jpg;*.jxl;*.ljpg;*.pam;*.pbm;*.pcx;*.pfm;*.pgm;*.pgmyuv;*.phm;*.png;*.ppm;*.sgi;*.tga;*.tif;*.tiff;*.jp2;*.j2c;*.j2k;*.xwd;*.sun;*.ras;*.rs;*.im1;*.im8;*.im24;*.sunras;*.vbn;*.xbm;*.xface;*.pix;*.y;*.avif;*.qoi;*.m4v;*.m4a;*.m4b;*.ismv;*.isma;*.ivf;*.m4v;*.mkv;*.mjpg;*.mjpeg;*.mov;*.mp4;*.mpg;*.mpeg;*.mpg;*.mpeg;*.m1v;*.dvd;*.vob;*.m2v;*.vob;*.ts;*.m2t;*.m2ts;*.mts;*.mjpg;*.mxf;*.mxf;*.nut;*.obu;*.ogg;*.ogv;*.mp4;*.psp;*.yuv;*.rgb;*.rm;*.ra;*.roq;*.cpk;*.swf;*.3g2;*.3gp;*.vc1;*.rcv;*.webm;*.webp;*.wtv;*.y4m|All Files(*.*)|*.*";

      if (cd.ShowDialog() == true) {
        AddFiles(cd.FileNames);
      }
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
    }

        private void brdEmptyList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the empty-list placeholder works the same as the Add Video button; the
            // sender and event arguments are not used.
            btnAddVideo_Click(null, null);
        }

        private void btnConvertAll_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // With a full license, conversion starts directly. Under a trial, the license dialog
            // is shown first, and conversion goes ahead unless the dialog returns Exit.
            if (!app.IsLicenseTrial || LicenseErrorDialog.Show(CDSLicense.VerifyLicenseResult.Valid, LicenseErrorDialogKind.Convert) != LicenseErrorDialogResult.Exit)
            {
                TaskManager.ConvertTasks();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancelAll_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            TaskManager.CancelTasks();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnDeleteTask_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The row's button has the ConversionTaskItem as its DataContext; the per-task
            // handlers below use the same pattern.
            ConversionTaskItem item = (sender as FrameworkElement).DataContext as ConversionTaskItem;

            TaskManager.DeleteTask(item, true);

            // The placeholder is shown only when the list is empty and gridTop is enabled. While
            // AddFiles is running, gridTop is disabled and AddFiles sets the placeholder itself
            // when it ends.
            brdEmptyList.Visibility = (TaskManager.Tasks.Count == 0 && gridTop.IsEnabled) ? Visibility.Visible : Visibility.Collapsed;

            UpdateMergeOption();

            TaskManager.UpdateTasksProfile(ActiveProfile?.profile);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancelTask_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            ConversionTaskItem item = (sender as FrameworkElement).DataContext as ConversionTaskItem;

            TaskManager.CancelTask(item, true);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCropSettings_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            ConversionTaskItem item = (sender as FrameworkElement).DataContext as ConversionTaskItem;

            // Crop and effects open the same EffectsSettings window, with 0 as the third argument
            // here and 1 in btnEffectsSettings_Click.
            EffectsSettings.Show(this, item, 0);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

    private void btnClipSettings_Click(object sender, RoutedEventArgs e) {
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
      ConversionTaskItem item = (sender as FrameworkElement).DataContext as ConversionTaskItem;

      // The task is split by its clips only when ClipperWindow returns true; the active profile is
      // then passed to TaskManager again.
      if (ClipperWindow.Show(this, item)) {
        TaskManager.SplitTaskByClips(item);
        TaskManager.UpdateTasksProfile(ActiveProfile?.profile);
      }
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
    }

    private void btnEffectsSettings_Click(object sender, RoutedEventArgs e) {
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
      ConversionTaskItem item = (sender as FrameworkElement).DataContext as ConversionTaskItem;

      EffectsSettings.Show(this, item, 1);
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
    }

    private void btnSaveTo_Click(object sender, RoutedEventArgs e) {
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

      // The picker starts at the current save path, and the result, changed or not, moves to the
      // front of the recent list.
      app.mainSettings.SavePath = SelectFolder(app.mainSettings.SavePath);
      UpdateSaveToList();

      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
    }

    private void cbxSaveTo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
      // Ignores a null selection and reselection of the current path. UpdateSaveToList clears and
      // refills the combo box, and the events that causes land here, so this guard stops them from
      // looping back into UpdateSaveToList.
      if (cbxSaveTo.SelectedItem != null && app.mainSettings.SavePath != cbxSaveTo.SelectedItem as string) {
        app.mainSettings.SavePath = cbxSaveTo.SelectedItem as string;
        UpdateSaveToList();
      }
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
    }

    private void UpdateSaveToList() {
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
      // Most-recently-used order: the path is removed and reinserted at index 0, then the list is
      // capped at 10. With [A,B,C] and SavePath B, the list becomes [B,A,C]; with 11 entries, the
      // 11th is dropped.
      app.mainSettings.LastSavePaths.Remove(app.mainSettings.SavePath);
      app.mainSettings.LastSavePaths.Insert(0, app.mainSettings.SavePath);
      if (app.mainSettings.LastSavePaths.Count > 10) {
        app.mainSettings.LastSavePaths.RemoveRange(10, app.mainSettings.LastSavePaths.Count - 10);
      }

      cbxSaveTo.BeginInit();
      // ItemsSource is cleared before the same list instance is assigned again; assigning the same
      // reference alone would not make the combo box reload its items.
      cbxSaveTo.ItemsSource = null;
            cbxSaveTo.ItemsSource = app.mainSettings.LastSavePaths;
      cbxSaveTo.SelectedItem = app.mainSettings.SavePath;
      cbxSaveTo.EndInit();
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
    }
        
    private void btnLoadSubtitles_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
      ConversionTaskItem item = (sender as FrameworkElement).DataContext as ConversionTaskItem;

      // A usage stat is recorded only when loading from the external file succeeds and the
      // resulting subtitle choice has an effect.
      if (item.Subtitles.LoadFromExternalFile() && item.Subtitles.HasEffect) {
        app.vcStats.AddUsageStat(UsageStatAction.Subtitles, "", 1);
      }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Subtitle_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            RadioButton rb = sender as RadioButton;
            // The radio button's DataContext is the SubtitleItem, so the task is taken from the
            // enclosing popup's DataContext instead. An unchecked button, or one with no item,
            // selects no subtitles.
            FBPopupBox popup = BBUtils.FindParent<FBPopupBox>(rb);
            ConversionTaskItem item = popup.DataContext as ConversionTaskItem;

            SubtitleItem si = rb.DataContext as SubtitleItem; 
            if (rb.IsChecked == true && si != null) {
                item.Subtitles.Selected = si;
            } else {
        item.Subtitles.Selected = null;
            }

            if (item.Subtitles.HasEffect) {
                app.vcStats.AddUsageStat(UsageStatAction.Subtitles, "", 1);
            }

            popup.IsPopupOpen = false;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Rename video

        /* Rename video */
        private string videoNameValue;
        /// <summary>
        /// The text at focus time is kept both as the value to restore on Escape and as the
        /// baseline for detecting a change when editing stops.
        /// </summary>
        private void textBoxVideoName_GotFocus(object sender, RoutedEventArgs e)
        {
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
                // Return commits the edit. The TextBox then collapses and also raises LostFocus,
                // but the second StopEditVideoName call finds no change and writes nothing.
                case Key.Return:
                    StopEditVideoName(sender as TextBox);
                    break;

                case Key.Escape:
                    (sender as TextBox).Text = videoNameValue;
                    StopEditVideoName(sender as TextBox);
                    break;
            }
        }

        /// <summary>
        /// Hides the label and shows its TextBox sibling in the same place, seeded with the label's
        /// text.
        /// </summary>
        private void StartEditVideoName(TextBlock videoName)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            TextBox edtVideoName = FindVideoNameSibling(videoName) as TextBox;

            if (edtVideoName != null)
            {
                edtVideoName.Text = videoName.Text;
                videoName.Visibility = Visibility.Hidden;
                edtVideoName.Visibility = Visibility.Visible;
                // Focus and caret placement are queued on the Dispatcher so they run after the
                // TextBox has been made visible; the caret goes to the end of the text.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    edtVideoName.Focus();
                    edtVideoName.CaretIndex = edtVideoName.Text.Length;
                }));
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// item.Name is written only when the text differs from the value captured at focus time.
        /// The label is shown again and the TextBox collapsed whether or not anything changed.
        /// </summary>
        private void StopEditVideoName(TextBox edtVideoName)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (edtVideoName == null)
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, edtVideoName == null");
                return;
            }
            if (videoNameValue != edtVideoName.Text)
            {
                videoNameValue = edtVideoName.Text;
                ConversionTaskItem item = edtVideoName.DataContext as ConversionTaskItem;
                if (item != null)
                {
                    item.Name = videoNameValue;
                }
                else {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, item == null");
                }
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Update sibling");
            TextBlock edtVideoTextBlock = FindVideoNameSibling(edtVideoName) as TextBlock;

            if (edtVideoTextBlock != null)
            {
                edtVideoTextBlock.Visibility = Visibility.Visible;
                edtVideoName.Visibility = Visibility.Collapsed;
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Maps between the two paired elements by their Name values, searching the element's
        /// Parent. Any other element, or null, gives null.
        /// </summary>
        private FrameworkElement FindVideoNameSibling(FrameworkElement element)
        {
            if (element != null)
            {
                if (element.Name == "textBlockVideoName")
                {
                    return BBUtils.FindChild<TextBox>(element.Parent, "textBoxVideoName");
                }
                else
                    if (element.Name == "textBoxVideoName")
                {
                    return BBUtils.FindChild<TextBlock>(element.Parent, "textBlockVideoName");
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The rename button shares a parent container with the label, which is searched for by
            // name.
            UIElement element = (sender as FrameworkElement).Parent as UIElement;
            TextBlock label = BBUtils.FindChild<TextBlock>(element, "textBlockVideoName");

            StartEditVideoName(label);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        private void AudioTrack_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            RadioButton rb = sender as RadioButton;
            FBPopupBox popup = BBUtils.FindParent<FBPopupBox>(rb);
            ConversionTaskItem item = popup.DataContext as ConversionTaskItem;

            AudioItem ai = rb.DataContext as AudioItem;
            // Handled like the subtitle choice: the task comes from the popup's DataContext, and
            // an unchecked button selects no track. The profile is passed on again afterwards
            // because the track selection changed.
            if (rb.IsChecked == true && ai != null) {
                item.AudioSettings.Selected = ai;
            } else {
        item.AudioSettings.Selected = null;
            }
            
            popup.IsPopupOpen = false;
            TaskManager.UpdateTasksProfile(ActiveProfile?.profile);
      BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion
        #region Merge Option

        private void tbMergeFiles_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The flag first takes the toggle's state. Under a trial license, the merge license
            // dialog appears, and UpdateMergeOption then clears the flag and unchecks the toggle.
            // The same happens with fewer than two tasks under any license.
            app.mainSettings.MergeFiles = tbMergeFiles.IsChecked == true;

            if (app.mainSettings.MergeFiles && app.IsLicenseTrial) {
                LicenseErrorDialog.Show(CDSLicense.VerifyLicenseResult.Valid, LicenseErrorDialogKind.Merge);
            }

            UpdateMergeOption();
            TaskManager.UpdateTasksProfile(ActiveProfile?.profile);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Settings

        /// <summary>
        /// Non-null only while the modal settings dialog is open. SetupUI forwards to it, and
        /// ShowSettingsUI uses it to refuse opening a second one.
        /// </summary>
        SettingsDialog settingsDialog = null;

        private void ShowSettings(int tabIndex, SettingsDialogTabOption tabOption, out OnSettingCloseMode closeMode) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

          // The requested tab is preselected; the SendReport option also checks the report-problem
          // toggle.
          settingsDialog = new SettingsDialog {
            tabControl = { SelectedIndex = tabIndex }
          };

          if (tabOption == SettingsDialogTabOption.SendReport) {
            settingsDialog.tbReportProblem.IsChecked = true;
          }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Before SettingsDialog show");
            // Only an accepted dialog saves the main and common settings and reapplies the license
            // state. closeMode is read from the dialog whatever its result, before the field is
            // cleared.
            if (settingsDialog.ShowDialog() == true) {
                app.mainSettings.Save(false);
                app.commonSettings.Save(false);

                UpdateLicenseState();
            }
            
            closeMode = settingsDialog.closeMode;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "After SettingsDialog show, closeMode: {0}", settingsDialog.closeMode);
                
            settingsDialog = null;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void ShowSettingsUI(int tabIndex = 0, SettingsDialogTabOption tabOption = SettingsDialogTabOption.None) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Does nothing while a settings dialog is already open; otherwise the dialog's close
            // mode is passed to App.ProcessOnSettingsClose.
            if (settingsDialog == null) {
                ShowSettings(tabIndex, tabOption, out OnSettingCloseMode closeMode); 
                app.ProcessOnSettingsClose(closeMode);
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miPreferences_Click(object sender, RoutedEventArgs e) {
            // The menu items pass a tab index: Preferences uses 0, Help and About use 1, and the
            // enter-license-key item uses 2.
            ShowSettingsUI(0);
        }

        private void miHelp_Click(object sender, RoutedEventArgs e) {
            ShowSettingsUI(1);
        }

        private void miAbout_Click(object sender, RoutedEventArgs e) {
            ShowSettingsUI(1);
        }
        #endregion

        #region Profile

        /// <summary>
        /// While set, profilesControl_SelectedProfileChanged ignores changes. Syncing the control
        /// when the popup opens then does not count as a user choice, which would clear the
        /// override and close the popup.
        /// </summary>
        private bool disableSelectedProfileUpdate = false;
        private void btnDefaultProfileSettings_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            var selectedProfile = ActiveProfile?.profile;
            // ProfileSettings receives the active profile by ref. NewProfile makes the returned
            // profile's name the default and rebuilds the selection, which clears any override.
            // EditedProfile installs the returned profile as the override. Any other result
            // changes nothing.
            var editResult = ProfileSettings.Show(this, ref selectedProfile);
            if (editResult == ProfileSettings.ProfileSettingsResult.NewProfile) {
                app.mainSettings.DefaultProfile = selectedProfile.name;
                UpdateSelectedProfile();
                TaskManager.UpdateTasksProfile(ActiveProfile?.profile);
            }
            else if (editResult == ProfileSettings.ProfileSettingsResult.EditedProfile) {
                EditedProfile = new ProfileItem(selectedProfile, TaskManager.GetProfileGroup(selectedProfile), TaskManager.ExportFormats);
                TaskManager.UpdateTasksProfile(ActiveProfile?.profile);
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void pbDefaultProfile_Opened(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            disableSelectedProfileUpdate = true;
            // The control is synced to SelectedProfile, not to the override, and its list is
            // refilled while updates are suppressed.
            profilesControl.SelectedProfile = SelectedProfile?.profile;
            profilesControl.SetProfiles();

            disableSelectedProfileUpdate = false;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void pbDefaultProfile_Closed(object sender, RoutedEventArgs e) {
            // If the popup closes after the selection became null, the default profile is loaded
            // again so SelectedProfile does not stay empty.
            if (SelectedProfile == null)
                UpdateSelectedProfile ();
        }

        private void profilesControl_SelectedProfileChanged(object sender, RoutedPropertyChangedEventArgs<VCExportProfile> e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (!disableSelectedProfileUpdate) {
                // A null selection from the control sets SelectedProfile to null and does nothing
                // more. A real pick clears the override, stores the pick as the default by name,
                // passes it to the tasks and closes the popup.
                SelectedProfile = profilesControl.SelectedProfile != null ? new ProfileItem(profilesControl.SelectedProfile, TaskManager.GetProfileGroup(profilesControl.SelectedProfile), TaskManager.ExportFormats) : null;
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Profile: {0}", SelectedProfile?.profile);
                if (SelectedProfile != null) {
                    EditedProfile = null;
                    app.mainSettings.DefaultProfile = SelectedProfile?.profile.name;
                    TaskManager.UpdateTasksProfile(SelectedProfile?.profile);
                    pbDefaultProfile.IsPopupOpen = false;
                }
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnEditProfile_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            var selectedProfile = SelectedProfile?.profile;
            // Edits the selected profile, not the override. On success, the export formats are
            // saved and reloaded, then the selection is rebuilt from the default name, which also
            // clears the override.
            if (EditProfile.Show(this, selectedProfile, TaskManager.GetProfileGroup(selectedProfile))) {
                TaskManager.SaveExportFormats();
                TaskManager.LoadExportFormats(true);
                UpdateSelectedProfile();
                TaskManager.UpdateTasksProfile(SelectedProfile?.profile);
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void profilesControl_ProfilesUpdated(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Saves and reloads the export formats, then refills the control so that it lists the
            // updated profiles.
            TaskManager.SaveExportFormats();
            TaskManager.LoadExportFormats(true);
            profilesControl.SetProfiles();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Drag&Drop

        private void MetroWindow_DragOver(Object sender, DragEventArgs e) {
            // The effect stays None unless at least one dropped file has an allowed extension. The
            // check is "*" plus the lowercased extension, so "Clip.MP4" is tested as "*.mp4", and
            // a name without an extension is tested as "*".
            e.Effects = DragDropEffects.None;
            BBLog.InfoD(System.Reflection.MethodBase.GetCurrentMethod(), "Data formats: {0}", string.Join(", ", e.Data.GetFormats()));
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                BBLog.InfoD(System.Reflection.MethodBase.GetCurrentMethod(), "Has DataFormats.FileDrop");
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                BBLog.InfoD(System.Reflection.MethodBase.GetCurrentMethod(), "Files: {0}", string.Join(", ", files));
                foreach (string file in files) {
                    BBLog.InfoD(System.Reflection.MethodBase.GetCurrentMethod(), "Check file: {0}", file);
                    if (TaskManager.AllAllowedExtensions.Contains ("*" + Path.GetExtension(file).ToLower())) {
                        BBLog.InfoD(System.Reflection.MethodBase.GetCurrentMethod(), "File allowed");
                        e.Effects = DragDropEffects.Copy;
                        break;
                    }
                }
            }
            // Marked handled whatever the result, so the computed effect is what the drag shows.
            e.Handled = true;
        }

        private void MetroWindow_Drop(Object sender, DragEventArgs e) {
          BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
          if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Files with other extensions are dropped silently, so a mixed drop adds only the
                // matching files.
                droppedFiles = droppedFiles.Where(x => TaskManager.AllAllowedExtensions.Contains("*" + Path.GetExtension(x).ToLower())).ToArray();
                AddFiles(droppedFiles);
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region Thumb click
        /// <summary>
        /// The mouse is captured on press, and the player opens on release only if the capture is
        /// still held, so a press that started elsewhere does not open it.
        /// </summary>
        private void gridThumb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).CaptureMouse();
        }

        private void gridThumb_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement).IsMouseCaptured)
            {
                (sender as FrameworkElement).ReleaseMouseCapture();

                ConversionTaskItem task = (sender as FrameworkElement).DataContext as ConversionTaskItem;
                PlayerWindow.Show(this, task);
            }
        }
        #endregion

        #region Completed Files
        internal void ShowCompletedFiles() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The completed list is saved once the Completed Files dialog returns.
            CompletedFiles.Show(this, TaskManager);
            app.completedList.Save(false);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCompletedFiles_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            ShowCompletedFiles();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion
        #region GoPro

        internal static void GoToUpgradeLink() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            App app = (Application.Current as App);

            // When the license has a non-empty key, it is appended as the l query parameter; with
            // no key, the plain upgrade link is opened.
            string url = UpgradeLink ?? "";
            if (!String.IsNullOrEmpty(app.LicenseDetails?.LicenceInfo?.Key)) {
                url += "?l="+ app.LicenseDetails?.LicenceInfo?.Key;
            }
            BBUtils.NavigateWeb(url);
            
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion
    
        internal void ShowFullLicenseMessageIfNeeded() {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Skipped for an auto-started instance. A non-valid license sets MessageOnFullLicense.
            // After that, the first run with a valid license shows the thank-you message and
            // clears the flag, so later runs stay silent.
            if (!app.IsAutoStarted) {
                if (app.LicenseStatus == RegSysLicenceStatus.Valid) {
                    if (app.commonSettings.MessageOnFullLicense) {
                        BBDialog.Show(string.Format(Properties.Resources.Thanks_for_buying_p, VCConst.AppNameLong), this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Question);
                    }
                    app.commonSettings.MessageOnFullLicense = false;
                } else {
                    app.commonSettings.MessageOnFullLicense = true;
                }
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnGoPro_Click(object sender, RoutedEventArgs e) {
            GoToUpgradeLink();
        }

        private void miEnterLicenseKey_Click(object sender, RoutedEventArgs e) {
            ShowSettingsUI(2);
        }
    }
}
