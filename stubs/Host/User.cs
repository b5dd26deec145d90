// Stand-in for the Atlas host server's user and branch managers (CALBEREL.Atlas.User): users, branches and config groups the host fills, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.User
{
    public class ATUserSerial
    {
        public ATGuid ObjectGuid { get; set; }

        public ATGuid BranchId { get; set; }

        public ATGuid ConfigGroupId { get; set; }

        public string ConfigGroupPath { get; set; }

        public string Name { get; set; }

        public string AccountName { get; set; }

        public string Department { get; set; }

        public string LicenseTimestamp { get; set; }
    }

    public class ATBranch
    {
        public ATGuid ObjectGuid { get; set; }

        public string Name { get; set; }

        public string LicenseTimestamp { get; set; }

        public int LicenseCountFoundationAssigned { get; set; }

        public int LicenseCountFeatureAssigned { get; set; }

        public int LicenseCountVoicemailAssigned { get; set; }

        public int LicenseCountFaxAssigned { get; set; }
    }

    public class ATConfigGroup
    {
        public ATGuid ObjectGuid { get; set; }

        public ATGuid BranchId { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public List<string> Functions { get; set; } = new List<string>();
    }

    public interface IATUserManager
    {
        IEnumerable UserGetByBranches(List<ATGuid> branchIds, string name);

        IEnumerable<ATGuid> UserGetByBranch(ATGuid branchId);

        bool UserExists(ATGuid userId, out ATGuid branchId, out string licenseTimestamp);

        string UserGetAccountName(ATGuid userId);

        string UserGetConfigGroupPath(ATGuid userId);

        string UserGetName(ATGuid userId, bool flag1, bool flag2);

        string UserGetDepartment(ATGuid userId);

        ATGuid UserGetConfigGroupId(ATGuid userId);
    }

    public interface IATBranchManager
    {
        void UpdateLicenseCountAssigned(Dictionary<ATGuid, Dictionary<int, int>> assigned);

        void UpdateLicenseCountConfigured(Dictionary<ATGuid, Dictionary<int, int>> configured);

        List<ATBranch> BranchQueryAll(bool flag1, bool flag2, bool flag3);

        IEnumerable<ATConfigGroup> ConfigGroupQueryAll(ATGuid branchId, bool flag1, bool flag2, bool flag3);

        List<ATFeature> FunctionsToFeatures(List<string> functions, ATConfigGroup configGroup);
    }

    public class ATUserManager : IATUserManager, IATBranchManager
    {
        private readonly object _sync = new object();

        public List<ATUserSerial> Users { get; } = new List<ATUserSerial>();

        public List<ATBranch> Branches { get; } = new List<ATBranch>();

        public List<ATConfigGroup> ConfigGroups { get; } = new List<ATConfigGroup>();

        public Dictionary<ATGuid, Dictionary<int, int>> LicenseCountAssigned { get; private set; }

        public Dictionary<ATGuid, Dictionary<int, int>> LicenseCountConfigured { get; private set; }

        public object SyncRoot
        {
            get { return _sync; }
        }

        public IEnumerable UserGetByBranches(List<ATGuid> branchIds, string name)
        {
            lock (_sync)
            {
                return Users.Where(user => branchIds.Contains(user.BranchId) && MatchesName(user, name)).ToList();
            }
        }

        public IEnumerable<ATGuid> UserGetByBranch(ATGuid branchId)
        {
            lock (_sync)
            {
                return Users.Where(user => user.BranchId == branchId).Select(user => user.ObjectGuid).ToList();
            }
        }

        public bool UserExists(ATGuid userId, out ATGuid branchId, out string licenseTimestamp)
        {
            ATUserSerial user = FindUser(userId);
            branchId = user == null ? ATGuid.EmptyGuid() : user.BranchId;
            licenseTimestamp = user == null ? string.Empty : user.LicenseTimestamp;
            return user != null;
        }

        public string UserGetAccountName(ATGuid userId)
        {
            ATUserSerial user = FindUser(userId);
            return user == null ? string.Empty : user.AccountName;
        }

        public string UserGetConfigGroupPath(ATGuid userId)
        {
            ATUserSerial user = FindUser(userId);
            return user == null ? string.Empty : user.ConfigGroupPath;
        }

        public string UserGetName(ATGuid userId, bool flag1, bool flag2)
        {
            ATUserSerial user = FindUser(userId);
            return user == null ? string.Empty : user.Name;
        }

        public string UserGetDepartment(ATGuid userId)
        {
            ATUserSerial user = FindUser(userId);
            return user == null ? string.Empty : user.Department;
        }

        public ATGuid UserGetConfigGroupId(ATGuid userId)
        {
            ATUserSerial user = FindUser(userId);
            return user == null ? ATGuid.EmptyGuid() : user.ConfigGroupId;
        }

        public void UpdateLicenseCountAssigned(Dictionary<ATGuid, Dictionary<int, int>> assigned)
        {
            lock (_sync)
            {
                LicenseCountAssigned = assigned;
                foreach (ATBranch branch in Branches)
                {
                    Dictionary<int, int> counts;
                    if (branch.ObjectGuid == null || !assigned.TryGetValue(branch.ObjectGuid, out counts))
                    {
                        continue;
                    }

                    branch.LicenseCountFoundationAssigned = GetCount(counts, (int)Product.XPhoneFoundation);
                    branch.LicenseCountFeatureAssigned = GetCount(counts, (int)Product.XPhoneFoundationFeaturePack);
                    branch.LicenseCountVoicemailAssigned = GetCount(counts, (int)Product.VoiceMail);
                    branch.LicenseCountFaxAssigned = GetCount(counts, (int)Product.Fax);
                }
            }
        }

        public void UpdateLicenseCountConfigured(Dictionary<ATGuid, Dictionary<int, int>> configured)
        {
            lock (_sync)
            {
                LicenseCountConfigured = configured;
            }
        }

        public List<ATBranch> BranchQueryAll(bool flag1, bool flag2, bool flag3)
        {
            lock (_sync)
            {
                return Branches.ToList();
            }
        }

        public IEnumerable<ATConfigGroup> ConfigGroupQueryAll(ATGuid branchId, bool flag1, bool flag2, bool flag3)
        {
            lock (_sync)
            {
                return ConfigGroups.Where(group => group.BranchId == branchId).ToList();
            }
        }

        public List<ATFeature> FunctionsToFeatures(List<string> functions, ATConfigGroup configGroup)
        {
            List<ATFeature> features = new List<ATFeature>();
            foreach (string function in functions)
            {
                ATFeature feature;
                if (Enum.TryParse(function, true, out feature) && Enum.IsDefined(typeof(ATFeature), feature) && !features.Contains(feature))
                {
                    features.Add(feature);
                }
            }

            return features;
        }

        private ATUserSerial FindUser(ATGuid userId)
        {
            lock (_sync)
            {
                return Users.FirstOrDefault(user => user.ObjectGuid == userId);
            }
        }

        private static bool MatchesName(ATUserSerial user, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return true;
            }

            return Contains(user.Name, name) || Contains(user.AccountName, name) || Contains(user.ConfigGroupPath, name);
        }

        private static bool Contains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static int GetCount(Dictionary<int, int> counts, int productCode)
        {
            int count;
            return counts.TryGetValue(productCode, out count) ? count : 0;
        }
    }
}
