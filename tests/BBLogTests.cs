/*
 * Drives the BBLog log server and a host client inside the test process. StartReadMessages starts
 * the reader that writes sessions under a log folder, StartLogger and the static logging calls
 * send lines to it, and Notify sends commands that come back as StateChanged events. The static
 * Port is what server and client share, so the constructor picks a free loopback port before each
 * test, and Dispose stops the reader and deletes that test's folder. The remaining tests call the
 * static session helpers on folders built by hand, each named by its start time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BBLogLibraryCore;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// The log server and a host client, both in this process and talking over loopback, as
    /// VCLogServer and VideoConverterUI call them.
    /// </summary>
    public class BBLogTests : IDisposable
    {
        /// <summary>
        /// A unique path for each test instance; it is not created here, and Dispose deletes it
        /// recursively.
        /// </summary>
        readonly string logPath = Path.Combine(Path.GetTempPath(), "bblog-" + Guid.NewGuid().ToString("N"));

        public BBLogTests()
        {
            // Each test gets a free port of its own, as the BBLOG_PORT setting gives one.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the system assign a free port, which is read back; the probe
            // is then stopped so that BBLog can bind the same port.
            probe.Start();
            BBLog.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public void Dispose()
        {
            // StopReadMessages runs after every test, including the one that never starts the
            // reader.
            BBLog.StopReadMessages();
            Directory.Delete(logPath, true);
        }

        /// <summary>
        /// Checks up to 100 times, sleeping 100 ms between checks (about ten seconds), then returns
        /// one final evaluation, so a condition that turns true during the last sleep still passes.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// Joins the text of every file in a session folder; FileShare.ReadWrite lets a file be
        /// read while the log server still has it open for writing.
        /// </summary>
        static string ReadSession(string sessionPath)
        {
            return string.Concat(Directory.GetFiles(sessionPath).Select(f =>
            {
                using (StreamReader reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }));
        }

        [Fact]
        public void HostLinesReachTheSessionAndServerStopEndsTheReadThread()
        {
            // Logged before any server runs, yet the session text later contains it, with {0}
            // filled in as 1.
            BBLog.Info(MethodBase.GetCurrentMethod(), "logged before the connection {0}", 1);
            // 52428800 bytes is 50 × 1024 × 1024, the size cap for the log folder, as the pruning
            // test below shows with a smaller cap.
            BBLog.StartReadMessages(logPath, 52428800, BBLogMode.SubSessionPerProcess);
            BBLog bbLog = new BBLog();
            ConcurrentQueue<BBLogLibStateEventArgs> states = new ConcurrentQueue<BBLogLibStateEventArgs>();
            // Events from the static server are raised on this instance's StateChanged.
            bbLog.StateChanged += (sender, e) => states.Enqueue(e);

            BBLog.StartLogger("VCLogServer.exe");
            BBLog.SetThreadName("main");
            // The braces are written as they are, and the mismatched format in the next line still
            // produces a line that contains its text.
            BBLog.Info(MethodBase.GetCurrentMethod(), "text with {braces} and no arguments");
            BBLog.Error(MethodBase.GetCurrentMethod(), "bad format {1}", "only one");

            // Single: this run creates exactly one session folder.
            string session = Directory.GetDirectories(logPath).Single();
            Assert.True(WaitFor(() => ReadSession(session).Contains("bad format")));
            string text = ReadSession(session);
            Assert.Contains("HostLinesReachTheSessionAndServerStopEndsTheReadThread: logged before the connection 1", text);
            // Lines read "[level] [thread name] class.method: text", with the thread name that
            // SetThreadName set.
            Assert.Contains("[Info] [main] BBLogTests.HostLinesReachTheSessionAndServerStopEndsTheReadThread: text with {braces} and no arguments", text);
            // Server and client share this process, so exactly one client is connected and
            // GetServer returns this process's id.
            Assert.Equal(1, BBLog.CheckClients());
            Assert.Equal(Environment.ProcessId, BBLog.GetServer());

            // Stopping the server ends its read thread, which is reported as ReadThreadExited, and
            // the client count drops to 0.
            BBLog.StopServerAndWaitForExit();
            Assert.True(WaitFor(() => states.Any(e => e.State == BBLogLibState.ReadThreadExited)));
            Assert.True(WaitFor(() => BBLog.CheckClients() == 0));
        }

        [Fact]
        public void SendLogAndRefreshRaiseSendReport()
        {
            BBLog.StartReadMessages(logPath, 52428800, BBLogMode.SubSessionPerProcess);
            BBLog bbLog = new BBLog();
            ConcurrentQueue<BBLogLibStateEventArgs> states = new ConcurrentQueue<BBLogLibStateEventArgs>();
            bbLog.StateChanged += (sender, e) => { Assert.Same(bbLog, sender); states.Enqueue(e); };

            // The parameters travel as JSON text, and the event's Msg carries back exactly that
            // text.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new BBSendLogParams() { NoDialog = true, Email = "a@b.example", LogCollect = BBLogCollect.Today });
            BBLog.Notify(BBLogNotify.ServerSendLog, json);
            BBLog.Notify(BBLogNotify.Refresh);
            Assert.True(WaitFor(() => states.Count == 2));
            // Each Notify goes over its own connection, so the two states may come in either order.
            BBLogLibStateEventArgs sendLog = Assert.Single(states, e => e.Msg != null);
            Assert.Equal(json, sendLog.Msg);
            BBSendLogParams sent = Newtonsoft.Json.JsonConvert.DeserializeObject<BBSendLogParams>(sendLog.Msg);
            Assert.Equal(BBLogCollect.Today, sent.LogCollect);
            // Both notifications raise SendReport; only ServerSendLog carries a message, which
            // Assert.Single picks out.
            Assert.All(states, e => Assert.Equal(BBLogLibState.SendReport, e.State));
            // The Notify connections do not stay registered as clients.
            Assert.Equal(0, BBLog.CheckClients());
        }

        /// <summary>
        /// A session is a folder named by its start time, to the millisecond, holding a host.log of
        /// the given byte count.
        /// </summary>
        static void MakeSession(string logPath, DateTime start, int bytes)
        {
            string path = Path.Combine(logPath, start.ToString("yyyy-MM-dd_HH-mm-ss-fff"));
            Directory.CreateDirectory(path);
            File.WriteAllBytes(Path.Combine(path, "host.log"), new byte[bytes]);
        }

        [Fact]
        public void SessionsAreSelectedAndCountedPerCollect()
        {
            // Eight counts, one for each collect choice; a missing folder and an empty folder both
            // give all zeros.
            Assert.Equal(new int[8], BBLog.GetLogSessionsCountPerCollect(logPath));
            Directory.CreateDirectory(logPath);
            Assert.Equal(new int[8], BBLog.GetLogSessionsCountPerCollect(logPath));

            DateTime now = DateTime.Now;
            MakeSession(logPath, DateTime.Today.AddDays(-10), 1);
            MakeSession(logPath, DateTime.Today.AddDays(-3), 1);
            MakeSession(logPath, DateTime.Today.AddDays(-1).AddHours(1), 1);
            MakeSession(logPath, now.AddSeconds(-2), 1);
            MakeSession(logPath, now.AddSeconds(-1), 1);
            // A folder whose name is not a time is ignored.
            Directory.CreateDirectory(Path.Combine(logPath, "not a session"));

            // Five sessions exist, but no collect choice counts more than four of them.
            Assert.Equal(new[] { 2, 2, 3, 4, 1, 2, 3, 4 }, BBLog.GetLogSessionsCountPerCollect(logPath));
            BBLogSessionInfo[] last2 = BBLog.GetLogSessions(logPath, BBLogCollect.Last2Sessions);
            // The first entry Last2Sessions returns is the session from two seconds ago, not the
            // newest one.
            Assert.Equal(now.AddSeconds(-2).ToString("yyyy-MM-dd_HH-mm-ss-fff"), Path.GetFileName(last2[0].path));
            // An undefined collect value selects nothing.
            Assert.Empty(BBLog.GetLogSessions(logPath, (BBLogCollect)(-1)));
        }

        [Fact]
        public void SizeCapPrunesOldestSessionsButNeverTheCurrent()
        {
            DateTime now = DateTime.Now;
            // Three 600-byte sessions make 1800 bytes, against a 1000-byte cap.
            MakeSession(logPath, now.AddDays(-3), 600);
            MakeSession(logPath, now.AddDays(-2), 600);
            MakeSession(logPath, now.AddDays(-1), 600);

            // Starting the reader prunes the oldest sessions first. Dropping one leaves 1200
            // bytes, still over the cap, so two go and 600 remain. The new current session is
            // kept, so the sorted names are the day-old session and then the current one.
            BBLog.StartReadMessages(logPath, 1000, BBLogMode.SubSessionPerProcess);
            string[] left = Directory.GetDirectories(logPath).Select(Path.GetFileName).OrderBy(x => x).ToArray();
            Assert.Equal(2, left.Length);
            Assert.Equal(now.AddDays(-1).ToString("yyyy-MM-dd_HH-mm-ss-fff"), left[0]);
        }
    }
}
