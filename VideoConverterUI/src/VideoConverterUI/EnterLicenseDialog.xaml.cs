/*
 * Takes a license key typed in or read from a file and checks it locally. If it passes, the key is
 * verified on the license server and the application's license is updated. Both entry paths go
 * through SaveLicense, which stops after the local check and shows an error, with no server call,
 * when the key is rejected. The static Show method sets the header and button text, opens the
 * dialog modally and reports whether a license was accepted, which happens only when a handler
 * sets DialogResult to true.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using VCUtils;

namespace VideoConverterUI
{
    public partial class EnterLicenseDialog : BBDialogBase
    {
        private MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        private App app = (App)Application.Current;

        public EnterLicenseDialog(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template's close button shares the cancel handler, so closing leaves
            // DialogResult unset and Show returns false.
            btnClose.Click += btnCancel_Click;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            Close();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void edtLicenseKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Empty or whitespace-only text keeps OK disabled, so such keys never reach
            // SaveLicense through the button.
            btnOk.IsEnabled = !string.IsNullOrWhiteSpace(edtLicenseKey.Text);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // On failure the dialog stays open so the user can try another key.
            if (SaveLicense(edtLicenseKey.Text, false))
                DialogResult = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private bool SaveLicense(string license, bool isLicenseFile)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The local check also yields the key to send to the server and whether it is an
            // offline license.
            bool valid = CDSLicense.CheckLicense(license, out string licenseKey, out bool isOfflineLicense);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Check license returned {0}", valid);
            if (valid)
            {
                // From here the result is the server verification outcome, not the local check.
                valid = CheckAndUpdateLicense(licenseKey, isOfflineLicense, isLicenseFile);
            }
            else
            {
                // No server data exists at this point, so null is passed in place of license data.
                CDSLicense.ShowLicenseErrorMessage(this, CDSLicense.VerifyLicenseResult.Invalid,
                   VCConst.AppNameLong, VCConst.AppNameLong, MainWindow.SupportLink, MainWindow.LicenseHelpLink, VCConst.AccountUrl, MainWindow.SalesLink, MainWindow.UpgradeLink, null, true, isLicenseFile);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", valid);
            return valid;
        }

        private bool CheckAndUpdateLicense(string licenseKey, bool isOfflineLicense, bool isLicenseFile)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            CDSLicense.VerifyLicenseResult verifyLicenseResult = CDSLicense.CheckLicenseOnServer(VCConst.CDSUrl, licenseKey, isOfflineLicense,
                VCConst.ProductNameLong, VCConst.AppVersion, VCConst.AppLangFull, out LicenceData licenceData, out ExtraLicenceDetails extraLicenceDetails);

            if (verifyLicenseResult == CDSLicense.VerifyLicenseResult.Valid)
            {
                // Offline licenses are always applied. An online key is applied only when its
                // unformatted form differs from the stored key, so re-entering the current key
                // skips the update and the thank-you message.
                if (isOfflineLicense || CDSLicense.UnformatLicenseKey(licenseKey) != CDSLicense.UnformatLicenseKey(app.LicenseDetails?.LicenceInfo?.Key))
                {
                    // Read before UpdateLicense changes the status; it picks the upgrade message
                    // over the unlocked message.
                    bool wasValid = app.LicenseStatus == RegSysLicenceStatus.Valid;
                    app.UpdateLicense(licenceData, extraLicenceDetails, true);
                    BBDialog.Show(wasValid ? string.Format(Properties.Resources.Thanks_for_upgrading_app, VCConst.AppNameLong) :
                        string.Format(Properties.Resources.Thanks_app_is_unlocked_p, VCConst.AppNameLong), VCConst.AppNameLong, BBMessageBoxButtons.OK,
                        BBMessageBoxIcon.Information, this);
                }

                // Checked after any update, so it also covers a re-entered key that skipped the
                // update branch.
                if (app.LicenseStatus == RegSysLicenceStatus.Valid)
                    app.commonSettings.MessageOnFullLicense = false;
            }
            else if (Dialogs.LicenseErrorDialog.Show(verifyLicenseResult, Dialogs.LicenseErrorDialogKind.Error) == Dialogs.LicenseErrorDialogResult.Diagnostics)
            {
                // The detailed message appears only when the user picks Diagnostics, and it
                // includes the data the server returned.
                CDSLicense.ShowLicenseErrorMessage(this, verifyLicenseResult, VCConst.AppNameLong, VCConst.AppNameLong,
                    MainWindow.SupportLink, MainWindow.LicenseHelpLink, VCConst.AccountUrl, MainWindow.SalesLink, MainWindow.UpgradeLink,
                    licenceData, true, isLicenseFile);
            }

            // The return value depends only on the server result, not on whether the update branch
            // ran.
            bool res = verifyLicenseResult == CDSLicense.VerifyLicenseResult.Valid;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        private void Run_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            OpenFileDialog prj = new OpenFileDialog();
            prj.Title = Properties.Resources.Select_license_file;
            prj.Filter = Properties.Resources.License_file_filter;
            if (prj.ShowDialog() == true)
            {
                try
                {
                    // The whole file text is treated as the key. An exception thrown here or
                    // inside SaveLicense is caught and reported as a read failure.
                    string license = File.ReadAllText(prj.FileName);
                    if (SaveLicense(license, true))
                        DialogResult = true;
                }
                catch
                {
                    BBDialog.Show(Properties.Resources.Failed_reading_file, VCConst.AppNameLong, BBMessageBoxButtons.OK,
                        BBMessageBoxIcon.Warning, this);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public static bool Show(Window owner, string licenseKey)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            EnterLicenseDialog objNotificationDialog = new EnterLicenseDialog(owner);

            // The key is used only to choose the header and button text; it is not placed in the
            // text box.
            if (!string.IsNullOrEmpty(licenseKey))
            {
                objNotificationDialog.lblHeader.Text = Properties.Resources.Enter_your_license_key;
                objNotificationDialog.btnOk.Content = Properties.Resources.OK;
            }
            else
                objNotificationDialog.lblHeader.Text = string.Format(Properties.Resources.Enter_your_license_key_to_unlock_app_p, VCConst.AppNameLong);

            // ShowDialog returns a nullable bool, so only an explicit true counts as success.
            bool res = objNotificationDialog.ShowDialog() == true;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }
    }
}
