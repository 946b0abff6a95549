namespace PrideVex
{
  /// <summary>
  /// Product and hardware identifiers for a guest licence request.
  /// </summary>
  public class RegSysGuestLicenceData
  {
    #region Properties
    public string ProductName { get; set; }
    public string HardwareId { get; set; }
    #endregion
  }
}
