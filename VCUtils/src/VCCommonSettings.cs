/*
 * Holds the application-wide user preferences, fills them with defaults on construction, and
 * passes itself to the VCSettings base to be written to or read from one fixed JSON file name.
 * Load returns the stored object and then stamps it with the running application's version, so any
 * stored Version value is replaced on every load.
 */
using System;
using BBLogLibraryCore;
using System.Reflection;

namespace VCUtils
{
    [Serializable]
    public class VCCommonSettings : VCSettings
    {
        static string SettingsPath = "CommonSettings.json";

        public string Version;
        public bool AllowAlphaUpdates;
        public BBLogLevel LogLevel;

        public bool AutoUpdateAllowed;
        public bool UsageDataAllowed;

        public bool AutoStart;

        public string LocalizationCulture;

        public bool MessageOnFullLicense;

        public VCCommonSettings()
            : base()
        {
            // Defaults are set in the constructor, so every new instance starts from the values in
            // Reset, and building one also tries to create the custom data directory.
            Reset();
        }
        public void Reset()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            AllowAlphaUpdates = false;

            LogLevel = BBLogLevel.Info;

            UsageDataAllowed = true;
            AutoUpdateAllowed = true;

            AutoStart = true;

            LocalizationCulture = "";

            MessageOnFullLicense = true;

            PrideVex.BBUtils.TryCreateDirectory(GetCustomDataPath());

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Save(bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Save(SettingsPath, this, null, checkLoad);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static VCCommonSettings Load()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            VCCommonSettings settings = (VCCommonSettings)VCSettings.Load(SettingsPath, typeof(VCCommonSettings), null);

            settings.Version = PrideVex.BBUtils.GetApplicationVersion();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return (settings);
        }
    }
}
