namespace CALBEREL.Atlas.License.ATSingleLicenseClientBuilder
{
  using CALBEREL.Atlas.License.MockedProxies;
  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// Creates instances of <see cref="ATSingleLicenseClient"/> from license response without no more license response
  /// </summary>
  /// <remarks>
  /// <para>
  /// The license clients from property GiveMeLicense should be created only once per config group lifetime
  /// and assigned to them. Instance will be created in license service ( <see cref="LicenseService.GetLicenseClient"/> )
  /// and property will be set in <see cref="LicenseService.CreateLicenseClientAndNotifyRegardingLicenses"/>
  /// </para>
  /// <para>
  /// The instance will be created when a license response has status 'no more license'
  /// </para>
  /// </remarks>
  internal class BuilderForNoMoreLicense : BuilderBase<ATSingleLicenseClient>
  {
    /// <summary>
    /// Creates the final instance.
    /// </summary>
    /// <returns></returns>
    protected override ATSingleLicenseClient BuildClient()
    {
      // Only product info, demo flag and owner are passed. No license id, lease time or license
      // data exists for a 'no more license' response.
      return new ATSingleLicenseClient( GetProductInfo(),
                                        Response.IsDemo,
                                        GetLicenseOwnerId(),
                                        GetState());
    }

    /// <summary>
    /// Always LICENSE_NOT_ALLOCATED, because this builder only handles responses with no license
    /// left to hand out.
    /// </summary>
    private ATSingleLicenseClient.enumLicenseState GetState()
    {
      return ATSingleLicenseClient.enumLicenseState.LICENSE_NOT_ALLOCATED;
    }
  }
}
