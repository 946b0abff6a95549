/*
 * JSON-mapped data types for a license record, its product, contacts and linked licenses, filled
 * and written by Newtonsoft.Json. The text produced by serialising LicenceData with a null
 * Signature is what the license signature covers, so property names, types and order here must
 * match the signed form. Each type offers a memberwise Clone, which copies only the top-level
 * properties.
 */
using System;
using System.Collections.Generic;

namespace PrideVex
{
  /// <summary>
  /// Root of a license document; the signature covers all other properties.
  /// </summary>
  public class LicenceData : ICloneable
  {
    #region Properties
    public MainLicenceInfo LicenceInfo { get; set; }
    public RegSysProductInfo Product { get; set; }
    public ContactInfo Contact { get; set; }
    public List<LinkedLicence> LinkedLicences { get; set; }
    public string LocalizeNote { get; set; }
    /// <summary>
    /// Base64 RSA signature; verification sets it to null on a copy before re-serialising.
    /// </summary>
    public string Signature { get; set; }
    #endregion

    #region ICloneable implementation
    /// <summary>
    /// Nested objects and the LinkedLicences list are shared between copy and original.
    /// </summary>
    public object Clone()
    {
      return this.MemberwiseClone();
    }
    #endregion
  }

  /// <summary>
  /// Extra flags the license server returns alongside the record.
  /// </summary>
  public class ExtraLicenceDetails
  {
    #region Properties
    public bool AllowAlphaUpdates { get; set; }
    #endregion
  }

  public class MainLicenceInfo : ICloneable
  {
    #region Properties
    public int GracePeriod { get; set; }
    public string Key { get; set; }
    /// <summary>
    /// Either a date parsed with the invariant culture or "NEVER"; the value is kept as text.
    /// </summary>
    public string ExpiredOn { get; set; }
    public string IssuedBy { get; set; }
    /// <summary>
    /// A default value makes the license Invalid.
    /// </summary>
    public DateTime IssuedOn { get; set; }
    public string Source { get; set; }
    public string Owner { get; set; }
    public string Type { get; set; }
    /// <summary>
    /// Must be non-empty; "TRIAL" selects the upgrade wording for expired licenses.
    /// </summary>
    public string Mode { get; set; }
    public string OrderNumber { get; set; }
    public string OwnerEmail { get; set; }
    public DateTime? PaidTill { get; set; }
    public string TeamName { get; set; }
    public bool Verified { get; set; }
    /// <summary>
    /// Mapped case-insensitively to a result, e.g. VALID, EXPIRED, BLOCKED; unknown values are
    /// Invalid.
    /// </summary>
    public string Status { get; set; }
    public bool IsCompany { get; set; }
    #endregion

    #region ICloneable implementation
    public object Clone()
    {
      return this.MemberwiseClone();
    }
    #endregion
  }

  public class RegSysProductInfo : ICloneable
  {
    #region Properties
    public string Name { get; set; }
    public string Version { get; set; }
    public string Edition { get; set; }
    public string Language { get; set; }
    #endregion

    #region ICloneable implementation
    public object Clone()
    {
      return this.MemberwiseClone();
    }
    #endregion
  }

  public class ContactInfo : ICloneable
  {
    #region Properties
    public string HomeUrl { get; set; }
    public string SupportUrl { get; set; }
    public string SupportEmail { get; set; }
    public string SupportPhone { get; set; }
    public string SalesEmail { get; set; }
    #endregion

    #region ICloneable implementation
    public object Clone()
    {
      return this.MemberwiseClone();
    }
    #endregion
  }

  public class LinkedLicence : ICloneable
  {
    #region Properties
    public LinkedLicenceInfo Licence { get; set; }
    public RegSysProductInfo Product { get; set; }
    #endregion

    #region ICloneable implementation
    public object Clone()
    {
      return this.MemberwiseClone();
    }
    #endregion
  }

  public class LinkedLicenceInfo : ICloneable
  {
    #region Properties
    public string Key { get; set; }
    public string ExpiredOn { get; set; }
    public string IssuedBy { get; set; }
    public DateTime IssuedOn { get; set; }
    public string Source { get; set; }
    public string Owner { get; set; }
    public string Type { get; set; }
    public string Mode { get; set; }
    public string OrderNumber { get; set; }
    public string Server { get; set; }
    #endregion

    #region ICloneable implementation
    public object Clone()
    {
      return this.MemberwiseClone();
    }
    #endregion
  }
}
