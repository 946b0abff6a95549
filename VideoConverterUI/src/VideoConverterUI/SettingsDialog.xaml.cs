/*
 * Lets the user edit app options, report a problem and manage updates and the license. The
 * constructor fills the controls from the shared settings objects on App, and the Closed handler
 * writes them back. The report form packs an email address, text, a log range and up to three
 * images into JSON, which it hands to the log server. The update check runs on a worker task,
 * while download progress and completion arrive as events from App's CheckForUpdate object. All of
 * these reach the UI through the Dispatcher, and InitCheckForUpdates then shows exactly one update
 * panel.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using VCUtils;
using VideoConverterUI.Data;
using static VideoLibrary.AVHWEncoders;

namespace VideoConverterUI
{
	public partial class SettingsDialog : BBDialogBase
	{
		/// <summary>
		/// Both properties are looked up again on every access. taskManager goes through
		/// mainWindow, so the application's main window must be a MainWindow whenever SetupUI runs.
		/// </summary>
		public MainWindow mainWindow { get { return Application.Current.MainWindow as MainWindow; } }
		public TaskManager taskManager { get { return mainWindow.TaskManager; } }
		/// <summary>
		/// Set to UpdateApp only when the user picks Restart Now after a download finishes.
		/// Otherwise it keeps its default, so the caller can tell an update-and-restart close from
		/// a normal one.
		/// </summary>
		public OnSettingCloseMode closeMode { get; private set; }

		App app = (App)Application.Current;
		/// <summary>
		/// Stops overlapping update checks. It is set on the UI thread and cleared on the thread
		/// that runs the check's continuation.
		/// </summary>
		bool checkingForUpdate;
		/// <summary>
		/// Both fields are written as out parameters by IsNewVersionAvailable on a worker thread. A
		/// non-empty version selects the update-found panel, and both values are later passed to
		/// SetDesiredVersion.
		/// </summary>
		string availableUpdateVersion = "";
		string availableUpdateUrl = "";
		/// <summary>
		/// Starts at -1, which no real percentage equals, so the first progress report (even 0%)
		/// always rewrites the label.
		/// </summary>
		long lastDownloadPerc = -1;
		/// <summary>
		/// The latest byte counts from the Progress event. They are reset to 0 before a new
		/// download so the label starts from 0%.
		/// </summary>
		long lastUpdateProgressCurrent;
		long lastUpdateProgressTotal;

		public SettingsDialog()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			InitializeComponent();

			this.lblLicenseNote.Text = string.Format(Properties.Resources.Add_your_license_key_to_unlock_app_p, VCConst.AppNameLong);
			this.lblUpgradeNote.Text = string.Format(Properties.Resources.Buy_a_key_to_upgrade_your_copy_of_p, VCConst.AppNameLong);
			this.lblCopyright.Text = string.Format(Properties.Resources.Blueberry_Software_all_rights_reserved_p, DateTime.Now.Year);
			this.lblVersion.Text = BBUtils.GetApplicationVersion();

			// SetupUI must run before LoadSettings, because LoadSettings selects encoder entries
			// by matching the names SetupUI added. In the other order, every saved vendor would
			// fall back to Auto.
			SetupUI();
			LoadSettings();

			// These handlers are attached to an object owned by App, not by this dialog, so the
			// Closed handler detaches them.
			app.CheckForUpdate.Progress += CheckForUpdate_Progress;
			app.CheckForUpdate.Complete += CheckForUpdate_Complete;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Settings are not saved here but in the Closed handler.
			btnClose.Click += (sender, e) => { DialogResult = true; };
		}

		void BBDialogBase_Closed(object sender, EventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Saves whatever the controls show, however the dialog was closed, so these options
			// have no cancel path.
			SaveSettings();
			app.CheckForUpdate.Progress -= CheckForUpdate_Progress;
			app.CheckForUpdate.Complete -= CheckForUpdate_Complete;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		internal void SetupUI()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Index 0 is always Auto and maps to HWEncoderType 0. Vendor entries are enum names,
			// added only for supported hardware, so their indexes are not fixed and SaveSettings
			// parses the name back.
			cbxHardwareEncoder.Items.Add(Properties.Resources.Auto_select);

			if (taskManager.SupportedHardwareEncoders.Any(x => x.HardwareType == THardwareType.Nvidia))
				cbxHardwareEncoder.Items.Add(THardwareType.Nvidia.ToString());
			if (taskManager.SupportedHardwareEncoders.Any(x => x.HardwareType == THardwareType.Intel_QSV))
				cbxHardwareEncoder.Items.Add(THardwareType.Intel_QSV.ToString());
			if (taskManager.SupportedHardwareEncoders.Any(x => x.HardwareType == THardwareType.AMD_AMF))
				cbxHardwareEncoder.Items.Add(THardwareType.AMD_AMF.ToString());

			string logPath = BBLog.GetLogFolderPath(VCConst.CompanyName, VCConst.AppNameLongNS, VCConst.LogFolder);
			var logCollectCount = BBLog.GetLogSessionsCountPerCollect(logPath);
			// The counts array is indexed by BBLogCollect value and is used to append session
			// counts to the report range labels.
			UpdateLogCollect(logCollectCount);

			UpdateLicenseUI();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		internal void UpdateUI()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}		

		/// <summary>
		/// Treats the combo item index as a BBLogCollect value, so the item order must match the
		/// enum and the counts array. For example, counts {3, 1} label item 1 with the one-session
		/// text. Items past the array, non-ComboBoxItem items and enum values outside the four
		/// cases keep their content.
		/// </summary>
		void UpdateLogCollect(int[] logCollectCount)
		{
			for (int i = 0; i < cbxReportLogsFor.Items.Count; i++)
			{
				ComboBoxItem item = cbxReportLogsFor.Items[i] as ComboBoxItem;
				if (item != null)
				{
					BBLogCollect logCollect = (BBLogCollect)i;
					if (logCollect >= 0 && i < logCollectCount.Length)
					{
						string sessionsText = "";
						if (logCollectCount[i] == 1)
							sessionsText = Properties.Resources.one_session;
						else
							sessionsText = string.Format(Properties.Resources.n_sessions, logCollectCount[i]);

						switch (logCollect)
						{
							case BBLogCollect.Last2Sessions: item.Content = string.Format(Properties.Resources.Last_two_sessions_p, sessionsText); break;
							case BBLogCollect.Today: item.Content = string.Format(Properties.Resources.Last_day_p, sessionsText); break;
							case BBLogCollect.Last2Days: item.Content = string.Format(Properties.Resources.Last_2_days_p, sessionsText); break;
							case BBLogCollect.Last5Days: item.Content = string.Format(Properties.Resources.Last_5_days_p, sessionsText); break;
						}
					}
				}
			}
		}

		internal void LoadSettings()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.tbCheckForUpdates.IsChecked = app.commonSettings.AutoUpdateAllowed;
			this.tbSendAnonymousData.IsChecked = app.commonSettings.UsageDataAllowed;

			// HWEncoderType is stored as -1 (or any negative) for off, 0 for Auto, and a positive
			// THardwareType value for a vendor. For -1 the toggle is off and Math.Max puts the
			// combo on Auto.
			this.tbHardwareEncoder.IsChecked = app.mainSettings.HWEncoderType >= 0;
			if (app.mainSettings.HWEncoderType <= 0)
			{
				this.cbxHardwareEncoder.SelectedIndex = Math.Max(0, app.mainSettings.HWEncoderType);
			}
			else
			{
				// A saved vendor is selected only if this machine still lists it. Otherwise the
				// combo falls back to Auto, and the next save stores 0.
				THardwareType hwEncoderType = (THardwareType)app.mainSettings.HWEncoderType;
				if (hwEncoderType == THardwareType.Nvidia && this.cbxHardwareEncoder.Items.Cast<string>().Any(x => x == THardwareType.Nvidia.ToString()))
					this.cbxHardwareEncoder.SelectedItem = THardwareType.Nvidia.ToString();
				else if (hwEncoderType == THardwareType.Intel_QSV && this.cbxHardwareEncoder.Items.Cast<string>().Any(x => x == THardwareType.Intel_QSV.ToString()))
					this.cbxHardwareEncoder.SelectedItem = THardwareType.Intel_QSV.ToString();
				else if (hwEncoderType == THardwareType.AMD_AMF && this.cbxHardwareEncoder.Items.Cast<string>().Any(x => x == THardwareType.AMD_AMF.ToString()))
					this.cbxHardwareEncoder.SelectedItem = THardwareType.AMD_AMF.ToString();
				else
					this.cbxHardwareEncoder.SelectedIndex = 0;
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		internal void SaveSettings()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			app.commonSettings.AutoUpdateAllowed = this.tbCheckForUpdates.IsChecked.Value;
			app.commonSettings.UsageDataAllowed = this.tbSendAnonymousData.IsChecked.Value;
			// Only an explicit false counts as off. Selecting "Nvidia" stores
			// (int)THardwareType.Nvidia, which LoadSettings maps back to that same item.
			if (this.tbHardwareEncoder.IsChecked == false)
				app.mainSettings.HWEncoderType = -1;
			else if (this.cbxHardwareEncoder.SelectedIndex > 0)
				app.mainSettings.HWEncoderType = (int)Enum.Parse(typeof(THardwareType), (string)this.cbxHardwareEncoder.SelectedItem);
			else
				app.mainSettings.HWEncoderType = 0;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnSeeChangelog_Click(object sender, RoutedEventArgs e)
		{
			BBUtils.NavigateWeb(MainWindow.ChangeLogLink);
		}

		private void btnOpenHelpCenter_Click(object sender, RoutedEventArgs e)
		{
			BBUtils.NavigateWeb(MainWindow.HelpLink);
		}

		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
			ResetTabs();
		}

		private void btnReportAttachFile_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = Properties.Resources.Select_Image;
			openFileDialog.Filter = Properties.Resources.Dialog_image_filter;
			if (openFileDialog.ShowDialog() == true)
			{
				// Duplicates are compared by full path, so the same file reached through a
				// different relative name is still caught.
				if (this.ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Any(x => x.FilePath == Path.GetFullPath(openFileDialog.FileName)))
				{
					BBDialog.Show(Properties.Resources.This_file_is_already_attached, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
				}
				else
				{
					bool ok = false;
					try
					{
						// The bitmap only tests whether the file decodes as an image. It is
						// discarded, and just the path and file name are kept.
						BitmapImage bitmap = new BitmapImage(new Uri(openFileDialog.FileName));
						ok = true;
					}
					catch (Exception ex)
					{
						BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
					}

					if (ok)
					{
						string filePath = Path.GetFullPath(openFileDialog.FileName);
						ctrlAttachedFiles.Items.Add(new AttachedFileItem() { Title = Path.GetFileName(filePath), FilePath = filePath });
						// Refreshes the attach button so it is disabled once three files are
						// listed.
						UpdateAttachedFileUI();
					}
					else
					{
						BBDialog.Show(Properties.Resources.Failed_loading_image, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
					}
				}
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnReportSend_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Sending requires a non-blank email that passes IsValidEmail and report text that is
			// not empty after trimming.
			if (string.IsNullOrWhiteSpace(this.edtReportEmail.Text) || !this.edtReportEmail.Text.IsValidEmail()
					|| string.IsNullOrEmpty(this.edtReportText.Text.Trim()))
			{
				BBDialog.Show(Properties.Resources.Your_report_is_incomplete, Properties.Resources.Report_a_Problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
				BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, incorrect data");
				return;
			}

			// Grants the process returned by GetServer permission to come to the foreground. A
			// failure is only logged, and sending continues.
			if (!BBUtils.win32AllowSetForegroundWindow(BBLog.GetServer()))
				BBLog.Error(MethodBase.GetCurrentMethod(), "Failed win32AllowSetForegroundWindow");

			BBLog.Info(MethodBase.GetCurrentMethod(), "Prepare log options");
			// LogCollect reuses the combo index as the enum value, the same ordering
			// UpdateLogCollect relies on. TextBottom appends the version, license key, owner
			// email, trial flag and hardware id. When LicenseDetails is null, the license parts
			// are empty.
			BBSendLogParams logOptions = new BBSendLogParams()
			{
				NoDialog = true,
				NoProgress = true,
				ErrorsOnly = true,
				Email = this.edtReportEmail.Text,
				Subject = $"{VCConst.AppNameLong} report - {this.edtReportEmail.Text}",
				Text = this.edtReportText.Text,
				LogCollect = (BBLogCollect)this.cbxReportLogsFor.SelectedIndex,
				AttachedFiles = this.ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Select(x => x.FilePath).ToArray(),
				TextBottom = $"Sent from:\r\n{VCConst.AppNameLong}: v{BBUtils.GetApplicationVersion()}\r\nLicenseId: {app.LicenseDetails?.LicenceInfo.Key}"
					+ $"\r\nLicense OwnerEmail: {app.LicenseDetails?.LicenceInfo.OwnerEmail}\r\nIsTrial: {app.IsLicenseTrial}\r\nHWID: {BBHardwareId.LongValue}"
			};

			string jsonOptions = JsonConvert.SerializeObject(logOptions);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Send logs");
			// The serialized options go to the log server as a notification. The success message
			// below is shown without waiting for any result from the server.
			BBLog.Notify(BBLogNotify.ServerSendLog, jsonOptions);

			btnReportSend.IsEnabled = false;

			BBDialog.Show(Properties.Resources.Your_logs_have_been_sent, Properties.Resources.Report_a_Problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.SuccessBig, this);

			// Resets the form for another report, with the log range back at index 1.
			this.edtReportEmail.Text = "";
			this.edtReportText.Text = "";
			this.cbxReportLogsFor.SelectedIndex = 1;
			this.ctrlAttachedFiles.Items.Clear();
			UpdateAttachedFileUI();

			btnReportSend.IsEnabled = true;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void CloseAttachedFile_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// The clicked close button's DataContext is the AttachedFileItem from the list's item
			// template. Removing it can re-enable the attach button.
			AttachedFileItem item = (sender as FrameworkElement).DataContext as AttachedFileItem;
			ctrlAttachedFiles.Items.Remove(item);
			UpdateAttachedFileUI();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void UpdateAttachedFileUI()
		{
			// Allows at most three attachments.
			btnReportAttachFile.IsEnabled = ctrlAttachedFiles.Items.Count < 3;
		}

		private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// SelectionChanged bubbles up from selectors nested in the tabs, such as the combo
			// boxes, so only changes raised by the tab control itself reset the tabs.
			if (e.Source != tabControl)
			{
				BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, incorrect e.Source");
				return;
			}

			ResetTabs();
			TabItem item = (sender as TabControl).SelectedItem as TabItem;
			if (item != null)
			{
				item.Focus();
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Closes the report-problem view and, when the Help tab is showing, refreshes the update
		/// panel to the current state.
		/// </summary>
		private void ResetTabs()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.tbReportProblem.IsChecked = false;
			if (tabHelp.IsSelected)
				InitCheckForUpdates();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Hides all five update panels, then shows one by priority: check running, download
		/// running, downloaded update ready, version found but not downloaded, or idle. It touches
		/// controls, so callers on other threads go through the Dispatcher.
		/// </summary>
		void InitCheckForUpdates()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.pnlUpdateCheck.Visibility = Visibility.Collapsed;
			this.pnlUpdateUpToDate.Visibility = Visibility.Collapsed;
			this.pnlUpdateChecking.Visibility = Visibility.Collapsed;
			this.pnlUpdateReady.Visibility = Visibility.Collapsed;
			this.pnlUpdateReady2.Visibility = Visibility.Collapsed;
			if (checkingForUpdate)
			{
				this.pnlUpdateChecking.Visibility = Visibility.Visible;
				this.lblUpdateChecking.Text = Properties.Resources.Checking_d;
			}
			else if (app.CheckForUpdate.IsDownloading)
			{
				this.pnlUpdateChecking.Visibility = Visibility.Visible;
				// Resetting to -1 makes UpdateDownloadingLabel rewrite the label even if the
				// percentage has not changed since it was last shown.
				this.lastDownloadPerc = -1;
				UpdateDownloadingLabel();
			}
			else if (app.CheckForUpdate.IsAvailableUpdate)
			{
				this.pnlUpdateReady2.Visibility = Visibility.Visible;
			}
			else if (!string.IsNullOrEmpty(availableUpdateVersion))
			{
				this.pnlUpdateReady.Visibility = Visibility.Visible;
				lblVersionAvailable.Text = string.Format(Properties.Resources.is_available_p, availableUpdateVersion);
			}
			else
			{
				this.pnlUpdateCheck.Visibility = Visibility.Visible;
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Uses integer division: 512 of 2048 bytes gives 25%, and a total of 0 gives 0%. It is
		/// called from the Progress event's thread, so the label update is queued to the Dispatcher
		/// at Send priority and skipped when the percentage is unchanged.
		/// </summary>
		void UpdateDownloadingLabel()
		{
			long perc = 0;
			if (lastUpdateProgressTotal > 0)
				perc = lastUpdateProgressCurrent * 100 / lastUpdateProgressTotal;
			if (lastDownloadPerc != perc)
			{
				Dispatcher.BeginInvoke(new Action(() => {
					lastDownloadPerc = perc;
					this.lblUpdateChecking.Text = string.Format(Properties.Resources.Downloading_update_perc, perc);
				}), System.Windows.Threading.DispatcherPriority.Send);
			}
		}

		/// <summary>
		/// Marshals to the UI thread and refreshes the panels. If a downloaded update is ready
		/// while the Help tab is visible, it offers a restart. Choosing Restart Now sets closeMode
		/// to UpdateApp and closes with DialogResult true.
		/// </summary>
		void CheckForUpdate_Complete(bool success)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			Dispatcher.BeginInvoke(new Action(() =>
			{
				InitCheckForUpdates();

				if (app.CheckForUpdate.IsAvailableUpdate && tabHelp.IsSelected)
				{
					var option = new BBDialogOptions();
					option.Owner = this;
					option.Caption = Properties.Resources.Download_complete;
					option.Text = $"{string.Format(Properties.Resources.Restart_app_to_install_updates_p, VCConst.AppNameLong)}";
					option.Button1Name = Properties.Resources.Restart_Now;
					option.Button2Name = Properties.Resources.Later;
					option.Buttons = BBMessageBoxButtons.OK_Cancel;
					if (BBDialog.Show(option) == BBDialogResult.Button1)
					{
						this.closeMode = OnSettingCloseMode.UpdateApp;
						this.DialogResult = true;
					}
				}
			}));

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Stores the counts before computing the label, since UpdateDownloadingLabel reads these
		/// fields.
		/// </summary>
		void CheckForUpdate_Progress(long current, long total)
		{
			lastUpdateProgressCurrent = current;
			lastUpdateProgressTotal = total;
			UpdateDownloadingLabel();
		}

		private void btnUpdateDownload_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Does nothing new while a download runs or an update is already ready. After
			// SetDesiredVersion, the download starts only if that call did not already make the
			// update available.
			if (!app.CheckForUpdate.IsDownloading && !app.CheckForUpdate.IsAvailableUpdate)
			{
				lastUpdateProgressCurrent = 0;
				lastUpdateProgressTotal = 0;
				app.CheckForUpdate.SetDesiredVersion(availableUpdateVersion, availableUpdateUrl);
				if (!app.CheckForUpdate.IsAvailableUpdate)
				{
					app.CheckForUpdate.StartDownloadUpdate();
				}
			}

			// Runs in every case so the panel matches the new download state.
			InitCheckForUpdates();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (!checkingForUpdate)
			{
				checkingForUpdate = true;
				// IsNewVersionAvailable fills availableUpdateVersion and availableUpdateUrl on the
				// worker thread. The continuation clears checkingForUpdate, then refreshes on the
				// UI thread and shows the up-to-date panel only after InitCheckForUpdates has
				// hidden everything, when no newer version was found.
				Task.Run(() => { return app.IsNewVersionAvailable(out availableUpdateVersion, out availableUpdateUrl); }).
					ContinueWith(task =>
					{
						checkingForUpdate = false;
						Dispatcher.BeginInvoke(new Action(() =>
						{
							InitCheckForUpdates();
							if (!task.Result)
								pnlUpdateUpToDate.Visibility = Visibility.Visible;
						}));
					});
				// Runs right after starting the task, while checkingForUpdate is true, so the
				// Checking panel appears at once.
				InitCheckForUpdates();
			}
			else
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Already doing check for update");
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnUpgrade_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.GoToUpgradeLink();
		}

		private void HyperlinkLicHelp_Click(object sender, RoutedEventArgs e)
		{
			BBUtils.NavigateWeb(MainWindow.LicenseFaqsLink);
		}

		private void IconLicHelp_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// The hyperlink handler ignores its arguments, so passing nulls is enough.
			HyperlinkLicHelp_Click(null, null);
		}

		/// <summary>
		/// The maintenance id row is hidden when there is no id. A license counts as present only
		/// when its status is Valid and it is not a trial, so a trial still shows the add-license
		/// grid.
		/// </summary>
		void UpdateLicenseUI()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.edtLicenseKey.Text = app.LicenseDetails?.LicenceInfo?.Key;

			this.edtMaintenanceId.Text = app.MaintenanceId;
			this.lblMaintenance.Visibility = string.IsNullOrEmpty(app.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;
			this.pnlMaintenance.Visibility = string.IsNullOrEmpty(app.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;

			bool hasLicense = app.LicenseStatus == RegSysLicenceStatus.Valid && !app.IsLicenseTrial;
			this.gridLicenseAdd.Visibility = !hasLicense ? Visibility.Visible : Visibility.Collapsed;
			this.gridLicenseExists.Visibility = hasLicense ? Visibility.Visible : Visibility.Collapsed;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnLicenseCopy_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			string key = app.LicenseDetails?.LicenceInfo?.Key;
			// For a company license the key is unformatted, cut to its first 12 characters and
			// formatted again before copying. A non-company key is copied as stored.
			if (app.LicenseDetails?.LicenceInfo?.IsCompany == true)
			{
				key = CDSLicense.UnformatLicenseKey(app.LicenseDetails?.LicenceInfo?.Key);
				if (key.Length > 12)
					key = CDSLicense.FormatLicenseKey(key.Substring(0, 12));
			}
			if (!BBUtils.TryCopyToClipboard(key))
				BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, VCConst.AppNameLong, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnLicenseAdd_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Add opens the license dialog with an empty key and Edit with the current one. Either
			// way, the license panel refreshes only when that dialog returns true.
			ShowLicenseDialog("");

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnLicenseEdit_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			ShowLicenseDialog(app.LicenseDetails?.LicenceInfo?.Key);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void ShowLicenseDialog(string licenseKey)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (EnterLicenseDialog.Show(this, licenseKey))
				UpdateLicenseUI();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnMaintenanceIdCopy_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (!BBUtils.TryCopyToClipboard(app.MaintenanceId))
				BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, VCConst.AppNameLong, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void HelpTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Shift-clicking the Help tab toggles DevMode on the main window.
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
				mainWindow.DevMode = !mainWindow.DevMode;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// One attachment row: Title is the displayed file name, and FilePath is the full path used
		/// for the duplicate check and the report.
		/// </summary>
		class AttachedFileItem
		{
			public string Title { get; set; }
			public string FilePath { get; set; }
		}
	}
}
