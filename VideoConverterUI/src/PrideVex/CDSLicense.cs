/*
 * Recognises license input as either a short online key or a signed JSON license document,
 * verifies it against the license server and the embedded public key, explains failures in a
 * dialog, and keeps the license JSON in a file. CheckLicense classifies and normalises raw input.
 * CheckLicenseOnServer then fetches the server's record for the key and passes the chosen record
 * to VerifyLicense. If the server does not respond, an offline document is used as it is.
 * VerifyLicense checks the signature through VerifyLicenseSignature, then required fields, product
 * match, expiry and status. ShowLicenseErrorMessage turns a non-Valid result into a dialog, and
 * LoadLicense, SaveLicense and DeleteLicense handle the file; every member is static and they
 * share only the key parameters.
 */
using BBLogLibraryCore;
using BBCustomControlsNew;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using PrideVex.Properties;

namespace PrideVex
{
  /// <summary>
  /// Stateless helper; every member is static, so no instance is needed.
  /// </summary>
  internal class CDSLicense
  {
    #region Static fields and methods
    /// <summary>
    /// Outcomes of license checks; only Valid counts as success, and ShowLicenseErrorMessage treats
    /// Invalid, Cancelled and Missing alike.
    /// </summary>
    internal enum VerifyLicenseResult { Valid, Invalid, InvalidProduct, Expired, Cancelled, Blocked, Abused, AbusedRepeat, ConnectionProblem, Missing }

    /// <summary>
    /// RSA public key, kept as Base64 modulus and exponent, used only to verify license signatures;
    /// replacing it makes licenses signed for the current key fail verification.
    /// </summary>
    static RSAParameters rsaParams = new RSAParameters
    {
      Modulus = Convert.FromBase64String("mEyjXm13vLR6iNqhKBqDCJiP8s9j829rutjU4v2xl4rVL7TB7zAimaQH7Qy31u0pyGTYo9QoiOzPQCC5YnkgZpOKfQ+T2obCPxwdFXC0IuOKySRc608X33Pk1r/Mf+FLSGBR1iZezXASUzYVzUzwWZuphn4rFAVkASjAZtUBbP8="),
      Exponent = Convert.FromBase64String("AQAB")
    };

    /// <summary>
    /// Normalises a key for comparison by trimming, dropping dashes and spaces and lower-casing, so
    /// " ABCD-efgh " becomes "abcdefgh"; null is passed through.
    /// </summary>
    public static string UnformatLicenseKey(string license)
    {
      if (license == null)
        return null;

      license = license.Trim();
      license = license.Replace("-", "");
      license = license.Replace(" ", "");
      license = license.ToLower();

      return license;
    }

    public static string FormatLicenseKey(string license)
    {
      if (license == null)
        return null;

      // Unformatting first means already formatted or mixed-case input yields the same output.
      license = UnformatLicenseKey(license);

      // Inserts a dash after every 4 characters; a 16-character key gets dashes at 4, 9 and 14 and
      // becomes "ABCD-ABCD-ABCD-ABCD" (length 19).
      for (int i = 4; i < license.Length; i += 5)
        license = license.Insert(i, "-");

      return license.ToUpper();
    }

    /// <summary>
    /// Returns true only when the Signature field is a valid RSA/SHA1 signature over the license's
    /// own JSON with Signature set to null; any exception, such as bad Base64, yields false.
    /// </summary>
    static bool VerifyLicenseSignature(LicenceData licenseData)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      bool retVal = false;

      try
      {
        // Works on a memberwise copy so clearing Signature below does not change the caller's
        // object; only this top-level property is modified, so sharing nested objects is harmless
        // here.
        LicenceData valObj = licenseData.Clone() as LicenceData;

        byte[] sig = Convert.FromBase64String(valObj.Signature);
        // The signed text is the JSON without a signature, so the field must be null before
        // serialising.
        valObj.Signature = null;
        // The hashed bytes depend on how the properties of LicenceData and its nested types
        // serialise, so renaming, adding or reordering properties changes the text and breaks
        // verification of existing licenses.
        string str = JsonConvert.SerializeObject(valObj);
        // UTF-16 bytes of the JSON text are what gets hashed, matching the decoding used in
        // GetLicenseFromBase64.
        byte[] unicodeBytes = Encoding.Unicode.GetBytes(str);

        using (RSACryptoServiceProvider rsaCSP = new RSACryptoServiceProvider() { PersistKeyInCsp = false })
        {
          rsaCSP.ImportParameters(rsaParams);
          // SHA1 must be specified in next two places because cds server uses this hash
          var sha1 = new SHA1Managed().ComputeHash(unicodeBytes);

          // Compares the SHA1 digest with the signature using the imported public key; a mismatch
          // returns false rather than throwing.
          retVal = rsaCSP.VerifyHash(sha1, "SHA1", sig);
        }

      }
      catch { }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", retVal);
      return retVal;
    }

    /// <summary>
    /// Extracts a Base64 payload, optionally wrapped between "####" marker lines, and decodes it as
    /// UTF-16 text; returns null on any failure.
    /// </summary>
    internal static string GetLicenseFromBase64(string base64str)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      string keyText = null;
      try
      {
        List<string> sProdInput = new List<string>();

        using (var sr = new StringReader(base64str))
        {
          string line;
          while ((line = sr.ReadLine()) != null)
            sProdInput.Add(line.Trim());
        }

        int nFirstLine = 0;
        int nLastLine = sProdInput.Count - 1;

        // A "####" followed by a non-empty line marks the payload start; a "####" that is last or
        // followed by an empty line marks the payload end.
        for (int c = 0; c < sProdInput.Count; ++c)
        {
          if ((sProdInput[c] == "####") && (c + 1 < sProdInput.Count) && (sProdInput[c + 1].Length > 0))
            nFirstLine = c + 1;

          if ((sProdInput[c] == "####") && ((c + 1 == sProdInput.Count) || (sProdInput[c + 1].Length == 0)))
            nLastLine = c - 1;
        }

        // For ["####","AAAA","BBBB","####"], first is 1 and last is 2, so the lines join to
        // "AAAABBBB". A single payload line leaves last equal to first, and the whole input is
        // used instead.
        if (nLastLine > nFirstLine)
        {
          base64str = "";

          for (int i = nFirstLine; i <= nLastLine; ++i)
            base64str += sProdInput[i];
        }

        keyText = "";

        // Strips any remaining marker characters and line breaks, so a single-line or unmarked
        // payload still decodes.
        for (int i = 0; i < base64str.Length; ++i)
        {
          if ((base64str[i] == '#') || (base64str[i] == '\r') || (base64str[i] == '\n'))
            continue;

          keyText += base64str[i].ToString();
        }

        // Throws on invalid Base64, which the catch turns into a null result.
        byte[] sKeyBytes = Convert.FromBase64String(keyText);
        keyText = Encoding.Unicode.GetString(sKeyBytes);
      }
      catch (Exception ex)
      {
        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
        keyText = null;
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
      return keyText;
    }

    /// <summary>
    /// Builds a display name such as "Converter Pro 3 (en)" from Name, Edition, Version and
    /// Language, skipping empty parts; without product data it returns the localised Unknown text.
    /// </summary>
    static string GetProductFullName(LicenceData licenseData)
    {
      string licProduct = Resources.Unknown;

      if (licenseData?.Product != null)
      {
        licProduct = licenseData?.Product.Name;
        if (!String.IsNullOrEmpty(licenseData?.Product.Edition))
          licProduct += " " + licenseData?.Product.Edition;
        if (!String.IsNullOrEmpty(licenseData?.Product.Version))
          licProduct += " " + licenseData?.Product.Version;
        if (!String.IsNullOrEmpty(licenseData?.Product.Language))
          licProduct += " (" + licenseData?.Product.Language + ")";
      }

      return licProduct;
    }

    /// <summary>
    /// Shows a dialog describing a failed check and returns the button the user pressed;
    /// isOnEnterlicense selects wording for a key just typed in, and isLicenseFile selects wording
    /// for an imported file.
    /// </summary>
    internal static BBDialogResult ShowLicenseErrorMessage(Window owner, VerifyLicenseResult error, string productFriendlyName,
      string productName, string supportUrl, string licenseHelpUrl, string accountUrl, string salesUrl, string upgradeUrl,
      LicenceData licenseData, bool isOnEnterlicense, bool isLicenseFile = false)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, error {0}", error);

      // A valid license needs no message, so Ok is returned without showing anything.
      if (error == VerifyLicenseResult.Valid)
      {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, valid license");
        return BBDialogResult.Ok;
      }

      BBDialogOptions dlgOptions = new BBDialogOptions();
      dlgOptions.Owner = owner;
      // With no owner window, the dialog is made topmost so it is not hidden behind other windows.
      if (owner == null)
        dlgOptions.Topmost = true;
      dlgOptions.Caption = productFriendlyName;
      dlgOptions.Buttons = BBMessageBoxButtons.OK;
      dlgOptions.Button1Style = BBMessageBoxButtonStyle.Accent;

      switch (error)
      {
        case VerifyLicenseResult.ConnectionProblem:
          dlgOptions.Caption = Resources.No_response_from_server;
          dlgOptions.Text = String.Format(Resources.License_state_text_connection_problem_p, productFriendlyName);
          break;
        case VerifyLicenseResult.Invalid:
        case VerifyLicenseResult.Cancelled:
        case VerifyLicenseResult.Missing:
          dlgOptions.Icon = BBMessageBoxIcon.Error;
          dlgOptions.Caption = Resources.Invalid_key;
          // When entering a license, a typed key gets a "try again" button, while a license file
          // gets its own caption and text.
          if (isOnEnterlicense)
          {
            if (isLicenseFile)
            {
              dlgOptions.Text = string.Format(Resources.License_state_text_invalid_file_p, productFriendlyName, supportUrl);
              dlgOptions.Caption = Resources.Invalid_license_file;
              dlgOptions.Button1Style = BBMessageBoxButtonStyle.Default;
            }
            else
            {
              dlgOptions.Text = String.Format(Resources.License_state_text_invalid_1_p, licenseHelpUrl);
              dlgOptions.Button1Name = Resources.Try_again;
            }
          }
          else
            dlgOptions.Text = String.Format(Resources.License_state_text_invalid_2_p, productFriendlyName, supportUrl);
          break;
        case VerifyLicenseResult.InvalidProduct:
          dlgOptions.Caption = Resources.Incorrect_key;
          // Shows what the license is for next to the product this app expects.
          dlgOptions.Text = String.Format(Resources.License_state_text_incorrect_product, GetProductFullName(licenseData), productName);
          dlgOptions.Button1Name = Resources.Try_again;
          break;
        case VerifyLicenseResult.Blocked:
          dlgOptions.Caption = Resources.License_blocked;
          dlgOptions.Text = String.Format(Resources.License_state_text_blocked_p, accountUrl);
          break;
        case VerifyLicenseResult.Abused:
          dlgOptions.Caption = Resources.Key_already_in_use;
          dlgOptions.Text = String.Format(Resources.License_state_text_abused_p, accountUrl);
          break;
        case VerifyLicenseResult.AbusedRepeat:
          dlgOptions.Caption = Resources.Too_many_trials_requested;
          dlgOptions.Text = String.Format(Resources.License_state_text_abused_repeat_p, productFriendlyName, upgradeUrl);
          break;
        case VerifyLicenseResult.Expired:
          dlgOptions.Caption = Resources.License_has_expired;
          // During entry the user just sees why the key cannot be used; otherwise a Yes/No dialog
          // is shown.
          if (isOnEnterlicense)
            dlgOptions.Text = String.Format(Resources.License_state_text_expired_p, productFriendlyName, salesUrl);
          else
          {
            // Button2 is labelled Exit; the caller reads the returned result to decide between
            // renewing and quitting.
            dlgOptions.Buttons = BBMessageBoxButtons.YesNo;
            dlgOptions.Button1Style = BBMessageBoxButtonStyle.Default;
            dlgOptions.Button2Style = BBMessageBoxButtonStyle.Default;
            dlgOptions.Button2Name = Resources.Exit;

            // A license still marked VALID but past its date offers Upgrade for trial mode and
            // Renew otherwise; any other status also offers Renew.
            if (licenseData?.LicenceInfo?.Status?.ToUpper(CultureInfo.InvariantCulture) == "VALID")
            {
              if (licenseData?.LicenceInfo?.Mode?.ToUpper(CultureInfo.InvariantCulture) == "TRIAL")
              {
                dlgOptions.Text = String.Format(Resources.License_state_text_expired_trial_p, productFriendlyName);
                dlgOptions.Button1Name = Resources.Upgrade_now;
              }
              else
              {
                dlgOptions.Text = String.Format(Resources.License_state_text_expired_valid_p, productFriendlyName);
                dlgOptions.Button1Name = Resources.Renew_now;
              }
            }
            else
            {
              dlgOptions.Text = String.Format(Resources.License_state_text_expired_valid_p, productFriendlyName);
              dlgOptions.Button1Name = Resources.Renew_now;
            }
          }
          break;
        default:
          dlgOptions.Text = Resources.Undefined_problem;
          break;
      }

      // Blocks until the user closes the dialog.
      var result = BBDialog.Show(dlgOptions);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
      return result;
    }

    /// <summary>
    /// Classifies raw input: true for a 16-character online key, returned in dashed upper-case
    /// form, or for JSON license text containing a key. Offline licenses are returned as decoded
    /// JSON with isOfflineLicense set.
    /// </summary>
    internal static bool CheckLicense(string license, out string formattedLicense, out bool isOfflineLicense)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      bool retVal = false;
      formattedLicense = "";
      isOfflineLicense = false;

      if (license != null)
      {
        //check for old or new license
        // we suppose that new online key is less than 30 symbols
        if (license.Length < 30)
        {// online license
          // An online key must be exactly 16 characters after removing dashes and spaces;
          // "ABCD-EFGH-IJKL-MNOP" qualifies.
          license = UnformatLicenseKey(license);
          if (license.Length == 16)
          {// yes, it is
            formattedLicense = FormatLicenseKey(license);
            retVal = true;
          }
        }
        else
        {// json?
          LicenceData licDataJson = null;
          try
          {
            licDataJson = JsonConvert.DeserializeObject<LicenceData>(license);

            // JSON that parses but has no license key is not accepted as a license.
            if (string.IsNullOrEmpty(licDataJson?.LicenceInfo?.Key))
              licDataJson = null;
          }
          catch { }

          // If the input is not plain JSON, it is tried as Base64-wrapped JSON; license is
          // replaced by the decoded text.
          if (licDataJson == null)
          {
            // may be it is old offline license?
            license = GetLicenseFromBase64(license);

            try
            {
              licDataJson = JsonConvert.DeserializeObject<LicenceData>(license);

              if (string.IsNullOrEmpty(licDataJson?.LicenceInfo?.Key))
                licDataJson = null;
            }
            catch { }
          }


          if (licDataJson != null)
          {// yes
            // The output holds the JSON text itself, decoded if it was wrapped, which
            // CheckLicenseOnServer later parses again.
            formattedLicense = license;
            isOfflineLicense = true;
            retVal = true;
          }
        }
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", retVal);
      return retVal;
    }

    /// <summary>
    /// Resolves the final license record and its verdict. Offline JSON is first verified locally,
    /// then the server is asked by key; the server's record replaces the local one when it answers
    /// successfully.
    /// </summary>
    internal static VerifyLicenseResult CheckLicenseOnServer(string cdsUrl, string license,
      bool isOfflineLicense, string productName, string appVersion, string appLang,
      out LicenceData licenseData, out ExtraLicenceDetails extraDetails)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      licenseData = null;
      extraDetails = null;
      string theKey = license;

      // theKey stays null if parsing or local verification throws, and those paths already return
      // Invalid.
      if (isOfflineLicense)
      {
        theKey = null;
        try
        {
          licenseData = JsonConvert.DeserializeObject<LicenceData>(license);

          RegSysLicenceStatus licStatus;
          var result = VerifyLicense(licenseData, productName, appVersion, appLang, out licStatus);
          // Only Invalid stops here; Expired or other statuses still go to the server, which may
          // return a newer record.
          if (result == VerifyLicenseResult.Invalid)
          {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, offline license is invalid");
            return result;
          }

          theKey = licenseData?.LicenceInfo?.Key;
        }
        catch (Exception ex)
        {
          BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
          BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, failed parsing offline license");
          return VerifyLicenseResult.Invalid;
        }
      }

      // do it in background to not lock the UI thread
      var licenseDetailsResult = System.Threading.Tasks.Task.Run(() =>
        {
          // Runs on a worker thread while the caller waits for the result.
          using (var client = new CDSRestClient(cdsUrl))
            return client.GetLicenseDetails(theKey);
        }).Result;

      // No response is a ConnectionProblem only for online keys; an offline license continues with
      // its locally parsed record.
      if (licenseDetailsResult == null)
      {
        if (!isOfflineLicense)
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with ConnectionProblem");
          return VerifyLicenseResult.ConnectionProblem;
        }
      }
      else
      {
        // A non-zero server result code is treated as an invalid key.
        if (licenseDetailsResult.Result != 0)
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with Invalid");
          return VerifyLicenseResult.Invalid;
        }

        licenseData = licenseDetailsResult?.ProductLicence;
        extraDetails = licenseDetailsResult?.ExtraDetails;
      }

      // Reached when the server answered without a record, or for offline input that parsed to
      // null.
      if (licenseData == null)
      {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with Invalid, null data");
        return VerifyLicenseResult.Invalid;
      }

      RegSysLicenceStatus licenseStatus;
      // The server's record is verified the same way as a local one, including the signature.
      var lic_result = VerifyLicense(licenseData, productName, appVersion, appLang, out licenseStatus);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", lic_result);
      return lic_result;
    }

    /// <summary>
    /// Checks the record in a fixed order: signature, required fields, product match, expiry date,
    /// then status. It returns the first failure found, and licenseStatus stays Unknown on early
    /// exits.
    /// </summary>
    internal static VerifyLicenseResult VerifyLicense(LicenceData licenseData, string productName, string appVersion, string appLang,
      out RegSysLicenceStatus licenseStatus)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      licenseStatus = RegSysLicenceStatus.Unknown;

      // Checked before VerifyLicenseSignature so an absent signature is reported separately.
      if (string.IsNullOrEmpty(licenseData.Signature))
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no signature");
        return VerifyLicenseResult.Invalid;
      }

      if (!VerifyLicenseSignature(licenseData))
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, signature validation failed");
        return VerifyLicenseResult.Invalid;
      }

      if (licenseData.Product == null)
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no product info");
        return VerifyLicenseResult.Invalid;
      }

      if (licenseData.LicenceInfo == null)
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license info");
        return VerifyLicenseResult.Invalid;
      }

      if (string.IsNullOrEmpty(licenseData.LicenceInfo.Key))
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license key");
        return VerifyLicenseResult.Invalid;
      }

      if (string.IsNullOrEmpty(licenseData.LicenceInfo.Mode))
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license mode");
        return VerifyLicenseResult.Invalid;
      }

      if (licenseData.LicenceInfo.IssuedOn == default(DateTime))
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect license issued on");
        return VerifyLicenseResult.Invalid;
      }

      // Name and language compare case-insensitively, but the version must match exactly; a
      // mismatch yields InvalidProduct rather than Invalid.
      if (licenseData.Product.Name.ToLower() != productName.ToLower())
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product name");
        return VerifyLicenseResult.InvalidProduct;
      }

      if (licenseData.Product.Version != appVersion)
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product version");
        return VerifyLicenseResult.InvalidProduct;
      }

      if (licenseData.Product.Language.ToLower() != appLang.ToLower())
      {
        BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product language");
        return VerifyLicenseResult.InvalidProduct;
      }

      // "NEVER" (any case) means no expiry, which MaxValue keeps from ever being in the past.
      DateTime expDate = DateTime.MaxValue;
      if (licenseData.LicenceInfo.ExpiredOn.ToUpper() != "NEVER")
      {
        // Dates are parsed with the invariant culture so the result does not depend on the user's
        // locale; an unparseable or default date makes the license Invalid.
        if (!DateTime.TryParse(licenseData.LicenceInfo.ExpiredOn, CultureInfo.InvariantCulture, DateTimeStyles.None, out expDate) ||
          (expDate == default(DateTime)))
        {
          BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect license expired on: {0}", licenseData.LicenceInfo.ExpiredOn);
          return VerifyLicenseResult.Invalid;
        }
      }

      VerifyLicenseResult retVal = VerifyLicenseResult.Valid;
      string strStatus = licenseData.LicenceInfo.Status.ToUpper(CultureInfo.InvariantCulture);
      BBLog.Info(MethodBase.GetCurrentMethod(), "License status: {0}", strStatus);
      // Upper-casing makes the status match regardless of case; VALID and PASTDUE both count as
      // Valid.
      switch (strStatus)
      {
        case "VALID":
        case "PASTDUE":
          licenseStatus = RegSysLicenceStatus.Valid;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status Valid");
          break;
        // Beta and guest statuses keep the result Valid and differ only in licenseStatus.
        case "BETA":
          licenseStatus = RegSysLicenceStatus.ValidBeta;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidBeta");
          break;
        case "GUEST":
          licenseStatus = RegSysLicenceStatus.ValidGuest;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest");
          break;
        case "GUEST2":
          licenseStatus = RegSysLicenceStatus.ValidGuest2;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest2");
          break;
        case "GUEST3":
          licenseStatus = RegSysLicenceStatus.ValidGuest3;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest3");
          break;
        case "EXPIRED":
          licenseStatus = RegSysLicenceStatus.Expired;
          retVal = VerifyLicenseResult.Expired;
          if (expDate >= DateTime.Now)
            expDate = (DateTime.Now).AddDays(-1);
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status Expired");
          break;
        case "CANCELLED":
          licenseStatus = RegSysLicenceStatus.Cancelled;
          retVal = VerifyLicenseResult.Cancelled;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status Cancelled");
          break;
        case "ABUSED":
          licenseStatus = RegSysLicenceStatus.Abused;
          retVal = VerifyLicenseResult.Abused;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status Abused");
          break;
        case "ABUSEDREPEAT":
          licenseStatus = RegSysLicenceStatus.AbusedRepeat;
          retVal = VerifyLicenseResult.AbusedRepeat;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status AbusedRepeat");
          break;
        case "BLOCKED":
          licenseStatus = RegSysLicenceStatus.Blocked;
          retVal = VerifyLicenseResult.Blocked;
          BBLog.Info(MethodBase.GetCurrentMethod(), "License status Blocked");
          break;
        // Any status not listed is Invalid.
        default:
          licenseStatus = RegSysLicenceStatus.Unknown;
          retVal = VerifyLicenseResult.Invalid;
          BBLog.Warning(MethodBase.GetCurrentMethod(), "Unknown license status: {0}", strStatus);
          break;
      }

      // An otherwise valid license whose date has passed becomes Expired; for example, an
      // ExpiredOn a day in the past with status VALID returns Expired.
      if ((retVal == VerifyLicenseResult.Valid) && (expDate < DateTime.Now))
      {
        licenseStatus = RegSysLicenceStatus.Expired;
        retVal = VerifyLicenseResult.Expired;
        BBLog.Warning(MethodBase.GetCurrentMethod(), "License expired on: {0}", licenseData.LicenceInfo.ExpiredOn);
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "License status: {0}", licenseStatus);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", retVal);
      return retVal;
    }

    /// <summary>
    /// Returns the deserialised license from a UTF-8 JSON file, or null if the file is missing or
    /// cannot be read or parsed; the signature is not checked here.
    /// </summary>
    internal static LicenceData LoadLicense(string licensePath)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      LicenceData licenseData = null;

      if (File.Exists(licensePath))
      {
        try
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "File exists, load license");

          var sr = new StreamReader(licensePath, Encoding.UTF8, false);
          var json = sr.ReadToEnd();
          sr.Close();

          licenseData = JsonConvert.DeserializeObject<LicenceData>(json);
        }
        catch (Exception ex)
        {
          BBLog.Error(MethodBase.GetCurrentMethod(), "Failed loading license from file");
          BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
        }
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", licenseData != null);
      return licenseData;
    }

    /// <summary>
    /// Writes the license as indented UTF-8 JSON, creating the folder if needed; errors are logged,
    /// not thrown, so callers cannot tell whether it succeeded.
    /// </summary>
    internal static void SaveLicense(LicenceData licenseData, string licensePath)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      try
      {
        // Indentation does not affect signature checks, which re-serialise the object instead of
        // hashing file text.
        var json = JsonConvert.SerializeObject(licenseData, Formatting.Indented);

        string dirPath = Path.GetDirectoryName(licensePath);
        if (!Directory.Exists(dirPath))
        {
          BBUtils.TryCreateDirectory(dirPath);
          // Access is widened on a new folder and on the file so other accounts on the machine can
          // read and replace the license.
          BBUtils.SetEverybodyPathAccess(dirPath);
        }

        var sw = new StreamWriter(licensePath, false, Encoding.UTF8);
        sw.Write(json);
        sw.Flush();
        sw.Close();

        BBUtils.SetEverybodyPathAccess(licensePath);
      }
      catch (Exception ex)
      {
        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed saving license to file");
        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Removes the license file through BBUtils; the result of the attempt is not returned.
    /// </summary>
    internal static void DeleteLicense(string licensePath)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      BBUtils.TryDeleteFile(licensePath);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion
  }
}
