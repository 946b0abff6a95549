/*
 * Keeps a list of completed file entries, saved as CompletedList.json through the VCSettings base,
 * and keeps the thumbnail folder in step with it. Load reads the saved list, deletes every
 * thumbnail file that no entry refers to, and then stamps the running application version. Save
 * writes the list back. RemoveFile and Clear delete each entry's thumbnail before dropping the
 * entry.
 */
using PrideVex;
using BBLogLibraryCore;

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace VCUtils
{
    [Serializable]
    public class VCCompletedList : VCSettings
    {
        public string Version;
        public List<VCCompletedFile> Files;

        private static string SettingsPath = "CompletedList.json";

        /// <summary>
        /// Starts from every file in the thumbs folder and strikes out each entry's expected JPEG
        /// path, so only orphaned files are deleted. Any failure is logged and swallowed, so Load
        /// still returns the list.
        /// </summary>
        private void UpdateCache()
        {
            try
            {
                string thumbsPath = VCCompletedList.GetThumbsPath();
                BBUtils.TryCreateDirectory(thumbsPath);

                var thumbsToDelete = new List<string>(Directory.EnumerateFiles(thumbsPath));

                foreach (VCCompletedFile file in Files)
                {
                    // List.Remove matches strings exactly, so this path has to be built the same
                    // way VCCompletedFile.GetThumbPath builds it.
                    thumbsToDelete.Remove(Path.Combine(thumbsPath, file.ThumbId + ".jpg"));
                }

                foreach (var thumb in thumbsToDelete)
                {
                    File.Delete(thumb);
                }
            }
            catch (Exception ex)
            {
                BBLog.ExceptionD(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        public VCCompletedList()
        {
            bool success = false;

            try
            {
                Reset();
                success = true;
            }
            finally
            {
                // The base is disposed only when Reset did not finish. The exception then carries
                // on to the caller.
                if (!success)
                {
                    base.Dispose(true);
                }
            }
        }

        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Files = new List<VCCompletedFile>();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void Save(bool checkLoad)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Save(SettingsPath, this, null, checkLoad);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public static VCCompletedList Load()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            VCCompletedList cache = (VCCompletedList)VCSettings.Load(SettingsPath, typeof(VCCompletedList), null);

            cache.UpdateCache();

            // The loaded Version is overwritten, so the next Save records the running version.
            cache.Version = BBUtils.GetApplicationVersion();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

            return (cache);
        }

        public void RemoveFile(string filePath)
        {
            // Walks backwards because entries are removed inside the loop. Every entry whose path
            // matches is removed, not just the first one.
            for (int i = Files.Count - 1; i >= 0; i--)
            {
                if (BBUtils.PathsEqual(Files[i].Path, filePath))
                {
                    RemoveFile(Files[i]);
                }
            }
        }

        public void RemoveFile(VCCompletedFile fileItem)
        {
            if (fileItem != null)
            {
                BBUtils.TryDeleteFile(fileItem.GetThumbPath());

                Files.Remove(fileItem);
            }
        }

        public void Clear()
        {
            for (int i = Files.Count - 1; i >= 0; i--)
            {
                RemoveFile(Files[i]);
            }

            Files.Clear();
        }

        public static string GetThumbsPath()
        {
            return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VCConst.CompanyName, VCConst.AppNameLongNS, VCConst.CompletedThumbsFolder));
        }
    }
}
