namespace CALBEREL.Atlas.License.ATSingleLicenseClientBuilder
{
  using CALBEREL.Atlas.License.BranchLicenses;
  using CALBEREL.Atlas.License.LeasedLicense;

  /// <summary>
  /// Creates instances of <see cref="ATSingleLicenseNoLeaseClient"/> from license response
  /// </summary>
  /// <remarks>
  /// <para>
  /// The licnese client from property GiveMeNoLeaseLicense should be created once for every call of GiveMeNoLeaseLicense
  /// If an instance already exists, the instance will be replaced with the new one.
  /// </para>
  /// <para>
  /// When a call to GiveMeNoLeaseLicense is answered with a positive response, the license client will not get a license.
  /// Instead it holds its state and wait for a notification of the license server. ( <see cref="ISingleLicenseNoLeaseClients.Notify"/> )
  /// </para>
  /// </remarks>
  internal class BuilderForNoLeaseClients : BuilderBase<ATSingleLicenseNoLeaseClient>
  {
    /// <summary>
    /// Set by Build(response, originalRequest) and read by BuildClient and GetState. It keeps the
    /// request of the most recent call until the next one replaces it.
    /// </summary>
    private ATLicenseRequest _originalRequest;
    private readonly IBranchLicenseInformations _branchLicenseInformations;

    public BuilderForNoLeaseClients( IBranchLicenseInformations branchLicenseInformations )
    {
      _branchLicenseInformations = branchLicenseInformations;
    }

    public ATSingleLicenseNoLeaseClient Build( LicenseResponse response,
                                               ATLicenseRequest originalRequest )
    {
      // Must be assigned before base.Build, because the client constructor and GetState both read
      // the request from this field.
      _originalRequest = originalRequest;
      return base.Build( response );
    }

    /// <summary>
    /// Creates the final instance.
    /// </summary>
    /// <returns></returns>
    protected override ATSingleLicenseNoLeaseClient BuildClient()
    {
      return new ATSingleLicenseNoLeaseClient(GetProductInfo(), 
                                              Response.IsDemo, 
                                              GetLicenseOwnerId(), 
                                              GetState(),
                                              _originalRequest);
    }

    /// <summary>
    /// The state comes from the branch allocation data for the requesting user and product, not
    /// from the response.
    /// </summary>
    private ATSingleLicenseClient.enumLicenseState GetState()
    {
      // UsedBy is parsed as the user id, so it must hold an ATGuid string.
      bool allocated = _branchLicenseInformations
        .IsLicenseAllocated( ATGuid.Parse( _originalRequest.UsedBy ), _originalRequest.ProductCode );
      ATSingleLicenseClient.enumLicenseState state =
        allocated
          ? ATSingleLicenseClient.enumLicenseState.LICENSE_ALLOCATED
          : ATSingleLicenseClient.enumLicenseState.LICENSE_NOT_ALLOCATED;
      if (state == ATSingleLicenseClient.enumLicenseState.LICENSE_NOT_ALLOCATED)
      {
        LicenseLogService.InstanceEx.LOG_DEBUGHIGH(GetLogSource(),
                                                $"BuildClient State: '{ state }' - IsLicenseAllocatedForUser: '{ allocated }' - ProductCode: '{ _originalRequest.ProductCode }' - UserId: '{ _originalRequest.UsedBy }'");
      }
      else
      {
        LicenseLogService.InstanceEx.LOG_DEBUGHIGH(GetLogSource(),
                                                $"BuildClient State: '{ state }' - IsLicenseAllocatedForUser: '{ allocated }' - ProductCode: '{ _originalRequest.ProductCode }' - UserId: '{ _originalRequest.UsedBy }'");
      }

      return state;
    }
  }
}
