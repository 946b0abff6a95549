/*
 * Gathers the product's fixed names, folder names, mutex names and web addresses in static
 * members. The licence and statistics server addresses are chosen on each read: the VC_SERVER_URL
 * environment setting wins when present, and otherwise a per-user registry flag, read once and
 * cached, picks between a test address and a live address. Site and help addresses are built from
 * one private domain string, and PrimeUrlLang and HelpUrlLang add a language segment to them.
 */
using System;
using BBLogLibraryCore;
using System.Reflection;

namespace VCUtils
{
    public class VCConst
    {
        /// <summary>
        /// The VC_SERVER_URL setting, e.g. http://127.0.0.1:5000, replaces the licence, statistics
        /// and report servers with one stand-in; without it the addresses below are used. It is
        /// read at each use, as the update feed reads it.
        /// </summary>
        private static string ServerUrl => Environment.GetEnvironmentVariable("VC_SERVER_URL")?.TrimEnd('/');

        /// <summary>
        /// Null means the registry has not been read yet; after the first UpdateUseTestUrl call it
        /// holds true or false for the life of the process.
        /// </summary>
        private static bool? bUseTestSiteURL = null;
        private static void UpdateUseTestUrl()
        {
            if (bUseTestSiteURL == null)
            {
                // Set to false before any registry access, so an early return still leaves a value
                // that callers can cast to bool.
                bUseTestSiteURL = false;
                string skey = "SOFTWARE\\" + VCConst.CompanyName + "\\" + VCConst.AppNameLong;
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(skey, true);
                if (key == null)
                {
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(skey);
                    if (key == null)
                        return;
                }
                var val = key.GetValue("UseTestSiteURL");
                // A missing value, or one stored as another type such as a string, is written back
                // as DWord 0, so the live address is used.
                if (val == null || val.GetType() != typeof(int))
                {
                    key.SetValue("UseTestSiteURL", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    val = 0;
                }
                bUseTestSiteURL = ((int)val != 0) ? true : false;
                if ((bool)bUseTestSiteURL)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "CDSUrl test server");
                }
            }
        }

        public static string CDSUrl
        {
            get
            {
                // A non-null environment value skips the registry entirely, and UpdateUseTestUrl
                // is not called.
                if (ServerUrl != null)
                    return ServerUrl;
                UpdateUseTestUrl();
                if ((bool)bUseTestSiteURL)
                    return "https://regsys.testsite.example";
                else
                    return "https://regsys-ws.contoso.example";
            }
        }

        public static string CDSStatUrl
        {
            get
            {
                if (ServerUrl != null)
                    return ServerUrl;
                UpdateUseTestUrl();
                if ((bool)bUseTestSiteURL)
                    return "http://ws.test.contoso.example";
                else
                    return "https://stats-ws.contoso.example";
            }
        }

        //~ VC names --------------------------
        private static string VC_PRIMEWEB_URL = "videoconverter.example";
        public static string CompanyName = "Contoso Labs";
        public static string AppNameLong = "Flashback Video Converter";
        public static string AppNameLongNS = "FlashbackVideoConverter";
        public static string AppNameShort = "FBVideoConverter";
        public static string ProductNameLong = "Flashback Video Converter";
        public static string ProductNameShort = "FBVideoConverter";
        public static string AppVersion = "1";
        public static string AppLangFull = "English";
        public static string LogFolder = "Logs";
        public static string UpdatesFolder = "Updates";
        public static string SubtitlesFolder = "Subtitles";
        public static string ThumbsFolder = "Thumbs";
        public static string CompletedThumbsFolder = "CompletedThumbs";
        public static string OverlaysFolder = "Overlays";

        /// <summary>
        /// Unlike CDSUrl, this is a static field initializer, so VC_SERVER_URL is read once when
        /// VCConst is first used, and later changes to the variable do not reach it.
        /// </summary>
        public static string SendReportUrl2 = (ServerUrl ?? "https://logsys.contoso-consult.example") + "/api/log/create";
        public static string SendReportEmail = "support@videoconverter.example";

        public static string ProgramRunningMutexName = "FBVideoConverter Running";
        public static string LogServerRunningMutexName = "FBVideoConverter VCLogServer Running";

        public static string FilesUrl = "https://files." + VC_PRIMEWEB_URL;
        public static string AccountUrl = "https://account." + VC_PRIMEWEB_URL;
        public static string PrimeUrl = "https://www." + VC_PRIMEWEB_URL;
        public static string HelpUrl = "https://help." + VC_PRIMEWEB_URL;
        public static string PrimeUrlLang(string lang)
        {
            // English uses the bare site address, and any other code is appended as a path
            // segment; for example, "de" gives PrimeUrl + "/de".
            if (lang == "en")
                return PrimeUrl;
            else
                return PrimeUrl + "/" + lang;
        }
        public static string HelpUrlLang(string lang)
        {
            // Every language, English included, gets the "/l/" segment; for example, "en" gives
            // HelpUrl + "/l/en".
            return HelpUrl + "/l/" + lang;
        }

        public static string UsageStatFileName = "UsageStat.dat";

        public static string CrashFileName = "CrashStat.dat";
    }
}
