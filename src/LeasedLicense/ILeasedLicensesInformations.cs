namespace CALBEREL.Atlas.License.LeasedLicense
{
  using System.Collections.Generic;

  using CALBEREL.Atlas.License.I18N;

  /// <summary>
  /// Provides information about the current number of leased licenses
  /// </summary>
  internal interface ILeasedLicensesInformations
  {
    /// <summary>
    /// Get the leased license by the productLicenseInfo from the <see cref="LeasedLicenses.GetByProductLicenseInfo"/> method.
    /// </summary>
    /// <param name="atProductLicenseInfo"></param>
    /// <returns>List of leased licenses with the specified product license info or an empty list</returns>
    List<LeasedLicenseEntry> GetByProductLicenseInfo( ATProductLicenseInfo atProductLicenseInfo );

    /// <summary>
    /// Returns all entries with the product id and the license owner
    /// </summary>
    /// <param name="productId"></param>
    /// <param name="licenseOwnerToSearch"></param>
    /// <returns>List of leased licenses with the specified product id and the owner or an empty list</returns>
    List<LeasedLicenseEntry> GetUserLicensesByProductAndOwner( ATGuid productId, string licenseOwnerToSearch );

    /// <summary>
    /// Returns all entries with the product id and the tapi line with the given owner
    /// </summary>
    /// <param name="productId"></param>
    /// <param name="licenseOwnerToSearch"></param>
    /// <returns>List of leased licenses with the specified product id and the owner or an empty list</returns>
    List<LeasedLicenseEntry> GetTapiLineLicensesByProductAndOwner( ATGuid productId, string licenseOwnerToSearch );
  }
}
