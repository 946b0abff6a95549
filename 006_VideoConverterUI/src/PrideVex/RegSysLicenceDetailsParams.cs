namespace PrideVex
{
  /// <summary>
  /// Request fields for asking the server for licence details.
  /// </summary>
  public class RegSysLicenceDetailsParams
  {
    #region Properties
    public string LicenceKey { get; set; }
    public string HardwareId { get; set; }
    public string ComputerName { get; set; }
    #endregion
  }
}
