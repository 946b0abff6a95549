/*
 * Runs as a single-instance background process that reads log messages, watches for connected
 * clients and, on request, zips recent log sessions, settings files and an install-folder listing
 * into a temp archive and uploads it as a support report. OnStartup takes a named mutex, starts
 * log reading, subscribes to state changes and starts a two-second timer that notifies ServerStop
 * once no clients remain. BBLog_StateChanged moves every state change onto the dispatcher.
 * ReadThreadExited shuts the app down, while SendReport may show a dialog and then calls SendLog,
 * which builds the archive through PrepareLogFile and starts an upload whose progress, completion
 * and error callbacks also return to the dispatcher. The flags bSendingReport, bUIActive and
 * threadExitReceived tie these paths together, so shutdown waits until a non-silent report has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Reflection;
using Newtonsoft.Json;
using BBLogLibraryCore;
using System.IO;
using System.Text;
using PrideVex;
using BBCustomControlsNew;
using System.IO.Compression;
using FBThirdPartyToolkit;
using VCUtils;

namespace VCLogServer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static public string ExecutionFolderPath
        {
            get { return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// Named mutex that keeps a single instance running; it is created in OnStartup and
        /// disposed in OnExit.
        /// </summary>
        private Mutex runningMutex;
        /// <summary>
        /// Cancelled when the read thread exits. Its token drives any upload that has no progress
        /// dialog to supply its own token.
        /// </summary>
        private CancellationTokenSource globalCancelToken = new CancellationTokenSource();
        /// <summary>
        /// Set at the start of the startup try block. While it is true the timer checks clients;
        /// otherwise the timer shuts the app down.
        /// </summary>
        private bool serverSet;

        private Timer timer;
        private BBLog bbLog;
        private BBSendLogParams sendLogParams = new BBSendLogParams();
        /// <summary>
        /// True while a non-silent report is in its dialog or uploading. It blocks new report
        /// requests, pauses the timer's client check and defers shutdown.
        /// </summary>
        private bool bSendingReport = false;
        /// <summary>
        /// True while report handling or a result message box runs on the dispatcher, so the timer
        /// skips its client check meanwhile.
        /// </summary>
        private bool bUIActive = false;
        private string logPath;
        private BBProgressDialog progressDlg = null;
        SendReportWindow sendReportWindow = null;
        /// <summary>
        /// Set once ReadThreadExited arrives. The report completion paths read it to shut down
        /// after they finish.
        /// </summary>
        bool threadExitReceived = false;
        /// <summary>
        /// Makes ServerStop get notified only once, because the timer keeps firing after the
        /// clients are gone.
        /// </summary>
        bool scheduledServerStop = false;

        public App()
        {
            PrideVex.BBUtils.SetProcessShutdownParameters(100, 0);
            // With explicit mode, closing the report window or a dialog does not end the process;
            // it ends only through the Shutdown calls in this class.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            //initialize logging API in server mode
            BBLog.InitServer();

            //check for running mutex - only one instance must run at any time
            //get command line argument - "/r" (RunAfterInstall)
            bool bRunAfterInstall = false;
            // Index 0 is the program path, so scanning starts at 1. The ToLower comparison makes
            // "/R" match as well.
            for (int i = 1; i < Environment.GetCommandLineArgs().Length; i++)
            {
                if (Environment.GetCommandLineArgs()[i].ToLower() == "/r")
                    bRunAfterInstall = true;
            }

            //force TLS v1.0, v1.1, v1.2
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            runningMutex = new Mutex(false, VCUtils.VCConst.LogServerRunningMutexName);
            // A zero timeout returns at once. False means another instance already owns the mutex,
            // so this one must not start.
            if (!runningMutex.WaitOne(0, false))
            {
                if (bRunAfterInstall)
                    BBLog.Notify(BBLogNotify.Refresh);   //this will start the gui again so it can show the "installed successfully" page

                // The second instance ends here, before any log reading starts; the return skips
                // the rest of startup.
                Application.Current.Shutdown();
                return;
            }

            try
            {
                serverSet = true;
                BBLog.SetServer();

                bSendingReport = false;
                progressDlg = null;
                // logPath is shared by the session count shown in the dialog and by
                // PrepareLogFile, so both see the same sessions.
                logPath = BBLog.GetLogFolderPath(VCUtils.VCConst.CompanyName, VCUtils.VCConst.AppNameLongNS, VCUtils.VCConst.LogFolder);
                bbLog = new BBLog();
                BBLog.StartReadMessages(logPath, 52428800, BBLogMode.SubSessionPerProcess);
                bbLog.StateChanged += BBLog_StateChanged;
                BBLog.SetThreadName("main");
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Before FBStyleHelper.Init()");
                FBStyleHelper.Init();
                // This is a System.Threading.Timer, so OnTimerTime runs on a pool thread after 2 s
                // and then every 2 s, not on the dispatcher.
                timer = new Timer(OnTimerTime, null, 2000, 2000);

                // This raises a SendReport state with no Msg, so the request runs on default
                // BBSendLogParams.
                if (bRunAfterInstall)
                {
                    //simulate property change
                    BBLog_StateChanged(null, new BBLogLibStateEventArgs() { State = BBLogLibState.SendReport });
                }
            }
            catch (Exception ex)
            {
                // Startup errors are only logged and followed by a ServerStop notification; no
                // Shutdown call is made here.
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exception occured: {0}", ex.Message);
                BBLog.Notify(BBLogNotify.ServerStop);
            }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // this is done so that session ending is delayed until shutdown function sends its report,
            //  then we manually call Application.Current.Shutdown() to finish app execution
            base.OnSessionEnding(e);
            // Cancelling keeps the process alive past session end. Shutdown happens later, from
            // the ReadThreadExited state or after a pending report finishes.
            e.Cancel = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            base.OnExit(e);

            // Stops message reading, then disposes the mutex handle from OnStartup. This also runs
            // for a second instance that never acquired the mutex.
            BBLog.StopReadMessages();
            runningMutex.Dispose();
        }

        private void ReportSender_Progress(int progress)
        {
            // Marshals to the dispatcher because progressDlg is a UI object. The null check covers
            // updates that arrive after the dialog closed or when none was shown.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (progressDlg != null)
                {
                    progressDlg.Progress = progress;
                }
            }));
        }

        private void ReportSender_Complete(bool cancelled)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (progressDlg != null)
                {
                    progressDlg.Close();
                    progressDlg = null;
                }
                // Reschedules the timer so the next client check comes 3 s later and then every 2
                // s, giving the app time before it may stop the server.
                timer.Change(3000, 2000);
                bSendingReport = false;
                sendReportWindow = null;
                // The success box is skipped for cancelled sends and for ErrorsOnly requests,
                // which want only failures shown.
                if (!cancelled && !sendLogParams.ErrorsOnly)
                {
                    // bUIActive covers the modal box, so the timer cannot stop the server while
                    // the user reads it.
                    bUIActive = true;
                    BBDialogOptions msgParams = new BBDialogOptions() { Text = VCLogServer.Properties.Resources.Report_sent, Caption = VCLogServer.Properties.Resources.Send_a_Report, Icon = BBMessageBoxIcon.Success, Topmost = true };
                    BBDialog.Show(msgParams);
                    bUIActive = false;
                }

                // This is the deferred shutdown for a ReadThreadExited that arrived while this
                // report was being sent.
                if (threadExitReceived)
                    Application.Current.Shutdown();
            }));
        }

        private void ReportSender_Error()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (progressDlg != null)
                {
                    progressDlg.Close();
                    progressDlg = null;
                }
                timer.Change(3000, 2000);
                bSendingReport = false;
                sendReportWindow = null;
                // Unlike the completion path, the error box is shown even for ErrorsOnly requests.
                bUIActive = true;
                BBDialogOptions msgParams = new BBDialogOptions() { Text = VCLogServer.Properties.Resources.Failed_sending_report, Caption = VCLogServer.Properties.Resources.Send_a_Report, Icon = BBMessageBoxIcon.Error, Topmost = true };
                BBDialog.Show(msgParams);
                bUIActive = false;

                if (threadExitReceived)
                    Application.Current.Shutdown();
            }));
        }

        private void BBLog_StateChanged(object sender, BBLogLibStateEventArgs e)
        {
            // State changes are queued onto the dispatcher, which runs them in order with the
            // report callbacks, so the flags are only touched on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (e.State)
                {
                    case BBLogLibState.ReadThreadExited:
                    {
                        // ReadThreadExited means the host is gone. While a report is being sent, shutdown is
                        // deferred: the Complete or Error handler, or the dialog-cancel branch,
                        // checks threadExitReceived and shuts down then.
                        threadExitReceived = true;
                        if (!bSendingReport)
                        {
                            // Cancels any upload running on the global token, such as a silent
                            // one, before shutting down.
                            globalCancelToken.Cancel();
                            Application.Current.Shutdown();
                        }
                        break;
                    }
                    case BBLogLibState.SendReport:
                    {
                        if (!bSendingReport)
                        {
                            bUIActive = true;

                            // Each request starts from fresh defaults, so values from an earlier
                            // report do not carry over.
                            sendLogParams = new BBSendLogParams();
                            if (!string.IsNullOrEmpty(e.Msg))
                            {
                                try
                                {
                                    // If the JSON fails to parse, the exception is swallowed and
                                    // the defaults from the line above stay in effect.
                                    sendLogParams = JsonConvert.DeserializeObject<BBSendLogParams>(e.Msg);
                                }
                                catch (Exception) {}
                            }
                            bool bProceed = true;
                            if (!sendLogParams.Silent && !sendLogParams.NoDialog)
                            {
                                // This is set before the modal dialog opens. ShowDialog runs a
                                // nested message loop, so another SendReport request can arrive
                                // meanwhile, and it only brings the open window forward.
                                bSendingReport = true;
                                sendReportWindow = new SendReportWindow();
                                sendReportWindow.UpdateLogCollect(BBLog.GetLogSessionsCountPerCollect(logPath));

                                sendReportWindow.edtEmail.Text = sendLogParams.Email;
                                sendReportWindow.edtDesc.Text = sendLogParams.Text;
                                if (sendLogParams.LogCollect != null)
                                {
                                    // Clamps the requested collection to the last combo item. For
                                    // example, a value of 7 with 4 items selects index 3.
                                    sendReportWindow.cbxLogsToSend.SelectedIndex = Math.Min((int)sendLogParams.LogCollect.Value, sendReportWindow.cbxLogsToSend.Items.Count - 1);
                                }

                                // ShowDialog returns a nullable bool whose value is true only when
                                // the user accepts the dialog.
                                if (sendReportWindow.ShowDialog().Value)
                                {
                                    // The combo index is cast straight to BBLogCollect, so the
                                    // order of the combo items must match the enum values.
                                    sendLogParams.LogCollect = (BBLogCollect)sendReportWindow.cbxLogsToSend.SelectedIndex;
                                    sendLogParams.Email = sendReportWindow.edtEmail.Text;
                                    // The subject joins the short app name with the entered email,
                                    // so an empty email leaves the subject ending in " - ".
                                    sendLogParams.Subject = VCConst.AppNameShort + " report - " + sendReportWindow.edtEmail.Text;
                                    // The user's description comes first, then a blank line, then
                                    // TextBottom.
                                    sendLogParams.Text = sendReportWindow.edtDesc.Text + "\r\n\r\n" + sendLogParams.TextBottom;
                                }
                                else
                                {
                                    // A cancelled dialog sends nothing and releases the busy flag.
                                    // It also carries out any shutdown that was held back while
                                    // the dialog was open.
                                    bProceed = false;
                                    bSendingReport = false;
                                    if (threadExitReceived)
                                        Application.Current.Shutdown();
                                }
                            }
                            else
                            {
                                // Without the dialog, TextBottom follows the request's own text
                                // the same way.
                                sendLogParams.Text += "\r\n\r\n" + sendLogParams.TextBottom;
                            }

                            if (bProceed)
                            {
                                // SendLog returns true only once an upload has actually started.
                                // It returns false when archive building failed or there was
                                // nothing to send.
                                bool bSendStarted = SendLog();
                                // Silent sends leave bSendingReport false, so the timer and
                                // ReadThreadExited do not wait for them.
                                if (!sendLogParams.Silent)
                                {
                                    // On the NoDialog path this is where the busy flag is first
                                    // set. On the dialog path it is cleared again if the send
                                    // never started.
                                    bSendingReport = bSendStarted;
                                    if (!bSendingReport)
                                        sendReportWindow = null;
                                    if (!bSendingReport && threadExitReceived)
                                        Application.Current.Shutdown();
                                }
                            }
                            bUIActive = false;
                        }
                        else
                        {
                            // A request that arrives during a send is not queued. Its parameters
                            // are dropped.
                            if (sendReportWindow != null)
                                sendReportWindow.BringIntoView();
                        }

                        break;
                    }
                }
            }));
        }

        private bool SendLog()
        {
            // The dialog path always sets LogCollect. With NoDialog or Silent it comes from the
            // request JSON, and a request without it collects the dialog's first choice, the
            // last two sessions.
            string filePath = PrepareLogFile(sendLogParams.Email, sendLogParams.LogCollect ?? BBLogCollect.Last2Sessions, sendLogParams.AttachedFiles);

            // PrepareLogFile signals failure with "error" and nothing to send with "". Any other
            // value is the path of the archive.
            switch (filePath)
            {
                case "error":
                    if (!sendLogParams.Silent)
                    {
                        BBDialogOptions mb2 = new BBDialogOptions() { Text = VCLogServer.Properties.Resources.Failed_sending_report, Caption = VCLogServer.Properties.Resources.Send_a_Report, Icon = BBMessageBoxIcon.Error, Topmost = true };
                        BBDialog.Show(mb2);
                    }
                    return false;
                case "":
                {
                    // The "nothing to send" warning is skipped for ErrorsOnly, as in the
                    // completion handler.
                    if (!sendLogParams.Silent && !sendLogParams.ErrorsOnly)
                    {
                        BBDialogOptions mb2 = new BBDialogOptions() { Text = VCLogServer.Properties.Resources.No_log_files_to_send, Caption = VCLogServer.Properties.Resources.Send_a_Report, Icon = BBMessageBoxIcon.Warning, Topmost = true };
                        BBDialog.Show(mb2);
                    }
                    return false;
                }
                default:
                    break;
            }

            // Uses the global token by default. When a progress dialog is shown, its own token
            // replaces it so that dialog's cancel aborts the upload.
            var cancelToken = globalCancelToken.Token;
            if (!sendLogParams.Silent && !sendLogParams.NoProgress)
            {
                BBProgressDialogOptions bbProgress = new BBProgressDialogOptions() { Text = VCLogServer.Properties.Resources.Sending_d, Caption = VCLogServer.Properties.Resources.Send_Report, Topmost = true };
                progressDlg = BBProgressDialog.Show(bbProgress);
                cancelToken = progressDlg.CancelToken.Token;
            }

            PrideVex.ReportSender send = new PrideVex.ReportSender();
            // No handlers are attached for silent sends, so they produce no UI and never clear or
            // check the busy flag.
            if (!sendLogParams.Silent)
            {
                send.ProgressEvent += ReportSender_Progress;
                send.CompleteEvent += ReportSender_Complete;
                send.ErrorEvent += ReportSender_Error;
            }

            PrideVex.LogProperties logProps = new PrideVex.LogProperties();
            logProps.User = "";
            logProps.AppName = VCConst.AppNameLong;
            logProps.EmailTo = VCConst.SendReportEmail;

            logProps.EmailFrom = sendLogParams.Email;
            logProps.Subject = sendLogParams.Subject;
            logProps.Message = sendLogParams.Text;
            logProps.FreshdekTicketInfo = new PrideVex.FreshdeskTicketInfo()
            {
                Product = "Flashback Video Converter",
                Type = "Support",
                Status = PrideVex.FreshdeskTicketStatus.Open,
                Priority = PrideVex.FreshdeskTicketPriority.Low,
                Group = "Flashback Video Converter Support",
                Agent = "Example Helpdesk"
            };

            // Progress, completion and errors are reported through the handlers registered above.
            // Those handlers close the progress dialog and clear the busy flag.
            send.SendReport2(VCConst.SendReportUrl2, logProps, filePath, cancelToken);

            return true;
        }

        private void OnTimerTime(object state)
        {
            // Skipping while a report or a box is active keeps the server from being stopped in
            // the middle of a user interaction.
            if (bSendingReport || bUIActive)
                return;

            if (serverSet)
            {
                // A count of zero or less is taken as every client having gone, which starts the
                // ServerStop path.
                if (BBLog.CheckClients() <= 0)
                {
                    if (!scheduledServerStop)
                    {
                        BBLog.Warning(MethodInfo.GetCurrentMethod(), "Host application exited, notify logger with BBLogNotify.ServerStop");
                        BBLog.Notify(BBLogNotify.ServerStop);
                    }
                    // Once set, later ticks do nothing more than return early here; the timer
                    // itself keeps running.
                    scheduledServerStop = true;
                    return;
                }
            }
            else
            {
                // The timer runs on a pool thread, so Shutdown must be posted to the dispatcher.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                }));
            }
        }

        private string PrepareLogFile(string fromEmail, BBLogCollect logCollect, string[] attachedFiles)
        {
            try
            {
                var logInfos = BBLog.GetLogSessions(logPath, logCollect);
                // No matching sessions gives "", which SendLog turns into the "no log files"
                // warning.
                if (logInfos.Length == 0)
                    return "";

                // Invalid file name characters in the email become '_'. A null email adds nothing,
                // giving "VCLogReport_from_.zip".
                string fileName = "VCLogReport_from_" + ToFileNamePart(fromEmail) + ".zip";
                string zipPath = Path.Combine(System.IO.Path.GetTempPath(), fileName);
                // An old archive with the same name is deleted if possible. If the delete fails,
                // the loop below picks the next free name instead.
                if (File.Exists(zipPath))
                {
                    try { File.Delete(zipPath); }
                    catch  { }
                }
                int uniquenessCounter = 0;
                // Tries "_1", "_2" and so on, for example "VCLogReport_from_x_1.zip", until no
                // file by that name exists.
                while (File.Exists(zipPath))
                    zipPath = Path.Combine(System.IO.Path.GetTempPath(), Path.GetFileNameWithoutExtension(fileName) + "_" + (++uniquenessCounter).ToString() + Path.GetExtension(fileName));

                // log 
                using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (var logInfo in logInfos)
                    {
                        // Only the top-level files of each session folder are added, under an
                        // entry folder named after that session directory. One failure here makes
                        // the whole result "error".
                        foreach (var file in System.IO.Directory.GetFiles(logInfo.path))
                            AddFileToZip(archive, new DirectoryInfo(logInfo.path).Name, file);
                    }

                    // VC settings
                    string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCUtils.VCConst.CompanyName, VCUtils.VCConst.AppNameLongNS);
                    if (Directory.Exists(settingsPath))
                    {
                        // Settings files from the top level of the app's settings folder go to the
                        // archive root; Union removes any duplicate paths.
                        IEnumerable<string> filesXml = Directory.EnumerateFiles(settingsPath, "*.xml", SearchOption.TopDirectoryOnly);
                        IEnumerable<string> filesTmp = Directory.EnumerateFiles(settingsPath, "*.tmp", SearchOption.TopDirectoryOnly);
                        IEnumerable<string> filesJson = Directory.EnumerateFiles(settingsPath, "*.json", SearchOption.TopDirectoryOnly);
                        IEnumerable<string> filesBak = Directory.EnumerateFiles(settingsPath, "*.bak", SearchOption.TopDirectoryOnly);

                        var files = filesXml.Union(filesTmp).Union(filesJson).Union(filesBak);
                        foreach (string settingsFile in files)
                        {
                            try
                            {
                                // A settings file that cannot be read is logged and skipped, so
                                // one locked file does not fail the whole report.
                                AddFileToZip(archive, "", settingsFile);
                            }
                            catch (Exception ex)
                            {
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed adding file {0}", settingsFile);
                                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                            }
                        }

                    }

                    // install.log
                    string exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    string installLogPath = Path.Combine(exePath, "install.log");
                    // install.log is looked for next to the executable and added to the archive
                    // root if present.
                    if (File.Exists(installLogPath))
                        AddFileToZip(archive, "", installLogPath);

                    //dump scan
                    try
                    {
                        string scan = "";
                        // The listing of the install folder tree is added as a text entry. Any
                        // failure here is only logged.
                        if (ScanFolder(ref scan, exePath, 0))
                        {
                            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(scan)))
                            {
                                AddStreamToZip(archive, "", stream, "InstallDirScan.txt");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }

                    // attached files
                    if (attachedFiles != null)
                    {
                        // Attachments go under "AttachedFiles". A missing or unreadable attachment
                        // throws, and the whole result becomes "error".
                        foreach (var attachedFile in attachedFiles)
                            AddFileToZip(archive, "AttachedFiles", attachedFile);
                    }

                }
                return zipPath;
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "PrepareLogFile in catch block");
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                return "error";
            }
        }

        private static string ToFileNamePart(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Replaces each character that is invalid in a file name with '_', one character for
            // one, so the length is unchanged.
            return new string(text.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        }

        private bool ScanFolder(ref string scan, string path, int level)
        {
            if (!System.IO.Directory.Exists(path))
                return false;

            //folders
            string[] tmp = System.IO.Directory.GetDirectories(path);
            foreach (var folder in tmp)
            {
                // Trimming backslashes makes GetFileName return the folder's own name rather than
                // an empty string.
                string folderName = System.IO.Path.GetFileName(folder.Trim('\\'));
                // Folders come before files at each level and recursion is depth-first. For
                // example, a folder "bin" at level 1 is written as a tab, "bin\" and CRLF,
                // followed by its contents at two tabs.
                scan += new string('\t', level) + folderName + @"\" + "\r\n";
                ScanFolder(ref scan, folder, level + 1);
            }

            //files
            tmp = System.IO.Directory.GetFiles(path);
            foreach (var file in tmp)
            {
                // Size stays 0 and the version part stays empty when they cannot be read, giving a
                // line like "app.exe (size: 0)".
                long fileSize = 0;
                try
                {
                    FileInfo fi = new FileInfo(file);
                    fileSize = fi.Length;
                }
                catch { }

                string fileVersion = "";
                try
                {
                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                    if (vi != null && !string.IsNullOrEmpty(vi.ProductVersion))
                        fileVersion = ", version: " + vi.ProductVersion;
                }
                catch { }

                scan += new string('\t', level) + string.Format("{0} (size: {1}{2})\r\n", System.IO.Path.GetFileName(file), fileSize, fileVersion);
            }

            return true;
        }

        private void AddFileToZip(ZipArchive zip, string folderName, string file, string fileNameInZip = null)
        {
            if (string.IsNullOrEmpty(fileNameInZip))
            {
                // By default the entry takes the source file's own name.
                fileNameInZip = Path.GetFileName(file);
            }

            // An empty folderName puts the entry at the archive root; otherwise the entry path is
            // folderName joined with the name.
            using (Stream writer = zip.CreateEntry(Path.Combine(folderName, fileNameInZip)).Open())
            {
                // FileShare.ReadWrite lets the code open log files that other processes are still
                // writing. The whole file is buffered in memory.
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);
                    writer.Write(buffer, 0, buffer.Length);
                }
            }
        }

        private void AddStreamToZip(ZipArchive zip, string folderName, Stream dataStream, string fileNameInZip)
        {
            ZipArchiveEntry zipItem = zip.CreateEntry(Path.Combine(folderName, fileNameInZip));
            // Rewinds first so the entry gets the stream's full contents, whatever position the
            // caller left it at.
            dataStream.Position = 0;
            using (Stream writer = zipItem.Open())
            {
                var buffer = new byte[dataStream.Length];
                dataStream.Read(buffer, 0, buffer.Length);
                writer.Write(buffer, 0, buffer.Length);
            }
        }

    }
}
