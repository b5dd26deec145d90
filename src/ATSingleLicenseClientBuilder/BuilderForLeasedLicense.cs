namespace CALBEREL.Atlas.License.ATSingleLicenseClientBuilder
{
  /// <summary>
  /// Creates instances of <see cref="ATSingleLicenseClient"/> from license response
  /// </summary>
  /// <remarks>
  /// <para>
  /// The license clients from property GiveMeLicense should be created only once per config group lifetime
  /// and assigned to them. Instance will be created in license service ( <see cref="LicenseService.GetLicenseClient"/> )
  /// and property will be set in <see cref="LicenseService.CreateLicenseClientAndNotifyRegardingLicenses"/>
  /// </para>
  /// </remarks>
  internal class BuilderForLeasedLicense : BuilderBase<ATSingleLicenseClient>
  {
    /// <summary>
    /// Creates the final instance.
    /// </summary>
    /// <returns></returns>
    protected override ATSingleLicenseClient BuildClient()
    {
      // Unlike the no-more-license builder, this passes the license id, lease time, license data
      // and binary data, so the resulting client holds an actual leased license rather than only
      // product info and an owner.
      return new ATSingleLicenseClient( GetLicenseId(),
                                        GetLicenseOwnerId(),
                                        GetLicenseLfNr(),
                                        GetLicenseProductInfo(),
                                        GetLeaseTime(),
                                        GetProductSpecificInformations(),
                                        GetAtLicense(),
                                        GetUpdateLicenseList(),
                                        GetBinaryDatas());
    }
  }
}
