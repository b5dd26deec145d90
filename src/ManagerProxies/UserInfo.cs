/*
 * Read-only snapshot of one user lookup: the id asked for, whether the user exists, and the branch
 * id and license timestamp that came back from the user manager.
 */
using CALBEREL.Atlas;

namespace CALBEREL.Atlas.License.ManagerProxies
{
    internal class UserInfo
    {
        public ATGuid UserId { get; private set; }

        public bool UserExists { get; private set; }

        public ATGuid BranchId { get; private set; }

        public string UserLicenseTimeStamp { get; private set; }

        public UserInfo(ATGuid userId, bool userExists, ATGuid branchId, string userLicenseTimeStamp)
        {
            UserId = userId;
            UserExists = userExists;
            BranchId = branchId;
            UserLicenseTimeStamp = userLicenseTimeStamp;
        }
    }
}
