/*
 * Runs the converter's background work (licence checks, usage and common statistics, and crash
 * statistics) against a StandInServer whose address is handed over through VC_SERVER_URL. xUnit
 * makes a new instance for each test, so each test gets its own server on a port the system
 * chooses and its own temporary folder, and Dispose removes both. Several tests stop the server
 * partway through to see what the clients do when nothing answers. The Collection attribute stops
 * these tests from running in parallel with the others in that collection, which share the same
 * process-wide environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrideVex;
using StandInServers;
using VCUtils;
using VideoConverterUI;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// What the converter runs in the background: the licence check, statistics and crash
    /// statistics, against the stand-in servers. The licence stand-in always refuses.
    /// </summary>
    [Collection("VC_SERVER_URL")]
    public class AppTests : IDisposable
    {
        /// <summary>
        /// With no arguments, Start listens on a port the system picks and stores any reports under
        /// a new temporary folder.
        /// </summary>
        readonly StandInServer server = StandInServer.Start();
        /// <summary>
        /// Holds the licence files that a test writes, and is deleted with its contents in Dispose.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Field initializers run before this body, so the server is already listening and its Url,
        /// which holds that run's port, can be published.
        /// </summary>
        public AppTests()
        {
            VCSettingsTests.UseTestAppData();
            Environment.SetEnvironmentVariable("VC_SERVER_URL", server.Url);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LicenceServerRefusalLeavesNoLicence()
        {
            // CheckLicense accepts the four-group key, gives it back upper-cased and marks it as
            // not offline; it refuses the two-group key.
            Assert.True(CDSLicense.CheckLicense("abcd-efgh-ijkl-mnop", out string sKey, out bool bOffline));
            Assert.Equal(("ABCD-EFGH-IJKL-MNOP", false), (sKey, bOffline));
            Assert.False(CDSLicense.CheckLicense("abcd-efgh", out sKey, out bOffline));

            // The key is refused, and so is a guest licence: App.CheckLicense then has no licence
            // (Missing) and shows the licence error.
            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.CheckLicenseOnServer(VCConst.CDSUrl, "ABCD-EFGH-IJKL-MNOP", false,
                VCConst.ProductNameLong, VCConst.AppVersion, VCConst.AppLangFull, out LicenceData licence, out ExtraLicenceDetails extra));
            Assert.Null(licence);
            using (CDSRestClient client = new CDSRestClient(VCConst.CDSUrl))
            {
                // createguestlicence always answers result 1, so the guest request never yields 0.
                Assert.NotEqual(0, client.CreateGuestLicense(VCConst.ProductNameShort).Result);
            }

            // Once the server is stopped, the same call gets no answer and reports
            // ConnectionProblem instead of Invalid, so a refusal and an outage give different
            // results.
            server.Dispose();
            Assert.Equal(CDSLicense.VerifyLicenseResult.ConnectionProblem, CDSLicense.CheckLicenseOnServer(VCConst.CDSUrl, "ABCD-EFGH-IJKL-MNOP", false,
                VCConst.ProductNameLong, VCConst.AppVersion, VCConst.AppLangFull, out licence, out extra));
        }

        [Fact]
        public void LicenceFileWithoutValidSignatureIsRejected()
        {
            // A licence filled in for this product, with signature bytes that the test supplies
            // itself.
            LicenceData licence = new LicenceData()
            {
                LicenceInfo = new MainLicenceInfo() { Key = "ABCD-EFGH-IJKL-MNOP", Mode = "FULL", Status = "VALID", ExpiredOn = "NEVER", IssuedOn = new DateTime(2026, 1, 1) },
                Product = new RegSysProductInfo() { Name = VCConst.ProductNameLong, Version = VCConst.AppVersion, Language = VCConst.AppLangFull },
                Signature = Convert.ToBase64String(new byte[128]),
            };
            string sPath = Path.Combine(folder, "Licences", "licence.json");
            // It is saved under a Licences sub-folder that the test never creates, then read back
            // with its key intact.
            CDSLicense.SaveLicense(licence, sPath);
            LicenceData loaded = CDSLicense.LoadLicense(sPath);
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", loaded.LicenceInfo.Key);
            // Verification fails and the status stays Unknown; clearing the signature also gives
            // Invalid.
            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.VerifyLicense(loaded, VCConst.ProductNameLong, VCConst.AppVersion, VCConst.AppLangFull, out RegSysLicenceStatus status));
            Assert.Equal(RegSysLicenceStatus.Unknown, status);
            loaded.Signature = null;
            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.VerifyLicense(loaded, VCConst.ProductNameLong, VCConst.AppVersion, VCConst.AppLangFull, out status));

            // Loaded as an offline licence file, it is refused before the server is asked.
            string sFile = File.ReadAllText(sPath);
            // The saved file's whole JSON text, passed as the key, is taken as an offline licence;
            // sLicence is what the server check then receives with the offline flag set.
            Assert.True(CDSLicense.CheckLicense(sFile, out string sLicence, out bool bOffline));
            Assert.True(bOffline);
            // With the server stopped, a request would give ConnectionProblem, so getting Invalid
            // here shows that no request was made.
            server.Dispose();
            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.CheckLicenseOnServer(VCConst.CDSUrl, sLicence, true,
                VCConst.ProductNameLong, VCConst.AppVersion, VCConst.AppLangFull, out LicenceData data, out ExtraLicenceDetails extra));
            // A missing file loads as null rather than throwing.
            Assert.Null(CDSLicense.LoadLicense(Path.Combine(folder, "none.json")));
        }

        [Fact]
        public void UsageStatisticsReachTheServer()
        {
            List<RegSysUsageStat> stats = new List<RegSysUsageStat>() { new RegSysUsageStat() { Action = "Convert", Count = 2 } };
            using (CDSStatRestClient client = new CDSStatRestClient())
            {
                Assert.Equal(AddUsageStatResults.Success, client.AddUsageStat("ABCD-EFGH-IJKL-MNOP", "1.0.0.0", stats).Result);
                Assert.Contains(server.StatsReceived, x => x.StartsWith("stats/AddUsageStat") && x.Contains("\"Convert\"") && x.Contains("ABCD-EFGH-IJKL-MNOP"));
                Assert.Equal(AddCommonStatResults.Success, client.AddCommonStat("ABCD-EFGH-IJKL-MNOP", "1.0.0.0", new RegSysCommonStat()).Result);
            }
            // Unsent, they stay for the next pass: VCStats keeps what gets no answer.
            server.Dispose();
            using (CDSStatRestClient client = new CDSStatRestClient())
            {
                // With nothing listening, AddUsageStat itself returns null rather than a task.
                Assert.Null(client.AddUsageStat("ABCD-EFGH-IJKL-MNOP", "1.0.0.0", stats));
            }
        }

        [Fact]
        public void ConversionLeftOpenIsReportedAtTheNextStart()
        {
            // A session that enters and leaves Startup cleanly leaves nothing for a fresh
            // CrashStat to report.
            CrashStat lastSession = new CrashStat();
            lastSession.BeginState(VCAppState.Startup);
            lastSession.EndState(VCAppState.Startup);
            // The ?? covers a null result from GetStat.
            Assert.Empty(new CrashStat().GetStat() ?? new List<VCCrashItem>());
            lastSession.BeginState(VCAppState.Idle);
            // Converting is begun and then followed by Idle, with no EndState after either one.
            lastSession.BeginState(VCAppState.Converting);
            lastSession.BeginState(VCAppState.Idle);

            // The next start finds the session that ended while converting.
            CrashStat nextSession = new CrashStat();
            nextSession.BeginState(VCAppState.Idle);
            List<VCCrashItem> crashes = nextSession.GetStat();
            // Single also checks that exactly one crash item is found.
            Assert.Equal(VCAppState.Converting, crashes.Single().State);
            // ClearStat takes the items that were reported; afterwards GetStat returns an empty
            // list rather than null, or Assert.Empty would fail.
            nextSession.ClearStat(crashes);
            Assert.Empty(nextSession.GetStat());
        }
    }
}
