using System.Collections.Generic;

namespace CALBEREL.Atlas.License.BranchLicenses
{
  /// <summary>
  /// Shape: branch id, then product code, then a timestamp-to-user list. Entries sort by the
  /// timestamp string, and one list cannot hold two equal timestamps.
  /// </summary>
  internal interface IBranchLicenseDebugInfos
  {
    /// <summary>
    /// Get Pending License Requests
    /// </summary>
    /// <returns></returns>
    Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> GetPendingLicenseRequests();

    /// <summary>
    /// GetBranchLicensesBranchTree
    /// </summary>
    /// <returns></returns>
    Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> GetBranchTree();
  }
}
