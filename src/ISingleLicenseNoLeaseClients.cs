namespace CALBEREL.Atlas.License
{
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Server internal interface of client responsible for handling clients without lease used to
  /// check license states from clients
  /// </summary>
  internal interface ISingleLicenseNoLeaseClients
  {
    /// <summary>
    /// Notification called by Single License Server Proxies to check client states
    /// </summary>
    /// <param name="allocated">List of license configg requests with allocated licenses</param>
    /// <param name="notAllocated">List of license configg requests without licenses</param>
    /// <param name="released">List of license configg requests with freed licenses</param>
    void Notify( List<ATLicenseUserConfigRequestData> allocated, 
                 List<ATLicenseUserConfigRequestData> notAllocated,
                 List<ATLicenseUserConfigRequestData> released = null );

    /// <summary>
    /// Called from dispose to release resources
    /// </summary>
    void Close();
  }
}
