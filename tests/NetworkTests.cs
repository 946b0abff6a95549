/*
 * Runs the network client classes against a local server that each test starts on loopback and
 * disposes with its temp folder. The REST test posts and gets JSON through a client whose base
 * address ends in "/api/", and checks both what the server recorded and what comes back on
 * success, failure and cancellation. The update test writes an installer, offers it on the
 * server's feed, downloads it with BBUpdate and checks progress, completion and the file on disk.
 * The report test zips a log, sends it with ReportSender and waits for its events, since results
 * arrive asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PrideVex;
using StandInServers;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// The BBUtils network classes against the stand-in servers on loopback.
    /// </summary>
    [Collection("VC_SERVER_URL")]
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server and temp
        /// folder, and Dispose removes both.
        /// </summary>
        readonly StandInServer server = StandInServer.Start();
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The folder is deleted recursively, so anything a test wrote under it, such as the
        /// Updates folder, goes too.
        /// </summary>
        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A client shaped like the statistics client: paths relative to "&lt;server&gt;/api/".
        /// </summary>
        class StatsClient : RESTClient
        {
            public StatsClient(string url)
            {
                // The trailing slash matters: Uri joins a relative path such as
                // "stats/AddUsageStat" under "/api/" only when the base ends in "/", and would
                // otherwise replace the last segment.
                httpClient.BaseAddress = new Uri(url + "/api/");
            }
        }

        class StatResult
        {
            public int Result { get; set; }
        }

        [Fact]
        public void RestClientPostsAndGetsJson()
        {
            using (StatsClient client = new StatsClient(server.Url))
            {
                // The two null arguments are left to the client's defaults, and .Result blocks
                // until the reply is deserialized.
                StatResult result = client.PostAsync<StatResult>("stats/AddUsageStat", new { LicenceKey = "K", UsageStats = new[] { new { Action = "Convert", Count = 2 } } }, null, null).Result;
                Assert.Equal(0, result.Result);
                // The server records each stats call as its path plus the JSON body; Single also
                // proves exactly one call reached it.
                Assert.Equal("stats/AddUsageStat {\"LicenceKey\":\"K\",\"UsageStats\":[{\"Action\":\"Convert\",\"Count\":2}]}", server.StatsReceived.Single());

                // The licence stand-in refuses whatever it is asked.
                Assert.Equal("{\"result\":2}", client.PostAsync<string>("licence/getlicence", new { licencekey = "K" }).Result);

                // A failed status gives no result.
                Assert.Null(client.GetAsync<StatResult>("updates/none", "releaseOnly=True").Result);

                // The token is cancelled before the call, so the request cannot complete normally.
                CancellationTokenSource cancel = new CancellationTokenSource();
                cancel.Cancel();
                // Task.Result wraps the failure in an AggregateException, and IsAssignableFrom
                // also accepts TaskCanceledException, which derives from
                // OperationCanceledException.
                AggregateException ex = Assert.Throws<AggregateException>(() => client.PostAsync<StatResult>("stats/AddCommonStat", new { }, null, cancel.Token).Result);
                Assert.IsAssignableFrom<OperationCanceledException>(ex.InnerException);
            }
        }

        [Fact]
        public void UpdateIsFoundDownloadedAndInstalledFromTheFeed()
        {
            string installer = Path.Combine(folder, "setup.exe");
            // 300000 bytes counting 0 to 255 over and over, as the byte cast wraps; the same size
            // is what the progress totals must reach.
            File.WriteAllBytes(installer, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            server.UpdateVersion = "2.0.0.0";
            server.UpdateFile = installer;
            // The variable is process-wide, which is why the class sits in the "VC_SERVER_URL"
            // collection: xUnit does not run tests of one collection in parallel.
            Environment.SetEnvironmentVariable("VC_SERVER_URL", server.Url);

            Assert.True(BBUpdate.GetLastUpdate("FBVideoConverter", true, false, out string version, out string url));
            Assert.Equal("2.0.0.0", version);
            // Not a forced update: the feed offers none.
            Assert.False(BBUpdate.GetLastUpdate("FBVideoConverter", true, true, out string forcedVersion, out string forcedUrl));

            string updatesPath = Path.Combine(folder, "Updates");
            BBUpdate update = new BBUpdate(updatesPath, "FBVideoConverter_v{0}.exe");
            update.SetDesiredVersion(version, url);
            // Setting the desired version alone downloads nothing, so no update is available yet.
            Assert.False(update.IsAvailableUpdate);
            long lastCurrent = 0, lastTotal = 0;
            bool? completed = null;
            update.Progress += (current, total) => { lastCurrent = current; lastTotal = total; };
            update.Complete += success => completed = success;
            update.StartDownloadUpdate();
            // Blocks until the download ends, so the handlers above have run before the asserts
            // read their values.
            update.WaitDownloadUpdateFinish();

            Assert.True(completed);
            // The last progress report carries the full size in both values, 300000 of 300000.
            Assert.Equal(300000, lastCurrent);
            Assert.Equal(300000, lastTotal);
            Assert.True(update.IsAvailableUpdate);
            Assert.True(BBUtils.FilesEqual(installer, Path.Combine(updatesPath, "FBVideoConverter_v2.0.0.0.exe")));

            // A second updater finds the file already there, as at the next start.
            BBUpdate nextStart = new BBUpdate(updatesPath, "FBVideoConverter_v{0}.exe");
            nextStart.SetDesiredVersion(version, url);
            Assert.True(nextStart.IsAvailableUpdate);
            // Removing the downloads makes the same updater report no update, as it only has the
            // file on disk to go by.
            BBUpdate.CleanDownloads(updatesPath);
            Assert.False(nextStart.IsAvailableUpdate);

            // No version on the feed: nothing found.
            server.UpdateVersion = null;
            // The out variables are reused, and the failed lookup sets version to null.
            Assert.False(BBUpdate.GetLastUpdate("FBVideoConverter", true, false, out version, out url));
            Assert.Null(version);
        }

        [Fact]
        public void ReportIsSentWithItsPropertiesOrFails()
        {
            string zipPath = Path.Combine(folder, "VCLogReport.zip");
            // One entry of 100000 characters, so the upload carries a real body.
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (StreamWriter entry = new StreamWriter(zip.CreateEntry("2026-01-01_10-00-00-000/host.log").Open()))
                entry.Write(new string('x', 100000));
            LogProperties properties = new LogProperties()
            {
                AppName = "Flashback Video Converter",
                EmailFrom = "user@example.com",
                Subject = "report",
                FreshdekTicketInfo = new FreshdeskTicketInfo() { Status = FreshdeskTicketStatus.Open, Priority = FreshdeskTicketPriority.Low }
            };

            ConcurrentQueue<string> events = new ConcurrentQueue<string>();
            ReportSender sender = new ReportSender();
            sender.ProgressEvent += percent => events.Enqueue("progress " + percent);
            sender.CompleteEvent += cancelled => events.Enqueue("complete " + cancelled);
            sender.ErrorEvent += () => events.Enqueue("error");
            // SendReport2 returns true once the send is started; the outcome comes later through
            // the three events.
            Assert.True(sender.SendReport2(server.Url + "/api/log/create", properties, zipPath, CancellationToken.None));
            // Waits up to 10 s for the first event that is not progress, i.e. completion or error.
            Assert.True(SpinWait.SpinUntil(() => events.Any(x => !x.StartsWith("progress")), 10000));

            // "False" is the cancelled flag, so the send finished without being cancelled.
            Assert.Equal("complete False", events.Last());
            Assert.Contains("progress 100", events);
            // The server saves the first report it receives in a subfolder named "1", with the zip
            // and the properties as JSON.
            string saved = Path.Combine(server.ReportsFolder, "1");
            Assert.True(BBUtils.FilesEqual(zipPath, Path.Combine(saved, "VCLogReport.zip")));
            JObject sent = JObject.Parse(File.ReadAllText(Path.Combine(saved, "properties.json")));
            Assert.Equal("user@example.com", (string)sent["EmailFrom"]);
            // The ticket status enum travels as its number, not its name.
            Assert.Equal(2, (int)sent["FreshdekTicketInfo"]["Status"]);

            // A server that fails the request raises the error event.
            events.Clear();
            // An unknown path makes the server fail the request, and only the error event is
            // expected.
            sender.SendReport2(server.Url + "/api/log/missing", properties, zipPath, CancellationToken.None);
            Assert.True(SpinWait.SpinUntil(() => events.Contains("error"), 10000));

            // A cancelled send completes as cancelled.
            events.Clear();
            // A token created already cancelled; the sender reports it as completion with the
            // cancelled flag set.
            sender.SendReport2(server.Url + "/api/log/create", properties, zipPath, new CancellationToken(true));
            Assert.True(SpinWait.SpinUntil(() => events.Contains("complete True"), 10000));
            // Removes the saved reports, as the checks above read them from the server's folder.
            Directory.Delete(server.ReportsFolder, true);
        }
    }
}
