namespace CALBEREL.Atlas.License.LeasedLicense
{
  using System;
  using System.Collections.Generic;

  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// Responsible for allocating and removing of licenses for users/TAPI-Lines and
  /// use and handle software assurance and servers licenses
  /// </summary>
  internal interface ILeasedLicenses : ILeasedLicensesInformations
  {
    /// <summary>
    /// Create instances of <see cref="LeasedLicenses"/>, <see cref="ATServerLicense"/> and <see cref="ATSoftwareAssurance"/>
    /// based on given productLicenses (productlicense and update license)
    /// </summary>
    /// <param name="productLicenses">List of all product licenses (product license and update)</param>
    void Init( List<ILICXmlProductLicense> productLicenses );

    /// <summary>
    /// Allocates a license or returns a leased license to a ueser or TAPI-Line
    /// </summary>
    /// <param name="request">License request</param>
    /// <returns>License response</returns>
    LicenseResponse GetLicense( ATLicenseRequest request );

    /// <summary>
    /// Create multiple license respones for the given request or throws an exception
    /// </summary>
    /// <exception cref="NotImplementedException"> is thrown when called with a request with a branch as owner</exception>
    /// <param name="request"></param>
    /// <returns></returns>
    List<LicenseResponse> GetMultipleLicenses(ATLicenseRequestMultipleLicenses request);

    /// <summary>
    /// Gets all leased licenses for one user and resets the lease time if a license was found
    /// </summary>
    /// <param name="userId"></param>
    void ResetAllLicenseLeaseTimeForClient( ATGuid userId );

    /// <summary>
    /// Renews an already leased license
    /// </summary>
    /// <param name="licenseId">ID of leased license</param>
    /// <returns>True if operation was successful, false if no license or expired</returns>
    bool Renew( ATGuid licenseId );

    /// <summary>
    /// Releases a license
    /// </summary>
    /// <param name="licenseId">Id of license to release</param>
    void Release( ATGuid licenseId );

    /// <summary>
    /// Writes all leased license entries persistent to the file system
    /// </summary>
    void Save();

    /// <summary>
    /// Check if the given productcode is available or if the given product code exists at all
    /// </summary>
    /// <param name="productCode"></param>
    bool ContainsProduct( int productCode );


    /// <summary>
    /// Release all expired licenses, will be called cyclic over a timer in license service
    /// </summary>
    void ReleaseAllExpired();

    /// <summary>
    /// Clear <see cref="ATServerLicense"/> and <see cref="LeasedLicenses"/> to free resources
    /// </summary>
    void Clear();
  }
}
