namespace CALBEREL.Atlas.License
{
  using System.Collections.Generic;

  /// <summary>
  /// Interface for debuginfos of single license no lease clients
  /// </summary>
  internal interface ISingleLicenseNoLeaseClientsDebugInfos
  {
    /// <summary>
    /// Gets all client states
    /// </summary>
    /// <returns>Key = UserId, Key = productCode, Value = state </returns>
    Dictionary<ATGuid, Dictionary<int, ATSingleLicenseClient.enumLicenseState> > GetClientsLicenseStates();
  }
}
