namespace CALBEREL.Atlas.License.LeasedLicense
{
  /// <summary>
  /// Container and validator for update licenses
  /// </summary>
  internal interface ILeasedSoftwareAssuranceLicense
  {
    /// <summary>
    /// Initializes update license list
    /// </summary>
    /// <param name="licenseFactory">Factory to build client if needed</param>
    /// <param name="editionInLicensePackage">Current edition in license package</param>
    void Init(IATSingleLicenseClientFactory licenseFactory, int editionInLicensePackage);

    /// <summary>
    /// Check if given licnese request has a valid update license
    /// </summary>
    /// <param name="request">Incoming license request</param>
    /// <returns>True if a valid update license was found</returns>
    bool IsValid( ATLicenseRequest request );

    /// <summary>
    /// Check if all software assurance are expired
    /// </summary>
    /// <returns></returns>
    bool IsSoftwareAssuranceExpired();
  }
}
