namespace CALBEREL.Atlas.License.ManagerProxies
{
  using System.Collections.Generic;

  /// <summary>
  /// Interface for BranchLicenseManager functionalities used in license service.
  /// </summary>
  internal interface IProxyBranchManager
  {
    /// <summary>
    /// Update Branch License Count values in BranchLicenseManager
    /// </summary>
    /// <param name="assigned">assigned license contingent</param>
    /// <param name="configured">configgroup license contingents</param>
    void UpdateLicenseCountAsync( Dictionary<ATGuid, Dictionary<int, int>> assigned, Dictionary<ATGuid, Dictionary<int, int>> configured );

    /// <summary>
    /// Get summarized assigned license contingent for given branches, null in case of invalid parameter 
    /// </summary>
    /// <param name="branchIds">Ids of branches</param>
    /// <returns>Assigned contingent on given configgroups or null</returns>
    ATLicenseContingent GetAssignedContingent(IEnumerable<ATGuid> branchIds);

    /// <summary>
    /// Get list of all branch ids
    /// </summary>
    /// <returns>Branch IDS</returns>
    IEnumerable<ATGuid> GetAllBranchIds();

    /// <summary>
    /// Gets list of activated features for given branch filterd by active flag.
    /// </summary>
    /// <param name="branchId">Id of branch</param>
    /// <returns>Activaed features for branch, null if error</returns>
    List<ATFeature> GetActivatedFeatures(ATGuid branchId);
  }
}
