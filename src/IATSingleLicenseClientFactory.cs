namespace CALBEREL.Atlas.License
{
  using CALBEREL.Atlas.Contacts;
  using CALBEREL.Atlas.Telephony;

  /// <summary>
  /// Creates instances of all service clients
  /// </summary>
  internal interface IATSingleLicenseClientFactory
  {
    /// <summary>
    /// Create <see cref="ATSingleLicenseClient"/> based on licnese request
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    ATSingleLicenseClient CreateServer(ATLicenseRequest request);

    /// <summary>
    /// Create an instance of <see cref="CreateSoftwareAssuranceResult"/> which contains a <see cref="ATSingleLicenseClient"/> or a error flag.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    CreateSoftwareAssuranceResult CreateSoftwareAssurance(ATLicenseRequest request);
  }
}
