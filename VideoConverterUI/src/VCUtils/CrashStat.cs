/*
 * Records, in a JSON file kept open for the object's lifetime, which application states the
 * current session has entered but not yet left, so that states left open by an earlier run can be
 * reported later. BeginState and EndState both go through UpdateState, which reads the whole file,
 * edits this session's entry (found through lastCrashId) and rewrites the file. GetStat reads the
 * entries of other sessions and reduces each one to a single state. ClearStat deletes entries by
 * Id. Each access locks the shared FileStream and seeks to the start first, so reads and writes
 * from one instance do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Newtonsoft.Json;


namespace VCUtils
{
    /// <summary>
    /// Holds the fields shared by the stored and reported crash records; CrashStat sets Time from
    /// DateTime.UtcNow when it creates an entry.
    /// </summary>
    public class VCCrashItemBase
    {
        ///<Summary>
        /// Get or set Id
        ///</Summary>
        public Guid Id { get; set; }
        ///<Summary>
        /// Get or set Version
        ///</Summary>
        public string Version { get; set; }
        ///<Summary>
        /// Get or set UTC Time
        ///</Summary>
        public DateTime Time { get; set; }
    };

    /// <summary>
    /// Form written to the file: the states still open for one session, ordered by when each was
    /// last begun, with the most recent last.
    /// </summary>
    public class VCCrashItemStored : VCCrashItemBase
    {
        ///<Summary>
        /// Get or set StateStack
        ///</Summary>
        public List<VCAppState> StateStack { get; set; }

        ///<Summary>
        /// .ctor
        ///</Summary>
        public VCCrashItemStored() : base()
        {
            // Initialized so that a new entry can take states at once.
            StateStack = new List<VCAppState>();
        }
    }

    /// <summary>
    /// Reported form, holding the single state GetStat picks from a stored stack.
    /// </summary>
    public class VCCrashItem : VCCrashItemBase
    {
        ///<Summary>
        /// Get or set State
        ///</Summary>
        public VCAppState State { get; set; }
    }

    public class CrashStat
    {
        /// <summary>
        /// Opened once in the constructor and used both as the data stream and as the lock object
        /// for every read and write.
        /// </summary>
        private FileStream crashStatFile = null;
        /// <summary>
        /// Id of this session's entry in the file; Guid.Empty means no entry is open, so the next
        /// BeginState creates one.
        /// </summary>
        private Guid lastCrashId = Guid.Empty;
        private string ProductVersion = PrideVex.BBUtils.GetApplicationVersion();

        public CrashStat()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            string regFile = VCSettings.GetPath(VCConst.CrashFileName);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(regFile));
            // OpenOrCreate keeps the entries left by earlier runs; FileShare.Read lets other
            // openers read the file but not write it while this stream is held.
            crashStatFile = new FileStream(regFile,
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Assumes the VCAppState values are ordered so that Converting and every value above it outrank
        /// the lower ones.
        /// </summary>
        public static bool IsHigherPriorityState(VCAppState state)
        {
            return state >= VCAppState.Converting;
        }

        public void BeginState(VCAppState state)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter {0}", state);
            UpdateState(state, true);
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void EndState(VCAppState state)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter {0}", state);
            UpdateState(state, false);
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rewrites the whole file on each call. With add, the state is removed wherever it sits
        /// and then appended, so it is never listed twice: [A, B] followed by BeginState(A) gives
        /// [B, A]. Without add, the state is removed, and once the stack is empty the entry is
        /// dropped and lastCrashId is cleared. Exceptions are logged, not thrown.
        /// </summary>
        public void UpdateState(VCAppState state, bool add)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter {0}, add: {1}", state, add);
            try
            {
                lock (crashStatFile) // W
                {
                    List<VCCrashItemStored> crashItems = null;
                    try
                    {
                        crashStatFile.Seek(0, SeekOrigin.Begin);
                        string jsonData = null;
                        // leaveOpen is true so that disposing the reader does not close the shared
                        // stream that later calls use.
                        using (var reader = new StreamReader(crashStatFile, Encoding.UTF8, false, 4096, true))
                        {
                            jsonData = reader.ReadToEnd();
                        }
                        crashItems = JsonConvert.DeserializeObject<List<VCCrashItemStored>>(jsonData);
                    }
                    catch
                    {
                    }
                    // An empty or unreadable file is treated as holding no entries, so the state
                    // change is still written.
                    if (crashItems == null)
                    {
                        crashItems = new List<VCCrashItemStored>();
                    }
                    // If no entry with this Id is in the file, ci is null and an add creates a
                    // fresh entry with a new Id.
                    VCCrashItemStored ci = lastCrashId != Guid.Empty ? crashItems.Where(x => x.Id == lastCrashId).FirstOrDefault() : null;
                    if (add)
                    {
                        if (ci == null)
                        {
                            lastCrashId = Guid.NewGuid();
                            ci = new VCCrashItemStored() { 
                                Id = lastCrashId, 
                                Version = ProductVersion,
                                Time = DateTime.UtcNow};
                            crashItems.Add(ci);
                        }
                        ci.StateStack.RemoveAll(x => x == state);
                        ci.StateStack.Add(state);
                    }
                    else
                    {
                        if (ci != null)
                        {
                            ci.StateStack.RemoveAll(x => x == state);
                            if (ci.StateStack.Count == 0)
                            {
                                lastCrashId = Guid.Empty;
                                crashItems.Remove(ci);
                            }
                        }
                    }
                    // Truncating before the write stops a shorter JSON text from leaving a tail of
                    // the old one; with no entries left, the file stays empty.
                    crashStatFile.SetLength(0);
                    if (crashItems.Count > 0)
                    {
                        string jsonData = JsonConvert.SerializeObject(crashItems);
                        using (var writer = new StreamWriter(crashStatFile, Encoding.UTF8, 4096, true))
                        {
                            writer.Write(jsonData);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "In catch block: {0}", e.Message);
            }
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns the entries of other sessions, each reduced to one state, or null when the file
        /// yields no list or reading fails.
        /// </summary>
        public List<VCCrashItem> GetStat()
        {
            try
            {
                lock (crashStatFile) // R
                {
                    crashStatFile.Seek(0, SeekOrigin.Begin);
                    string jsonData = null;
                    using (var reader = new StreamReader(crashStatFile, Encoding.UTF8, false, 4096, true))
                    {
                        jsonData = reader.ReadToEnd();
                    }
                    List<VCCrashItemStored> crashItems = JsonConvert.DeserializeObject<List<VCCrashItemStored>>(jsonData);
                    if (crashItems != null)
                    {
                        if (lastCrashId != Guid.Empty)
                        {
                            // remove current session info
                            crashItems.RemoveAll(x => x.Id == lastCrashId);
                        }
                        // Each stack is cut to one state. If any state ranks at or above
                        // Converting, only those states are kept, and then all but the last are
                        // dropped. Example: with X and Z low and Y high, [X, Y, Z] becomes [Y] and
                        // reports Y; [X, Z] becomes [Z].
                        foreach (var crash in crashItems)
                        {
                            // remove state stack since, state of higher priority
                            if (crash.StateStack.Any(x => IsHigherPriorityState(x)))
                            {
                                crash.StateStack.RemoveAll(x => !IsHigherPriorityState(x));
                            }
                            // remove all but last item
                            crash.StateStack.RemoveRange(0, crash.StateStack.Count - 1);
                        }
                        // After the cut, every kept stack has exactly one element, so
                        // StateStack[0] is the chosen state.
                        return crashItems.Where(x => x.StateStack.Count > 0).Select(x => new VCCrashItem()
                            {
                                Id = x.Id,
                                Version = x.Version,
                                Time = x.Time,
                                State = x.StateStack[0]
                            }).ToList();
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Deletes the entries whose Id appears in stat and rewrites the file; a null stat does
        /// nothing, and errors are swallowed.
        /// </summary>
        public void ClearStat(List<VCCrashItem> stat)
        {
            if (stat == null) return;
            try
            {
                lock (crashStatFile) // W
                {
                    crashStatFile.Seek(0, SeekOrigin.Begin);
                    string jsonData = null;
                    using (var reader = new StreamReader(crashStatFile, Encoding.UTF8, false, 4096, true))
                    {
                        jsonData = reader.ReadToEnd();
                    }
                    List<VCCrashItemStored> crashItems = JsonConvert.DeserializeObject<List<VCCrashItemStored>>(jsonData);
                    // Matching is by Id only, so entries created after stat was read are kept.
                    crashItems.RemoveAll(x => stat.Any(y => y.Id == x.Id));
                    crashStatFile.SetLength(0);
                    if (crashItems.Count > 0)
                    {
                        jsonData = JsonConvert.SerializeObject(crashItems);
                        using (var writer = new StreamWriter(crashStatFile, Encoding.UTF8, 4096, true))
                        {
                            writer.Write(jsonData);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
