/*
 * Sends an audio file to a transcription endpoint in one multipart POST that asks for SRT output,
 * using a bearer key set on the inherited httpClient in the constructor. TranscribeAudio rejects
 * files above a fixed size before sending anything. It reports upload percentages, switches to
 * Processing once all bytes are sent, and stores the response text in SRT. Cancel signals the
 * token of the current call, and the run returns Cancelled when the thrown exception wraps a
 * TaskCanceledException. existingId, preferredLang and duration are accepted but not used.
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
    public class OpenAIClient : TranscribeClient
    {
        /// <summary>
        /// The base ends in "/v1/", so the relative "audio/transcriptions" resolves beneath it.
        /// </summary>
        public OpenAIClient(string apiKey)
        {
            // VC_SERVER_URL points it, like the program's other servers, at another host.
            httpClient.BaseAddress = new Uri((Environment.GetEnvironmentVariable("VC_SERVER_URL") ?? "https://api.openai.com").TrimEnd('/') + "/v1/");
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }
        /// <summary>
        /// Does nothing before the first TranscribeAudio call; afterwards it cancels the token
        /// passed to PostAsync.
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
        public override async Task<TranscribeClientStatus> TranscribeAudio(string filePath, string existingId, string preferredLang, int duration)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            SRT = null;

            // A new source per call, so Cancel acts on the latest request only.
            cancellationTokenSource = new CancellationTokenSource();
            try
            {
                FileInfo sourceFile = new FileInfo(filePath);
                if (sourceFile == null)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, file not found");
                    return TranscribeClientStatus.Error;
                }
                // The limit, 26214400 bytes, is checked locally so an oversized file is never
                // uploaded.
                if (sourceFile.Length > 26214400)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, file size too big: {0}", sourceFile.Length);
                    return TranscribeClientStatus.Error;
                }

                RaiseProgressEvent(TranscribeClientStatus.Uploading, 0);

                using (FileStream fileReader = File.OpenRead(filePath))
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                using (ProgressStreamContent sc = new ProgressStreamContent(fileReader, 4096))
                {
                    // Below the total it reports a percentage, so 13,107,200 of 26,214,400 bytes
                    // gives 50. Once every byte is sent it switches to Processing with -1 while
                    // the server transcribes.
                    sc.ProgressChanged += delegate (long current, long total)
                    {
                        if (current < total)
                        {
                            RaiseProgressEvent(TranscribeClientStatus.Uploading, (int)((current * 100) / total));
                        }
                        else
                        {
                            RaiseProgressEvent(TranscribeClientStatus.Processing, -1);
                        }
                    };
                    // The file part is named from the path. The model and response_format fields
                    // ask for srt, which is why the reply is read as a plain string.
                    content.Add(sc, "file", Path.GetFileName(filePath));
                    content.Add(new StringContent("whisper-1"), "model");
                    content.Add(new StringContent("srt"), "response_format");

                    SRT = await PostAsync<string>("audio/transcriptions", content, null, cancellationTokenSource.Token);
                }
                // A null reply is treated as a failed transcription rather than an empty one.
                if (SRT == null)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, transcript failed");
                    return TranscribeClientStatus.Error;
                }
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with Completed");
                return TranscribeClientStatus.Completed;
            }
            catch (Exception ex)
            {
                // Any other exception is logged here and then falls through to the Error return
                // below.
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
            BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed");
            return TranscribeClientStatus.Error;
        }

        private CancellationTokenSource cancellationTokenSource = null;
    }
}
