/*
 * Sends a problem report as one multipart POST: LogProperties as JSON in the "properties" part and
 * the zip streamed through ProgressStreamContent in the "file" part. SendReport2 runs the upload
 * on a pool task and answers only through its events: ProgressEvent in whole percents, then
 * CompleteEvent or ErrorEvent.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace PrideVex
{
    public enum FreshdeskTicketStatus
    {
        // The numbers are the helpdesk's own.
        Open = 2
    }

    public enum FreshdeskTicketPriority
    {
        /// <summary>
        /// Newtonsoft writes enums as numbers by default, so this is sent as 1.
        /// </summary>
        Low = 1
    }

    /// <summary>
    /// How the report service files the report as a helpdesk ticket.
    /// </summary>
    public class FreshdeskTicketInfo
    {
        public string Product { get; set; }
        public string Type { get; set; }
        public string Group { get; set; }
        public string Agent { get; set; }
        public FreshdeskTicketStatus Status { get; set; }
        public FreshdeskTicketPriority Priority { get; set; }
    }

    public class LogProperties
    {
        public string User { get; set; }
        public string AppName { get; set; }
        public string EmailTo { get; set; }
        public string EmailFrom { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public FreshdeskTicketInfo FreshdekTicketInfo { get; set; }
    }

    /// <summary>
    /// Uploads a problem report, its properties and the zipped logs, to the report service.
    /// </summary>
    public class ReportSender : RESTClient
    {
        public event Action<int> ProgressEvent;
        public event Action<bool> CompleteEvent;
        public event Action ErrorEvent;

        /// <summary>
        /// Starts the upload and returns at once; the outcome comes through the events, raised on
        /// a worker thread: CompleteEvent(false) when sent, CompleteEvent(true) when cancelled,
        /// ErrorEvent on any failure.
        /// </summary>
        public bool SendReport2(string url, LogProperties properties, string zipPath, CancellationToken cancelToken)
        {
            Task.Run(async () =>
            {
                try
                {
                    // A missing zip throws inside the task, so the caller sees it only as
                    // ErrorEvent.
                    using (FileStream zip = File.OpenRead(zipPath))
                    using (MultipartFormDataContent content = new MultipartFormDataContent())
                    using (ProgressStreamContent zipContent = new ProgressStreamContent(zip, 4096))
                    {
                        // Starting at -1 reports the first callback; later ones fire only on a
                        // change, so about 2,560 callbacks for a 10 MB file raise at most 101
                        // events.
                        int lastPercent = -1;
                        zipContent.ProgressChanged += (current, total) =>
                        {
                            // For example, 2048 of 8192 bytes gives 25; the check avoids dividing
                            // by zero.
                            int percent = total > 0 ? (int)(current * 100 / total) : 100;
                            if (percent != lastPercent)
                                ProgressEvent?.Invoke(lastPercent = percent);
                        };
                        content.Add(new StringContent(JsonConvert.SerializeObject(properties)), "properties");
                        content.Add(zipContent, "file", Path.GetFileName(zipPath));
                        // A non-success status comes back as null; an empty successful reply is an
                        // empty string and counts as sent.
                        string answer = await PostAsync<string>(url, content, null, cancelToken);
                        if (answer == null)
                            ErrorEvent?.Invoke();
                        else
                            CompleteEvent?.Invoke(false);
                    }
                }
                catch (Exception) when (cancelToken.IsCancellationRequested)
                {
                    // The filter reads the token when the exception arrives, so any failure after
                    // a cancel counts as cancelled.
                    CompleteEvent?.Invoke(true);
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed sending {0}: {1}", zipPath, ex.Message);
                    ErrorEvent?.Invoke();
                }
            });
            // True only means the task was queued.
            return true;
        }
    }
}
