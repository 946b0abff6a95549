using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BBLogLibraryCore
{
    /// <summary>
    /// Server side of the logging API (VCLogServer): accepts the hosts' connections, writes their
    /// lines into the current session, and raises StateChanged for the commands they send.
    /// </summary>
    public partial class BBLog
    {
        /// <summary>
        /// Session folders are named by their start time, so they sort by it.
        /// </summary>
        const string SessionNameFormat = "yyyy-MM-dd_HH-mm-ss-fff";

        static readonly List<BBLog> instances = new List<BBLog>();
        static readonly Dictionary<string, StreamWriter> sessionFiles = new Dictionary<string, StreamWriter>();
        static readonly List<TcpClient> clients = new List<TcpClient>();
        static readonly object serverLock = new object();
        static volatile bool serverMode;
        static string sessionPath;
        static BBLogMode sessionMode;
        static TcpListener listener;
        static int hostClients;

        /// <summary>
        /// Raised on the read thread for every BBLog instance; sender is the instance.
        /// </summary>
        public event EventHandler<BBLogLibStateEventArgs> StateChanged;

        public BBLog()
        {
            lock (instances)
            {
                instances.Add(this);
            }
        }

        /// <summary>
        /// Puts this process in server mode: its lines are kept for the session it will read, not
        /// sent to another server.
        /// </summary>
        public static void InitServer()
        {
            serverMode = true;
            hostMode = false;
        }

        /// <summary>
        /// This process won the server role: its own lines are written into the session that
        /// StartReadMessages opens.
        /// </summary>
        public static void SetServer()
        {
            serverMode = true;
            StartPump();
        }

        public static string GetLogFolderPath(string company, string app, string folder)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), company, app, folder);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Opens a new session under logPath, prunes the oldest sessions past maxBytes, and starts
        /// accepting clients on the loopback port.
        /// </summary>
        public static void StartReadMessages(string logPath, long maxBytes, BBLogMode mode)
        {
            lock (serverLock)
            {
                if (listener != null)
                    return;
                DateTime start = DateTime.Now;
                while (Directory.Exists(Path.Combine(logPath, start.ToString(SessionNameFormat))))
                    start = start.AddMilliseconds(1);
                string path = Path.Combine(logPath, start.ToString(SessionNameFormat));
                Directory.CreateDirectory(path);
                PruneSessions(logPath, maxBytes, path);

                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
                lock (sessionFiles)
                {
                    sessionPath = path;
                    sessionMode = mode;
                }
                new Thread(AcceptClients) { IsBackground = true, Name = "BBLog accept" }.Start(listener);
            }
            pendingEvent.Set();
        }

        /// <summary>
        /// Stops reading and closes the session's files. Safe without a start and when called twice.
        /// </summary>
        public static void StopReadMessages()
        {
            StopListening();
            WriteOwnLines();
            lock (sessionFiles)
            {
                foreach (StreamWriter file in sessionFiles.Values)
                    file.Dispose();
                sessionFiles.Clear();
                sessionPath = null;
            }
        }

        /// <summary>
        /// Number of connected hosts; notify-only connections don't count.
        /// </summary>
        public static int CheckClients()
        {
            return Volatile.Read(ref hostClients);
        }

        /// <summary>
        /// The sessions that logCollect selects, oldest first.
        /// </summary>
        public static BBLogSessionInfo[] GetLogSessions(string logPath, BBLogCollect logCollect)
        {
            BBLogSessionInfo[] newestFirst = ReadSessions(logPath).OrderByDescending(x => x.time).ToArray();
            IEnumerable<BBLogSessionInfo> selected;
            switch (logCollect)
            {
                case BBLogCollect.Last2Sessions: selected = newestFirst.Take(2); break;
                case BBLogCollect.Today: selected = newestFirst.Where(x => x.time >= DateTime.Today); break;
                case BBLogCollect.Last2Days: selected = newestFirst.Where(x => x.time >= DateTime.Today.AddDays(-1)); break;
                case BBLogCollect.Last5Days: selected = newestFirst.Where(x => x.time >= DateTime.Today.AddDays(-4)); break;
                case BBLogCollect.PrevSession: selected = newestFirst.Skip(1).Take(1); break;
                case BBLogCollect.Prev2Sessions: selected = newestFirst.Skip(1).Take(2); break;
                case BBLogCollect.Prev3Sessions: selected = newestFirst.Skip(1).Take(3); break;
                case BBLogCollect.Prev4Sessions: selected = newestFirst.Skip(1).Take(4); break;
                default: selected = Enumerable.Empty<BBLogSessionInfo>(); break;
            }
            return selected.Reverse().ToArray();
        }

        /// <summary>
        /// Session counts indexed by (int)BBLogCollect.
        /// </summary>
        public static int[] GetLogSessionsCountPerCollect(string logPath)
        {
            return Enum.GetValues<BBLogCollect>().Select(x => GetLogSessions(logPath, x).Length).ToArray();
        }

        static IEnumerable<BBLogSessionInfo> ReadSessions(string logPath)
        {
            if (!Directory.Exists(logPath))
                return Enumerable.Empty<BBLogSessionInfo>();
            return Directory.GetDirectories(logPath)
                .Select(x => new { path = x, ok = DateTime.TryParseExact(Path.GetFileName(x), SessionNameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time), time })
                .Where(x => x.ok)
                .Select(x => new BBLogSessionInfo() { path = x.path, time = x.time });
        }

        static void PruneSessions(string logPath, long maxBytes, string currentPath)
        {
            var sessions = ReadSessions(logPath).OrderBy(x => x.time)
                .Select(x => new { x.path, size = new DirectoryInfo(x.path).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) })
                .ToList();
            long total = sessions.Sum(x => x.size);
            foreach (var session in sessions)
            {
                if (total <= maxBytes)
                    break;
                if (session.path == currentPath)
                    continue;
                try
                {
                    Directory.Delete(session.path, true);
                    total -= session.size;
                }
                catch (Exception ex)
                {
                    Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Failed to delete {0}: {1}", session.path, ex.Message);
                }
            }
        }

        static void AcceptClients(object state)
        {
            TcpListener acceptFrom = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient client = acceptFrom.AcceptTcpClient();
                    new Thread(ReadClient) { IsBackground = true, Name = "BBLog read" }.Start(client);
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        /// <summary>
        /// The read loop of one client: a hello, then lines and commands until it disconnects.
        /// </summary>
        static void ReadClient(object state)
        {
            TcpClient client = (TcpClient)state;
            bool isHost = false;
            try
            {
                lock (clients)
                {
                    clients.Add(client);
                }
                NetworkStream stream = client.GetStream();
                BinaryReader reader = new BinaryReader(stream);
                if (reader.ReadByte() != FrameHello)
                    return;
                int pid = reader.ReadInt32();
                isHost = reader.ReadBoolean();
                string fileName = SessionFileName(reader.ReadString(), pid);
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Environment.ProcessId);
                writer.Flush();
                if (isHost)
                    Interlocked.Increment(ref hostClients);

                while (true)
                {
                    byte frame = reader.ReadByte();
                    if (frame == FrameLine)
                        WriteSessionLine(fileName, reader.ReadString());
                    else if (frame == FrameNotify)
                        OnNotify((BBLogNotify)reader.ReadInt32(), reader.ReadString(), fileName);
                    else
                        return;
                }
            }
            catch (Exception) { } // the client disconnected, or the server stopped reading
            finally
            {
                if (isHost)
                    Interlocked.Decrement(ref hostClients);
                lock (clients)
                {
                    clients.Remove(client);
                }
                client.Dispose();
            }
        }

        static void OnNotify(BBLogNotify notify, string msg, string fileName)
        {
            switch (notify)
            {
                case BBLogNotify.ServerStop:
                    StopListening();
                    RaiseStateChanged(BBLogLibState.ReadThreadExited, null);
                    break;
                case BBLogNotify.ServerSendLog:
                    RaiseStateChanged(BBLogLibState.SendReport, msg);
                    break;
                case BBLogNotify.Refresh:
                    RaiseStateChanged(BBLogLibState.SendReport, null);
                    break;
                case BBLogNotify.FatalError:
                    WriteSessionLine(fileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [Error] The application reported a fatal error");
                    break;
            }
        }

        static void RaiseStateChanged(BBLogLibState state, string msg)
        {
            BBLog[] targets;
            lock (instances)
            {
                targets = instances.ToArray();
            }
            foreach (BBLog target in targets)
            {
                try
                {
                    target.StateChanged?.Invoke(target, new BBLogLibStateEventArgs() { State = state, Msg = msg });
                }
                catch (Exception ex)
                {
                    Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            }
        }

        static void StopListening()
        {
            lock (serverLock)
            {
                listener?.Stop();
                listener = null;
            }
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Client.Close();
            }
        }

        static string SessionFileName(string processName, int pid)
        {
            return sessionMode == BBLogMode.SubSessionPerProcess ? $"{processName}_{pid}.log" : "session.log";
        }

        static void WriteOwnLines()
        {
            if (!serverMode || sessionPath == null)
                return;
            string fileName = SessionFileName(Process.GetCurrentProcess().ProcessName, Environment.ProcessId);
            while (pendingLines.TryDequeue(out string line))
                WriteSessionLine(fileName, line);
        }

        static void WriteSessionLine(string fileName, string line)
        {
            try
            {
                lock (sessionFiles)
                {
                    if (sessionPath == null)
                        return;
                    if (!sessionFiles.TryGetValue(fileName, out StreamWriter file))
                    {
                        // Other readers (the report zip) may open the file while it is written.
                        file = new StreamWriter(new FileStream(Path.Combine(sessionPath, fileName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                        sessionFiles.Add(fileName, file);
                    }
                    file.WriteLine(line);
                }
            }
            catch (Exception) { } // a line that can't be written is dropped
        }
    }
}
