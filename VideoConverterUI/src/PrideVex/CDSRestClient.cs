using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Reflection;
using BBLogLibraryCore;

namespace PrideVex
{
    /// <summary>
    /// Request body for the guest licence call; the DataMember names are the JSON keys the service
    /// reads, so they must not be renamed.
    /// </summary>
    [DataContract]
    public class RegSysGuestLicenceData
    {
        [DataMember(Name = "productname")]
        public string ProductName { get; set; }
        [DataMember(Name = "hardwareid")]
        public string HardwareId { get; set; }
    }
    /// <summary>
    /// Reply to the guest licence call. Its JSON keys use camelCase, unlike LicenceDetailsResult,
    /// which uses lower case and underscores.
    /// </summary>
    [DataContract]
    public class GuestLicenceResult
    {
        [DataMember(Name = "result")]
        public int Result { get; set; }

        [DataMember(Name = "licenceKey")]
        public string LicenceKey { get; set; }

        [DataMember(Name = "status")]
        public RegSysLicenceStatus Status { get; set; }

        /// <summary>
        /// Nullable so that a reply with no expiration date still deserializes.
        /// </summary>
        [DataMember(Name = "expirationDate")]
        public DateTime? ExpirationDate { get; set; }

        [DataMember(Name = "maxDevices")]
        public int MaxDevices { get; set; }

        [DataMember(Name = "licenceType")]
        public int LicenceType { get; set; }
    }

    /// <summary>
    /// Request body for the licence details call; the hardware id and computer name identify this
    /// machine to the service.
    /// </summary>
    [DataContract]
    public class RegSysLicenceDetailsParams
    {
        [DataMember(Name = "licencekey")]
        public string LicenceKey { get; set; }

        [DataMember(Name = "hardwareid")]
        public string HardwareId { get; set; }

        [DataMember(Name = "computername")]
        public string ComputerName { get; set; }
    }

    public enum RegSysLicenceStatus
    {
        // Summary:
        //     [New definition]
        //     Unknown
        Unknown = -1,
        // Summary:
        //     Valid
        Valid = 0,
        // Summary:
        //     [Legacy definition]
        //     If licence is a beta version, returned status will be BETAVALID = 1.
        ValidBeta = 1,
        // Summary:
        //     [Legacy definition]
        //     If version of software is "guest" - free to use with some features (ie.
        //     no conversion to another formats), returned status will be GUESTVALID
        //     = 2.
        ValidGuest = 2,
        // Summary:
        //     [Legacy definition]
        //     If version of software is "guest" - free to use with some features (ie.
        //     no conversion to another formats), returned status will be GUESTVALID
        //     = 3.
        ValidGuest2 = 3,
        // Summary:
        //     [Legacy definition]
        //     If version of software is "guest" - free to use with some features (ie.
        //     no conversion to another formats), returned status will be GUESTVALID
        //     = 4.
        ValidGuest3 = 4,
        // Summary:
        //     Licence code has expired.
        Expired = 5,
        // Summary:
        //     Licence code has been cancelled.
        Cancelled = 6,
        // Summary:
        //     Licence code has been abused.
        Abused = 7,

        // Summary: Licence code has been abused repeat.
        AbusedRepeat = 8,

        // Licence has been by server blocked - SYS_BLOCKED
        Blocked = 9
    }


    /// <summary>
    /// Reply to the licence details call; its JSON key names differ from GuestLicenceResult for the
    /// same fields.
    /// </summary>
    [DataContract]
    public class LicenceDetailsResult
    {
        [DataMember(Name = "result")]
        public LicenceDetailsResults Result { get; set; }

        [DataMember(Name = "licencekey")]
        public string LicenceKey { get; set; }

        [DataMember(Name = "status")]
        public RegSysLicenceStatus Status { get; set; }

        [DataMember(Name = "expiration_date")]
        public DateTime? ExpirationDate { get; set; }

        [DataMember(Name = "max_devices")]
        public int MaxDevices { get; set; }

        [DataMember(Name = "licencetype")]
        public int LicenceType { get; set; }

        [DataMember(Name = "productlicence")]
        public LicenceData ProductLicence { get; set; }

        [DataMember(Name = "extradetails")]
        public ExtraLicenceDetails ExtraDetails { get; set; }
    }

    public enum LicenceState
    {
        Valid,      // License is ok
        Expired,    // License has expired
        Invalid,    // License is invalid
        Missing,    // License is missing
    }

    /// <summary>
    /// Numeric values are the result codes in the service reply, so they must stay fixed.
    /// </summary>
    public enum LicenceDetailsResults
    {
        Success = 0,             //Wynik generowania licencji z sukcessem
        InvalidData = 1,         //Podane dane są nieprawidłowe
        LicenceNotFound = 2,     //Licencja nie istnieje w systemie
    }

    public class CDSRestClient : RESTClient
    {
        public CDSRestClient(string baseUrl)
            : base()
        {
            // Every relative request path below is resolved against this "/api/" base, so baseUrl
            // should not end with a slash.
            httpClient.BaseAddress = new Uri(baseUrl + "/api/");
        }

        /// <summary>
        /// Returns null when the request or deserialization fails; the exception is only logged.
        /// </summary>
        public GuestLicenceResult CreateGuestLicense(string productFingerPrint)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            GuestLicenceResult result = null;

            try
            {
                // The fingerprint goes in the productname field; the hardware id is sent as the
                // decimal text of a signed 64-bit value and may be negative.
                RegSysGuestLicenceData licenceData = new RegSysGuestLicenceData()
                {
                    ProductName = productFingerPrint,
                    HardwareId = BBHardwareId.LongValue.ToString()
                };

                // Blocking on .Result makes this call synchronous. A failure arrives wrapped in an
                // AggregateException and is handled by the catch below.
                result = PostAsync<GuestLicenceResult>("licence/createguestlicence", licenceData).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", result?.Result);

            return result;
        }

        /// <summary>
        /// Returns null on any failure, so callers cannot tell a network error from a missing
        /// reply.
        /// </summary>
        public LicenceDetailsResult GetLicenseDetails(string licenseKey)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            LicenceDetailsResult res = null;

            try
            {
                RegSysLicenceDetailsParams licenceDetailsParams = new RegSysLicenceDetailsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    ComputerName = Environment.MachineName
                };

                // Blocks the calling thread until the service replies.
                res = PostAsync<LicenceDetailsResult>("licence/getlicence", licenceDetailsParams).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", res?.Result);

            return res;
        }
    }
}
