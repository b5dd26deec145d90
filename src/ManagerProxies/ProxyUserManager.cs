/*
 * Wraps the user manager for license code. It finds user ids by branches and name, lists the users
 * of one branch, and reads whether a user exists along with that user's branch and license
 * timestamp.
 */
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.License.ManagerProxies
{
    internal class ProxyUserManager : ProxyBase<IATUserManager>
    {
        public ProxyUserManager()
            : base(ATLoaderServices.ModuleIdAtlas,
                   ATLoaderServices.ObjectNameUserManager)
        {
        }

        public IEnumerable<ATGuid> FindUserIds(IEnumerable<ATGuid> branchIds, string name)
        {
            // Each returned item is cast to ATUserSerial, and the result is materialized so the
            // manager is queried only once.
            var usersSerial = GetManager().UserGetByBranches(branchIds.ToList(), name).Cast<ATUserSerial>();
            return usersSerial.Select(user => user.ObjectGuid).ToList();
        }

        public IEnumerable<ATGuid> GetUserIdsByBranchId(ATGuid branchId)
        {
            return GetManager().UserGetByBranch(branchId);
        }

        public UserInfo GetUserInfo(ATGuid userId)
        {
            var branchId = ATGuid.EmptyGuid();
            var userLicenseTimeStamp = string.Empty;

            // The out values replace the defaults set above and are stored in UserInfo even when
            // the user does not exist.
            var exists = GetManager().UserExists(userId, out branchId, out userLicenseTimeStamp);
            return new UserInfo(userId, exists, branchId, userLicenseTimeStamp);
        }

        protected override void ExecuteProc(object data)
        {
        }
    }
}
