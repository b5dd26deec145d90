namespace CALBEREL.Atlas.License.LicenseInfo
{
  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// Parse license files from disk
  /// </summary>
  internal interface ILicenseInfoFileParser
  {
    /// <summary>
    /// Parse license file and return to read LicensePackage
    /// </summary>
    /// <param name="path">Path to license file</param>
    LICXmlLicensePackage Parse( string path );
  }
}
