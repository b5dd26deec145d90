namespace CALBEREL.Atlas.License.LeasedLicense
{
  /// <summary>
  /// Provides infos about lync users
  /// </summary>
  internal interface IUserRepository
  {
    /// <summary>
    /// Get user account name
    /// </summary>
    /// <param name="objectId"></param>
    string GetAccountName( string objectId );

    /// <summary>
    /// Gets the config group path
    /// </summary>
    /// <param name="objectId">Id of the user</param>
    string GetConfigGroupPath( string objectId );

    /// <summary>
    /// Gets the department
    /// </summary>
    /// <param name="objectId"></param>
    string GetDepartment( string objectId );

    /// <summary>
    /// Gets the ConfigGroupId for the requested user
    /// </summary>
    /// <param name="userId"></param>
    ATGuid UserGetConfigGroupId(ATGuid userId);
  }
}
