/*
 * Drives a multi-step remote transcription job through one handler, fbv6subtitle.ashx, with the
 * step chosen by the mode parameter. First, init registers the job (or reuses existingId) and
 * returns an upload URL, and the file is PUT there with progress events. Next, uploaded starts
 * processing, and state is polled once a second until the job leaves Process. On Completed,
 * UpdateSRT fetches the subtitle URL and downloads it into Id and SRT. Cancel signals the
 * CancellationTokenSource that each TranscribeAudio call creates afresh. On cancellation, on
 * upload failures and on unexpected exceptions after init, a mode=cancel request tells the server
 * to drop the job.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using BBLogLibraryCore;

namespace PrideVex.Social
{
    public class FBConnectClient : TranscribeClient
    {
        /// <summary>
        /// user, license and hid are escaped once here because they are pasted into every init
        /// query. The added "/" makes the relative "fbv6subtitle.ashx" resolve under url rather
        /// than replace its last segment.
        /// </summary>
        public FBConnectClient(string url, string user, string license, string hid)
        {
            httpClient.BaseAddress = new Uri(url + "/");
            this.user = Uri.EscapeDataString(user);
            this.license = Uri.EscapeDataString(license);
            this.hid = Uri.EscapeDataString(hid);
        }
        /// <summary>
        /// Does nothing before the first TranscribeAudio call, because the source is created there.
        /// Afterwards it cancels the current run's token, which the PUT upload and the Task.Delay
        /// between polls observe.
        /// </summary>
        public override void Cancel()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Asks mode=srt for the finished job. Only when the reply is both Success and Completed
        /// does it download from the absolute Url with a fresh HttpClient that has no base address.
        /// Id and SRT are set only after a successful download, so a false result leaves them
        /// untouched.
        /// </summary>
        private async Task<bool> UpdateSRT(string id)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            bool res = false;
            FBV6SubtitleResult resf = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=srt&id=" + id);
            if (resf.Result == FBV6SubtitleErrorCodes.Success && resf.State == FBOFBV6SubtitleState.Completed)
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    HttpResponseMessage msg = await httpClient.GetAsync(resf.Url);
                    if (msg.IsSuccessStatusCode)
                    {
                        Id = id;
                        SRT = await msg.Content.ReadAsStringAsync();
                        res = true;
                    }
                }
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with result: {0}", res);
            return res;
        }
        /// <summary>
        /// Parallel arrays: index i of one maps to index i of the other, so "mp3" at index 2 gives
        /// "audio/mpeg". A new format must go in both arrays at the same position.
        /// </summary>
        static readonly string[] AudioFormats = { "mp4", "aac", "mp3" };
        static readonly string[] AudioFormatsMime = { "video/mp4", "audio/aac", "audio/mpeg" };
        /// <summary>
        /// Strips the dot and lowercases, so "Talk.MP3" yields "mp3". A name with no extension
        /// yields "", which is not in the list, so the result is null.
        /// </summary>
        private string GetAudioType(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            if (extension.Length > 0)
            {
                extension = extension.Remove(0, 1).ToLower();
            }
            if (Array.IndexOf(AudioFormats, extension) == -1)
            {
                return null;
            }
            return extension;
        }
        /// <summary>
        /// Called only after GetAudioType has accepted the format, so the lookup finds an entry
        /// there.
        /// </summary>
        private string GetAudioMimeType(string format)
        {
            int index = Array.IndexOf(AudioFormats, format);
            if (index < 0)
                return null;
            return AudioFormatsMime[index];
        }
        public override async Task<TranscribeClientStatus> TranscribeAudio(string filePath, string existingId, string preferredLang, int duration)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Cleared first so that a failed or cancelled run does not leave the result of an
            // earlier run visible.
            Id = null;
            SRT = null;

            // A new source for every call, so Cancel affects only the latest run.
            cancellationTokenSource = new CancellationTokenSource();
            FBV6SubtitleResult res = null;
            try
            {
                FileInfo sourceFile = new FileInfo(filePath);
                if (!sourceFile.Exists)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, file not found");
                    return TranscribeClientStatus.Error;
                }

                RaiseProgressEvent(TranscribeClientStatus.Uploading, 0);

                string format = GetAudioType(filePath);
                if (string.IsNullOrEmpty(format))
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, incorrect file format: {0}", Path.GetExtension(filePath));
                    return TranscribeClientStatus.Error;
                }
                string mimeType = GetAudioMimeType(format);
                string uri = string.Format("mode=init&user={0}&license={1}&hid={2}&format={3}&lang={4}&duration={5}", user, license, hid, format, preferredLang, duration);
                // With an existing id, the server may answer that the job is already Completed, in
                // which case the stored SRT is fetched without uploading again.
                if (!string.IsNullOrEmpty(existingId))
                {
                    uri += "&id=" + existingId;
                }
                res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", uri);
                if (res == null || res.Result != FBV6SubtitleErrorCodes.Success)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Exit, 'init' returned {0}, msg: {1}", res?.Result, res?.ErrorMessage));
                    return TranscribeClientStatus.Error;
                }
                if (res.State == FBOFBV6SubtitleState.Completed)
                {
                    // eventually recover existing SRT
                    if (await UpdateSRT(res.Id))
                    {
                        return TranscribeClientStatus.Completed;
                    }
                    else
                    {
                        BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, failed downloading SRT");
                        return TranscribeClientStatus.Error;
                    }
                }

                // A separate HttpClient is used because res.Url is a full upload address, not a
                // path relative to the handler base.
                using (HttpClient httpClient = new HttpClient())
                using (FileStream fileReader = File.OpenRead(filePath))
                using (ProgressStreamContent sc = new ProgressStreamContent(fileReader, 4096))
                {
                    sc.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                    // Percent is computed in long before dividing, so large files do not overflow.
                    // For example, 1,048,576 of 4,194,304 bytes reports 25.
                    sc.ProgressChanged += delegate (long current, long total)
                    {
                        RaiseProgressEvent(TranscribeClientStatus.Uploading, (int)((current * 100) / total));
                    };
                    // The catch covers both cancellation and transport errors. It first sends
                    // mode=cancel, then chooses Cancelled or Error by whether the token was
                    // cancelled.
                    try
                    {
                        // upload the whole file
                        HttpResponseMessage msg = await httpClient.PutAsync(res.Url, sc, cancellationTokenSource.Token);
                        if (!msg.IsSuccessStatusCode)
                        {
                            BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, failed uploading file");
                            await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                            return TranscribeClientStatus.Error;
                        }
                    }
                    catch
                    {
                        await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, cancelled");
                            return TranscribeClientStatus.Cancelled;
                        }
                        else
                        {
                            BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, failed uploading file");
                            return TranscribeClientStatus.Error;
                        }
                    }
                }
                // Processing is reported with -1 instead of a percentage.
                RaiseProgressEvent(TranscribeClientStatus.Processing, -1);

                // Uses the job id from init; after this line res holds the uploaded reply, whose
                // Id drives the polling.
                res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=uploaded&id=" + res.Id);
                if (res == null || res.Result != FBV6SubtitleErrorCodes.Success)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Exit, 'uploaded' returned {0}, msg: {1}", res?.Result, res?.ErrorMessage));
                    return TranscribeClientStatus.Error;
                }
                // Loops while the job is Success and Process, fetching state and then waiting 1000
                // ms. A cancelled delay throws, the empty catch swallows it, and the loop
                // condition then sees the cancellation and stops.
                while (!cancellationTokenSource.IsCancellationRequested && (res.Result == FBV6SubtitleErrorCodes.Success && res.State == FBOFBV6SubtitleState.Process))
                {
                    res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=state&id=" + res.Id);
                    try
                    {
                        await Task.Delay(1000, cancellationTokenSource.Token);
                        RaiseProgressEvent(TranscribeClientStatus.Processing, -1);
                    }
                    catch
                    {
                        // Ignored if cancelled
                    }
                }
                // Check status for errors
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    // A cancellation after upload also tells the server to drop the job.
                    await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, cancelled");
                    return TranscribeClientStatus.Cancelled;
                }
                // Any other final state, or a non-Success result, falls through to Error without a
                // cancel request.
                if (res.State == FBOFBV6SubtitleState.Completed)
                {
                    if (await UpdateSRT(res.Id))
                    {
                        return TranscribeClientStatus.Completed;
                    }
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, failed downloading SRT");
                }
                else
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Exit, 'state' returned {0}, msg: {1}", res.Result, res.ErrorMessage));
                }
                return TranscribeClientStatus.Error;
            }
            catch (Exception ex)
            {
                // A cancellation that surfaces as an exception wrapping TaskCanceledException
                // returns Cancelled here and skips the cleanup below. Other exceptions are logged
                // and fall through to it.
                if (ex.InnerException is TaskCanceledException)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, file upload cancelled");
                    return TranscribeClientStatus.Cancelled;
                }
                else
                {
                    BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            }
            // If init produced a reply, the server is told to cancel the job. Errors from that
            // request are swallowed, so the method still returns Error.
            try
            {
                if (res != null)
                {
                    await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                }
            }
            catch
            {
                //Ignore
            }
            BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed");
            return TranscribeClientStatus.Error;
        }

        private enum FBV6SubtitleErrorCodes
        {
            Success = 0,
            BadParameters = 1,
            BadLicense = 2,
            LargeFileSize = 3,
            AssemblyAIError = 4
        }

        /// <summary>
        /// The unnamed members follow -1, so Upload is 0, Process is 1 and Completed is 2.
        /// </summary>
        public enum FBOFBV6SubtitleState : int
        {
            Cancelled = -2,
            Error = -1,
            Upload,
            Process,
            Completed
        }

        private class FBV6SubtitleResult
        {
            /// <summary>
            /// With these defaults, an instance whose properties are never set reads as a
            /// successful job that has not yet been uploaded.
            /// </summary>
            public FBV6SubtitleErrorCodes Result { get; set; } = FBV6SubtitleErrorCodes.Success;
            public string ErrorMessage { get; set; }
            public FBOFBV6SubtitleState State { get; set; } = FBOFBV6SubtitleState.Upload;
            public string Id { get; set; }
            public string Url { get; set; }
        }
        private CancellationTokenSource cancellationTokenSource = null;
        private string user;
        private string license;
        private string hid;
    }
}
