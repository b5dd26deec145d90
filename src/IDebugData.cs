using CALBEREL.Atlas.License.BranchLicenses;
using System.Collections.Generic;

namespace CALBEREL.Atlas.License
{
  /// <summary>
  /// Pending requests and branch tree share the branch, product code, timestamp-to-user shape.
  /// Client states map user id to product code to license state.
  /// </summary>
  public interface IDebugData
  {
    /// <summary>
    /// GetAllProductLicenseInfos
    /// </summary>
    /// <returns></returns>
    List<ATProductLicenseInfo> GetAllProductLicenseInfos();

    /// <summary>
    /// Get Pending License Requests
    /// </summary>
    /// <returns></returns>
    Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> GetPendingLicenseRequests();

    /// <summary>
    /// GetBranchLicensesBranchTree
    /// </summary>
    /// <returns></returns>
    Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> GetBranchLicensesBranchTree();

    /// <summary>
    /// returns license states of single license clients.
    /// </summary>
    /// <returns></returns>
    Dictionary<ATGuid, Dictionary<int, ATSingleLicenseClient.enumLicenseState>> GetSingleLicenseClientStates();

    /// <summary>
    /// returns Configgroups with licensesErrors.
    /// </summary>
    /// <returns></returns>
    List<ATGuid> GetConfigGroupIdsWithLicenseErrors();
  }
}
