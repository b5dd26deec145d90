namespace CALBEREL.Atlas.License.LicenseInfo
{
  using System;
  using System.Collections.Generic;

  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// Provides list of license given by type
  /// </summary>
  internal interface ILicenseReader
  {
    /// <summary>
    /// Get list of product licenses by license type
    /// </summary>
    /// <param name="licenseType">Type of license</param>
    List<ILICXmlProductLicense> GetLicenses(LicenseType licenseType );
  }
}
