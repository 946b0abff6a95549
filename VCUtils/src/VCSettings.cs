/*
 * Manages settings objects stored as JSON under the user's application-data folder, optionally
 * encrypted with a password, and notices when the saved file changes on disk. A save writes a .tmp
 * file first and, when asked to verify, reloads it before replacing the real file and keeping a
 * .bak copy. A failed load falls back to that .bak and then to a new default instance, and copies
 * an unreadable file aside with its error details. A successful save or load records the path in
 * lastPath, and UpdateFileWatcher then watches that one file while the Updated event has
 * subscribers. File change events are debounced through a one-shot timer, and savingFile tells the
 * handler whether a change came from this object's own save.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using BBLogLibraryCore;
using PrideVex;

namespace VCUtils
{
    public class VCSettings : IDisposable
    {
        /// <summary>
        /// Backing delegate for Updated. UpdateFileWatcher checks it for null to decide whether a
        /// watcher is needed at all.
        /// </summary>
        private VCSettingsUpdatedHandler OnUpdated;

        private FileSystemWatcher fileWatcher;
        private System.Threading.Timer fileWatcherTimer;
        /// <summary>
        /// True only while SaveToPath runs, so change events caused by this object's own write can
        /// be told apart from outside edits.
        /// </summary>
        private bool savingFile;
        private bool savingFileOnTimer;  // savingFile state when timer started

        /// <summary>
        /// Full path of the last file loaded or saved for this object; while it is null or empty no
        /// file is watched.
        /// </summary>
        protected string lastPath;

        /// <summary>
        /// Runs on a thread-pool thread 100 ms after the last change event in a burst.
        /// externChanged is true when the first event of the burst arrived while no save was
        /// running. The timer is then disposed and cleared, so the next change event starts a new
        /// burst and captures savingFile afresh.
        /// </summary>
        private void OnTimer(object state)
        {
            VCSettingsUpdatedArgs args;
            VCSettingsUpdatedHandler handler;
            System.Threading.Timer timer;

            bool externChanged = !savingFileOnTimer;
            args = new VCSettingsUpdatedArgs(externChanged);
            handler = OnUpdated;

            if (handler != null)
            {
                handler(this, args);
            }

            timer = fileWatcherTimer;

            if (timer != null)
            {
                timer.Dispose();
                fileWatcherTimer = null;
            }
        }

        /// <summary>
        /// Debounces the watcher's Changed events, which can arrive several times for one write.
        /// Each event cancels the pending timer and starts a new 100 ms one-shot, so OnTimer runs
        /// once per burst.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            System.Threading.Timer timer = fileWatcherTimer;

            if (timer != null)
            {
                timer.Dispose();
            }
            else
            {
                // Only the first event of a burst records savingFile. Later events in the same
                // burst keep that value, so a save's write is still not reported as external after
                // savingFile has been reset.
                savingFileOnTimer = savingFile;
            }

            fileWatcherTimer = new System.Threading.Timer(OnTimer, null, 100, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Adding or removing a handler rebuilds the watcher, so a file is watched only while at
        /// least one handler is attached and lastPath is set.
        /// </summary>
        public event VCSettingsUpdatedHandler Updated
        {
            add
            {
                OnUpdated += value;
                UpdateFileWatcher();
            }

            remove
            {
                OnUpdated -= value;
                UpdateFileWatcher();
            }
        }

        /// <summary>
        /// Lets derived classes raise Updated directly with their own arguments, apart from the
        /// file watcher path.
        /// </summary>
        protected void RaiseUpdated(object sender, VCSettingsUpdatedArgs e)
        {
            VCSettingsUpdatedHandler handler = OnUpdated;

            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Path.Combine returns the last argument as is when it is rooted, so Load also accepts a
        /// full path, as SaveToPath and LoadFromPath use it for .tmp and .bak files.
        /// </summary>
        public static string GetPath(string fileName)
        {
            // Make it user safe
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCConst.CompanyName, VCConst.AppNameLongNS, fileName);
            return filePath;
        }

        public static string GetCustomDataPath()
        {
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCConst.CompanyName, VCConst.AppNameLongNS, "CustomData");
            return filePath;
        }

        /// <summary>
        /// Unlike the other paths, this one sits under the machine-wide common application data
        /// folder rather than the per-user one.
        /// </summary>
        public static string GetLicenseFilePath()
        {
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VCConst.CompanyName, "Licences", VCConst.AppNameLongNS + ".json");
            return filePath;
        }

        public static string GetTempPath()
        {
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCConst.CompanyName, VCConst.AppNameLongNS, "Temp");
            return filePath;
        }

        /// <summary>
        /// Returns a name that does not exist yet in the temp folder, without creating the file.
        /// For example, if report.pdf exists it tries report_1.pdf, then report_2.pdf, until a free
        /// name is found. A null or empty name becomes undefined, with no extension.
        /// </summary>
        public static string GetTempFile(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                fileName = "undefined";
            }

            string tempPath = GetTempPath();

            if (!Directory.Exists(tempPath))
            {
                tempPath.TryCreateDirectory();
            }

            string definiteFileName;
            int counter = 1;
            string fName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);

            definiteFileName = Path.Combine(tempPath, fName + extension);

            if (File.Exists(definiteFileName))
            {
                do
                {
                    definiteFileName = Path.Combine(tempPath, fName + "_" + counter + extension);
                    counter++;
                }
                while (File.Exists(definiteFileName));
            }

            return definiteFileName;
        }

        public VCSettings()
        {
            fileWatcher = null;
            fileWatcherTimer = null;
            savingFile = false;
        }

        protected static object Load(string fileName, Type type, string cryptoKey)
        {
            return Load(fileName, type, cryptoKey, true);
        }

        /// <summary>
        /// With defaultOnFail false it returns null instead of a default object and does not set
        /// lastPath on the result. Saves use this to verify a .tmp file, and loads use it to try
        /// the .bak.
        /// </summary>
        private static object Load(string fileName, Type type, string cryptoKey, bool defaultOnFail)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string filePath = GetPath(fileName);
            object obj = LoadFromPath(filePath, type, cryptoKey, defaultOnFail);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", obj != null);

            return obj;
        }

        /// <summary>
        /// Rebuilding is skipped when the path is unchanged, so repeated saves to the same file
        /// keep the existing watcher.
        /// </summary>
        protected void UpdateLastPath(string lastPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (this.lastPath != lastPath)
            {
                this.lastPath = lastPath;
                UpdateFileWatcher();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Tears down any pending timer and watcher first, which drops a debounce in progress. It
        /// then creates a new watcher only if there is both a path and a subscriber.
        /// </summary>
        protected void UpdateFileWatcher()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (fileWatcherTimer != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Delete file watcher timer");
                fileWatcherTimer.Dispose();
                fileWatcherTimer = null;
            }

            if (fileWatcher != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Delete file watcher");
                fileWatcher.Dispose();
                fileWatcher = null;
            }

            if (!String.IsNullOrEmpty(lastPath) && OnUpdated != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Create file watcher");
                // This watches only the one file name in its folder, not the whole folder. On a
                // first run the folder isn't there yet, and the watcher needs it.
                Path.GetDirectoryName(lastPath).TryCreateDirectory();
                fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(lastPath), Path.GetFileName(lastPath));
                fileWatcher.IncludeSubdirectories = false;
                fileWatcher.Changed += OnFileChanged;
                fileWatcher.EnableRaisingEvents = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        protected bool Save(string fileName, object obj, string cryptoKey, bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string filePath = GetPath(fileName);
            bool result = SaveToPath(filePath, obj, cryptoKey, checkLoad);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);

            return result;
        }

        /// <summary>
        /// Serializes obj as indented JSON, encrypts it when cryptoKey is non-empty, and writes it
        /// to a .tmp next to filePath. With checkLoad the .tmp is loaded back, and only if that
        /// succeeds is it copied over filePath and then moved to .bak, so .bak ends up holding the
        /// content just written. If the reload fails, the existing file is left alone and false is
        /// returned. Without checkLoad the .tmp simply replaces filePath. Any exception is logged
        /// and yields false.
        /// </summary>
        protected bool SaveToPath(string filePath, object obj, string cryptoKey, bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool success = false;

            {
                // Set before any write, so OnFileChanged can attribute the coming change events to
                // this save.
                savingFile = true;

                try
                {
                    string tmpFilePath;
                    string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented);

                    if (!String.IsNullOrEmpty(cryptoKey))
                    {
                        jsonResult = jsonResult.SimpleEncryptWithPassword(cryptoKey);
                    }

                    tmpFilePath = Path.ChangeExtension(filePath, ".tmp");
                    Path.GetDirectoryName(tmpFilePath).TryCreateDirectory();

                    using (StreamWriter sw = new StreamWriter(tmpFilePath, false, System.Text.Encoding.UTF8))
                    {
                        sw.Write(jsonResult);
                        sw.Flush();
                        sw.Close();
                    }

                    if (checkLoad)  // let's try to load the tmp file, if loaded then remove the old file and rename the tmp
                    {
                        object obj2 = Load(tmpFilePath, obj.GetType(), cryptoKey, false);

                        if (obj2 != null)
                        {
                            File.Copy(tmpFilePath, filePath, true);
                            string backupJsonFilePath = Path.ChangeExtension(filePath, ".bak");

                            if (File.Exists(backupJsonFilePath))
                            {
                                File.Delete(backupJsonFilePath);
                            }

                            File.Move(tmpFilePath, backupJsonFilePath);
                            success = true;
                        }
                        else
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed loading tmp json file, leave the existing");
                        }
                    }
                    else
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }

                        File.Move(tmpFilePath, filePath);
                        success = true;
                    }

                    if (success)
                    {
                        // Records the path and, if it changed, starts watching it.
                        UpdateLastPath(filePath);
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                // Reset on both success and failure, because the catch above swallows exceptions.
                savingFile = false;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", success);

            return success;
        }

        /// <summary>
        /// Reads the file, decrypts it, and deserializes it as type. When defaultOnFail is set and
        /// loading fails, an existing unreadable file is copied aside, then the .bak is tried, and
        /// failing that a new instance from the parameterless constructor is returned. With
        /// defaultOnFail false, any failure returns null.
        /// </summary>
        protected static object LoadFromPath(string filePath, Type type, string cryptoKey, bool defaultOnFail)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Exception errorEx = null;

            try
            {
                if (File.Exists(filePath))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "File exists, load object");

                    using (StreamReader sr = new StreamReader(filePath, System.Text.Encoding.UTF8, false))
                    {
                        string jsonStr = sr.ReadToEnd();
                        sr.Close();

                        if (!String.IsNullOrEmpty(cryptoKey))
                        {
                            jsonStr = jsonStr.SimpleDecryptWithPassword(cryptoKey);
                        }

                        object obj = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr, type);

                        if (obj != null)
                        {
                            // lastPath is set only for real loads, so verifying a .tmp or reading
                            // a .bak never points the watcher at those files.
                            if (defaultOnFail && obj is VCSettings)
                            {
                                ((VCSettings)obj).UpdateLastPath(filePath);
                            }

                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with loaded object");

                            return obj;
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Loaded object is null");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block 1");
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);

                errorEx = ex;
            }

            try
            {
                // A missing file skips the backup copy and goes straight to the .bak and default
                // fallback.
                if (File.Exists(filePath) && defaultOnFail)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed to load object from file, do backup");

                    string extension = Path.GetExtension(filePath);
                    string newPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
                    DateTime now = DateTime.Now;
                    // Backup names add a space and the current time to the minute, for example
                    // settings yyyy-MM-dd HH_mm.json. If that name exists, the loop adds _1, _2
                    // and so on before the extension.
                    newPath += " " + now.ToString("yyyy-MM-dd HH_mm");

                    string suffix = "";
                    int count = 1;

                    while (File.Exists(newPath + suffix + extension))
                    {
                        suffix = "_" + count++;
                    }

                    newPath += suffix + extension;

                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Backup to: {0}", newPath);

                    File.Copy(filePath, newPath);

                    // The exception text is appended to the copy, not the original, so the copy
                    // keeps both the bad contents and the reason loading failed. When the file was
                    // read but deserialized to null, no text is appended.
                    if (errorEx != null)
                    {
                        string extraErrorInfo = "\r\n\r\nException, Message: " + errorEx.Message;
                        extraErrorInfo += "\r\nException, StackTrace: " + errorEx.StackTrace;

                        if (errorEx.InnerException != null)
                        {
                            extraErrorInfo += "\r\nInnerException, Message: " + errorEx.InnerException.Message;
                            extraErrorInfo += "\r\nInnerException, StackTrace: " + errorEx.InnerException.StackTrace;
                        }

                        using (StreamWriter sw = new StreamWriter(newPath, true, System.Text.Encoding.UTF8))
                        {
                            sw.Write(extraErrorInfo);
                            sw.Flush();
                            sw.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block 2");
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            if (defaultOnFail)
            {
                // The .bak is loaded with no further fallback, so a bad .bak gives null rather
                // than recursing.
                object obj = Load(Path.ChangeExtension(filePath, ".bak"), type, cryptoKey, false);
                if (obj == null)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Default object created");
                    obj = Activator.CreateInstance(type);
                }
                else
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Settings restored from .bak");
                }

                // Whether restored or default, the object's lastPath is set to the main file, so
                // the next save writes back there.
                if (obj is VCSettings)
                {
                    ((VCSettings)obj).UpdateLastPath(filePath);
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with object");

                return obj;
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with null");
                return null;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the pending timer and watcher only when called from Dispose; handlers on
        /// Updated stay attached.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (fileWatcherTimer != null)
                {
                    fileWatcherTimer.Dispose();
                }

                if (fileWatcher != null)
                {
                    fileWatcher.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
