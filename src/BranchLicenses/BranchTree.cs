/*
 * Keeps, per branch and product code, a list of license holders keyed by timestamp string and
 * sorted by it, and answers allocation, release and lookup questions on it. The class is itself
 * the branch → product code → (timestamp → user id) dictionary. A second dictionary mirrors each
 * inner list with keys and values swapped, so a user id can be found by hash lookup. Each of the
 * class's own add and remove methods updates both dictionaries. A branch and its products must
 * exist, through BuildBranchTreeWithoutContingent or AddBranch, before allocations, since most
 * methods index straight into them and throw KeyNotFoundException otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.License.Extensions;
using CALBEREL.Atlas.License.ManagerProxies;

namespace CALBEREL.Atlas.License.BranchLicenses
{
    internal class BranchTree : Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>>
    {
        /// <summary>
        /// Prefix for log sources; GetLogSource appends the calling method's name after a dot.
        /// </summary>
        private const string LogSource                    = "ATLicenseServer - BranchTree";
        /// <summary>
        /// Supplies UserInfo (existence, branch, license timestamp) for the user-id based queries
        /// TryGetUserTimeStamp and IsLicenseAllocated.
        /// </summary>
        private readonly ProxyUserManager                _proxyUserManager;
        internal readonly ATGuid                         NoContingentBranchId = ATLicenseContingentInfo.NoContingentBranchId;
        /// <summary>
        /// Mirror of the main tree with each timestamp → user id list inverted to user id →
        /// timestamp, so ContainsUser is a hash lookup instead of a linear ContainsValue scan over
        /// a SortedList. It must change together with the base dictionary; calling the inherited
        /// Dictionary members directly leaves it out of step.
        /// </summary>
        internal readonly Dictionary<ATGuid, Dictionary<int, Dictionary<ATGuid, string>>> _branchTreeForPerformantUserCheck;


        public BranchTree()
        {
            _proxyUserManager = new ProxyUserManager();

            _branchTreeForPerformantUserCheck = new Dictionary<ATGuid, Dictionary<int, Dictionary<ATGuid, string>>>();
        }
        
        /// <summary>
        /// Empties both dictionaries and creates the single NoContingentBranchId branch, with an
        /// empty holder list for every code from ATProductCode.GetBranchCodes(); a code returned
        /// twice makes Dictionary.Add throw.
        /// </summary>
        public void BuildBranchTreeWithoutContingent()
        {
            Clear();
            _branchTreeForPerformantUserCheck.Clear();

            Dictionary<int, SortedList<string, ATGuid>> codes = new Dictionary<int, SortedList<string, ATGuid>>();
            ATProductCode.GetBranchCodes().ForEach(code => codes.Add(code, new SortedList<string, ATGuid>()));
            AddBranch(NoContingentBranchId, codes);
        }

        /// <summary>
        /// Stores codeEntries itself as the branch's product map and a freshly built inverted copy
        /// in the mirror. An existing branchId makes the first Add throw before the mirror is
        /// touched, and a user id listed under two timestamps in one product makes the conversion
        /// throw.
        /// </summary>
        public void AddBranch(ATGuid branchId, Dictionary<int, SortedList<string, ATGuid>> codeEntries)
        {
            Add(branchId, codeEntries);
            _branchTreeForPerformantUserCheck.Add(branchId, ConvertForPerformantUserCheck(codeEntries));
        }

        /// <summary>
        /// Builds one inverted dictionary per product code, keeping the same product keys.
        /// </summary>
        private Dictionary<int, Dictionary<ATGuid, string>> ConvertForPerformantUserCheck(Dictionary<int, SortedList<string, ATGuid>> codeEntries)
        {
            Dictionary<int, Dictionary<ATGuid, string>> convertedCodeEntries = new Dictionary<int, Dictionary<ATGuid, string>>();

            foreach (KeyValuePair<int, SortedList<string, ATGuid>> keyValuePair in codeEntries)
            {
                convertedCodeEntries.Add(keyValuePair.Key, SwapValuesAndKeys(keyValuePair.Value));
            }

            return convertedCodeEntries;
        }

        /// <summary>
        /// Inverts a timestamp → user id list: {"a": U1, "b": U2} becomes {U1: "a", U2: "b"};
        /// Dictionary.Add throws if the same user id occurs twice.
        /// </summary>
        private Dictionary<ATGuid, string> SwapValuesAndKeys(SortedList<string, ATGuid> timeStampsToId)
        {
            Dictionary<ATGuid, string> idToTimeStamps = new Dictionary<ATGuid, string>();

            foreach (KeyValuePair<string, ATGuid> keyValuePair in timeStampsToId)
            {
                idToTimeStamps.Add(keyValuePair.Value, keyValuePair.Key);
            }

            return idToTimeStamps;
        }

        /// <summary>
        /// Returns the live key collection of the branch's product map, so adding products while
        /// enumerating it fails; an unknown branch throws KeyNotFoundException.
        /// </summary>
        public IEnumerable<int> GetProductCodes(ATGuid branchId)
        {
            return this[branchId].Keys;
        }

        public bool IsBranchMissing(ATGuid branchId)
        {
            return !ContainsKey(branchId);
        }

        /// <summary>
        /// Requires an existing branch; the indexer throws for an unknown one.
        /// </summary>
        public bool IsProductMissing(ATGuid branchId, int productCode)
        {
            return !this[branchId]
                .ContainsKey(productCode);
        }

        /// <summary>
        /// Counts timestamp entries, not distinct users, so a user held under two timestamps counts
        /// twice. Returns 0 for an unknown product but throws for an unknown branch.
        /// </summary>
        public int GetAllocatedUserCountForProduct(ATGuid branchId, int productCode)
        {
            if (!this[branchId]
                    .ContainsKey(productCode))
            {
                return 0;
            }

            return this[branchId][productCode]
                .Count;
        }

        /// <summary>
        /// Strict release: the timestamp must exist, or the lookup throws before anything changes.
        /// The user id is read first because the mirror is keyed by user id, not by timestamp.
        /// </summary>
        public void RemoveUser(ATGuid branchId, int productCode, string userTimeStamp)
        {
            ATGuid userId = this[branchId][productCode][userTimeStamp];
            _branchTreeForPerformantUserCheck[branchId][productCode].Remove(userId);
            this[branchId][productCode].Remove(userTimeStamp);
        }

        /// <summary>
        /// Linear ContainsValue scan over the holder list; ContainsUser answers through the mirror
        /// by hash lookup instead.
        /// </summary>
        public bool IsProductForUserAlreadyAllocated(ATGuid branchId, int productCode, ATGuid userId)
        {
            return this[branchId][productCode].ContainsValue(userId);
        }

        /// <summary>
        /// The mirror keeps only the first timestamp seen for a user id, so a second allocation
        /// under another timestamp leaves the mirror as it was while the holder list gains the
        /// entry. SortedList.Add throws if the timestamp is already held.
        /// </summary>
        public void Allocate(ATGuid branchId, int productCode, string userTimeStamp, ATGuid userId)
        {
            if (!_branchTreeForPerformantUserCheck[branchId][productCode].ContainsKey(userId))
            {
                _branchTreeForPerformantUserCheck[branchId][productCode].Add(userId, userTimeStamp);
            }
            this[branchId][productCode].Add(userTimeStamp, userId);
        }
        
        /// <summary>
        /// True when the timestamp has no entry; branch and product must exist.
        /// </summary>
        public bool IsUserMissing(ATGuid branchId, int productCode, string userTimeStamp)
        {
            return !this[branchId][productCode]
                .ContainsKey(userTimeStamp);
        }

        /// <summary>
        /// Lenient release: a missing timestamp is ignored, since SortedList.Remove just returns
        /// false. Branch and product must still exist.
        /// </summary>
        public void ReleaseLicense(ATGuid branchId, int productCode, string userTimeStamp)
        {
            if (!IsUserMissing(branchId, productCode, userTimeStamp))
            {
                ATGuid userId = this[branchId][productCode][userTimeStamp];
                _branchTreeForPerformantUserCheck[branchId][productCode].Remove(userId);
            }

            this[branchId][productCode]
                .Remove(userTimeStamp);
        }

        /// <summary>
        /// Hides Dictionary.Remove so the mirror loses the branch too; only calls made through a
        /// BranchTree-typed reference reach this method.
        /// </summary>
        public new void Remove(ATGuid branchId)
        {
            base.Remove(branchId);
            _branchTreeForPerformantUserCheck.Remove(branchId);
        }

        /// <summary>
        /// Hides Dictionary.Clear to empty the mirror as well; as with Remove, a call through a
        /// Dictionary-typed reference skips it.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            _branchTreeForPerformantUserCheck.Clear();
        }

        /// <summary>
        /// Hash lookup in the mirror; throws if the branch or product is missing.
        /// </summary>
        public bool ContainsUser(ATGuid branchId, int productCode, ATGuid userId)
        {
            return _branchTreeForPerformantUserCheck[branchId][productCode].ContainsKey(userId);
        }

        public bool UserHasLicense(ATGuid branchId, int productCode, string userTimeStamp)
        {
            return this[branchId][productCode]
                .ContainsKey(userTimeStamp);
        }

        /// <summary>
        /// Tells whether the product's greatest timestamp sorts after licenseTimeStamp, using the
        /// same default string comparison that orders the SortedList. Example: holders "b" and "d"
        /// with licenseTimeStamp "c" give Last() = "d" and "d".CompareTo("c") &gt; 0, so true; with
        /// "e" the result is false. An unknown product or an empty list gives false, and an unknown
        /// branch throws in IsProductMissing.
        /// </summary>
        public bool ExistsYounger(ATGuid branchId, int productCode, string licenseTimeStamp)
        {
            if (IsProductMissing(branchId, productCode))
            {
                return false;
            }

            if (IsProductNotUsedByAnyone(branchId, productCode))
            {
                return false;
            }

            // Last() on a SortedList yields its largest key.
            int lastTimeStampCompare = this[branchId][productCode].Last()
                .Key.CompareTo(licenseTimeStamp);
            
            return lastTimeStampCompare > 0;
        }
        
        private bool IsProductNotUsedByAnyone(ATGuid branchId, int productCode)
        {
            return this[branchId][productCode].Count == 0;
        }

        /// <summary>
        /// Returns an empty list instead of throwing for an unknown branch, an unknown product or a
        /// product without holders.
        /// </summary>
        public IEnumerable<ATGuid> GetUserIds(ATGuid branchId, int productCode)
        {
            if (IsBranchMissing(branchId))
            {
                return new List<ATGuid>();
            }

            if (IsProductMissing(branchId, productCode))
            {
                return new List<ATGuid>();
            }

            if (IsProductNotUsedByAnyone(branchId, productCode))
            {
                return new List<ATGuid>();
            }
            
            return DoGetUserIds(branchId, productCode);
        }

        /// <summary>
        /// Collects into a HashSet, so a user held under several timestamps appears once; the
        /// result's order is not tied to timestamp order.
        /// </summary>
        private IEnumerable<ATGuid> DoGetUserIds(ATGuid branchId, int productCode)
        {
            HashSet<ATGuid> userIds = new HashSet<ATGuid>();
            
            foreach (KeyValuePair<string, ATGuid> user in this[branchId][productCode])
            {
                userIds.Add(user.Value);
            }

            return userIds;
        }

        /// <summary>
        /// Takes the user's branch from the user manager and maps it through the caller's function.
        /// It then scans that branch's products in dictionary order and returns the first timestamp
        /// whose user id matches. timeStamp stays empty whenever false is returned: unknown user,
        /// mapped branch missing, or no entry.
        /// </summary>
        public bool TryGetUserTimeStamp(ATGuid userId, out string timeStamp, 
            Func<ATGuid, ATGuid> getBranchIdDependingOnEnabledContingent)
        {
            timeStamp = string.Empty;

            UserInfo userInfo = _proxyUserManager.GetUserInfo(userId);
            if (!userInfo.UserExists)
            {
                return false;
            }
            
            ATGuid usedBranchId = getBranchIdDependingOnEnabledContingent(userInfo.BranchId);
            
            if (IsBranchMissing(usedBranchId))
            {
                return false;
            }
            
            IEnumerable<int> productCodes = GetProductCodes(usedBranchId);
            foreach (int productCode in productCodes)
            {
                foreach (KeyValuePair<string, ATGuid> user in this[usedBranchId][productCode])
                {
                    if (user.Value == userId)
                    {
                        timeStamp = user.Key;
                        return true;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// True as soon as some product list in some branch is non-empty; Any stops at the first
        /// such branch.
        /// </summary>
        public bool IsAnyLicenseAllocated()
        {
            var allBranchIds = Keys;
            
            return allBranchIds
                .Select(branchId => new
                {
                    branchId,
                    productCodes = GetProductCodes(branchId)
                })
                .Where(a => a.productCodes.Any(productCode => this[a.branchId][productCode].Count > 0))
                .Select(a => a.branchId)
                .Any();
        }

        /// <summary>
        /// Checks allocation by the timestamp the user manager reports for the user, not by
        /// scanning for the user id. An unknown user, a missing mapped branch, a missing product
        /// and a missing timestamp each return false and write a debug log naming
        /// IsLicenseAllocated.
        /// </summary>
        public bool IsLicenseAllocated(ATGuid userId, int productCode, 
            Func<ATGuid, ATGuid> getBranchIdDependingOnEnabledContingent)
        {
            UserInfo userInfo = _proxyUserManager.GetUserInfo(userId);

            if (IsUserMissing(userInfo, productCode))
            {
                return false;
            }
                
            ATGuid usedBranchId = getBranchIdDependingOnEnabledContingent(userInfo.BranchId);
            if (IsBranchMissing(userInfo, usedBranchId, productCode, out var productCodeToUsers))
            {
                return false;
            }

            if (IsProductMissing(userInfo, usedBranchId, productCode, productCodeToUsers, out var users))
            {
                return false;
            }
                
            return ExistsUser(userInfo, usedBranchId, productCode, users);
        }

        /// <summary>
        /// Overload used by IsLicenseAllocated; unlike the public IsUserMissing, it checks the user
        /// manager's answer rather than the tree.
        /// </summary>
        private bool IsUserMissing(UserInfo userInfo, int productCode)
        {
            if (userInfo.UserExists)
            {
                return false;
            }

            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(
                GetLogSource(nameof(IsLicenseAllocated)),
                string.Format(
                    "License not allocated for user='{0}' product='{1}' - User does not exists in UserManager",
                    userInfo.UserId,
                    productCode)
            );
            return true;
        }

        /// <summary>
        /// TryGetValue hands the branch's product map on to IsProductMissing without a second
        /// lookup; a missing branch is logged instead of throwing.
        /// </summary>
        private bool IsBranchMissing(UserInfo userInfo, ATGuid usedBranchId, int productCode, out Dictionary<int, SortedList<string, ATGuid>> productCodeToUsers)
        {
            if (TryGetValue(usedBranchId, out productCodeToUsers))
            {
                return false;
            }
            
            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(
                GetLogSource(nameof(IsLicenseAllocated)),
                string.Format(
                    "License not allocated for user='{0}' product='{1}' originalBranchId='{2}' usedBranchId='{3}' - usedBranchId does not exists",
                    userInfo.UserId,
                    productCode,
                    userInfo.BranchId,
                    usedBranchId)
            );
            return true;
        }

        /// <summary>
        /// Same pattern one level down, yielding the holder list for ExistsUser.
        /// </summary>
        private bool IsProductMissing(UserInfo userInfo, ATGuid usedBranchId, int productCode, Dictionary<int, SortedList<string, ATGuid>> productCodeToUsers, out SortedList<string, ATGuid> users)
        {
            if (productCodeToUsers.TryGetValue(productCode, out users))
            {
                return false;
            }
            
            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(
                GetLogSource(nameof(IsLicenseAllocated)),
                string.Format(
                    "License not allocated for user='{0}' product='{1}' originalBranchId='{2}' usedBranchId='{3}' - Product does not exists",
                    userInfo.UserId,
                    productCode,
                    userInfo.BranchId,
                    usedBranchId)
            );
            return true;
        }

        /// <summary>
        /// Looks the user's license timestamp up as a key; the user id stored under it is not
        /// compared with userInfo.UserId.
        /// </summary>
        private bool ExistsUser(UserInfo userInfo, ATGuid usedBranchId, int productCode, SortedList<string, ATGuid> users)
        {
            bool userExists = users.TryGetValue(userInfo.UserLicenseTimeStamp, out _);
            
            if (!userExists)
            {
                LicenseLogService.InstanceEx.LOG_DEBUGHIGH(
                    GetLogSource(nameof(IsLicenseAllocated)),
                    string.Format(
                        "License not allocated for user='{0}' timeStamp='{1}' product='{2}' originalBranchId='{3}' usedBranchId='{4}' - Product does not exists",
                        userInfo.UserId,
                        userInfo.UserLicenseTimeStamp,
                        productCode,
                        userInfo.BranchId,
                        usedBranchId));
            }

            return userExists;
        }

        /// <summary>
        /// Produces sources such as "ATLicenseServer - BranchTree.IsLicenseAllocated".
        /// </summary>
        private static string GetLogSource(string procedure)
        {
            return $"{LogSource}.{procedure}";
        }
    }
}
