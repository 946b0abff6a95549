using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BBLogLibraryCore
{
    /// <summary>
    /// The logging API of every part. Lines are queued and never block or throw. A host process
    /// (StartLogger) sends them over loopback TCP to the log server process, which writes them,
    /// with its own lines, into the current session folder (BBLog.Server.cs).
    /// </summary>
    public partial class BBLog
    {
        /// <summary>
        /// Loopback port of the log server. It is fixed, since every process must find the server
        /// with no arguments; the BBLOG_PORT environment variable moves it, so servers can run side
        /// by side.
        /// </summary>
        public static int Port { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("BBLOG_PORT"), out int port) ? port : 47291;

        // Frames of the protocol, each a type byte followed by BinaryWriter values.
        const byte FrameHello = (byte)'H', FrameLine = (byte)'L', FrameNotify = (byte)'N';
        const int AnswerTimeoutMs = 5000;
        const int ServerExitTimeoutMs = 10000;

        [ThreadStatic] static string threadName;

        // Lines of this process wait here until the host connection or the server's session
        // takes them, so lines logged before StartLogger are not lost.
        static readonly ConcurrentQueue<string> pendingLines = new ConcurrentQueue<string>();
        static readonly AutoResetEvent pendingEvent = new AutoResetEvent(false);
        static readonly object pumpLock = new object();
        static Thread pumpThread;
        static volatile bool hostMode;
        static volatile bool hostConnected;
        static volatile int serverProcessId;

        public static void Info(MethodBase method, string format, params object[] args) { Write("Info", method, format, args); }
        public static void Info(MethodBase method) { Write("Info", method, "", null); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string format, params object[] args) { Write("Info", CallerMethod(), format, args); }
        public static void Warning(MethodBase method, string format, params object[] args) { Write("Warning", method, format, args); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string format, params object[] args) { Write("Warning", CallerMethod(), format, args); }
        public static void Error(MethodBase method, string format, params object[] args) { Write("Error", method, format, args); }
        public static void Exception(MethodBase method, System.Exception ex) { Write("Exception", method, "{0}", new object[] { ex }); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Exception(System.Exception ex) { Write("Exception", CallerMethod(), "{0}", new object[] { ex }); }
        public static void InfoD(MethodBase method, string format, params object[] args) { Write("Debug", method, format, args); }
        public static void ExceptionD(MethodBase method, System.Exception ex) { Write("Debug", method, "{0}", new object[] { ex }); }

        /// <summary>
        /// Names the calling thread in every line it logs; other threads show their id.
        /// </summary>
        public static void SetThreadName(string name)
        {
            threadName = name;
        }

        public static void SetUnhandledExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Write("Exception", null, "Unhandled exception: {0}", new object[] { e.ExceptionObject });
                // The process is about to end: give the queued lines a moment to leave.
                WaitForPendingLines();
            };
        }

        /// <summary>
        /// Makes this process a host: its lines go to the log server, which is started from
        /// exeName beside the program unless one already answers.
        /// </summary>
        public static void StartLogger(string exeName)
        {
            hostMode = true;
            try
            {
                if (!ServerAnswers())
                {
                    string exePath = Path.Combine(AppContext.BaseDirectory, exeName);
                    Info(MethodBase.GetCurrentMethod(), "Starting {0}", exePath);
                    using (Process server = Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory }))
                    {
                        serverProcessId = server.Id;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Error(MethodBase.GetCurrentMethod(), "Failed to start the log server: {0}", ex.Message);
            }
            StartPump();
        }

        /// <summary>
        /// Process id of the log server, 0 while it is unknown.
        /// </summary>
        public static int GetServer()
        {
            return serverProcessId;
        }

        public static void Notify(BBLogNotify notify)
        {
            Notify(notify, null);
        }

        /// <summary>
        /// Sends a command to the log server on a connection of its own, so it works from any
        /// process: the host, another server instance, or the server itself.
        /// </summary>
        public static void Notify(BBLogNotify notify, string msg)
        {
            try
            {
                using (TcpClient client = Connect(false, out BinaryWriter writer))
                {
                    writer.Write(FrameNotify);
                    writer.Write((int)notify);
                    writer.Write(msg ?? "");
                    writer.Flush();
                }
            }
            catch (System.Exception ex)
            {
                Warning(MethodBase.GetCurrentMethod(), "Failed to notify the log server with {0}: {1}", notify, ex.Message);
            }
        }

        /// <summary>
        /// Sends ServerStop and waits, bounded, for the server process to end. Returns at once when
        /// no server answers.
        /// </summary>
        public static void StopServerAndWaitForExit()
        {
            WaitForPendingLines();
            hostMode = false;
            int pid = serverProcessId;
            Notify(BBLogNotify.ServerStop);
            // A server running in this very process (tests) can't be waited for.
            if (pid > 0 && pid != Environment.ProcessId)
            {
                try
                {
                    using (Process server = Process.GetProcessById(pid))
                    {
                        server.WaitForExit(ServerExitTimeoutMs);
                    }
                }
                catch (System.Exception) { } // the server has ended already
            }
        }

        static void WaitForPendingLines()
        {
            for (int i = 0; i < 20 && hostConnected && !pendingLines.IsEmpty; i++)
                Thread.Sleep(100);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static MethodBase CallerMethod()
        {
            // Frame 0 is this method, 1 the BBLog overload, 2 its caller.
            return new StackFrame(2).GetMethod();
        }

        static void Write(string level, MethodBase method, string format, object[] args)
        {
            try
            {
                // Text with no arguments is written as it is: callers pass pre-formatted text
                // whose values may hold braces.
                string text = format ?? "";
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        text = string.Format(format, args);
                    }
                    catch (FormatException)
                    {
                        text = format + " | " + string.Join(", ", args);
                    }
                }
                string where = method == null ? "" : method.DeclaringType?.Name + "." + method.Name;
                string thread = threadName ?? Environment.CurrentManagedThreadId.ToString();
                pendingLines.Enqueue($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{thread}] {where}: {text}");
                pendingEvent.Set();
            }
            catch (System.Exception) { } // logging must never break its caller
        }

        static bool ServerAnswers()
        {
            try
            {
                using (Connect(false, out BinaryWriter writer))
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Connects to the server and says who this process is; the server answers its own
        /// process id.
        /// </summary>
        static TcpClient Connect(bool isHost, out BinaryWriter writer)
        {
            TcpClient client = new TcpClient();
            try
            {
                // On loopback a connect is accepted or refused at once.
                client.Connect(IPAddress.Loopback, Port);
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = AnswerTimeoutMs;
                writer = new BinaryWriter(stream);
                writer.Write(FrameHello);
                writer.Write(Environment.ProcessId);
                writer.Write(isHost);
                writer.Write(Process.GetCurrentProcess().ProcessName);
                writer.Flush();
                serverProcessId = new BinaryReader(stream).ReadInt32();
                return client;
            }
            catch (System.Exception)
            {
                client.Dispose();
                throw;
            }
        }

        static void StartPump()
        {
            lock (pumpLock)
            {
                if (pumpThread == null)
                {
                    pumpThread = new Thread(PumpLines) { IsBackground = true, Name = "BBLog pump" };
                    pumpThread.Start();
                }
            }
        }

        /// <summary>
        /// Takes this process's queued lines: a host sends them to the server, reconnecting as
        /// needed; the server writes its own into its session.
        /// </summary>
        static void PumpLines()
        {
            TcpClient connection = null;
            BinaryWriter writer = null;
            while (true)
            {
                if (serverMode)
                {
                    WriteOwnLines();
                }
                else if (hostMode)
                {
                    try
                    {
                        if (connection == null)
                        {
                            connection = Connect(true, out writer);
                            hostConnected = true;
                        }
                        while (hostMode && pendingLines.TryPeek(out string line))
                        {
                            writer.Write(FrameLine);
                            writer.Write(line);
                            writer.Flush();
                            pendingLines.TryDequeue(out line);
                        }
                    }
                    catch (System.Exception)
                    {
                        // No server yet, or it went away: the lines stay queued for the next try.
                        connection?.Dispose();
                        connection = null;
                        hostConnected = false;
                    }
                }
                if (!hostMode && connection != null)
                {
                    connection.Dispose();
                    connection = null;
                    hostConnected = false;
                }
                pendingEvent.WaitOne(hostMode && connection == null ? 500 : 200);
            }
        }
    }
}
