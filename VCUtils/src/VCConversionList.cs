/*
 * Keeps the queue of conversion tasks in a JSON settings file and, when loading, deletes cached
 * subtitle, thumbnail and overlay files that no loaded task points to. Load reads the list through
 * VCSettings.Load, runs UpdateCache against the loaded Tasks, then sets Version. Save writes the
 * object back through the base Save. The three folder getters build paths under the user's
 * ApplicationData folder. VCConversionTask builds its thumbnail paths from GetThumbsPath, so the
 * cleanup sees the same paths it writes.
 */
using PrideVex;
using BBLogLibraryCore;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VCUtils
{
    [Serializable]
    public class VCConversionList : VCSettings
    {
        public string Version;
        /// <summary>
        /// The ThumbId, Subtitle.Id and overlay image paths of each task here are what protect
        /// files from deletion in UpdateCache.
        /// </summary>
        public List<VCConversionTask> Tasks;

        /// <summary>
        /// This relative name is passed to VCSettings for both loading and saving.
        /// </summary>
        private static string SettingsPath = "ConversionList.json";

        /// <summary>
        /// Deletes subtitle, thumbnail, clip-thumbnail folder and overlay files that no loaded task
        /// references. Any failure is logged and stops the rest of the cleanup.
        /// </summary>
        private void UpdateCache()
        {
            try
            {
                string subtitlesPath = VCConversionList.GetSubtitlesPath();
                BBUtils.TryCreateDirectory(subtitlesPath);

                // The list starts with every file in the folder, and each match below removes one
                // name, so only unreferenced files are left to delete.
                var subtitlesToDelete = new List<string>(Directory.EnumerateFiles(subtitlesPath));

                string thumbsPath = VCConversionList.GetThumbsPath();
                BBUtils.TryCreateDirectory(thumbsPath);

                // Clip thumbnail folders and main thumbnail files share one folder, so they are
                // collected separately.
                var thumbsToDelete = new List<string>(Directory.EnumerateDirectories(thumbsPath));
                var bmpsToDelete = new List<string>(Directory.EnumerateFiles(thumbsPath));

                string overlaysPath = VCConversionList.GetOverlaysPath();
                BBUtils.TryCreateDirectory(overlaysPath);

                var overlaysToDelete = new List<string>(Directory.EnumerateFiles(overlaysPath));

                foreach (VCConversionTask task in Tasks)
                {
                    // List.Remove compares strings exactly, so a path that differs only in letter
                    // case is still deleted.
                    subtitlesToDelete.Remove(Path.Combine(subtitlesPath, task.Subtitle.Id + ".srt"));
                    // For example, ThumbId "abc" keeps the folder thumbs\abc here and the file
                    // thumbs\abc.jpg on the next line.
                    thumbsToDelete.Remove(Path.Combine(thumbsPath, task.ThumbId));
                    bmpsToDelete.Remove(Path.Combine(thumbsPath, task.ThumbId + ".jpg"));

                    // Both effect lists are scanned, and only effects named exactly "overlay" in
                    // lowercase count.
                    for (int i = 0; i < task.EffectsBeforeProfile.Count; i++)
                    {
                        if (task.EffectsBeforeProfile[i].Name == "overlay")
                        {
                            // Overlay effects keep the full path in Parameters["image"], and it
                            // must match the enumerated path exactly to be kept.
                            overlaysToDelete.Remove((string)task.EffectsBeforeProfile[i].Parameters["image"]);
                        }
                    }

                    for (int i = 0; i < task.EffectsAfterProfile.Count; i++)
                    {
                        if (task.EffectsAfterProfile[i].Name == "overlay")
                        {
                            overlaysToDelete.Remove((string)task.EffectsAfterProfile[i].Parameters["image"]);
                        }
                    }
                }

                // Subtitles are deleted first, then thumbnail files, folders and overlays, so a
                // failed delete leaves every later group untouched.
                foreach (var subtitle in subtitlesToDelete)
                {
                    File.Delete(subtitle);
                }

                foreach (var bmp in bmpsToDelete)
                {
                    File.Delete(bmp);
                }

                // Folders are deleted recursively with all clip thumbnails inside.
                foreach (var thumb in thumbsToDelete)
                {
                    Directory.Delete(thumb, true);
                }

                foreach (var overlay in overlaysToDelete)
                {
                    File.Delete(overlay);
                }
            }
            catch (Exception ex)
            {
                BBLog.ExceptionD(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// If Reset throws, the base object is disposed before the exception leaves the
        /// constructor.
        /// </summary>
        public VCConversionList()
        {
            bool success = false;

            try
            {
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Only Tasks is replaced; Version keeps whatever value it had.
        /// </summary>
        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Tasks = new List<VCConversionTask>();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// checkLoad is passed unchanged to the base Save.
        /// </summary>
        public void Save(bool checkLoad)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Save(SettingsPath, this, null, checkLoad);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public static VCConversionList Load()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            VCConversionList cache = (VCConversionList)VCSettings.Load(SettingsPath, typeof(VCConversionList), null);

            // Must run after loading so the saved tasks protect their files; the version is
            // stamped afterwards and reaches disk only on the next Save.
            cache.UpdateCache();

            cache.Version = BBUtils.GetApplicationVersion();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

            return (cache);
        }

        /// <summary>
        /// The folder is not created here; UpdateCache creates it before listing its files.
        /// </summary>
        public static string GetSubtitlesPath()
        {
            return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCConst.CompanyName, VCConst.AppNameLongNS, VCConst.SubtitlesFolder));
        }

        public static string GetThumbsPath()
        {
            return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCConst.CompanyName, VCConst.AppNameLongNS, VCConst.ThumbsFolder));
        }

        public static string GetOverlaysPath()
        {
            return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCConst.CompanyName, VCConst.AppNameLongNS, VCConst.OverlaysFolder));
        }
    }
}
