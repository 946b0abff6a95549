/*
 * Collects per-version usage counters in a local file of JSON lines and sends them to a REST
 * service from a background thread, along with common crash and environment statistics.
 * AddUsageStat updates the file under a lock on the file stream. The worker thread waits on an
 * auto-reset event; on each wake it sends common stats first, then drains the file and puts back
 * whatever the service did not accept. StartStatThread and StopStatThread share a cancellation
 * source that the worker checks around each step, and StopStatThread signals the event so a
 * waiting worker can notice cancellation and exit.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;

namespace VideoConverterUI
{
    public class VCStats : PrideVex.RESTClient
    {
        /// <summary>
        /// The worker lambda reads this field on every check, so replacing it in StartStatThread
        /// affects the running loop.
        /// </summary>
        private CancellationTokenSource cancelToken = new CancellationTokenSource();
        private FileStream usageStatFile;
        private Thread statThread;
        private AutoResetEvent statWaitHandle;
        private App app = (App)Application.Current;

        public VCStats()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var path = VCUtils.VCSettings.GetPath(VCUtils.VCConst.UsageStatFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The stream stays open and is shared by AddUsageStat and ProcessUsageStat, which both
            // lock on it; FileShare.Read lets other processes read but not write the file.
            usageStatFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            statWaitHandle = new AutoResetEvent(true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

        }

        ~VCStats()
        {
            StopStatThread();
        }

        public void StopStatThread()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            cancelToken.Cancel();
            if (statThread != null)
            {
                // Wakes a worker blocked in WaitOne so it can see the cancellation; without it,
                // Join would wait until some other Set.
                statWaitHandle.Set();
                statThread.Join();
                statThread = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StartStatThread()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (statThread == null)
            {
                statThread = new Thread(()=>
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "StatThread enter");
                    while (!cancelToken.IsCancellationRequested)
                    {
                        // Blocks until StartStatThread, ForceProcessStat or StopStatThread sets
                        // the event; several Sets before a wait collapse into one pass.
                        statWaitHandle.WaitOne();
                        if (cancelToken.IsCancellationRequested)
                            break;

                        // Its result is ignored; crash stats that fail to send are left in place
                        // for a later wake.
                        ProcessCommonStat();

                        // ProcessUsageStat returns false on every path, so this runs it once per
                        // wake-up; records it could not send wait in the file for the next wake.
                        do
                        {
                            if (cancelToken.IsCancellationRequested)
                                break;

                        } while (ProcessUsageStat());
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "StatThread exit");
                });

                // A source cancelled by StopStatThread is replaced before Start; otherwise the new
                // worker would exit immediately.
                if (cancelToken.IsCancellationRequested)
                    cancelToken = new CancellationTokenSource();

                statThread.IsBackground = true;
                statWaitHandle.Set();
                statThread.Start();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ForceProcessStat()
        {
            // Only wakes an already started worker; before StartStatThread the signal stays
            // pending until the first wait.
            statWaitHandle.Set();
        }

        /// <summary>
        /// Adds Count to the counter named by the action plus suffix in the record for the running
        /// application version, rewriting the whole file; for example, Count 2 on a counter at 3
        /// leaves 5. Does nothing when usage data is not allowed, and logs rather than throws on
        /// any I/O or JSON error.
        /// </summary>
        public void AddUsageStat(UsageStatAction Action, string suffix="", int Count=1)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!app.commonSettings.UsageDataAllowed)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(),"Exit, usage data not allowed");
                return;
            }

            // Locking on the shared stream keeps this read-modify-rewrite from interleaving with
            // ProcessUsageStat's read-and-truncate or append.
            lock (usageStatFile)
            {
                try
                {
                    var version = PrideVex.BBUtils.GetApplicationVersion();

                    usageStatFile.Seek(0, SeekOrigin.Begin);
                    var lines = new List<string>();
                    // leaveOpen is true so disposing the reader does not close the shared stream.
                    using (var sr = new StreamReader(usageStatFile, Encoding.UTF8, false, 4096, true))
                    {
                        while (!sr.EndOfStream)
                            lines.Add(sr.ReadLine());
                    }

                    VC_UsageStatsStored storedStat = null;
                    // Scans from the end and stops at the last record for this version; unparsable
                    // and null lines met on the way are dropped, while records for other versions
                    // stay in place.
                    for (int i = lines.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            var t = Newtonsoft.Json.JsonConvert.DeserializeObject<VC_UsageStatsStored>(lines[i]);
                            if (t == null)
                            {
                                lines.RemoveAt(i);
                            }
                            else
                            {
                                if (t.Version == version)
                                {
                                    storedStat = t;
                                    // The match is removed here and appended again after updating,
                                    // so the current version's record ends up as the last line.
                                    lines.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed deserialize stat: {0}", lines[i]);
                            lines.RemoveAt(i);
                        }
                    }

                    if (storedStat == null)
                    {
                        storedStat = new VC_UsageStatsStored();
                        storedStat.Version = version;
                    }
                    if (storedStat.Stats == null)
                        storedStat.Stats = new List<RegSysUsageStat>();
                    // With suffix "X" the counter is stored under the enum name followed by X; an
                    // empty suffix uses the bare enum name.
                    var actionName = Action.ToString() + suffix;
                    var ret = storedStat.Stats.FirstOrDefault(x => x.Action == actionName);
                    if (ret == null)
                    {
                        ret = new RegSysUsageStat();
                        ret.Action = actionName;
                        storedStat.Stats.Add(ret);
                    }
                    ret.Count += Count;
                    lines.Add(Newtonsoft.Json.JsonConvert.SerializeObject(storedStat));

                    // Truncating before writing matters because the rewritten content can be
                    // shorter than before, for example after bad lines were dropped.
                    usageStatFile.SetLength(0);

                    if (lines.Count > 0)
                    {
                        using (var sw = new StreamWriter(usageStatFile, Encoding.UTF8, 4096, true))
                        {
                            foreach (var s in lines)
                                sw.WriteLine(s);
                        }
                    }
                }
                catch (Exception e)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Takes every record out of the file, sends them in order, and appends the unsent ones
        /// back to the end of the file.
        /// </summary>
        private bool ProcessUsageStat()
        {
            try
            {
                if (!app.commonSettings.UsageDataAllowed)
                    return false;

                var lines = new List<VC_UsageStatsStored>();
                lock (usageStatFile)
                {
                    usageStatFile.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(usageStatFile, Encoding.UTF8, false, 4096, true))
                    {
                        while (!sr.EndOfStream)
                        {
                            var str = sr.ReadLine();
                            try
                            {
                                var storedStat = Newtonsoft.Json.JsonConvert.DeserializeObject<VC_UsageStatsStored>(str);
                                if (storedStat != null)
                                    lines.Add(storedStat);
                            }
                            catch
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed deserialize stat: {0}", str);
                            }
                        }
                    }
                    // Emptying the file under the lock and sending outside it lets AddUsageStat
                    // keep recording while the requests run; new records land in the emptied file.
                    usageStatFile.SetLength(0);
                }
                if (lines.Count == 0)
                    return false;

                if (app.LicenseDetails?.LicenceInfo != null)
                {
                    using (var cli = new CDSStatRestClient())
                    {
                        // i stays 0: each accepted record is removed from the front, and the first
                        // null or unsuccessful response stops the loop, keeping that record and
                        // all after it. For example, five records with the third rejected leave
                        // three.
                        for (int i=0;i<lines.Count;)
                        {
                            var res = cli.AddUsageStat(app.LicenseDetails.LicenceInfo.Key, lines[i].Version, lines[i].Stats, cancelToken.Token);
                            if (res == null || res.Result != AddUsageStatResults.Success)
                                break;
                            lines.RemoveAt(i);

                        }
                    }
                }
                else
                {
                    // Without license information the records are discarded rather than kept.
                    lines.Clear();
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "No license");
                }

                if (lines.Count == 0)
                    return false;

                lock (usageStatFile)
                {
                    // Appends after anything AddUsageStat wrote during the send, so records from
                    // both are kept; two records for one version may then coexist, and
                    // AddUsageStat updates the later one.
                    usageStatFile.Seek(0, SeekOrigin.End);
                    using (var sw = new StreamWriter(usageStatFile, Encoding.UTF8, 4096, true))
                    {
                        foreach (var s in lines)
                            sw.WriteLine(JsonConvert.SerializeObject(s));
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            return false;
        }

        /// <summary>
        /// Sends crash statistics, UI language and .NET versions for the running version. Returns
        /// true when the service reports success or when there is no license, and false on a null
        /// or unsuccessful response or an exception.
        /// </summary>
        public bool ProcessCommonStat()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var ret = false;
            if (app.LicenseDetails?.LicenceInfo != null)
            {
                try
                {
                    using (var cli = new CDSStatRestClient())
                    {
                        var cs = new RegSysCommonStat();
                        cs.crashStats = app.crashStat.GetStat();
                        // An unset or empty culture is reported as "EN".
                        cs.LanguageCode = string.IsNullOrEmpty(app.commonSettings.LocalizationCulture) ? "EN" : app.commonSettings.LocalizationCulture;
                        cs.SetExtraInfo("NetVersions", PrideVex.BBUtils.GetNETVersions());
                        var res = cli.AddCommonStat(app.LicenseDetails.LicenceInfo.Key, PrideVex.BBUtils.GetApplicationVersion(), cs, cancelToken.Token);
                        if (res == null)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "res == null");
                        }
                        else
                        {
                            if (res.Result == AddCommonStatResults.Success)
                            {
                                // Clears only the crash entries that were sent, by passing the
                                // same collection; when a send fails they stay in crashStat for a
                                // later attempt.
                                app.crashStat.ClearStat(cs.crashStats);
                                ret = true;
                            }
                            else
                                BBLog.Error(MethodBase.GetCurrentMethod(), "AddCommonStat returned {0}", res.Result);
                        }
                    }
                }
                catch (Exception e)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                }
            }
            else
            {
                ret = true;
                BBLog.Warning(MethodBase.GetCurrentMethod(), "No license");
            }


            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }
    }
}
