namespace CALBEREL.Atlas.License.LicenseInfo
{
  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// Reads license files from disk
  /// </summary>
  internal class LicenseInfoFileParser : ILicenseInfoFileParser
  {
    /// <summary>
    /// Every exception from LICXmlLicensePackage.Load reaches the caller unchanged.
    /// </summary>
    public LICXmlLicensePackage Parse( string path )
    {
      return LICXmlLicensePackage.Load( path );
    }
  }
}
