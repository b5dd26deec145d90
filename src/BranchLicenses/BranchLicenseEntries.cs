/*
 * Distributes branch product licenses to branches and their users. The license package, a list of
 * product licenses, sets how many licenses exist per product code. A contingent splits those
 * counts across branches and is held twice: once as requested in OriginalContingentConfig, and
 * once cut down to fit the package in ContingentConfig. When no contingent is set, one
 * no-contingent branch holds the whole package, and every branch id is mapped onto it. BranchTree
 * records which user, keyed by a timestamp, holds which product in which branch. Branch changes
 * keep both configs, the tree and the timestamp map in step.
 */
using CALBEREL.Atlas.License.Extensions;

namespace CALBEREL.Atlas.License.BranchLicenses
{
    using System.Collections.Generic;
    using System.Linq;
    using CALBEREL.Atlas.Config;
    using CALBEREL.Atlas.Log;
    using CALBEREL.Atlas.XML.License;
    using CALBEREL.Atlas.License.ManagerProxies;
    using System;

    /// <summary>
    /// Per-branch license bookkeeping. After construction the contingent is empty, so the first
    /// Init call switches to the disabled (no-contingent) mode.
    /// </summary>
    class BranchLicenseEntries
    {
        /// <summary>
        /// The license package. It is replaced by Init, and every count taken from the package is
        /// read from this list at the time of the call.
        /// </summary>
        private List<ILICXmlProductLicense> _productLicenses;
        /// <summary>
        /// Product codes that depend on an installation feature. IsFeatureInstalled treats any code
        /// not listed here as installed.
        /// </summary>
        private readonly IReadOnlyDictionary<int, ATInstallationFeatures> _productCodeToInstallationFeature = new Dictionary<int, ATInstallationFeatures>()
        {
            {26, ATInstallationFeatures.MinimalAssembler},
            {27, ATInstallationFeatures.XPhoneActiveDirectoryAuthorization}
        };

        /// <summary>
        /// For each branch, each product code maps to a SortedList of user timestamp to user id.
        /// The list order lets RemoveYoungest take the last entry as the youngest holder.
        /// </summary>
        internal BranchTree BranchTree { get; private set; }
        
        /// <summary>
        /// Timestamp per branch. In disabled mode it holds only the no-contingent branch, with an
        /// empty string.
        /// </summary>
        internal Dictionary<ATGuid, string> BranchIdToTimeStamp { get; private set; }

        /// <summary>
        /// Per-branch product counts actually usable. These may be lower than the requested ones
        /// after TrimContingent or ReduceContingentIfLicensesMissing.
        /// </summary>
        internal ATLicenseContingent ContingentConfig { get; private set; }

        /// <summary>
        /// Per-branch product counts as requested, before any reduction.
        /// WasOriginalContingentTrimmed and CreateContingentInfoEntry compare these against
        /// ContingentConfig to detect reduced branches.
        /// </summary>
        internal ATLicenseContingent OriginalContingentConfig { get; private set; }

        internal readonly ATGuid NoContingentBranchId = ATLicenseContingentInfo.NoContingentBranchId;
        private readonly ProxyUserManager _proxyUserManager;
        private bool _isUsedInUnitTestContext;

        /// <summary>
        /// All collections start empty, so IsContingentDisabled is false until Init or Reset fills
        /// the config.
        /// </summary>
        public BranchLicenseEntries(bool usedInUnitTestContext = false)
        {
            BranchTree = new BranchTree();
            BranchIdToTimeStamp = new Dictionary<ATGuid, string>();
            ContingentConfig = new ATLicenseContingent();
            OriginalContingentConfig = new ATLicenseContingent();
            _productLicenses = new List<ILICXmlProductLicense>();
            _proxyUserManager = new ProxyUserManager();
        }

        /// <summary>
        /// Sets the package and rebuilds state for it. With no contingent, or with only the
        /// no-contingent branch, counts are recomputed from the package. Otherwise the requested
        /// contingent is applied again, so it is trimmed against the new package.
        /// </summary>
        public void Init(List<ILICXmlProductLicense> productLicenses)
        {
            _productLicenses = productLicenses;
            if (ContingentConfig.IsEmpty || IsContingentDisabled())
            {
                InitWithDisabledContingent();
            }
            else
            {
                // Passes the requested config. EnableContingent stores a clone as the new original
                // before trimming this instance and using it as the current config.
                EnableContingent(OriginalContingentConfig);
            }
        }

        /// <summary>
        /// Leaves exactly one branch, the no-contingent one, whose counts are the summed branch
        /// licenses of the package. IsContingentDisabled becomes true afterwards.
        /// </summary>
        public void InitWithDisabledContingent()
        {
            InitBranchIdToTimeStampWithoutContingent();
            BuildBranchTreeWithoutContingent();
            // Clears only the current config. InitContingentConfigWithLicenses then overwrites the
            // no-contingent entry in both configs.
            ContingentConfig.Clear();
            InitContingentConfigWithLicenses(_productLicenses);
        }

        private void InitBranchIdToTimeStampWithoutContingent()
        {
            BranchIdToTimeStamp.Clear();
            BranchIdToTimeStamp.Add(NoContingentBranchId, string.Empty);
        }

        internal void BuildBranchTreeWithoutContingent()
        {
            BranchTree.BuildBranchTreeWithoutContingent();
        }

        /// <summary>
        /// Sums license counts per branch product code. Non-branch codes are skipped. A license
        /// with version below 9, or a demo that has expired, still adds its code but with a count
        /// of 0. Example: two licenses of one code with 5 and 3 give 8. An expired demo of another
        /// code gives that code 0.
        /// </summary>
        private void InitContingentConfigWithLicenses(IEnumerable<ILICXmlProductLicense> productLicenses)
        {
            var notExpiredProducts = new Dictionary<int, int>();
            foreach (var productLicense in productLicenses)
            {
                // int.Parse throws if the code text is not a number; the version check below
                // parses the same way.
                var productCode = int.Parse(productLicense.ProductInfo.Code);
                if (!ATProductCode.IsBranch(productCode)) continue;
                var numberOfLicenses = productLicense.LicenseCount;
                if (int.Parse(productLicense.ProductInfo.Version) < 9)
                {
                    numberOfLicenses = 0;
                }
                if (productLicense.IsDemo() &&productLicense.IsExpired())
                {
                    numberOfLicenses = 0;
                }
                if (notExpiredProducts.ContainsKey(productCode))
                {
                    notExpiredProducts[productCode] += numberOfLicenses;
                }
                else
                {
                    notExpiredProducts.Add(productCode, numberOfLicenses);
                }
            }
            ContingentConfig.AddOrReplace(NoContingentBranchId, "", notExpiredProducts);
            OriginalContingentConfig.AddOrReplace(NoContingentBranchId, "", notExpiredProducts);
        }

        /// <summary>
        /// Drops every branch, allocation and contingent, then falls back to disabled mode using
        /// the current package.
        /// </summary>
        internal void Reset()
        {
            BranchTree.Clear();
            BranchIdToTimeStamp.Clear();
            ContingentConfig.Clear();
            OriginalContingentConfig.Clear();
            InitWithDisabledContingent();
        }

        /// <summary>
        /// Switches to a per-branch contingent. The requested counts are kept as the original. The
        /// given config is trimmed in place when the package holds fewer licenses than it asks for,
        /// and then becomes the current config. The tree is rebuilt from empty user lists, so all
        /// existing allocations are dropped.
        /// </summary>
        public void EnableContingent(ATLicenseContingent contingentConfig)
        {
            OriginalContingentConfig = (ATLicenseContingent)contingentConfig.Clone();

            if (ContingentContainsMoreLicensesThanAvailable(contingentConfig))
            {
                TrimContingent(contingentConfig);
            }

            ContingentConfig = contingentConfig;
            BranchTree.Clear();
            BranchIdToTimeStamp.Clear();
            List<ATGuid> branchIdsFromContingentConfig = ContingentConfig.GetBranchIds();

            branchIdsFromContingentConfig.ForEach(branchId =>
            {
                var productCodesFromContingentConfig = ContingentConfig.GetProductCodes(branchId);
                var branchContingentProductCodes = CreateProductCodeEntries(productCodesFromContingentConfig);
                BranchTree.AddBranch(branchId, branchContingentProductCodes);
                BranchIdToTimeStamp.Add(branchId, ContingentConfig.GetTimeStamp(branchId));
            });
        }

        /// <summary>
        /// Compares the total requested for each product, over all branches, with the number of
        /// unexpired package licenses. Example: branches asking 4 and 3 of a code the package holds
        /// 6 of gives 7 &gt; 6, which is true. A code missing from the package counts as 0.
        /// </summary>
        private bool ContingentContainsMoreLicensesThanAvailable(ATLicenseContingent contingentConfig)
        {
            List<int> productCodes = contingentConfig.GetProductCodesFromAllBranches();
            foreach (int code in productCodes)
            {
                int countFromContingent = contingentConfig.GetProductCountFromAllBranches(code);
                int countFromLicensePackage = GetProductCountFromLicensePackage(code);
                if (countFromContingent > countFromLicensePackage)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sum over unexpired licenses, where each license of another code contributes 0. The
        /// result is 0 when no license matches.
        /// </summary>
        private int GetProductCountFromLicensePackage(int productCode)
        {
            return _productLicenses.Where(lic => lic.IsNotExpired()).Sum(lic =>
            {
                var numberOfLicenses = 0;
                if (int.Parse(lic.ProductInfo.Code) == productCode)
                {
                    numberOfLicenses = lic.LicenseCount;
                }
                return numberOfLicenses;
            });
        }

        /// <summary>
        /// Removes the excess of each product branch by branch, in the order returned by
        /// GetBranchIdsByProductOrderedByAge. A branch that can absorb the rest of the excess is
        /// lowered and the loop stops. Otherwise the branch is set to 0 and its count is taken off
        /// the excess. Example: excess 5 with branches of 3 and 4 gives the first 0 (2 left), then
        /// the second 4-2=2.
        /// </summary>
        private void TrimContingent(ATLicenseContingent contingentConfig)
        {
            Dictionary<int, int> remainingLicenses = GetProductCodesToTrim(contingentConfig);
            List<int> remainingProducts = remainingLicenses.Keys.ToList();
            foreach (var remProd in remainingProducts)
            {
                List<ATGuid> branchIds = contingentConfig.GetBranchIdsByProductOrderedByAge(remProd);
                foreach(var branchId in branchIds)
                {
                    int count = contingentConfig.Configuration[branchId][remProd];
                    int remainingCount = remainingLicenses[remProd];
                    int newCount = count - remainingCount;
                    if (newCount >= 0)
                    {
                        contingentConfig.Configuration[branchId][remProd] = newCount;
                        break;
                    }
                    else
                    {
                        contingentConfig.Configuration[branchId][remProd] = 0;
                        remainingLicenses[remProd] -= count;
                    }
                }
            }  
        }

        /// <summary>
        /// Excess per product. For a code absent from the package, the whole requested total is
        /// excess. Otherwise the excess is requested minus available, and only when positive.
        /// Example: 10 requested, 7 in the package gives 3. Products that fit do not appear.
        /// </summary>
        private Dictionary<int, int> GetProductCodesToTrim(ATLicenseContingent contingentConfig)
        {
            var productToCountFromContingent = contingentConfig.GetProductCodeToCountFromAllBranches();
            var productToCountFromLicensePackage = GetNotExpiredProductCodeToCountFromLicensePackage();

            Dictionary<int, int> remainingLicenses = new Dictionary<int, int>();
            foreach (var pair in productToCountFromContingent)
            {
                int contingentProductCode = pair.Key;
                int contingentProductCount = pair.Value;
                if (IsProductMissingInLicensePackage(productToCountFromLicensePackage, contingentProductCode))
                {
                    remainingLicenses.Add(contingentProductCode, contingentProductCount);
                    continue;
                }
                if (IsCountInPackageLessThanInContingent(productToCountFromLicensePackage, contingentProductCode, contingentProductCount))
                {
                    var diff = contingentProductCount - productToCountFromLicensePackage[contingentProductCode];
                    remainingLicenses.Add(contingentProductCode, diff);
                }
            }
            return remainingLicenses;
        }

        /// <summary>
        /// Like GetProductCountFromLicensePackage, but for all codes at once, branch or not.
        /// Expired licenses are skipped.
        /// </summary>
        private Dictionary<int, int> GetNotExpiredProductCodeToCountFromLicensePackage()
        {
            var productCodeToCount = new Dictionary<int, int>();
            foreach (var productLicense in _productLicenses)
            {
                if (productLicense.IsExpired()) continue;
                var productCode = int.Parse(productLicense.ProductInfo.Code);
                if (productCodeToCount.ContainsKey(productCode))
                {
                    productCodeToCount[productCode] += productLicense.LicenseCount;
                }
                else
                {
                    productCodeToCount.Add(productCode, productLicense.LicenseCount);
                }
            }

            return productCodeToCount;
        }

        private bool IsProductMissingInLicensePackage(Dictionary<int, int> licPackageCodesToCount, int productCode)
        {
            return !licPackageCodesToCount.ContainsKey(productCode);
        }

        private bool IsCountInPackageLessThanInContingent(Dictionary<int, int> licPackageCodesToCount, int contingentProductCode, int contingentProductCount)
        {
            return licPackageCodesToCount[contingentProductCode] < contingentProductCount;
        }

        /// <summary>
        /// Empty user lists for each product code, used whenever a branch is (re)added to the tree.
        /// </summary>
        private Dictionary<int, SortedList<string, ATGuid>> CreateProductCodeEntries(List<int> productCodes)
        {
            var codeToUsers = new Dictionary<int, SortedList<string, ATGuid>>();
            productCodes.ForEach(code =>
            {
                codeToUsers.Add(code, new SortedList<string, ATGuid>());
            });

            return codeToUsers;
        }

        /// <summary>
        /// Does nothing in disabled mode, and throws if the branch already exists. The counts are
        /// stored in both configs as given, without comparing them to the package. The branch
        /// starts with no users.
        /// </summary>
        public void AddBranch(ATGuid branchId, Dictionary<int, int> contingent, string branchTimeStamp)
        {
            if (IsContingentDisabled()) return;

            if (ContingentConfig.ContainsBranch(branchId))
            {
                throw new BranchLicenseException(ResX.Ids_LicenseAddBranchBranchAlreadyExistsException(branchId));
            }
            var branchContingentProductCodes = CreateProductCodeEntries(contingent.Keys.ToList());
            BranchTree.AddBranch(branchId, branchContingentProductCodes);
            BranchIdToTimeStamp.Add(branchId, branchTimeStamp);
            
            ContingentConfig.AddOrReplace(branchId, branchTimeStamp, contingent);
            OriginalContingentConfig.AddOrReplace(branchId, branchTimeStamp, contingent);
        }

        /// <summary>
        /// Disabled means the config holds the no-contingent branch and nothing else. Once any real
        /// branch is added next to it, this is false.
        /// </summary>
        public bool IsContingentDisabled()
        {
            return ContingentConfig.ContainsBranch(NoContingentBranchId) && ContingentConfig.GetBranchIds().Count == 1;
        }

        /// <summary>
        /// Does nothing in disabled mode, and throws for an unknown branch. If some remaining
        /// branch had been cut below its request, the current config is rebuilt from the original
        /// counts and trimmed again. That way licenses freed by the removed branch go back to
        /// reduced branches.
        /// </summary>
        public void RemoveBranch(ATGuid branchId)
        {
            if (IsContingentDisabled()) return;

            if (!ContingentConfig.ContainsBranch(branchId))
            {
                throw new BranchLicenseException(ResX.Ids_LicenseBranchDoesNotExistsException(branchId, IsContingentDisabled(), "RemoveBranch"));
            }
            ContingentConfig.Remove(branchId);
            OriginalContingentConfig.Remove(branchId);
            // This is checked after the branch is gone from both configs, so only remaining
            // branches are compared.
            if (WasOriginalContingentTrimmed())
            {
                var newContingentConfig = (ATLicenseContingent)OriginalContingentConfig.Clone();
                if (ContingentContainsMoreLicensesThanAvailable(newContingentConfig))
                {
                    TrimContingent(newContingentConfig);
                }
                ContingentConfig = newContingentConfig;
            }
            BranchTree.Remove(branchId);
            BranchIdToTimeStamp.Remove(branchId);
        }

        /// <summary>
        /// True if any product of any branch currently has fewer licenses than originally
        /// requested.
        /// </summary>
        private bool WasOriginalContingentTrimmed()
        {
            var branchIds = OriginalContingentConfig.GetBranchIds();
            foreach (var branchId in branchIds)
            {
                var productCodes = OriginalContingentConfig.GetProductCodes(branchId);
                foreach (var productCode in productCodes)
                {
                    var originalProductCount = OriginalContingentConfig.GetProductCount(branchId, productCode);
                    var currentProductCount = ContingentConfig.GetProductCount(branchId, productCode);
                    if (originalProductCount > currentProductCount)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces a branch's contingent. If the counts differ, the users holding licenses in the
        /// branch are returned as not allocated, so they can be requested again. The branch is
        /// rebuilt in the tree with empty user lists for the new products. The current config
        /// receives the counts reduced to what the package still has. The original receives the
        /// counts as requested.
        /// </summary>
        public UpdateBranchResult UpdateBranch(ATGuid branchId, Dictionary<int, int> newContingent, string branchTimeStamp)
        {
            if (IsContingentDisabled()) return new UpdateBranchResult(false);
            if (!ContingentConfig.ContainsBranch(branchId))
            {
                throw new BranchLicenseException(ResX.Ids_LicenseBranchDoesNotExistsException(branchId, IsContingentDisabled(), "UpdateBranch"));
            }

            bool isBranchScaleChanged = IsBranchScaleChanged(ContingentConfig.Configuration[branchId], newContingent);

            var result = new UpdateBranchResult(isBranchScaleChanged);
            if (isBranchScaleChanged)
            {
                // This must run before BranchTree.Remove below, because it reads the users from
                // the branch's current tree entry.
                List<ATLicenseUserConfigRequestData> requestsToReallocateLicenses = CreateRequestsToReallocateLicenses(branchId);
                result.SetNotAllocated(requestsToReallocateLicenses);
            }

            BranchTree.Remove(branchId);
            var branchContingentProductCodes = CreateProductCodeEntries(newContingent.Keys.ToList());
            BranchTree.AddBranch(branchId, branchContingentProductCodes);
            BranchIdToTimeStamp.Remove(branchId);
            BranchIdToTimeStamp.Add(branchId, branchTimeStamp);
            
            // The copy is taken before ReduceContingentIfLicensesMissing, which clears and refills
            // newContingent in place. Without it the original would record the reduced counts.
            var newOriginalContingent = newContingent.CreateDeepCopy();

            ReduceContingentIfLicensesMissing(branchId, newContingent);
            ContingentConfig.Remove(branchId);
            ContingentConfig.AddOrReplace(branchId, branchTimeStamp, newContingent);

            OriginalContingentConfig.Remove(branchId);
            OriginalContingentConfig.AddOrReplace(branchId, branchTimeStamp, newOriginalContingent);

            return result;
        }

        /// <summary>
        /// Only products of the current contingent are checked. A product removed or with a
        /// different count means changed. A product that appears only in the new one does not.
        /// Example: current {A:3} and new {A:3, B:1} gives false; new {A:2} gives true.
        /// </summary>
        internal static bool IsBranchScaleChanged(IReadOnlyDictionary<int, int> currentContingent, IReadOnlyDictionary<int, int> newContingent)
        {
            foreach (var currentProduct in currentContingent)
            {
                int currentProductCode = currentProduct.Key;
                int currentProductCount = currentProduct.Value;

                if (IsProductMissingInNewContingent(newContingent, currentProductCode))
                {
                    return true;
                }

                if (IsNewProductCountLessThanCurrent(newContingent, currentProductCode, currentProductCount))
                {
                    return true;
                }
                if (IsNewProductCountGreaterThanCurrent(newContingent, currentProductCode, currentProductCount))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsProductMissingInNewContingent(IReadOnlyDictionary<int, int> newContingent, int productCode)
        {
            return !newContingent.ContainsKey(productCode);
        }

        private static bool IsNewProductCountLessThanCurrent(IReadOnlyDictionary<int, int> newContingent, int currentProduct, int currentCount)
        {
            return CompareProductCount(newContingent, currentProduct, newCount => newCount < currentCount);
        }

        private static bool IsNewProductCountGreaterThanCurrent(IReadOnlyDictionary<int, int> newContingent, int currentProduct, int currentCount)
        {
            return CompareProductCount(newContingent, currentProduct, newCount => newCount > currentCount);
        }

        /// <summary>
        /// False when the product is absent, so the missing case is left to
        /// IsProductMissingInNewContingent.
        /// </summary>
        private static bool CompareProductCount(IReadOnlyDictionary<int, int> newContingent, int currentProduct, Func<int, bool> compareNewCountToCurrentCount)
        {
            if (newContingent.ContainsKey(currentProduct))
            {
                int newCount = newContingent[currentProduct];
                if (compareNewCountToCurrentCount(newCount))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Caps each requested count at what the package has left after the other branches' current
        /// counts. Example: package 10, other branches using 7, request 5 gives 3. A request of 2
        /// stays 2. The same dictionary object is refilled, so the caller sees the capped values.
        /// </summary>
        private void ReduceContingentIfLicensesMissing(ATGuid branchId, Dictionary<int, int> newContingent)
        {
            var originalNewContingent = newContingent.CreateDeepCopy();
            newContingent.Clear();
            foreach (int productCode in originalNewContingent.Keys)
            {
                int alreadyUsedProductCount = GetAlreadyUsedProductCount(branchId, productCode);
                int productCountFromLicensePackage = GetProductCountFromLicensePackage(productCode);
                int restProductCountInLicensePackage = productCountFromLicensePackage - alreadyUsedProductCount;
                int productCountInNewContingent = originalNewContingent[productCode];
                if (productCountInNewContingent > restProductCountInLicensePackage)
                {
                    newContingent.Add(productCode, restProductCountInLicensePackage);
                }
                else
                {
                    newContingent.Add(productCode, productCountInNewContingent);
                }
            }
        }

        /// <summary>
        /// Sums current counts of the product over all branches except the given one.
        /// </summary>
        internal int GetAlreadyUsedProductCount(ATGuid ignoreThisBranch , int productCode)
        {
            List<ATGuid> branchIds = ContingentConfig.GetBranchIds();
            return branchIds
                .Where(branchId => branchId != ignoreThisBranch)
                .Sum(branchId => ContingentConfig.GetProductCount(branchId, productCode));
        }

        /// <summary>
        /// One request per user holding anything in the branch, listing all products the user holds
        /// there. The request carries the caller's branch id even when disabled mode maps it to the
        /// no-contingent branch. An unknown branch gives an empty list.
        /// </summary>
        internal List<ATLicenseUserConfigRequestData> CreateRequestsToReallocateLicenses(ATGuid originalBranchId)
        {
            ATGuid notChangedBranchId = GetBranchIdDependingOnEnabledContingent(originalBranchId);
            if (BranchTree.IsBranchMissing(notChangedBranchId))
            {
                return new List<ATLicenseUserConfigRequestData>();
            }
            IEnumerable<int> productCodes = BranchTree.GetProductCodes(notChangedBranchId);
            Dictionary<ATGuid, ATLicenseUserConfigRequestData> userToUserConfigRequest = CreateMapUserIdToUserConfigRequest(notChangedBranchId, originalBranchId, productCodes);

            return userToUserConfigRequest.Values.ToList();
        }

        /// <summary>
        /// Users are grouped by id across products. The request keeps the timestamp seen first for
        /// that user.
        /// </summary>
        private Dictionary<ATGuid, ATLicenseUserConfigRequestData> CreateMapUserIdToUserConfigRequest(ATGuid branchId, ATGuid originalBranchId, IEnumerable<int> productCodes)
        {
            var userToUserConfigRequest = new Dictionary<ATGuid, ATLicenseUserConfigRequestData>();
            foreach (var prodCode in productCodes)
            {
                if (BranchTree.IsBranchMissing(branchId)) continue;

                foreach (var user in BranchTree[branchId][prodCode])
                {
                    var userTimeStamp = user.Key;
                    var userId = user.Value;
                    if (userToUserConfigRequest.ContainsKey(userId))
                    {
                        userToUserConfigRequest[userId].AddProduct(prodCode);
                    }
                    else
                    {
                        var request = CreateUserConfigRequest(originalBranchId, userId, userTimeStamp, new List<int>() {prodCode});
                        userToUserConfigRequest.Add(userId, request);
                    }
                }
            }
            return userToUserConfigRequest;
        }

        /// <summary>
        /// Works through pending requests per branch and product, in timestamp order. If the branch
        /// is full and a younger holder exists, that holder is evicted, reported as not allocated,
        /// and queued again as pending under the branch the user manager reports for it. The
        /// request then takes the free slot. If no younger holder exists, the request is reported
        /// as not allocated and stays pending. A request for a product the user already holds is
        /// neither allocated again nor removed from the pendings.
        /// </summary>
        public AllocateLicenseResult AllocateLicensesAndRemoveFromPendings(IPendingLicenseRequests pendingRequests)
        {
            var notAllocatedRequests = new List<ATLicenseUserConfigRequestData>();
            var allocatedRequests = new List<ATLicenseUserConfigRequestData>();
            foreach(var branchId in pendingRequests.GetBranchIds())
            {
                // In disabled mode every pending branch draws from the single no-contingent
                // branch.
                ATGuid finalBranchId = GetBranchIdDependingOnEnabledContingent(branchId);
                if (BranchTree.IsBranchMissing(finalBranchId))
                {
                    LicenseLogService.InstanceEx.ERROR(ResX.Ids_LicenseBranchDoesNotExistsExceptionObj(finalBranchId, IsContingentDisabled(), "AllocateLicensesAndRemoveFromPendings"));
                    continue;
                }

                foreach (var prodCode in pendingRequests.GetProductCodes(branchId))
                {
                    // The check runs on each product, so work on a branch stops once it is no
                    // longer listed among the pendings.
                    if (pendingRequests.IsBranchMissing(branchId))
                    {
                        break;
                    }
                    var userTimeStampAndIds = pendingRequests.GetTimeStampsAndUserIdsOrderedByTimeStamp(branchId, prodCode);
                    foreach (var userTimeStampAndId in userTimeStampAndIds)
                    {
                        bool allocate = true;
                        var userTimeStamp = userTimeStampAndId.Key;
                        var userId = userTimeStampAndId.Value;
                        if (NoMoreLicensesAvailable(finalBranchId, prodCode))
                        {
                            if (BranchTree.ExistsYounger(finalBranchId, prodCode, userTimeStamp))
                            {
                                ATLicenseUserConfigRequestData removedRequest = RemoveYoungest(finalBranchId, prodCode);
                                notAllocatedRequests.Add(removedRequest);
                                UserInfo removedYoungestUserInfo = _proxyUserManager.GetUserInfo(removedRequest.UserId);
                                pendingRequests.Add(removedYoungestUserInfo.BranchId, removedRequest.ProductCodes, removedRequest.UserTimeStamp, removedRequest.UserId);
                            }
                            else
                            {
                                AddOrExtendRequest(notAllocatedRequests, finalBranchId, userId, userTimeStamp, prodCode);
                                allocate = false;
                            }
                        }

                        if (allocate && !BranchTree.IsProductForUserAlreadyAllocated(finalBranchId, prodCode, userId))
                        {
                            BranchTree.Allocate(finalBranchId, prodCode, userTimeStamp, userId);
                            // die Sortierung ist wichtig und muss aufsteigend sein. Wenn Branch und User auf MOB und mitteilung sowie auf hauptstelle und meldung alloziert sind, darf die mitteilung nicht vor
                            // der meldung auf mob alloziert werden, da sonst die vergessen wird fuer den Client und im MOB freigeschaltet wird.
                            pendingRequests.Remove(branchId, prodCode, userTimeStamp);
                            // The allocated result records the pending branch id, not the mapped
                            // one.
                            AddOrExtendRequest(allocatedRequests, branchId, userId, userTimeStamp, prodCode);
                        }
                    }
                }
            }
            return new AllocateLicenseResult(allocatedRequests, notAllocatedRequests);
        }

        /// <summary>
        /// Full when the branch has no such product, or when the holders reached the current count.
        /// Example: count 3 with 3 holders gives true; with 2 holders gives false.
        /// </summary>
        private bool NoMoreLicensesAvailable(ATGuid branchId, int productCode)
        {
            if (BranchTree.IsProductMissing(branchId, productCode))
            {
                return true;
            }
            var allocatedUserCountForProduct = BranchTree.GetAllocatedUserCountForProduct(branchId, productCode);
            return allocatedUserCountForProduct >= ContingentConfig.GetProductCount(branchId, productCode);
        }

        /// <summary>
        /// Takes the entry with the greatest timestamp key in the SortedList and removes it from
        /// the tree. It returns a single-product request for that user, so the caller can report it
        /// and queue it again.
        /// </summary>
        private ATLicenseUserConfigRequestData RemoveYoungest(ATGuid branchId, int productCode)
        {
            KeyValuePair<string, ATGuid> lastUser = BranchTree[branchId][productCode].Last();

            ATGuid lastUserId = lastUser.Value;
            string lastUserTimeStamp = lastUser.Key;
            var notAllocatedProducts = new List<int>() { productCode };
            var removedRequest = new ATLicenseUserConfigRequestData(notAllocatedProducts, branchId, lastUserId, lastUserTimeStamp);
            BranchTree.RemoveUser(branchId, productCode, lastUserTimeStamp);
            return removedRequest;
        }

        /// <summary>
        /// A request matches on branch, user and timestamp when it does not yet list the product.
        /// The product is added to the first such request. If none matches, including when the
        /// matching request already lists this product, a new request is appended.
        /// </summary>
        private void AddOrExtendRequest(List<ATLicenseUserConfigRequestData> requests, ATGuid branchId, ATGuid userId, string userTimeStamp, int productCode)
        {
            Func<ATLicenseUserConfigRequestData, bool> predicate = request => 
                request.BranchId == branchId && request.UserId == userId && request.UserTimeStamp == userTimeStamp && !request.ProductCodes.Contains(productCode);

            if (requests.Any(predicate))
            {
                requests.First(predicate).ProductCodes.Add(productCode);
            }
            else
            {
                requests.Add(CreateUserConfigRequest(branchId, userId, userTimeStamp, new List<int>() { productCode }));
            }
        }

        private ATLicenseUserConfigRequestData CreateUserConfigRequest(ATGuid branchId, ATGuid userId, string userTimeStamp, List<int> productCodes)
        {
            return new ATLicenseUserConfigRequestData(productCodes, branchId, userId, userTimeStamp);
        }

        /// <summary>
        /// Maps every branch to the no-contingent branch while disabled, so all lookups and
        /// allocations share one pool.
        /// </summary>
        public ATGuid GetBranchIdDependingOnEnabledContingent(ATGuid branchId)
        {
            if (!IsContingentDisabled())
            {
                return branchId;
            }
            return NoContingentBranchId;
        }

        /// <summary>
        /// Users are found by timestamp. A missing branch is logged and skipped, and a missing
        /// product or holder is skipped without error.
        /// </summary>
        public void ReleaseLicenses(List<ATLicenseUserConfigRequestData> releaseRequests)
        {
            foreach (ATLicenseUserConfigRequestData releaseRequest in releaseRequests)
            {
                var branchId = GetBranchIdDependingOnEnabledContingent(releaseRequest.BranchId);
                if (BranchTree.IsBranchMissing(branchId))
                {
                    LicenseLogService.InstanceEx.ERROR(ResX.Ids_LicenseBranchDoesNotExistsExceptionObj(branchId, IsContingentDisabled(), "ReleaseLicenses"));
                    continue;
                }
                foreach(var prodCode in releaseRequest.ProductCodes)
                {
                    if (BranchTree.IsProductMissing(branchId, prodCode) ||
                        BranchTree.IsUserMissing(branchId, prodCode, releaseRequest.UserTimeStamp))
                    {
                        continue;
                    }
                    BranchTree.ReleaseLicense(branchId, prodCode, releaseRequest.UserTimeStamp);
                }
            }
        }

        /// <summary>
        /// Throws when the mapped branch is not in the tree. Otherwise it lists the products the
        /// user holds there.
        /// </summary>
        public List<int> GetProductCodes(ATGuid branchId, ATGuid userId)
        {
            var productCodes = new List<int>();

            branchId = GetBranchIdDependingOnEnabledContingent(branchId);
            if (BranchTree.IsBranchMissing(branchId))
            {
                throw new BranchLicenseException(ResX.Ids_LicenseBranchDoesNotExistsException(branchId, IsContingentDisabled(), "GetProductCodes"));
            }

            foreach (var prodCode in BranchTree[branchId].Keys)
            {
                if (!BranchTree.ContainsUser(branchId, prodCode, userId)) continue;
                if (productCodes.Contains(prodCode)) continue;

                productCodes.Add(prodCode);
            }
            return productCodes;
        }

        /// <summary>
        /// Releases by timestamp and returns the codes released. The user id is not used in the
        /// lookup. Throws for a branch missing from the tree.
        /// </summary>
        public List<int> ReleaseAllLicenses(ATGuid branchId, ATGuid userId, string userTimeStamp)
        {
            var productCodes = new List<int>();
            branchId = GetBranchIdDependingOnEnabledContingent(branchId);
            if (BranchTree.IsBranchMissing(branchId))
            {
                throw new BranchLicenseException(ResX.Ids_LicenseBranchDoesNotExistsException(branchId, IsContingentDisabled(), "ReleaseAllLicenses"));
            }

            IEnumerable<int> productCodesForBranch = BranchTree.GetProductCodes(branchId);
            
            foreach(var prodCode in productCodesForBranch)
            {
                if (BranchTree.UserHasLicense(branchId, prodCode, userTimeStamp))
                {
                    BranchTree.ReleaseLicense(branchId, prodCode, userTimeStamp);
                    productCodes.Add(prodCode);
                }
            }
            return productCodes;
        }

        /// <summary>
        /// The content holds the mapped branch id. The per-user requests carry the branch id passed
        /// in.
        /// </summary>
        public BranchContent GetBranchContent(ATGuid originalBranchId)
        {
            ATGuid branchId = GetBranchIdDependingOnEnabledContingent(originalBranchId);
            if (BranchTree.IsBranchMissing(branchId))
            {
                throw new BranchLicenseException(ResX.Ids_LicenseBranchDoesNotExistsException(branchId, IsContingentDisabled(), "GetBranchContent"));
            }

            var productCodes = BranchTree.GetProductCodes(branchId);
            var userToUserConfigRequest = CreateMapUserIdToUserConfigRequest(branchId, originalBranchId, productCodes);

            return new BranchContent(branchId, userToUserConfigRequest.Values.ToList());
        }

        /// <summary>
        /// Builds one info entry per installed product of each tree branch. In disabled mode the
        /// products are all codes from the package, plus every branch code. Then it adds the
        /// package counts, limited to installed products. With no licenses at all, every branch
        /// code is reported with 0.
        /// </summary>
        public ATLicenseContingentInfo GetContingentInfo(IPendingLicenseRequests pendingLicenseRequests)
        {
            ATLicenseContingentInfo info = new ATLicenseContingentInfo();
            var allBranchIds = GetBranchIds();
            foreach (var branchId in allBranchIds)
            {
                ATGuid finalBranchId = GetBranchIdDependingOnEnabledContingent(branchId);
                IEnumerable<int> productCodes = IsContingentDisabled() ?
                    GetProductCodesFromLicensePackage() :
                    GetProductCodesFromContingent(finalBranchId);
                var installedProductCodes = RemoveNotInstalledProducts(productCodes);
                foreach (int productCode in installedProductCodes)
                {
                    var infoEntry = CreateContingentInfoEntry(finalBranchId, productCode, pendingLicenseRequests);
                    info.AddProduct(finalBranchId, productCode, infoEntry);
                }
            }
            var productCountFromLicensePackage = ExistsLicensePackage() ? GetValidProductCodeToCountFromLicensePackage() : GetBranchProductCodesWithZeroCount();
            var productCountFromValidLicensePackage = RemoveNotInstalledProducts(productCountFromLicensePackage);
            info.ValidProductCountFromLicensePackage = productCountFromValidLicensePackage;

            return info;
        }

        public IEnumerable<ATGuid> GetBranchIds()
        {
            return BranchTree.Keys;
        }

        /// <summary>
        /// Codes from the package are taken as they are, including repeats and non-branch codes.
        /// Branch codes are appended only when absent.
        /// </summary>
        private IEnumerable<int> GetProductCodesFromLicensePackage()
        {
            var branchProductCodes = _productLicenses.Select(productLicense => int.Parse(productLicense.ProductInfo.Code)).ToList();
            ATProductCode.GetBranchCodes().ForEach(branchCode =>
            {
                if (!branchProductCodes.Contains(branchCode))
                {
                    branchProductCodes.Add(branchCode);
                }
            });
            return branchProductCodes;
        }

        private IEnumerable<int> GetProductCodesFromContingent(ATGuid branchId)
        {
            return BranchTree[branchId].Keys;
        }

        private IEnumerable<int> RemoveNotInstalledProducts(IEnumerable<int> productCodes)
        {
            var productCodesToReturn = new List<int>();
            productCodes.ForEach(productCode =>
            {
                if (IsFeatureInstalled(productCode))
                {
                    productCodesToReturn.Add(productCode); 
                }
            });
            return productCodesToReturn;
        }

        /// <summary>
        /// A code listed in _productCodeToInstallationFeature is installed only when ATInstallation
        /// has that feature. Any other code always counts as installed.
        /// </summary>
        public bool IsFeatureInstalled(int productCode)
        {
            ATInstallationFeatures installFeature;
            if (_productCodeToInstallationFeature.TryGetValue(productCode, out installFeature))
            {
                if (ATInstallation.HasFeature(installFeature))
                {
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rest is current minus allocated. The state is reduced whenever current differs from
        /// original. Example: original 5, current 3, 2 allocated gives rest 1 and
        /// ContingentReduced.
        /// </summary>
        private ATLicenseContingentInfoEntry CreateContingentInfoEntry(ATGuid branchId, int productCode, IPendingLicenseRequests pendingLicenseRequests)
        {
            var originalCount = OriginalContingentConfig.GetProductCount(branchId, productCode);
            var currentCount = ContingentConfig.GetProductCount(branchId, productCode);
            var allocatedLicenses = BranchTree.GetAllocatedUserCountForProduct(branchId, productCode);
            var restLicenses = currentCount - allocatedLicenses;
            ATLicenseContingentInfoProductState productState = originalCount == currentCount ?
                    ATLicenseContingentInfoProductState.Valid : ATLicenseContingentInfoProductState.ContingentReduced;
            return new ATLicenseContingentInfoEntry(originalCount, currentCount, restLicenses, pendingLicenseRequests.GetCountPendingRequests(branchId, productCode), BranchTree.GetAllocatedUserCountForProduct(branchId, productCode), productState);
        }

        private bool ExistsLicensePackage()
        {
            return _productLicenses.Any();
        }
        
        /// <summary>
        /// Starts every branch code at 0. It then adds the counts of unexpired licenses that fit
        /// the current server version, including codes outside the branch codes.
        /// </summary>
        internal Dictionary<int, int> GetValidProductCodeToCountFromLicensePackage()
        {
            var productCodeToCount = new Dictionary<int, int>();
            ATProductCode.GetBranchCodes().ForEach(branchCode =>
            {
                productCodeToCount.Add(branchCode, 0);
            });

            foreach (var productLicense in _productLicenses.Where(product => product.IsNotExpired() && product.FitsCurrentServerVersion()))
            {
                var productCode = int.Parse(productLicense.ProductInfo.Code);
                if (productCodeToCount.ContainsKey(productCode))
                {
                    productCodeToCount[productCode] += productLicense.LicenseCount;
                }
                else
                {
                    productCodeToCount.Add(productCode, productLicense.LicenseCount);
                }
            }
            return productCodeToCount;
        }

        private Dictionary<int, int> GetBranchProductCodesWithZeroCount()
        {
            var codeToCount = new Dictionary<int, int>();
            ATProductCode.GetBranchCodes().ForEach(code =>
            {
                codeToCount.Add(code, 0);
            });
            return codeToCount;
        }

        private Dictionary<int, int> RemoveNotInstalledProducts(Dictionary<int, int> productCodeToCount)
        {
            return productCodeToCount.Keys.Where(IsFeatureInstalled).ToDictionary(code => code, code => productCodeToCount[code]);
        }
        
        /// <summary>
        /// getNewProductCount returns the original count, so the equality test compares the
        /// original with itself. A branch is selected when some product's current count is below
        /// its original. The data carries the original counts.
        /// </summary>
        public List<BranchScaleChangedData> GetBranchesWithUnchangedContingentThatWasReducedBecauseOfToLessLicenses(ATLicenseContingent newContingent)
        {
            Func<int, int, int> getNewProductCount = (newProductCount, originalProductCount) => originalProductCount;
            return GetBranchesByComparingProductCount(newContingent, IsEqualProductCountThatWasReduced, getNewProductCount);
        }

        private bool IsEqualProductCountThatWasReduced(int newProductCount, int originalProductCount, int currentProductCount)
        {
            return newProductCount == originalProductCount && currentProductCount < originalProductCount;
        }

        public List<BranchScaleChangedData> GetBranchesWithReducedContingent(ATLicenseContingent newContingent)
        {
            // Counts are min(new, original), and a branch is selected when any of them falls below
            // the original. Example: new 2, original 5 gives 2 and the branch is selected. A
            // product without an original gets 0.
            Func<int, int, int, bool> compareNewCountToOriginalCount = (newProductCount, originalProductCount, notUsedCurrentProductCount) => newProductCount < originalProductCount;
            Func<int, int, int> getNewProductCount = (newProductCount, originalProductCount) => newProductCount > originalProductCount ? originalProductCount : newProductCount;
            return GetBranchesByComparingProductCount(newContingent, compareNewCountToOriginalCount, getNewProductCount);
        }

        public List<BranchScaleChangedData> GetBranchesWithIncreasedContingent(ATLicenseContingent newContingent)
        {
            // Counts are max(new, original), and a branch is selected when any of them exceeds the
            // original. Example: new 7, original 5 gives 7. New 3, original 5 gives 5, which alone
            // does not select the branch.
            Func<int, int, int, bool> compareNewCountToOriginalCount = (newProductCount, originalProductCount, notUsedCurrentProductCount) => newProductCount > originalProductCount;
            Func<int, int, int> getNewProductCount = (newProductCount, originalProductCount) => newProductCount < originalProductCount ? originalProductCount : newProductCount;
            return GetBranchesByComparingProductCount(newContingent, compareNewCountToOriginalCount, getNewProductCount);
        }

        /// <summary>
        /// Branches come from newContingent, oldest first. Every product of a selected branch is
        /// included with its computed count, not only the products that triggered selection.
        /// Branches without products are never returned.
        /// </summary>
        private List<BranchScaleChangedData> GetBranchesByComparingProductCount(ATLicenseContingent newContingent, Func<int, int, int, bool> isProcessProduct, Func<int, int, int> getNewProductCount)
        {
            var result = new List<BranchScaleChangedData>();
            var branchIds = newContingent.GetBranchIdsOrderedByAgeStartingWithOldest();
            foreach (var branchId in branchIds)
            {
                var shouldProcess = false;
                var productCodeToCount = new Dictionary<int, int>();
                var productCodes = newContingent.GetProductCodes(branchId);
                var timeStamp = GetBranchTimeStamp(branchId, productCodes, newContingent);
                foreach (var productCode in productCodes)
                {
                    var newProductCount = newContingent.GetProductCount(branchId, productCode);
                    var originalProductCount = GetOriginalProductCount(branchId, productCode);
                    var currentProductCount = GetCurrentProductCount(branchId, productCode);
                    var resultProductCount = getNewProductCount(newProductCount, originalProductCount);
                    if (isProcessProduct(resultProductCount, originalProductCount, currentProductCount))
                    {
                        shouldProcess = true;
                    }
                    productCodeToCount.Add(productCode, resultProductCount);
                }

                if (productCodeToCount.Count > 0 && shouldProcess)
                {
                    var processDataForBranch = new BranchScaleChangedData(branchId, productCodeToCount, timeStamp);
                    result.Add(processDataForBranch);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 0 for products not in the original, so new products compare against 0.
        /// </summary>
        private int GetOriginalProductCount(ATGuid branchId, int productCode)
        {
            var originalCount = 0;
            if (OriginalContingentConfig.ContainsProduct(branchId, productCode))
            {
                originalCount = OriginalContingentConfig.GetProductCount(branchId, productCode);
            }
            return originalCount;
        }

        private int GetCurrentProductCount(ATGuid branchId, int productCode)
        {
            var currentCount = 0;
            if (ContingentConfig.ContainsProduct(branchId, productCode))
            {
                currentCount = ContingentConfig.GetProductCount(branchId, productCode);
            }
            return currentCount;
        }

        /// <summary>
        /// A branch that already has any of these products in the original keeps its stored
        /// timestamp. Otherwise the timestamp from the new contingent is used. The dictionary
        /// indexer throws if the stored entry is missing.
        /// </summary>
        private string GetBranchTimeStamp(ATGuid branchId, IEnumerable<int> productCodes, ATLicenseContingent newContingent)
        {
            if (productCodes.Any(productCode => OriginalContingentConfig.ContainsProduct(branchId, productCode)))
            {
                return BranchIdToTimeStamp[branchId];
            }
            return newContingent.GetTimeStamp(branchId);
        }
        
        /// <summary>
        /// Holders per branch code, summed over all branches. Codes outside the branch codes are
        /// not counted. Codes nobody holds report 0.
        /// </summary>
        public Dictionary<int, int> GetProductCodeToUsedCount()
        {
            Dictionary<int, int> productCodeToUsedCount = new Dictionary<int, int>();
            ATProductCode.GetBranchCodes().ForEach(branchCode =>
            {
                productCodeToUsedCount.Add(branchCode, 0);
            });
            var branchIds = BranchTree.Keys;
            foreach (var branchId in branchIds)
            {
                var productCodeToUsers = BranchTree[branchId];
                foreach (var code in productCodeToUsers.Keys)
                {
                    if (productCodeToUsedCount.ContainsKey(code))
                    {
                        productCodeToUsedCount[code] += BranchTree[branchId][code].Count;
                    }
                }
            }
            return productCodeToUsedCount;
        }
        
        /// <summary>
        /// Distinct user ids holding the product in any tree branch.
        /// </summary>
        public IEnumerable<ATGuid> GetUserIds(int productCode)
        {
            List<ATGuid> userIds = new List<ATGuid>();
            var branchIds = GetBranchIds();
            foreach (var userIdsFromBranch in branchIds.Select(
                branchId => BranchTree.GetUserIds(branchId, productCode)))
            {
                userIdsFromBranch.ForEach(id =>
                {
                    if (!userIds.Contains(id))
                    {
                        userIds.Add(id);
                    }
                });
            }
            return userIds;
        }

        public IDictionary<ATGuid, List<int>> GetAllUserIdsToProductCodes()
        {
            var userIdsToProductCodes = new Dictionary<ATGuid, List<int>>();
            var branchIds = GetBranchIds();
            foreach (var branchId in branchIds)
            {
                var productCodes = BranchTree.GetProductCodes(branchId);
                foreach (var productCode in productCodes)
                {
                    foreach (var userId in BranchTree.GetUserIds(branchId, productCode))
                    {
                        if (!userIdsToProductCodes.ContainsKey(userId))
                        {
                            userIdsToProductCodes.Add(userId, new List<int>());
                        }

                        if (!userIdsToProductCodes[userId].Contains(productCode))
                        {
                            userIdsToProductCodes[userId].Add(productCode);
                        }
                    }
                }
            }
            return userIdsToProductCodes;
        }

        /// <summary>
        /// Calls GetProductCodes once per tree branch, so it throws in the same cases. A user
        /// holding a product in several branches lists it once.
        /// </summary>
        public IEnumerable<int> GetProductsFromUser(ATGuid userId)
        {
            var products = new List<int>();
            var branchIds = GetBranchIds();
            foreach (var branchId in branchIds)
            {
                GetProductCodes(branchId, userId).ForEach(code =>
                {
                    if (!products.Contains(code))
                    {
                        products.Add(code);
                    }
                });
            }

            return products;
        }

        /// <summary>
        /// The tree receives the branch mapping, so lookups follow the disabled-mode rule as well.
        /// </summary>
        public bool TryGetUserTimeStamp(ATGuid userId, out string timeStamp)
        {
            return BranchTree.TryGetUserTimeStamp(userId, out timeStamp, GetBranchIdDependingOnEnabledContingent);
        }

        public bool IsAnyLicenseAllocated()
        {
            return BranchTree.IsAnyLicenseAllocated();
        }

        public bool IsLicenseAllocated(ATGuid userId, int productCode)
        {
            return BranchTree.IsLicenseAllocated(userId, productCode, GetBranchIdDependingOnEnabledContingent);
        }
    }
}
