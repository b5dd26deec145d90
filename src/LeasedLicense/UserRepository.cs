/*
 * Resolves user details for license owners from id strings. It delegates each lookup to a user
 * manager that is fetched lazily from the loader services and shared by all instances through a
 * static field.
 */
namespace CALBEREL.Atlas.License.LeasedLicense
{
  using CALBEREL.Atlas.Loader;
  using CALBEREL.Atlas.User;

  internal class UserRepository : IUserRepository
  {
    private static IATUserManager _userManager = null;
    private static readonly object UserManagerLock;

    static UserRepository()
    {
      UserManagerLock = new object();
    }

    /// <summary>
    /// The user manager is fetched on first use. If the loader returns null, or an object that is
    /// not an IATUserManager, the field stays null and the fetch is retried on the next access.
    /// </summary>
    private static IATUserManager UserManager
    {
      get
      {
        if (_userManager == null)
        {
          lock (UserManagerLock)   // done double checked lock, as SpeedLic is called quite seldom
          {
            if (_userManager == null)
            {
              _userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas,
                                                        ATLoaderServices.ObjectNameUserManager) as IATUserManager;
            }
          }
        }
        return _userManager;
      }
    }

    /// <summary>
    /// Any failure, including an id that the ATGuid constructor rejects, yields an empty string
    /// instead of an exception.
    /// </summary>
    public string GetAccountName(string id)
    {
      try {
          return UserManager.UserGetAccountName(new ATGuid(id));
      }
      catch
      {
      }

      return string.Empty;
    }

    public string GetConfigGroupPath(string id)
    {
      var guid = new ATGuid(id);
      var configGroupPath = UserManager.UserGetConfigGroupPath(guid);
      var userName = UserManager.UserGetName(guid, true, false);

      // The identity service is consulted only when both the config group path and the user
      // manager's name are empty.
      if (IsOwnerUnknown(configGroupPath, userName))
      {
        userName = ATLicenseIdentityService.Instance.GetNameByGuid(id);
        if (IsOwnerUnknown(configGroupPath, userName))
        {
          return ResX.Ids_LicenseOwnerUnknowned;
        }
      }
      // A path "G" and a name "N" give "G > N". With no path, only the name is returned.
      return string.IsNullOrEmpty(configGroupPath) ? userName : configGroupPath + " > " + userName;
    }

    public string GetDepartment(string id)
    {
      return UserManager.UserGetDepartment(new ATGuid(id));
    }

    public ATGuid UserGetConfigGroupId(ATGuid userId)
    {
      return UserManager.UserGetConfigGroupId(userId);
    }

    private static bool IsOwnerUnknown(string configGroupPath, string name)
    {
      return string.IsNullOrEmpty(configGroupPath) && string.IsNullOrEmpty(name);
    }
  }
}
