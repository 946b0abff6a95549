/*
 * Holds the main user settings, saved as MainSettings.json through the VCSettings base. These are
 * the output folder, recent output folders, default and custom profiles, the edited profile, the
 * merge choice and the hardware encoder type. Reset and Load both make sure SavePath names an
 * existing folder. The fallback is an app-named folder under My Videos, or under My Documents if
 * that fails. Load also stamps the running version and adds that default folder to the recent list
 * while the list is short.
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
    public class VCMainSettings : VCSettings
    {
        public string Version;

        public string SavePath;
        public List<string> LastSavePaths;

        public string DefaultProfile;
        public List<VCExportProfile> CustomProfiles;
        public VCExportProfile EditedProfile;
        public bool MergeFiles;
        public int HWEncoderType;

        private static string SettingsPath = "MainSettings.json";

        private string GetBaseDefaultPath()
        {
            // SpecialFolderOption.Create asks the system to create the folder if it is missing.
            // Directory.Exists then checks that it is really there.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);

            if (!Directory.Exists(path))
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed accessing MyVideos folder: {0}", path);

                path = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);

                if (!Directory.Exists(path))
                {
                    // If both lookups fail, the path is still used as it is; the failure is only
                    // logged.
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed accessing MyDocuments folder: {0}", path);
                }
            }

            path = Path.Combine(path, VCConst.AppNameLong);

            if (!Directory.Exists(path))
            {
                BBUtils.TryCreateDirectory(path);
            }

            return (path);
        }

        private void SetDefaultSavePath()
        {
            string path = GetBaseDefaultPath();

            SavePath = path;

            // GetBaseDefaultPath has already tried to create this folder, so this is one more
            // attempt.
            if (!Directory.Exists(path))
            {
                BBUtils.TryCreateDirectory(SavePath);
            }
        }

        public VCMainSettings()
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
                    // Runs only when Reset threw. The exception still reaches the caller.
                    base.Dispose(true);
                }
            }
        }

        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            DefaultProfile = "";

            CustomProfiles = new List<VCExportProfile>();
            LastSavePaths = new List<string>();
            MergeFiles = false;

            SetDefaultSavePath();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void Save(bool checkLoad)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Save(SettingsPath, this, null, checkLoad);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public static VCMainSettings Load()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            VCMainSettings settings = (VCMainSettings)VCSettings.Load(SettingsPath, typeof(VCMainSettings), null);

            settings.Version = BBUtils.GetApplicationVersion();

            // A saved folder that no longer exists is replaced by the default folder.
            if (!Directory.Exists(settings.SavePath))
            {
                settings.SetDefaultSavePath();
            }

            // The default folder is added only when there are fewer than ten entries and it is not
            // listed yet. With ten or more entries nothing is added, even if the default is
            // missing. Contains compares strings exactly.
            if (settings.LastSavePaths.Count < 10)
            {
                string path = settings.GetBaseDefaultPath();

                if (!settings.LastSavePaths.Contains(path))
                {
                    if (!Directory.Exists(path))
                    {
                        BBUtils.TryCreateDirectory(path);
                    }

                    settings.LastSavePaths.Add(path);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

            return (settings);
        }
    }
}
