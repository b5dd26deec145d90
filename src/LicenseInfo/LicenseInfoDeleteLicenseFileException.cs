namespace CALBEREL.Atlas.License.LicenseInfo
{
  using System;

  /// <summary>
  /// The current license file could not be deleted
  /// </summary>
  [Serializable]
  public class LicenseInfoDeleteLicenseFileException : Exception
  {
    /// <summary>
    /// Keeps the underlying failure as the inner exception so the cause is not lost.
    /// </summary>
    public LicenseInfoDeleteLicenseFileException( string message, Exception innerException )
      : base( message, innerException )
    {
    }
  }
}
