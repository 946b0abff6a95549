using PrideVex;
using BBLogLibraryCore;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using VCUtils;

namespace VideoConverterUI
{
    /// <summary>
    /// One action name with the number of times it was counted.
    /// </summary>
    public class RegSysUsageStat
    {
        ///<Summary>
        /// Get or set Action
        ///<Summary>
        public string Action { get; set; }

        ///<Summary>
        /// Get or set Count
        ///<Summary>
        public long Count { get; set; }
    }

    public class RegSysUsageStatsParams
    {
        ///<Summary>
        /// Get or set LicenceKey
        ///<Summary>
        public string LicenceKey { get; set; }

        ///<Summary>
        /// Get or set HardwareId
        ///<Summary>
        public string HardwareId { get; set; }

        ///<Summary>
        /// Get or set Version
        ///<Summary>
        public string Version { get; set; }
        
        ///<Summary>
        /// Get or set UsageStats
        ///<Summary>
        public System.Collections.Generic.List<RegSysUsageStat> UsageStats { get; set; }
    }

    public class AddUsageStatResult
    {
        ///<Summary>
        /// Get or set Result
        ///</Summary>
        public AddUsageStatResults Result { get; set; }
    }

    public class ExtraInfoItem
    {
        ///<Summary>
        /// Get or set Name
        ///</Summary>
        public string Name { get; set; }

        ///<Summary>
        /// Get or set Type
        ///</Summary>
        public string Type { get; set; }

        ///<Summary>
        /// Get or set Value
        ///</Summary>
        public string Value { get; set; }
    }

    public class RegSysCommonStat
    {
        ///<Summary>
        /// Get or set CrashStats
        ///</Summary>
        public System.Collections.Generic.List<VCCrashItem> crashStats { get; set; }

        ///<Summary>
        /// Get or set LanguageCode
        ///</Summary>
        public string LanguageCode { get; set; }

        ///<Summary>
        /// Get or set ExtraInfoItems
        ///</Summary>
        public System.Collections.Generic.List<ExtraInfoItem> ExtraInfoItems { get; set; }

        /// <summary>
        /// Adds or replaces a named value, matching names without regard to case. Only int, bool
        /// and string are accepted; any other type throws NotSupportedException after the item has
        /// already been added with its name and value. A null value throws from ToString.
        /// </summary>
        public void SetExtraInfo(string name, object value)
        {
            if (ExtraInfoItems == null)
            {
                ExtraInfoItems = new System.Collections.Generic.List<ExtraInfoItem>();
            }
            // Case-insensitive matching means "Foo" and "foo" share one item, and the last name
            // written wins.
            var item = ExtraInfoItems.FirstOrDefault(x => string.Compare(x.Name, name, true, System.Globalization.CultureInfo.InvariantCulture) == 0);
            if (item == null)
            {
                item = new ExtraInfoItem();
                ExtraInfoItems.Add(item);
            }
            item.Name = name;
            item.Value = value.ToString();
            if (value is int)
            {
                item.Type = "int";
            }
            else if (value is bool)
            {
                item.Type = "bool";
            }
            else if (value is string)
            {
                item.Type = "string";
            }
            else
            {
                throw new System.NotSupportedException(string.Format("The type {0} is not supported", value.GetType()));
            }
        }
    }

    public class RegSysCommonStatsParams
    {
        ///<Summary>
        /// Get or set LicenceKey
        ///<Summary>
        public string LicenceKey { get; set; }

        ///<Summary>
        /// Get or set HardwareId
        ///<Summary>
        public string HardwareId { get; set; }

        ///<Summary>
        /// Get or set Version
        ///<Summary>
        public string Version { get; set; }

        ///<Summary>
        /// Get or set CommonStat
        ///<Summary>
        public RegSysCommonStat CommonStat { get; set; }
    }

    public class AddCommonStatResult
    {
        ///<Summary>
        /// Get or set Result
        ///</Summary>
        public AddCommonStatResults Result { get; set; }
    }

    /// <summary>
    /// Posts statistics to the statistics service, using paths relative to
    /// "&lt;CDSStatUrl&gt;/api/".
    /// </summary>
    public class CDSStatRestClient : RESTClient
    {
        ///<Summary>
        /// .ctor
        ///</Summary>
        public CDSStatRestClient() : base()
        {
            // The trailing slash is needed so that relative paths such as "stats/AddUsageStat" are
            // added after "api/" and do not replace it.
            httpClient.BaseAddress = new Uri(VCConst.CDSStatUrl + "/api/");
        }

        /// <summary>
        /// Send usage statistics to server side
        /// </summary>
        public AddUsageStatResult AddUsageStat(string licenseKey, string version, System.Collections.Generic.List<RegSysUsageStat> usageStats, CancellationToken? cancelToken = null)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            AddUsageStatResult result = null;
            try
            {
                var param = new RegSysUsageStatsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    UsageStats = usageStats
                };
                // Waits on the async call with .Result, which blocks the calling thread. Failures,
                // including a cancelled token, are logged and give a null result.
                result = PostAsync<AddUsageStatResult>("stats/AddUsageStat", param, null, cancelToken).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }

        /// <summary>
        /// Send common statistics to server side
        /// </summary>
        public AddCommonStatResult AddCommonStat(string licenseKey, string version, RegSysCommonStat commonStat, CancellationToken? cancelToken = null)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            AddCommonStatResult result = null;
            try
            {
                var param = new RegSysCommonStatsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    CommonStat = commonStat
                };
                // Same blocking call and error handling as AddUsageStat; the caller receives null
                // on any failure.
                result = PostAsync<AddCommonStatResult>("stats/AddCommonStat", param, null, cancelToken).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }
    }
}
