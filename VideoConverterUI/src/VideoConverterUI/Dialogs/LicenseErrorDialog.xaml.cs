/*
 * Shows a modal licence problem dialog whose panel is picked by Mode, and returns what the user
 * chose. The static Show method maps a licence check result and the calling step to a Mode, opens
 * the dialog and, once it closes, returns its Result. The buttons set Result before closing with
 * DialogResult true; any other close lets the Closed handler derive Result from Mode. The
 * constructor fills label texts from the App's licence data, so the App must hold those values
 * before a dialog is built.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VideoConverterUI.Dialogs
{
    /// <summary>
    /// Interaction logic for LicenseErrorDialog.xaml
    /// </summary>
    public partial class LicenseErrorDialog : BBDialogBase
    {
        /// <summary>
        /// Mode defaults to SubscriptionExpired, so a dialog shown without setting Mode shows the
        /// expired panel.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(LicenseErrorDialogMode), typeof(LicenseErrorDialog), new PropertyMetadata(LicenseErrorDialogMode.SubscriptionExpired));
        /// <summary>
        /// Set in the constructor from the App's remaining licence days and used to pick the header
        /// text.
        /// </summary>
        public static readonly DependencyProperty ExpireDaysRemainProperty = DependencyProperty.Register("ExpireDaysRemain", typeof(Int32), typeof(LicenseErrorDialog));
        /// <summary>
        /// Set by the Continue or Enter License handler, or on close from Mode, and read by Show
        /// after ShowDialog returns.
        /// </summary>
        public LicenseErrorDialogResult Result { get; private set; }

        public LicenseErrorDialogMode Mode { get { return (LicenseErrorDialogMode)GetValue(ModeProperty); } set { SetValue(ModeProperty, value); } }
        public Int32 ExpireDaysRemain { get { return (Int32)GetValue(ExpireDaysRemainProperty); } set { SetValue(ExpireDaysRemainProperty, value); } }
        /// <summary>
        /// Captured when the dialog is built; the cast requires Application.Current to be the App
        /// type.
        /// </summary>
        App app = (App)Application.Current;

        public LicenseErrorDialog()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            InitializeComponent();

            Topmost = true;

            lblUpgradeToUse.Text = String.Format(Properties.Resources.Upgrade_to_use_p_and_c, VCUtils.VCConst.AppNameLong);
            lblClickGoProToBuy.Text = String.Format(Properties.Resources.Upgrade_today_and_keep_these_pro_features_p, VCUtils.VCConst.AppNameLong);
            lblSubscriptionPastDueDateText.Text = String.Format(Properties.Resources.Subscription_past_due_date_warning_p, VCUtils.VCConst.AppNameLong, app.LicensePastDueDate.ToString("dd MMM yyyy"));
            lblAbusedRepeatText.Text = String.Format(Properties.Resources.Since_youve_just_completed_a_free_trial_p, VCUtils.VCConst.AppNameLong);

            ExpireDaysRemain = app.LicenseExpireDaysRemain;
            // At exactly one day both labels keep their XAML text; for 0 the header reads less
            // than one day, and for any other count, e.g. 5 or a negative value, the count is
            // formatted into the header.
            if (ExpireDaysRemain != 1)
            {
                lblTryDaysRemain.Text = Properties.Resources.days_left_in_your_free_trial;
                if(ExpireDaysRemain == 0)
                {
                    lblSubscriptionPastDueDateHeader.Text = Properties.Resources.Less_than_one_day_remaining;
                }
                else
                {
                    lblSubscriptionPastDueDateHeader.Text = String.Format(Properties.Resources.p_days_remaining, ExpireDaysRemain);
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Setting DialogResult closes the modal dialog; Result is then chosen in the Closed
            // handler, as DialogResult is false.
            btnClose.Click += (sender, e) => { DialogResult = false; };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // A true DialogResult means a button handler already set Result. Otherwise the expired
            // subscription panel lets the user go on with Continue, and every other mode gives
            // Exit.
            if (DialogResult == null || DialogResult == false)
            {
                if (Mode == LicenseErrorDialogMode.SubscriptionExpired)
                {
                    Result = LicenseErrorDialogResult.Continue;
                }
                else
                {
                    Result = LicenseErrorDialogResult.Exit;
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnGoPro_Click(object sender, RoutedEventArgs e)
        {
            // Opens the upgrade link without closing the dialog or changing Result.
            MainWindow.GoToUpgradeLink();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Result = LicenseErrorDialogResult.Continue;
            DialogResult = true;
        }

        private void btnEnterLicense_Click(object sender, RoutedEventArgs e)
        {
            // Only a true return from the licence entry dialog closes this one with Retry;
            // otherwise it stays open.
            if (EnterLicenseDialog.Show(this, ""))
            {
                Result = LicenseErrorDialogResult.Retry;
                DialogResult = true;
            }
        }

        internal static LicenseErrorDialogResult Show(CDSLicense.VerifyLicenseResult verifyRes, LicenseErrorDialogKind kind)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            App app = (App)Application.Current;

            // Stays Unhandled when no branch picks a mode for a valid licence; an error with no
            // mode gives Diagnostics, for the caller's error message. No dialog is shown then.
            LicenseErrorDialogResult result = LicenseErrorDialogResult.Unhandled;

            LicenseErrorDialogMode? dialogMode = null;
            // A trial licence in force gets the panel of the step that shows it: the start, a
            // conversion or a merge.
            if (verifyRes == CDSLicense.VerifyLicenseResult.Valid && app.IsLicenseTrial)
            {
                // Any other kind, such as Error, leaves dialogMode null, so a valid trial returns
                // Unhandled with no dialog.
                if (kind == LicenseErrorDialogKind.Startup)
                {
                    dialogMode = LicenseErrorDialogMode.TrialLeft;
                }
                else if (kind == LicenseErrorDialogKind.Convert)
                {
                    dialogMode = LicenseErrorDialogMode.TrialConvert;
                }
                else if (kind == LicenseErrorDialogKind.Merge)
                {
                    dialogMode = LicenseErrorDialogMode.TrialMerge;
                }
            }
            else if ((verifyRes == CDSLicense.VerifyLicenseResult.Expired && !app.IsLicenseTrial) ||
                ((verifyRes == CDSLicense.VerifyLicenseResult.Abused ||
                verifyRes == CDSLicense.VerifyLicenseResult.AbusedRepeat) && app.IsLicenseTrial))
            {
                // Reached for an expired paid licence, or for a trial flagged Abused or
                // AbusedRepeat; a trial with Abused gets the TrialExpired panel.
                if (app.IsLicenseTrial)
                {
                    if (verifyRes == CDSLicense.VerifyLicenseResult.AbusedRepeat)
                    {
                        dialogMode = LicenseErrorDialogMode.AbusedRepeat;
                    }
                    else
                    {
                        dialogMode = LicenseErrorDialogMode.TrialExpired;
                    }
                }
                else
                {
                    dialogMode = LicenseErrorDialogMode.SubscriptionExpired;
                }
            }
            else if (app.IsLicensePastDue)
            {
                dialogMode = LicenseErrorDialogMode.SubscriptionPastDueDate;
            }
            if (dialogMode != null)
            {
                LicenseErrorDialog ld = new LicenseErrorDialog();
                // For the Error kind the base options are also made topmost, beside the window's
                // own Topmost set in the constructor.
                if(kind == LicenseErrorDialogKind.Error)
                {
                    ld.BaseOptions.Topmost = true;
                }
                // Mode must be set before ShowDialog, as the Closed handler reads it to choose
                // Result.
                ld.Mode = (LicenseErrorDialogMode)dialogMode;
                ld.ShowDialog();
                // ShowDialog blocks until the dialog closes, so Result is final here.
                result = ld.Result;
            }
            else if (verifyRes != CDSLicense.VerifyLicenseResult.Valid)
            {
                result = LicenseErrorDialogResult.Diagnostics;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
    }
}
