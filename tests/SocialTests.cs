/*
 * Runs the PrideVex.Social transcription and image-search clients as a caller would, against a
 * StandInServer. xUnit builds a new instance for each test, so each test gets its own server, its
 * own temporary folder for generated input files, and a VC_SERVER_URL environment variable set to
 * that server's address. Dispose stops the server and deletes the folder. The transcription tests
 * record ProgressEvent callbacks to check the steps a job reports and how jobs end. The search
 * test checks paging and query escaping.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using PrideVex.Social;
using StandInServers;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// PrideVexSocial's clients as a caller uses them, against the stand-in's web APIs.
    /// </summary>
    [Collection("VC_SERVER_URL")]
    public class SocialTests : IDisposable
    {
        /// <summary>
        /// Started when the field initializes, before the constructor reads its Url.
        /// </summary>
        readonly StandInServer server = StandInServer.Start();
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public SocialTests()
        {
            // The variable is process-wide, so the Collection attribute named after it keeps
            // classes in that collection from running at the same time and overwriting it.
            Environment.SetEnvironmentVariable("VC_SERVER_URL", server.Url);
        }

        public void Dispose()
        {
            server.Dispose();
            // Recursive delete, because MakeFile leaves files in the folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a repeating 0..255 byte pattern for at most the first 1 MiB, then sets the exact
        /// length. For example, 40000 writes all 40000 bytes, 26214401 writes 1048576 bytes and
        /// then extends the file, and 0 gives an empty file.
        /// </summary>
        string MakeFile(string name, long length)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, (int)Math.Min(length, 1 << 20)).Select(i => (byte)i).ToArray());
            // OpenWrite does not truncate, so SetLength is what fixes the final size.
            using (FileStream file = File.OpenWrite(path))
                file.SetLength(length);
            return path;
        }

        [Fact]
        public void TranscribesThroughUploadAndPolling()
        {
            FBConnectClient client = new FBConnectClient(server.Url, "user", "key", "hid");
            // A concurrent queue lets callbacks raised off the test thread enqueue without extra
            // locking.
            ConcurrentQueue<(TranscribeClientStatus, int)> progress = new ConcurrentQueue<(TranscribeClientStatus, int)>();
            client.ProgressEvent += (status, percent) => progress.Enqueue((status, percent));

            // Result blocks until the transcription task finishes, and the 25 passed here is the
            // duration that the expected three cues are based on.
            Assert.Equal(TranscribeClientStatus.Completed, client.TranscribeAudio(MakeFile("talk.mp3", 40000), null, "en", 25).Result);
            // Three cues for 25 s, made from the 40000 bytes uploaded.
            Assert.Equal(3, client.SRT.Split(" --> ").Length - 1);
            // The subtitle text reports the byte count the server received, which shows the whole
            // file was uploaded.
            Assert.Contains("of 40000 bytes", client.SRT);
            // These are the exact (status, percent) pairs the client is expected to report.
            Assert.Contains((TranscribeClientStatus.Uploading, 100), progress);
            Assert.Contains((TranscribeClientStatus.Processing, -1), progress);

            // The job's id brings the same subtitles back without another upload.
            string srt = client.SRT;
            // Cleared so that only the events from the second call are checked.
            progress.Clear();
            // The 1-byte file differs from the first upload, so matching subtitles show that the
            // result came from the earlier job id.
            Assert.Equal(TranscribeClientStatus.Completed, client.TranscribeAudio(MakeFile("talk.mp3", 1), client.Id, "en", 25).Result);
            Assert.Equal(srt, client.SRT);
            // No Processing event means no new job was run.
            Assert.DoesNotContain(progress, x => x.Item1 == TranscribeClientStatus.Processing);
        }

        [Fact]
        public void TranscribesInOneRequest()
        {
            OpenAIClient client = new OpenAIClient("key");
            int lastPercent = 0;
            // Keeps the percent from the latest Uploading event, and other statuses leave it
            // unchanged.
            client.ProgressEvent += (status, percent) => lastPercent = status == TranscribeClientStatus.Uploading ? percent : lastPercent;
            Assert.Equal(TranscribeClientStatus.Completed, client.TranscribeAudio(MakeFile("talk.m4a", 48000), null, "en", 0).Result);
            Assert.Contains("of 48000 bytes", client.SRT);
            // Checks for more than 90 rather than exactly 100.
            Assert.True(lastPercent > 90);
        }

        [Fact]
        public void TranscriptionFailuresLeaveNoSubtitles()
        {
            // Over 25 MiB: refused before any upload.
            OpenAIClient openAI = new OpenAIClient("key");
            // 26214401 is 25 MiB (26214400) plus one byte.
            Assert.Equal(TranscribeClientStatus.Error, openAI.TranscribeAudio(MakeFile("long.m4a", 26214401), null, "en", 0).Result);
            // The service refuses an empty file.
            Assert.Equal(TranscribeClientStatus.Error, openAI.TranscribeAudio(MakeFile("empty.m4a", 0), null, "en", 0).Result);
            // Neither failed call leaves subtitles behind.
            Assert.Null(openAI.SRT);
            // The service refuses a request without a licence.
            FBConnectClient fbConnect = new FBConnectClient(server.Url, "user", "", "hid");
            // An empty string is passed as the key.
            Assert.Equal(TranscribeClientStatus.Error, fbConnect.TranscribeAudio(MakeFile("talk.mp3", 1000), null, "en", 5).Result);
            // A format the service does not take.
            Assert.Equal(TranscribeClientStatus.Error, new FBConnectClient(server.Url, "user", "key", "hid").TranscribeAudio(MakeFile("talk.wav", 1000), null, "en", 5).Result);
            // Checks only the client without a key, since the client in the format test is not
            // kept.
            Assert.Null(fbConnect.SRT);
        }

        [Fact]
        public void CancelDropsTheServersJob()
        {
            FBConnectClient client = new FBConnectClient(server.Url, "user", "key", "hid");
            // Cancels from inside the callback once processing starts, which is after the upload
            // has finished.
            client.ProgressEvent += (status, percent) =>
            {
                if (status == TranscribeClientStatus.Processing)
                    client.Cancel();
            };
            Assert.Equal(TranscribeClientStatus.Cancelled, client.TranscribeAudio(MakeFile("talk.mp3", 40000), null, "en", 25).Result);
            Assert.Null(client.SRT);
            // The server recorded exactly one dropped job, so cancelling reaches the server and
            // not just the client.
            Assert.Single(server.CancelledJobs);
        }

        [Fact]
        public void SearchesGIFsByPage()
        {
            AzureClient client = new AzureClient();
            // Asks for 10 results starting at offset 20. With 25 results in total, 25 − 20 leaves
            // 5.
            ImageSearch page = client.Search(ImageSearchKind.GIF, "cat & dog", 10, 20).Result;
            // The last page of 25 results holds 5.
            Assert.Equal((5L, 20L, 25L), (page.pagination.count, page.pagination.offset, page.pagination.total_count));
            Assert.Equal(5, page.data.Length);
            // Result file names follow their position, so the first item on this page is number
            // 20.
            Assert.EndsWith("/20.gif", page.data[0].url);
            Assert.EndsWith("/20_preview.gif", page.data[0].previewUrl);
            // The space and the ampersand are percent-escaped inside the URL.
            Assert.Contains("cat%20%26%20dog", page.data[0].url);

            // At offset 0 a full page of 10 comes back.
            Assert.Equal(10, client.Trending(ImageSearchKind.GIF, 10, 0).Result.data.Length);
            // A sticker search returns null instead of a page.
            Assert.Null(client.Search(ImageSearchKind.Sticker, "cat", 10, 0).Result);
        }
    }
}
