using System.Threading.Tasks;

namespace PrideVex.Social
{
    public enum TranscribeClientStatus
    {
        Uploading,
        Processing,
        Completed,
        Cancelled,
        Error
    }

    /// <summary>
    /// A web service that turns the speech of an audio or video file into SRT subtitles. Progress
    /// is reported as a status and a percent, -1 when the service gives none.
    /// </summary>
    public abstract class TranscribeClient : RESTClient
    {
        public delegate void ProgressHandler(TranscribeClientStatus status, int percent);

        public event ProgressHandler ProgressEvent;

        /// <summary>
        /// The service's id of the last job, where it keeps one.
        /// </summary>
        public string Id { get; protected set; }

        /// <summary>
        /// The subtitles of the last transcription that completed; null otherwise.
        /// </summary>
        public string SRT { get; protected set; }

        public abstract void Cancel();

        public abstract Task<TranscribeClientStatus> TranscribeAudio(string filePath, string existingId, string preferredLang, int duration);

        protected void RaiseProgressEvent(TranscribeClientStatus status, int percent)
        {
            ProgressEvent?.Invoke(status, percent);
        }
    }
}
