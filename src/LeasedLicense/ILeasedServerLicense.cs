namespace CALBEREL.Atlas.License.LeasedLicense
{
  /// <summary>
  /// Container and handler for Server licenses
  /// </summary>
  internal interface ILeasedServerLicense
  {
    /// <summary>
    /// Initializes server license list and throws an exception if more then one license exists
    /// </summary>
    /// <param name="licenseFactory">Factory to create the license client if needed</param>
    void Init( IATSingleLicenseClientFactory licenseFactory );

    /// <summary>
    /// Check if at least one server license is available. 
    /// </summary>
    bool IsAvailable();
  }
}
