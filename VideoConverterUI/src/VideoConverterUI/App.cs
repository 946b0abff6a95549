/*
 * Starts the WPF application as a single instance and runs a staged start-up: logging, an
 * integrity check of the bundled modules, an update check with an optional forced download,
 * license verification, loading of settings and lists, and finally the main window. A named mutex
 * enforces the single instance. A second launch posts a show message to the first instance and
 * exits, and the first instance handles that message in its thread message filter. A splash window
 * on its own STA thread reports progress and is closed before any dialog and before the main
 * window appears. After start-up, two hourly timers look for updates and refresh the license, and
 * the license status decides the trial limitations that the rest of the app queries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;
using System.Windows.Threading;

using BBLogLibraryCore;
using PrideVex;
using VCUtils;
using BBCustomControlsNew;
using VideoConverterUI.Dialogs;
using FBThirdPartyToolkit;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Net;
using Screen = System.Windows.Forms.Screen;

namespace VideoConverterUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        //---------------------------------------------------------------------
        Mutex runningMutex;
        /// <summary>
        /// Set only when the mutex was already held, so OnExit can skip stopping services this
        /// instance never started.
        /// </summary>
        bool alreadyRunning = false;

        public VCStats vcStats;
        public CrashStat crashStat;

        /// <summary>
        /// Custom thread message ids shared with another process: SHOW is sent by a second launch,
        /// and ENDSESSION is also handled in the filter below.
        /// </summary>
        const uint WM_VC_SHOW = 1125;
        const uint WM_VC_ENDSESSION = 1126;

        /// <summary>
        /// Loaded in OnStartup before the integrity check. Its AllowAlphaUpdates and
        /// AutoUpdateAllowed drive the update logic, and UpdateLicense may rewrite
        /// AllowAlphaUpdates.
        /// </summary>
        public VCCommonSettings commonSettings { get; private set; } = null;
        public VCMainSettings mainSettings { get; private set; } = null;

        /// <summary>
        /// Remains null unless start-up gets past the license check. It is loaded right before the
        /// main window is built.
        /// </summary>
        public VCConversionList conversionList { get; private set; } = null;
        public VCCompletedList completedList { get; private set; } = null;

        public bool IsAutoStarted { get; private set; } = false;

        /// <summary>
        /// Folder of the running assembly, used as the base for every relative path in the package
        /// lists below.
        /// </summary>
        public static string ExecutionFolderPath 
        { 
            get => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); 
        }


        /// <summary>
        /// The application's own modules, which must exist and carry the same product version as
        /// the running application.
        /// </summary>
        static readonly string[] packageList =
            new string[] {

                "BBCustomControlsNew.dll",
                "BBLogLibraryCore.dll",
                "BBUtils.dll",

                "VCLogServer.exe",
                "VideoLibrary.dll",
                "VCSettings.dll",
                "FBThirdPartyToolkit.dll",
                "FBStyleNew.dll",
                "VCStyle.dll",
            };
        /// <summary>
        /// Bundled third-party files, which are only checked for existence. Entries with a
        /// subfolder prefix resolve under the execution folder like the others.
        /// </summary>
        static readonly string[] packageList3rdParty =
            new string[] {

                "Newtonsoft.Json.dll",
                "MaterialDesignColors.dll",
                "MaterialDesignThemes.Wpf.dll",
                "Microsoft.Xaml.Behaviors.dll",
                "Microsoft.WindowsAPICodePack.dll",
                "Microsoft.WindowsAPICodePack.Shell.dll",

                "FFmpeg.AutoGen.dll",
                "ffmpeg59\\avcodec-59.dll",
                "ffmpeg59\\avdevice-59.dll",
                "ffmpeg59\\avfilter-8.dll",
                "ffmpeg59\\avformat-59.dll",
                "ffmpeg59\\avutil-57.dll",
                "ffmpeg59\\ffmpeg.exe",
                "ffmpeg59\\ffprobe.exe",
                "ffmpeg59\\postproc-56.dll",
                "ffmpeg59\\swresample-4.dll",
                "ffmpeg59\\swscale-6.dll",
            };

        /// <summary>
        /// Returns true only when every listed file passes its check. Otherwise it sets
        /// needReinstall when at least one file is missing. Example: all files present but one own
        /// module reports another version gives false with needReinstall false, which later selects
        /// the upgrade-incomplete message instead of the installation-incomplete one.
        /// </summary>
        bool CheckAllModules(out bool needReinstall)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            String version = BBUtils.GetApplicationVersion();
            var folder = ExecutionFolderPath;
            needReinstall = false;
            bool result = true;
            foreach (var fileName in packageList)
            {
                var filePath = Path.Combine(folder, fileName);
                var exist = File.Exists(filePath);
                // A missing file asks for a reinstall; a wrong version only for the upgrade.
                needReinstall |= !exist;
                if (exist)
                {
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    if (version != myFileVersionInfo.ProductVersion)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Incorrect version");
                        exist = false;
                    }
                }
                // Every file is checked and logged even after a failure, so the log names all
                // failing files, not just the first.
                result = result && exist;
                if (!exist)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed check '{0}'", filePath);
                }
            }
            foreach (var fileName in packageList3rdParty)
            {
                var filePath = Path.Combine(folder, fileName);
                var exist = File.Exists(filePath);
                needReinstall |= !exist;
                result = result && exist;
                if (!exist)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed check '{0}'", filePath);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Written by the splash thread and read by the main thread. It stays null when the app was
        /// autostarted, which is why every use in OnStartup checks for null.
        /// </summary>
        Splash splash = null;
        /// <summary>
        /// Creates the splash window on a separate STA thread with its own dispatcher loop, so it
        /// keeps painting while the main thread blocks on start-up work. The calling thread polls
        /// every 50 ms until the splash thread has assigned the field, so callers can use it
        /// immediately after this returns.
        /// </summary>
        void ShowSplash(SplashState state = SplashState.Init)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (IsAutoStarted)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no splash when autostarted");
                return;
            }

            // Clearing first makes the wait loop below wait for the new window rather than return
            // on a previous one.
            splash = null;
            var thread = new Thread(() =>
            {
                splash = new Splash();
                splash.SetState(state);
                splash.SetVersion(BBUtils.GetApplicationVersion());
                splash.Show();

                // Runs this thread's message loop until the dispatcher is shut down, keeping the
                // splash alive independently of the main thread.
                Dispatcher.Run();
            });
            thread.Priority = ThreadPriority.Highest;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            while (splash == null)
            {
                Thread.Sleep(50);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The whole start-up sequence runs here on the UI thread. Each failure path closes the
        /// splash before shutting down, and the main window is shown only when the integrity,
        /// update and license stages all allow it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs sea)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += CurrentDomain_DispatcherUnhandledException;

            base.OnStartup(sea);

            // WaitOne with a zero timeout does not block: false means another instance owns the
            // named mutex.
            runningMutex = new System.Threading.Mutex(false, VCUtils.VCConst.ProgramRunningMutexName);
            if (runningMutex.WaitOne(0, false) == false)
            {
                alreadyRunning = true;
                BBLog.Warning("Already running");
                // The process name is taken from the executable path of this launch, so the
                // message reaches a running instance started from an executable of the same name.
                if (false == BBUtils.SendThreadMessageToProcess(Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]), WM_VC_SHOW))
                {
                    BBLog.Warning("Failed BBUtils.SendThreadMessageToProcess to {0}", Environment.GetCommandLineArgs()[0]);
                }

                BBLog.Warning("Shutdown");
                this.Shutdown();
                BBLog.Warning("Done");
            }
            else
            {
                try
                {
                    // Explicit shutdown mode stops the application from exiting when a dialog
                    // shown during start-up closes before the main window exists. It is switched
                    // back once the main window is shown.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    // Adds the TLS versions to whatever protocols are already enabled instead of
                    // replacing them.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    crashStat = new CrashStat();

                    String version = BBUtils.GetApplicationVersion();

                    // The flag must match a command-line argument exactly. When it is present, no
                    // splash is shown, and a pending update is announced by a message box before
                    // it is installed.
                    IsAutoStarted = Environment.GetCommandLineArgs().Any(x => x == autostartFlag);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "IsAutoStarted {0}", IsAutoStarted);

                    ShowSplash();

                    BBLog.SetUnhandledExceptionHandling();
                    BBLog.StartLogger("VCLogServer.exe");
                    Mutex logServerMutex;
                    // Waits up to 50 tries of 100 ms, about five seconds, for the log server to
                    // create its mutex. The handle is disposed at once because only its existence
                    // matters. Start-up continues even if it never appears.
                    for (int remainTime = 50; !Mutex.TryOpenExisting(VCUtils.VCConst.LogServerRunningMutexName, out logServerMutex) && remainTime > 0; --remainTime)
                    {
                        Thread.Sleep(100);
                    }
                    logServerMutex?.Dispose();

                    BBLog.SetThreadName("main");
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Flashback Video Converter version {0}", version);
                    CultureInfo cul = null;
                    try
                    {
                        cul = CultureInfo.InstalledUICulture;
                    }
                    catch (Exception ex)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block on CultureInfo.InstalledUICulture");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "OS: {0} {1}, Locale: {2}, Total RAM: {3}Gb",
                        BBUtils.GetOSName(),
                        Environment.Is64BitOperatingSystem ? "x64" : "x86",
                        cul,
                        BBUtils.GetTotalPhysicalMemory() / 1024 / 1024 / 1024);

                    BBLog.Info(MethodBase.GetCurrentMethod(), ".NET versions: {0}",
                        BBUtils.GetNETVersions());

                    // The temporary folder is cleared on every start, so nothing placed there
                    // survives a restart.
                    BBUtils.TryDeleteDirectory(VCSettings.GetTempPath());

                    //load common app settings
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before VCCommonSettings.Load()");
                    commonSettings = VCCommonSettings.Load();


                    // Must run before any localized dialog is shown, including the integrity-check
                    // messages just below.
                    SetupLocalization();


                    // The splash is closed before the dialog, so the message box is not hidden
                    // behind it.
                    bool CheckModules = CheckAllModules(out bool needReinstall);
                    if (!CheckModules)
                    {
                        if (splash != null)
                        {
                            splash.di_Close();
                        }

                        if (needReinstall)
                        {
                            BBDialog.Show(String.Format(VideoConverterUI.Properties.Resources.Your_app_installation_is_incomplete_p, VCConst.AppNameLong), VCConst.AppNameLong, BBMessageBoxButtons.OK, BBMessageBoxIcon.Exclamation);
                        }
                        else
                        {
                            BBDialog.Show(String.Format(VideoConverterUI.Properties.Resources.Your_app_upgrade_is_incomplete_p, VCConst.AppNameLong), VCConst.AppNameLong, BBMessageBoxButtons.OK, BBMessageBoxIcon.Exclamation);
                        }
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Integrity check failed");
                        Current.Shutdown();
                    }
                    else
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBStyleHelper.Init()");
                        FBStyleHelper.Init();

                        if (splash != null)
                        {
                            splash.di_SetState(SplashState.CheckUpdates);
                        }

                        bool doContinue = true;
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Before check for update");
                        // The updater is created even when no update is found, because the hourly
                        // timer and StopCheckForUpdates use it later.
                        CheckForUpdate = new BBUpdate(UpdatesPath, VCConst.AppNameShort + updateFileNamePattern);
                        if (IsNewVersionAvailable(out string updateVersion, out string updateUrl))
                        {
                            // A second query, made with its third argument set to true, makes this
                            // run a forced update when the version it returns is newer than the
                            // running one.
                            bool isForcedUpdate = BBUpdate.GetLastUpdate(VCConst.AppNameShort, !commonSettings.AllowAlphaUpdates, true, out string updateVersionForced, out string updateUrlForced) &&
                                                        new Version(updateVersionForced) > new Version(version);

                            BBLog.Info(MethodBase.GetCurrentMethod(), "Found update {0}", updateVersion);
                            if(isForcedUpdate)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Force update mode (found {0})", updateVersionForced);
                            }

                            // After the desired version is set, IsAvailableUpdate decides between
                            // installing right away and the forced download below. When neither
                            // applies, start-up continues and the hourly timer can fetch the
                            // update later.
                            CheckForUpdate.SetDesiredVersion(updateVersion, updateUrl);
                            if (CheckForUpdate.IsAvailableUpdate)
                            {
                                if (splash != null)
                                {
                                    splash.di_Close();
                                }

                                if (IsAutoStarted)
                                {
                                    BBDialog.Show(String.Format(VideoConverterUI.Properties.Resources.app_needs_to_install_an_update_p, VCConst.AppNameLong), VCConst.AppNameLong, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                                }
                                // A successful install ends this start-up. If the install fails,
                                // the app continues into the license check.
                                if (InstallUpdate())
                                    doContinue = false;                                
                            }
                            else if (isForcedUpdate)
                            {
                                if (splash != null)
                                {
                                    splash.di_Close();
                                }

                                BBUpdate bbUpdate = CheckForUpdate;
                                bool isDownloaded = false;
                                // Repeats the download until it completes with an installable
                                // update, the user cancels the progress dialog, or the user picks
                                // Cancel in the retry prompt.
                                while (!isDownloaded)
                                {
                                    var progressDlgOptions = new BBProgressDialogOptions()
                                    {
                                        Caption = VCConst.AppNameLong,
                                        Text = VideoConverterUI.Properties.Resources.Downloading_update,
                                        Topmost = true,
                                    };
                                    BBProgressDialog progressDlg = BBProgressDialog.Create(progressDlgOptions);

                                    isDownloaded = progressDlg.ShowWithAsyncTask((dlg, prm) =>
                                    {
                                        bool res = true;
                                        // Called with byte counts while the download runs. A
                                        // cancel request is latched into res, and the dialog
                                        // update or the stop request is posted to the UI
                                        // dispatcher at Send priority.
                                        BBUpdate.ProgressHandler OnBBUpdateProgress = (long current, long total) =>
                                        {
                                            if (dlg.CancelToken.IsCancellationRequested)
                                                res = false;
                                            Dispatcher.BeginInvoke((Action)(() =>
                                            {
                                                if (res)
                                                {
                                                    progressDlg.Maximum = total;
                                                    progressDlg.Progress = current;
                                                }
                                                else
                                                {
                                                    // Stopping the download releases
                                                    // WaitDownloadUpdateFinish below, so the task can
                                                    // return false.
                                                    bbUpdate.StopDownloadUpdate();
                                                }
                                            }), DispatcherPriority.Send);
                                        };

                                        bbUpdate.Progress += OnBBUpdateProgress;
                                        bbUpdate.StartDownloadUpdate();
                                        bbUpdate.WaitDownloadUpdateFinish();
                                        // The handler is detached so that a retry attaches a fresh
                                        // handler to the same updater instead of adding a second
                                        // one.
                                        bbUpdate.Progress -= OnBBUpdateProgress;

                                        return res;
                                    }, null);

                                    // A finished download that still leaves no installable update
                                    // counts as a failure and offers a retry.
                                    if (!isDownloaded || (!bbUpdate.IsAvailableUpdate))
                                    {
                                        isDownloaded = false;
                                        if (progressDlg.CancelToken.IsCancellationRequested ||
                                            (BBDialogResult.Cancel == BBDialog.Show(VideoConverterUI.Properties.Resources.Failed_downloading_update, VCConst.AppNameLong, BBMessageBoxButtons.RetryCancel, BBMessageBoxIcon.Exclamation)))
                                            break;
                                    }
                                }

                                if (isDownloaded)
                                {
                                    InstallUpdate();
                                }
                                // A forced update never reaches the main window, even if the
                                // download was abandoned, so the user cannot keep running the
                                // outdated version.
                                doContinue = false;
                            }
                        }
                        else
                        {
                            // With no newer version available, leftovers in the updates folder are
                            // removed.
                            BBUpdate.CleanDownloads(UpdatesPath);
                        }

                        if (splash != null)
                        {
                            splash.di_SetState(SplashState.CheckLicense);
                        }

                        //check license                        
                        if (doContinue && !CheckLicense())
                        {
                            doContinue = false;
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Invalid license, exit");
                        }                        

                        if (doContinue)
                        {
                            // Trial and past-due licenses get a startup notice. The splash is
                            // hidden meanwhile so the notice is not covered by it.
                            if (IsLicenseTrial || IsLicensePastDue)
                            {
                                if (splash != null)
                                {
                                    splash.di_Visible(false);
                                }

                                LicenseErrorDialog.Show(CDSLicense.VerifyLicenseResult.Valid, LicenseErrorDialogKind.Startup);

                                if (splash != null)
                                {
                                    splash.di_Visible(true);
                                }
                            }

                            BBLog.Info(MethodBase.GetCurrentMethod(), "Before new VCStats()");
                            // Statistics are created only after a valid license, and the app-run
                            // usage entry is recorded once the lists have loaded.
                            vcStats = new VCStats();

                            if (splash != null)
                            {
                                splash.di_SetState(SplashState.Load);
                            }

                            //load app settings

                            BBLog.Info(MethodBase.GetCurrentMethod(), "Before VCMainSettings.Load()");
                            mainSettings = VCMainSettings.Load();

                            //load settings

                            BBLog.Info(MethodBase.GetCurrentMethod(), "Before VCConversionList.Load()");
                            conversionList = VCConversionList.Load();

                            //load active jobs
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Before VCCompletedList.Load()");
                            completedList = VCCompletedList.Load();

                            vcStats.AddUsageStat(UsageStatAction.AppRun, "");

                            BBLog.Info(MethodBase.GetCurrentMethod(), "Monitors list");
                            // Logs every monitor with its bounds, working area and scale, which
                            // helps when reading logs about window placement.
                            foreach (Screen scr in Screen.AllScreens)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Device name: {0}, Friendly name: {1}, Bounds: {2}, Type: {3}, Working area: {4}, Extra scale: {5}, Primary: {6}"
                                    , scr.DeviceName 
                                    , ScreenInterrogatory.DeviceFriendlyName(scr)
                                    , scr.Bounds
                                    , scr.GetType()
                                    , scr.WorkingArea
                                    , ScreenInterrogatory.GetScale(scr)
                                    , scr.Primary
                                    );
                            }

                            if (splash != null)
                            {
                                splash.di_SetState(SplashState.Done);
                            }
                            // The window is constructed before the splash closes, so the splash
                            // stays visible during construction.
                            MainWindow wnd = new MainWindow();
                            if (splash != null)
                            {
                                splash.di_Close();
                            }
                            MainWindow = wnd;
                            MainWindow.Show();

                            // Update polling starts only when the common settings allow automatic
                            // updates. License polling always starts.
                            if (commonSettings.AutoUpdateAllowed)
                            {
                                StartCheckForUpdates();
                            }

                            StartLicenseCheck();

                            // From here on, closing the main window ends the application.
                            ShutdownMode = ShutdownMode.OnMainWindowClose;

                            // Subscribed last, so a show request from another launch is only
                            // handled once a main window exists to show.
                            ComponentDispatcher.ThreadFilterMessage += new ThreadMessageEventHandler(ComponentDispatcher_ThreadFilterMessage);
                        }
                        else
                        {
                            if (splash != null)
                            {
                                splash.di_Close();
                            }
                            Shutdown();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any start-up exception is logged with its inner exception, reported as fatal
                    // to the logger, and ends the app after closing the splash.
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exception occured: {0}", ex.Message);
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exception stack: {0}", ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exception original: {0}", ex.InnerException.Message);
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exception original stack: {0}", ex.InnerException.StackTrace);
                    }
                    BBLog.Notify(BBLogNotify.FatalError);

                    if (splash != null)
                    {
                        splash.di_Close();
                    }
                    Shutdown();
                }
            }
        }

        /// <summary>
        /// Receives thread messages posted to the UI thread, which is how another launch or process
        /// reaches this instance. handled is never set, so normal processing of the message
        /// continues.
        /// </summary>
        private void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            if ((msg.message == WM_VC_SHOW) || (msg.message == WM_VC_ENDSESSION))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Message {0}", msg.message);
            }
            if (msg.message == WM_VC_SHOW)
            {
                (MainWindow as MainWindow).ShowFromTray();
            }
            if (msg.message == WM_VC_ENDSESSION)
            {
                EndSession();
            }
        }

        /// <summary>
        /// Only logs. The cast assumes the thrown object is an Exception, and the inner exception
        /// is logged one level deep.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledExceptionEvent: {0}", e.ToString());
            BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException: {0}", ((Exception)e.ExceptionObject).Message);
            BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException stack: {0}", ((Exception)e.ExceptionObject).StackTrace);
            Exception ex = ((Exception)e.ExceptionObject).InnerException;
            if (ex != null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException original: {0}", ex.Message);
                BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException original stack: {0}", ex.StackTrace);
            }
        }
        /// <summary>
        /// Logs dispatcher exceptions without setting Handled, so WPF's default handling of the
        /// exception still applies.
        /// </summary>
        private void CurrentDomain_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherExceptionEvent: {0}", e.ToString());
            BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException: {0}", e.Exception.Message);
            BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException stack: {0}", e.Exception.StackTrace);
            Exception ex = e.Exception.InnerException;
            if (ex != null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException original: {0}", ex.Message);
                BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException original stack: {0}", ex.StackTrace);
            }
        }

        //---------------------------------------------------------------------
        public bool SessionEnded { get; private set; } = false;

        /// <summary>
        /// SessionEnded is set before closing, so it is already true while the main window closes.
        /// The window is closed only when it really is the application's MainWindow type.
        /// </summary>
        void EndSession()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            SessionEnded = true;
            if (MainWindow != null)
            {
                if (MainWindow is MainWindow)
                {
                    MainWindow.Close();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs when the OS session ends, taking the same path as the ENDSESSION thread message.
        /// </summary>
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            base.OnSessionEnding(e);
            EndSession();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        OnSettingCloseMode settingsCloseMode;
        //---------------------------------------------------------------------
        internal bool ProcessOnSettingsClose(OnSettingCloseMode closeMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, closeMode: {0}", closeMode);

            settingsCloseMode = closeMode;
            switch (settingsCloseMode)
            {
                case OnSettingCloseMode.RestartApp:
                    Restart();
                    break;

                case OnSettingCloseMode.UpdateApp:
                    (MainWindow as MainWindow).ExitApplication();
                    break;
            }            

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return (settingsCloseMode != OnSettingCloseMode.Nothing);
        }

        //---------------------------------------------------------------------
        protected override void OnExit(ExitEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            runningMutex.Dispose();
            if (!alreadyRunning)
            {
                StopCheckForUpdates();
                BBLog.StopServerAndWaitForExit();
            }

            base.OnExit(e);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The update file name is the short app name followed by this pattern, whose {0}
        /// placeholder is filled in by the updater.
        /// </summary>
        const string autostartFlag = "/autostart";
        public BBUpdate CheckForUpdate { get; private set; }
        const string updateFileNamePattern = "_v{0}.exe";

        /// <summary>
        /// True only when the newest published version, with alpha builds included only if common
        /// settings allow them, is newer than the running version. Otherwise both outputs are reset
        /// to null. Version parsing is numeric, so 1.10 counts as newer than 1.9.
        /// </summary>
        internal bool IsNewVersionAvailable(out string updateVersion, out string updateUrl)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool res = BBUpdate.GetLastUpdate(VCConst.AppNameShort, !commonSettings.AllowAlphaUpdates, false, out updateVersion, out updateUrl) &&
                       (new Version(updateVersion) > new Version(BBUtils.GetApplicationVersion()));

            if (!res)
            {
                updateVersion = null;
                updateUrl = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Updates folder inside the custom data path. Its contents are removed at start-up when no
        /// newer version exists.
        /// </summary>
        public string UpdatesPath { get => Path.Combine(VCSettings.GetCustomDataPath(), VCConst.UpdatesFolder); }

        //---------------------------------------------------------------------
        Timer checkForUpdatesTimer = null;
        /// <summary>
        /// Polls once immediately (due time 0) and then every 3,600,000 ms, one hour, on a
        /// thread-pool thread. It expects CheckForUpdate to exist, which OnStartup guarantees
        /// before calling it. A second call while running is ignored.
        /// </summary>
        internal void StartCheckForUpdates()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (null != checkForUpdatesTimer)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already started");
                return;
            }

            int period = 3600 * 1000;
            checkForUpdatesTimer = new Timer(_ =>
            {
                // Does nothing while a download is in progress. It starts a background download
                // only when the newer version is not yet available locally, and leaves installing
                // to another caller.
                if (!CheckForUpdate.IsDownloading && IsNewVersionAvailable(out string updateVersion, out string updateUrl))
                {
                    BBLog.Info("CheckForUpdatesTimer new version is available {0}", updateVersion);
                    CheckForUpdate.SetDesiredVersion(updateVersion, updateUrl);
                    if (!CheckForUpdate.IsAvailableUpdate)
                    {
                        CheckForUpdate.StartDownloadUpdate();
                    }
                }
            }, null, 0, period);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Safe to call more than once: the timer is disposed and set to null, and any running
        /// download is stopped.
        /// </summary>
        internal void StopCheckForUpdates()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (null != checkForUpdatesTimer)
            {
                checkForUpdatesTimer.Dispose();
                checkForUpdatesTimer = null;
            }
            if (null != CheckForUpdate)
            {
                CheckForUpdate.StopDownloadUpdate();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Passes a fixed installer argument string and returns the updater's result. In OnStartup
        /// a true result stops start-up.
        /// </summary>
        internal bool InstallUpdate()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool res = CheckForUpdate.InstallUpdate("SIMPLIFIED_UI=yes");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        //---------------------------------------------------------------------
        CultureInfo defaultCultureInfo = null;
        /// <summary>
        /// Captures the UI culture only on the first call. Later calls, such as from Restart, keep
        /// the first value.
        /// </summary>
        internal void SetupLocalization()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            CultureInfo ci = Thread.CurrentThread.CurrentUICulture;

            if (defaultCultureInfo == null)
            {
                defaultCultureInfo = ci;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds the main window inside the running process. Autostart is cleared so ShowSplash
        /// always creates a splash here, which is why splash is used below without a null check.
        /// Explicit shutdown mode keeps the old window's exit from ending the application.
        /// </summary>
        internal void Restart()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            IsAutoStarted = false;

            ShowSplash(SplashState.Load);

            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            (MainWindow as MainWindow).ExitApplication();

            SetupLocalization();

            //show new main window
            splash.di_SetState(SplashState.Done);
            MainWindow = new MainWindow();
            splash.di_Close();

            MainWindow.Show();

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        //---------------------------------------------------------------------
        #region License

        CDSLicense.VerifyLicenseResult VerifyLicense()
        {
            // With no license details, this returns Missing and resets the status to Unknown. The
            // status is assigned in every case, which rebuilds the limitation set.
            CDSLicense.VerifyLicenseResult res = CDSLicense.VerifyLicenseResult.Missing;
            RegSysLicenceStatus status = RegSysLicenceStatus.Unknown;
            if (LicenseDetails != null)
            {
                res = CDSLicense.VerifyLicense(LicenseDetails, VCConst.ProductNameLong, VCConst.AppVersion, VCConst.AppLangFull, out status);
            }
            LicenseStatus = status;
            return res;
        }

        /// <summary>
        /// Fetches current license details for the key from the license server, blocking on a
        /// thread-pool task. A null reply changes nothing. A reply with a nonzero Result passes
        /// null on, which deletes the saved license file. An empty key returns at once.
        /// </summary>
        void UpdateLicense(string licenseKey, bool updateUI)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (string.IsNullOrEmpty(licenseKey))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, empty license key");
                return;
            }

            LicenceDetailsResult licenseResult = Task.Run(() =>
            {
                using (CDSRestClient client = new CDSRestClient(VCConst.CDSUrl))
                {
                    return client.GetLicenseDetails(licenseKey);
                }
            }).Result;

            if (licenseResult != null)
            {
                LicenceData licData = null;

                if (licenseResult.Result == 0)
                {
                    licData = licenseResult.ProductLicence;
                }
                UpdateLicense(licData, licenseResult.ExtraDetails, updateUI);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Persists the license or deletes the saved file, and syncs the alpha-update setting: it
        /// is taken from extra details when present, kept when they are absent, and forced off
        /// without a license. Only when updateUI is true are the in-memory details replaced and
        /// re-verified. The hourly timer passes false, so it only touches the file and the setting.
        /// </summary>
        internal void UpdateLicense(LicenceData ld, ExtraLicenceDetails extraDetails, bool updateUI)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool needUpdateUI = false;
            bool isAlphaUpdateAllowed = commonSettings.AllowAlphaUpdates;

            if (ld != null)
            {
                CDSLicense.SaveLicense(ld, VCSettings.GetLicenseFilePath());
                if (updateUI)
                {
                    LicenseDetails = ld;
                }

                if (extraDetails != null)
                {
                    isAlphaUpdateAllowed = extraDetails.AllowAlphaUpdates;
                }
            }
            else
            {
                if (updateUI)
                {
                    LicenseDetails = null;
                }
                isAlphaUpdateAllowed = false;

                CDSLicense.DeleteLicense(VCSettings.GetLicenseFilePath());
            }

            // Assigned only on a real change, so an unchanged value is never written back.
            if (commonSettings.AllowAlphaUpdates != isAlphaUpdateAllowed)
            {
                commonSettings.AllowAlphaUpdates = isAlphaUpdateAllowed;
            }

            if (updateUI)
            {
                var oldStatus = LicenseStatus;
                VerifyLicense();
                // The UI is refreshed only if verification changed the status and a main window
                // already exists. The refresh is posted to the dispatcher so the window is updated
                // on its own thread.
                needUpdateUI = oldStatus != LicenseStatus && MainWindow is MainWindow;
            }

            if (needUpdateUI)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    MainWindow wnd = MainWindow as MainWindow;
                    if (wnd != null)
                    {
                        wnd.UpdateLicenseState();
                    }
                }), DispatcherPriority.Send);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal bool IsLicensePastDue
        {
            get => LicenseDetails != null 
                   && LicenseDetails.LicenceInfo.Status.ToUpper(CultureInfo.InvariantCulture) == "PASTDUE";
        }

        /// <summary>
        /// The expiry date moved back by the grace period. Example: a grace period of 14 gives a
        /// date 14 days before expiry. With no license details it is yesterday.
        /// </summary>
        internal DateTime LicensePastDueDate 
        { 
            get => LicenseDetails != null
                        ? LicenseExpireDate.AddDays(-LicenseDetails.LicenceInfo.GracePeriod)
                        : DateTime.Now.AddDays(-1);  
        }

        internal bool IsLicenseValidBeta { get => LicenseStatus == RegSysLicenceStatus.ValidBeta; }

        /// <summary>
        /// Three guest status values all count as guest.
        /// </summary>
        internal bool IsLicenseGuest
        {
            get => LicenseStatus == RegSysLicenceStatus.ValidGuest ||
                   LicenseStatus == RegSysLicenceStatus.ValidGuest2 ||
                   LicenseStatus == RegSysLicenceStatus.ValidGuest3;
        }

        /// <summary>
        /// A Mode of TRIAL, compared case-insensitively, counts as trial only for licenses that are
        /// neither guest nor valid beta. It is false when any link in the chain is null.
        /// </summary>
        internal bool IsLicenseTrial
        {
            get => !IsLicenseGuest 
                   && !IsLicenseValidBeta 
                   && (LicenseDetails?.LicenceInfo?.Mode?.ToUpper(CultureInfo.InvariantCulture) == "TRIAL");
        }

        internal DateTime LicenseExpireDate
        {
            // A null license or an unparseable or default ExpiredOn date gives yesterday, so the
            // license reads as expired. NEVER gives DateTime.MaxValue.
            get
            {
                if (LicenseDetails == null)
                {
                    return DateTime.Now.AddDays(-1);
                }

                DateTime expireDate = DateTime.MaxValue;
                if (LicenseDetails.LicenceInfo.ExpiredOn.ToUpper() != "NEVER")
                {
                    if ((false == DateTime.TryParse(LicenseDetails.LicenceInfo.ExpiredOn
                                                   , CultureInfo.InvariantCulture
                                                   , DateTimeStyles.None
                                                   , out expireDate)) 
                        || (expireDate == default(DateTime)))
                    {
                        BBLog.Warning(MethodBase.GetCurrentMethod(), "Incorrect license expired on: {0}", LicenseDetails.LicenceInfo.ExpiredOn);

                        expireDate = DateTime.Now.AddDays(-1);
                    }
                }
                return expireDate;
            }
        }

        /// <summary>
        /// Whole days from today to expiry, truncated and clamped at zero. Example: 10.5 days ahead
        /// gives 10, and any past date gives 0. For a never-expiring license, MaxValue still yields
        /// a day count that fits in an int.
        /// </summary>
        internal int LicenseExpireDaysRemain { get => Math.Max(0, (int)(LicenseExpireDate - DateTime.Today).TotalDays); }

        internal bool IsLicenseExpired { get => LicenseStatus == RegSysLicenceStatus.Expired; }

        /// <summary>
        /// Rebuilt by every LicenseStatus assignment and read by IsLicenseLimitedFor.
        /// </summary>
        HashSet<VCLimitation> _LicenseLimitations = new HashSet<VCLimitation>();
        internal bool IsLicenseLimitedFor(VCLimitation limit)
        {
            return _LicenseLimitations.Contains(limit);
        }

        /// <summary>
        /// Key of the first linked license whose product name is MAINTENANCE PLAN, matched
        /// case-insensitively. It is null without details, links or a match.
        /// </summary>
        internal string MaintenanceId
        {
            get => LicenseDetails?.LinkedLicences?.Where(x => x.Product.Name.ToUpper() == "MAINTENANCE PLAN")
                                                  .Select(x => x.Licence.Key)
                                                  .FirstOrDefault();
        }

        internal LicenceData LicenseDetails { get; private set; } = null;

        RegSysLicenceStatus _LicenseStatus = RegSysLicenceStatus.Unknown;
        /// <summary>
        /// The setter clears the limitations and adds the trial limits when IsLicenseTrial holds.
        /// Because that check reads LicenseDetails, the details must be assigned before the status
        /// for the limits to be correct.
        /// </summary>
        public RegSysLicenceStatus LicenseStatus
        {
            get => _LicenseStatus;
            private set
            {
                _LicenseStatus = value;
                _LicenseLimitations.Clear();
                if (IsLicenseTrial)
                {
                    _LicenseLimitations.Add(VCLimitation.OneThirdConversion);
                    _LicenseLimitations.Add(VCLimitation.FBWatermark);
                }
            }
        }

        /// <summary>
        /// Loops until the license is valid or the user stops retrying. Each pass reloads the saved
        /// file, refreshes it from the server and verifies it. Only when no license exists at all
        /// does it request a guest license, and a null reply to that request becomes
        /// ConnectionProblem. Diagnostics and any result other than Retry end the loop with an
        /// invalid result.
        /// </summary>
        bool CheckLicense()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            CDSLicense.VerifyLicenseResult res;
            while (true)
            {
                LicenseDetails = CDSLicense.LoadLicense(VCSettings.GetLicenseFilePath());
                UpdateLicense(LicenseDetails?.LicenceInfo?.Key, true);

                res = VerifyLicense();

                if ((res != CDSLicense.VerifyLicenseResult.Valid) && LicenseDetails == null)
                {
                    //request new guest license
                    GuestLicenceResult guestResult = Task.Run(() =>
                    {
                        using (CDSRestClient client = new CDSRestClient(VCConst.CDSUrl))
                        {
                            return client.CreateGuestLicense(VCConst.ProductNameShort);
                        }
                    }).Result;

                    if (guestResult != null)
                    {
                        // A nonzero Result leaves res as the failed verification, so the error
                        // dialog below shows that reason.
                        if (guestResult.Result == 0)
                        {
                            UpdateLicense(guestResult.LicenceKey, true);
                            res = VerifyLicense();
                        }
                    }
                    else
                    {
                        res = CDSLicense.VerifyLicenseResult.ConnectionProblem;
                    }
                }

                if (res == CDSLicense.VerifyLicenseResult.Valid)
                {
                    break;
                }

                // Closed before the error dialog so the dialog is not hidden behind it. Later
                // stages still call di_ methods through the non-null field.
                if (splash != null)
                {
                    splash.di_Close();
                }

                var result = LicenseErrorDialog.Show(res, LicenseErrorDialogKind.Error);
                if (result == LicenseErrorDialogResult.Diagnostics)
                {
                    CDSLicense.ShowLicenseErrorMessage(null
                        , res
                        , VCConst.AppNameLong
                        , VCConst.AppNameLong
                        , VideoConverterUI.MainWindow.SupportLink
                        , VideoConverterUI.MainWindow.LicenseHelpLink
                        , VCConst.AccountUrl
                        , VideoConverterUI.MainWindow.SalesLink
                        , VideoConverterUI.MainWindow.UpgradeLink
                        , LicenseDetails
                        , false
                        , false);

                    break;
                }
                if (LicenseErrorDialogResult.Retry != result)
                {
                    break;
                }
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Retry checking license again");
            };

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", (res == CDSLicense.VerifyLicenseResult.Valid));
            return (res == CDSLicense.VerifyLicenseResult.Valid);
        }

        Timer licenseCheckTimer = null;
        /// <summary>
        /// Unlike update polling, the first refresh runs one hour after start (due time equals
        /// period) and then hourly. It passes false for updateUI, so the loaded license and its
        /// status stay unchanged until the next verification with UI updates.
        /// </summary>
        private void StartLicenseCheck()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (null != licenseCheckTimer)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already started");
                return;
            }

            int period = 3600 * 1000;
            licenseCheckTimer = new Timer(_ =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Update license on timer");
                UpdateLicense(LicenseDetails?.LicenceInfo?.Key, false);
            }, null, period, period);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion
    }
}
