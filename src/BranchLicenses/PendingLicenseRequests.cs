/*
 * Queues license requests that wait for a license in a branch → product code → (timestamp → user
 * id) tree sorted by timestamp. It also remembers each user's last branch other than
 * NoContingentBranchId. AddRequests fills the tree and that mapping, and redirects requests for
 * NoContingentBranchId to the user's remembered branch. Remove takes entries out and drops a
 * branch once all its lists are empty. RefreshCacheGroupsWithLicenseErrors reads the mapping and
 * the tree to rebuild the config group ids returned by GetConfigGroupIdsWithLicenseErrors, so that
 * list changes only when the refresh is called.
 */
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.License.Extensions;
using CALBEREL.Atlas.License.LeasedLicense;

namespace CALBEREL.Atlas.License.BranchLicenses
{
    internal class PendingLicenseRequests : IPendingLicenseRequests
    {
        /// <summary>
        /// Pending holders per branch and product; the internal getter lets code in the assembly
        /// read and change the tree without going through these methods.
        /// </summary>
        internal Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> BranchTree { get; private set; }

        /// <summary>
        /// Last real branch seen per user. NoContingentBranchId is never stored here, and Reset
        /// leaves this map in place.
        /// </summary>
        internal Dictionary<ATGuid, ATGuid> UserIdToBranchId { get; private set; }

        /// <summary>
        /// Result of the last RefreshCacheGroupsWithLicenseErrors call, handed out only as a copy.
        /// </summary>
        private readonly List<ATGuid> _groupIdsWithLicenseErrors;
        private readonly IUserRepository _userRepository;

        public PendingLicenseRequests()
        {
            BranchTree = new Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>>();
            UserIdToBranchId = new Dictionary<ATGuid, ATGuid>();

            _groupIdsWithLicenseErrors = new List<ATGuid>();
            _userRepository = new UserRepository();
        }

        /// <summary>
        /// Rebuilds the error-group list from scratch. For each user with a remembered branch, it
        /// asks the repository for the config group and skips empty ids and groups already flagged.
        /// It flags the group when the user has a pending request for any product code of that
        /// remembered branch. A dictionary with null values serves as the set of flagged groups.
        /// </summary>
        public void RefreshCacheGroupsWithLicenseErrors()
        {
            Dictionary<ATGuid, object> cacheInternal = new Dictionary<ATGuid, object>();
            _groupIdsWithLicenseErrors.Clear();
            foreach (ATGuid userId in UserIdToBranchId.Keys)
            {
                ATGuid configGroupId = _userRepository.UserGetConfigGroupId(userId);
                if (configGroupId.IsEmptyGuid)
                {
                    continue;
                }
                if (cacheInternal.ContainsKey(configGroupId))
                {
                    continue;
                }
                if (!UserIdToBranchId.ContainsKey(userId))
                {
                    continue;
                }
                ATGuid branchId = UserIdToBranchId[userId];
                if (IsBranchMissing(branchId))
                {
                    continue;
                }
                IEnumerable<int> productCodes  = GetProductCodes(branchId);
                List<int>     productsFromUser =  GetProductsFromUser(branchId, userId);
                // productsFromUser only holds codes of this same branch, so this is true whenever
                // the user has at least one pending entry there.
                bool allowedProductInvalid = productCodes.Any(code => productsFromUser.Contains(code));
                if (allowedProductInvalid)
                {
                    cacheInternal.Add(configGroupId, null);
                }
            }
            _groupIdsWithLicenseErrors.AddRange(cacheInternal.Keys);
        }

        public List<ATGuid> GetConfigGroupIdsWithLicenseErrors()
        {
            return _groupIdsWithLicenseErrors.ToList();
        }

        /// <summary>
        /// Requests are added in list order, which matters because a later request may rely on a
        /// branch remembered from an earlier one.
        /// </summary>
        public void AddRequests(List<ATLicenseUserConfigRequestData> requests)
        {
            requests.ForEach(AddRequest);
        }

        /// <summary>
        /// The mapping is saved before the branch check, so a real branch id in this request is
        /// remembered while a request for NoContingentBranchId is redirected to the branch
        /// remembered earlier. Example: user U first requests in branch B, then with
        /// NoContingentBranchId; the second request's BranchId is set to B and its entries go under
        /// B. The passed request object itself is changed.
        /// </summary>
        private void AddRequest(ATLicenseUserConfigRequestData request)
        {
            SaveMappingUserIdToBranchId(request.UserId, request.BranchId);
            if (ContainsNoContingentBranchId(request) && IsBranchIdForUserSaved(request.UserId))
            {
                ATGuid savedBranchId = GetSavedBranchId(request.UserId);
                request.BranchId = savedBranchId;
            }
            
            if (IsBranchMissing(request.BranchId))
            {
                AddBranch(request.BranchId);
            }

            foreach (int code in request.ProductCodes)
            {
                if (IsProductMissingInBranch(request.BranchId, code))
                {
                    AddProductToBranch(request.BranchId, code);
                }

                // Skips an exact repeat (same timestamp, same user); the same timestamp with
                // another user id reaches SortedList.Add and throws.
                if (!IsRequestAlreadyPending(request, code))
                {
                    AddRequest(request, code);
                }
            }
        }

        /// <summary>
        /// Overwrites any earlier branch, so the mapping follows the user's latest real branch.
        /// </summary>
        private void SaveMappingUserIdToBranchId(ATGuid userId, ATGuid branchId)
        {
            if (branchId == ATLicenseContingentInfo.NoContingentBranchId)
            {
                return;
            }
            
            if (UserIdToBranchId.ContainsKey(userId))
            {
                UserIdToBranchId[userId] = branchId;
                return;
            }

            UserIdToBranchId.Add(userId, branchId);
        }

        private bool ContainsNoContingentBranchId(ATLicenseUserConfigRequestData request)
        {
            return request.BranchId == ATLicenseContingentInfo.NoContingentBranchId;
        }

        private bool IsBranchIdForUserSaved(ATGuid userId)
        {
            return UserIdToBranchId.ContainsKey(userId);
        }

        private ATGuid GetSavedBranchId(ATGuid userId)
        {
            return UserIdToBranchId[userId];
        }
        
        public bool IsBranchMissing(ATGuid branchId)
        {
            return !BranchTree.ContainsKey(branchId);
        }

        private void AddBranch(ATGuid branchId)
        {
            BranchTree.Add(branchId, new Dictionary<int, SortedList<string, ATGuid>>());
        }

        private void AddProductToBranch(ATGuid branchId, int productCode)
        {
            BranchTree[branchId].Add(productCode, new SortedList<string, ATGuid>());
        }

        private bool IsProductMissingInBranch(ATGuid branchId, int productCode)
        {
            return !BranchTree[branchId].ContainsKey(productCode);
        }

        /// <summary>
        /// Both the timestamp key and the user id stored under it must match.
        /// </summary>
        private bool IsRequestAlreadyPending(ATLicenseUserConfigRequestData request, int code)
        {
            return BranchTree[request.BranchId][code].ContainsKey(request.UserTimeStamp) &&
                   BranchTree[request.BranchId][code][request.UserTimeStamp] == request.UserId;
        }

        private void AddRequest(ATLicenseUserConfigRequestData request, int code)
        {
            AddRequest(request.BranchId, code, request.UserId, request.UserTimeStamp);
        }

        private void AddRequest(ATGuid branchId, int productCode, ATGuid userId, string userTimeStamp)
        {
            BranchTree[branchId][productCode].Add(userTimeStamp, userId);
        }

        /// <summary>
        /// Entries whose branch, product or timestamp is missing are skipped, and Remove(branch,
        /// product, timestamp) drops a branch once it is empty.
        /// </summary>
        public void Remove(IReadOnlyList<ATLicenseUserConfigRequestData> requests)
        {
            foreach (ATLicenseUserConfigRequestData request in requests)
            {
                foreach (int code in request.ProductCodes)
                {
                    if (!IsBranchMissing(request.BranchId) && !IsProductMissingInBranch(request.BranchId, code) &&
                        !IsUserMissing(request.BranchId, code, request.UserTimeStamp))
                    {
                        Remove(request.BranchId, code, request.UserTimeStamp);
                    }
                }
            }
        }

        private bool IsUserMissing(ATGuid branchId, int productCode, string userTimeStamp)
        {
            return !BranchTree[branchId][productCode].ContainsKey(userTimeStamp);
        }

        /// <summary>
        /// All is true for a branch with no products at all, so such a branch also counts as empty.
        /// </summary>
        private bool IsBranchEmpty(ATGuid branchId)
        {
            return BranchTree[branchId].All(productCodeToUsers => productCodeToUsers.Value.Count <= 0);
        }

        /// <summary>
        /// Lists each product code of the branch where the user id appears under any timestamp;
        /// empty for an unknown or empty branch.
        /// </summary>
        public List<int> GetProductsFromUser(ATGuid branchId, ATGuid userId)
        {
            List<int> productsFromUser = new List<int>();

            if (IsBranchMissing(branchId) || IsBranchEmpty(branchId))
            {
                return productsFromUser;
            }

            IEnumerable<int> productCodes = GetProductCodes(branchId);
            foreach (int productCode in productCodes)
            {
                if (ExistsUser(branchId, productCode, userId))
                {
                    AddProduct(productsFromUser, productCode);
                }
            }

            return productsFromUser;
        }

        private bool ExistsUser(ATGuid branchId, int productCode, ATGuid userId)
        {
            return BranchTree[branchId][productCode]
                .ContainsValue(userId);
        }

        private void AddProduct(List<int> productsFromUser, int productCode)
        {
            if (productsFromUser.Contains(productCode))
            {
                return;
            }
            productsFromUser.Add(productCode);
        }

        /// <summary>
        /// Clears only the tree; UserIdToBranchId and the error-group list stay as they are.
        /// </summary>
        public void Reset()
        {
            BranchTree.Clear();
        }

        public IEnumerable<ATGuid> GetBranchIds()
        {
            return BranchTree.Keys.ToList();
        }

        /// <summary>
        /// Returns a copy of all product codes, including those whose list is empty, unless every
        /// list in the branch is empty.
        /// </summary>
        public IEnumerable<int> GetProductCodes(ATGuid branchId)
        {
            if (IsBranchMissing(branchId) || IsBranchEmpty(branchId))
            {
                return new List<int>();
            }

            return BranchTree[branchId].Keys.ToList();
        }

        /// <summary>
        /// Hands out a copy, so the caller can iterate while entries are removed; throws for an
        /// unknown branch or product.
        /// </summary>
        public SortedList<string, ATGuid> GetTimeStampsAndUserIdsOrderedByTimeStamp(ATGuid branchId, int productCode)
        {
            return new SortedList<string, ATGuid>(BranchTree[branchId][productCode]);
        }
        
        /// <summary>
        /// Each missing level returns silently. After the removal, a branch whose product lists are
        /// all empty is removed entirely, so IsBranchMissing then reports it as missing.
        /// </summary>
        public void Remove(ATGuid branchId, int productCode, string userTimeStamp)
        {
            if (IsBranchMissing(branchId))
            {
                return;
            }
            
            if (IsProductMissingInBranch(branchId, productCode))
            {
                return;
            }
            
            if (IsUserMissing(branchId, productCode, userTimeStamp))
            {
                return;
            }
            
            RemoveUserFromProduct(branchId, productCode, userTimeStamp);
            
            if (IsBranchEmpty(branchId))
            {
                RemoveBranch(branchId);
            }
        }

        private void RemoveUserFromProduct(ATGuid branchId, int productCode, string userTimeStamp)
        {
            BranchTree[branchId][productCode].Remove(userTimeStamp);
        }

        public void RemoveBranch(ATGuid branchId)
        {
            if (IsBranchMissing(branchId))
            {
                return;
            }
            BranchTree.Remove(branchId);
        }

        /// <summary>
        /// Unlike AddRequest, this neither updates UserIdToBranchId nor skips repeats. A timestamp
        /// already present for a product makes SortedList.Add throw, possibly after earlier codes
        /// in the list were already added.
        /// </summary>
        public void Add(ATGuid branchId, List<int> productCodes, string timeStamp, ATGuid userId)
        {
            if (IsBranchMissing(branchId))
            {
                AddBranch(branchId);
            }
            
            productCodes.ForEach(productCode =>
            {
                if (IsProductMissingInBranch(branchId, productCode))
                {
                    AddProductToBranch(branchId, productCode);
                }
                AddRequest(branchId, productCode, userId, timeStamp);
            });
        }

        /// <summary>
        /// Counts timestamp entries; 0 for an unknown branch or product.
        /// </summary>
        public int GetCountPendingRequests(ATGuid branchId, int productCode)
        {
            if (IsBranchMissing(branchId))
            {
                return 0;
            }
            if (IsProductMissingInBranch(branchId, productCode))
            {
                return 0;
            }
            return BranchTree[branchId][productCode].Count;
        }

        /// <summary>
        /// Scans every branch and product in dictionary order and returns the first timestamp held
        /// by the user id; userTimeStamp is empty when none is found.
        /// </summary>
        public bool TryGetUserTimeStamp(ATGuid userId, out string userTimeStamp)
        {
            userTimeStamp = string.Empty;
            
            Dictionary<ATGuid,Dictionary<int,SortedList<string,ATGuid>>>.KeyCollection branchIds = BranchTree.Keys;
            foreach (ATGuid branchId in branchIds)
            {
                Dictionary<int,SortedList<string,ATGuid>>.KeyCollection productCodes = BranchTree[branchId].Keys;
                foreach (int productCode in productCodes)
                {
                    foreach (KeyValuePair<string,ATGuid> user in BranchTree[branchId][productCode])
                    {
                        if (user.Value == userId)
                        {
                            userTimeStamp = user.Key;
                            return true;
                        }
                    }
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Delegates to the CreateDeepCopy extension, applied to the whole tree.
        /// </summary>
        public Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> CreateDeepCopyFromContent()
        {
            return BranchTree.CreateDeepCopy();
        }
    }
}
