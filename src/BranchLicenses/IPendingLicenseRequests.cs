namespace CALBEREL.Atlas.License.BranchLicenses
{
  using System.Collections.Generic;

  /// <summary>
  /// Container to hold waiting requests 
  /// </summary>
  internal interface IPendingLicenseRequests
  {
    /// <summary>
    /// Get all branch Ids of holden requests
    /// </summary>
    /// <returns></returns>
    IEnumerable<ATGuid> GetBranchIds();

    /// <summary>
    /// Get all productCodes of holden requests of given branch
    /// </summary>
    /// <param name="branchId">Id of branch</param>
    /// <returns></returns>
    IEnumerable<int> GetProductCodes( ATGuid branchId );

    /// <summary>
    /// returns a SortedList of timestamps and userIds ordered by timestamp of added Requests
    /// </summary>
    /// <param name="branchId"></param>
    /// <param name="productCode"></param>
    /// <returns></returns>
    SortedList<string, ATGuid> GetTimeStampsAndUserIdsOrderedByTimeStamp( ATGuid branchId, int productCode );

    /// <summary>
    /// Remove one request
    /// </summary>
    /// <param name="branchId"></param>
    /// <param name="productCode"></param>
    /// <param name="userTimeStamp"></param>
    void Remove( ATGuid branchId, int productCode, string userTimeStamp );

    /// <summary>
    /// Adds a request
    /// </summary>
    /// <param name="branchId">Id of branch</param>
    /// <param name="productCodes">ProductCodes to request</param>
    /// <param name="timeStamp">Time stamp of request</param>
    /// <param name="userId">Id of requesting user</param>
    void Add( ATGuid branchId, List<int> productCodes, string timeStamp, ATGuid userId );

    /// <summary>
    /// Get count of pending license request of a branch
    /// </summary>
    /// <param name="branchId"></param>
    /// <param name="productCode"></param>
    /// <returns></returns>
    int GetCountPendingRequests( ATGuid branchId, int productCode );

    /// <summary>
    /// Check if given branch received a new license contingent with additional branches
    /// </summary>
    /// <param name="branchId">branch id to check</param>
    /// <returns>true if branch is missing</returns>
    bool IsBranchMissing( ATGuid branchId );
  }
}
