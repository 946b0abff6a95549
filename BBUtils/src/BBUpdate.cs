using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BBLogLibraryCore;

namespace PrideVex
{
    /// <summary>
    /// Finds the program's newest version on the update feed, downloads its installer into
    /// updatesPath in the background, and starts it.
    /// </summary>
    public class BBUpdate
    {
        public delegate void ProgressHandler(long current, long total);
        public delegate void CompleteHandler(bool success);

        public event ProgressHandler Progress;
        public event CompleteHandler Complete;

        /// <summary>
        /// The update feed answers {"version": …, "url": …} for the newest installer. The
        /// VC_SERVER_URL setting points it, like the program's other servers, at another host.
        /// </summary>
        static string FeedUrl => (Environment.GetEnvironmentVariable("VC_SERVER_URL") ?? "https://files.videoconverter.example").TrimEnd('/') + "/api/updates/";

        class UpdateInfo
        {
            public string version { get; set; }
            public string url { get; set; }
        }

        readonly string updatesPath;
        readonly string fileNamePattern;
        string desiredVersion;
        string desiredUrl;
        CancellationTokenSource downloadCancel;
        Task downloadTask;

        /// <summary>
        /// fileNamePattern names an installer with {0} for its version.
        /// </summary>
        public BBUpdate(string updatesPath, string fileNamePattern)
        {
            this.updatesPath = updatesPath;
            this.fileNamePattern = fileNamePattern;
        }

        /// <summary>
        /// Asks the feed for the newest release (or pre-release) version, or the newest forced
        /// one. False, with both values null, when there is none or the feed can't be reached.
        /// </summary>
        public static bool GetLastUpdate(string appNameShort, bool releaseOnly, bool forced, out string version, out string url)
        {
            version = null;
            url = null;
            try
            {
                using (RESTClient client = new RESTClient())
                {
                    UpdateInfo info = client.GetAsync<UpdateInfo>(FeedUrl + Uri.EscapeDataString(appNameShort), $"releaseOnly={releaseOnly}&forced={forced}").Result;
                    if (string.IsNullOrEmpty(info?.version) || string.IsNullOrEmpty(info.url))
                        return false;
                    version = info.version;
                    url = info.url;
                    return true;
                }
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed to read the update feed: {0}", ex.Message);
                return false;
            }
        }

        public void SetDesiredVersion(string version, string url)
        {
            desiredVersion = version;
            desiredUrl = url;
        }

        string UpdateFilePath => Path.Combine(updatesPath, string.Format(fileNamePattern, desiredVersion));

        /// <summary>
        /// The desired version's installer is already downloaded.
        /// </summary>
        public bool IsAvailableUpdate => desiredVersion != null && File.Exists(UpdateFilePath);

        public bool IsDownloading => downloadTask != null && !downloadTask.IsCompleted;

        public void StartDownloadUpdate()
        {
            if (IsDownloading || desiredUrl == null)
                return;
            downloadCancel = new CancellationTokenSource();
            string url = desiredUrl, filePath = UpdateFilePath;
            CancellationToken cancelToken = downloadCancel.Token;
            downloadTask = Task.Run(() => Download(url, filePath, cancelToken));
        }

        public void StopDownloadUpdate()
        {
            downloadCancel?.Cancel();
        }

        public void WaitDownloadUpdateFinish()
        {
            downloadTask?.Wait();
        }

        /// <summary>
        /// The installer comes in as a .part file and gets its name only when complete, so a
        /// broken download never counts as available.
        /// </summary>
        async Task Download(string url, string filePath, CancellationToken cancelToken)
        {
            string partPath = filePath + ".part";
            bool success = false;
            try
            {
                Directory.CreateDirectory(updatesPath);
                using (HttpClient http = new HttpClient())
                using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancelToken))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? 0, current = 0;
                    using (Stream source = await response.Content.ReadAsStreamAsync(cancelToken))
                    using (FileStream target = File.Create(partPath))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancelToken)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, cancelToken);
                            current += read;
                            Progress?.Invoke(current, total);
                        }
                    }
                }
                File.Move(partPath, filePath, true);
                success = true;
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Download of {0} ended: {1}", url, ex.Message);
                BBUtils.TryDeleteFile(partPath);
            }
            Complete?.Invoke(success);
        }

        /// <summary>
        /// Starts the downloaded installer with args; false when there is none or it won't start.
        /// </summary>
        public bool InstallUpdate(string args)
        {
            if (!IsAvailableUpdate)
                return false;
            try
            {
                Process.Start(new ProcessStartInfo(UpdateFilePath, args) { UseShellExecute = true })?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed to start {0}: {1}", UpdateFilePath, ex.Message);
                return false;
            }
        }

        public static void CleanDownloads(string updatesPath)
        {
            BBUtils.TryDeleteDirectory(updatesPath);
        }
    }
}
