namespace PrideVex
{
  /// <summary>
  /// Server reply to a guest licence request, with Result and a key.
  /// </summary>
  public class GuestLicenceResult
  {
    #region Properties
    public int Result { get; set; }
    public string LicenceKey { get; set; }
    #endregion
  }

  /// <summary>
  /// Server reply with licence details; CheckLicenseOnServer rejects any non-zero Result.
  /// </summary>
  public class LicenceDetailsResult
  {
    #region Properties
    public int Result { get; set; }
    public LicenceData ProductLicence { get; set; }
    public ExtraLicenceDetails ExtraDetails { get; set; }
    #endregion
  }
}
