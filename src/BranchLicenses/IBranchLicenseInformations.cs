namespace CALBEREL.Atlas.License.BranchLicenses
{
  using System.Collections.Generic;

  /// <summary>
  /// Interface of read only informations and aggregations of branch licenses
  /// </summary>
  internal interface IBranchLicenseInformations
  {
    /// <summary>
    /// Provides dictionary of productCodes to count of all subordinated used 
    /// license by users of given branchManager
    /// </summary>
    /// <returns> productCodeToUsedCount</returns>
    Dictionary<int, int> GetProductCodeToUsedCount();

    /// <summary>
    /// Gets all user allocated licenese of given branch and all products
    /// </summary>
    /// <param name="productCode"></param>
    /// <returns>Ids of users with allocated licenses</returns>
    IEnumerable<ATGuid> GetUserIds(int productCode);


    /// <summary>
    /// <para>
    /// Get userIds mapped to productCode ids, which are handed out to users or tapi lines.
    /// </para>
    /// <para>
    /// List of productCodes may be empty if a license was requested for the user or tapi line, but none were available.
    /// </para>
    /// </summary>
    /// <returns></returns>
    IDictionary<ATGuid, List<int>> GetAllUserIdsToProductCodes();

    /// <summary>
    /// Gets all product codes of a user and the tapi line
    /// </summary>
    /// <param name="licenseOwnerToSearch">userId or tapi lineId</param>
    /// <returns>Dict key userid value productcodes</returns>
    Dictionary<ATGuid, List<int>> GetProductsFromUser( string licenseOwnerToSearch );

    /// <summary>
    /// Check if a license is allocated for the given product and user
    /// </summary>
    /// <param name="userId">User id</param>
    /// <param name="productCode">productcode</param>
    /// <returns>True when license is allocated</returns>
    bool IsLicenseAllocated( ATGuid userId, int productCode );
  }
}
