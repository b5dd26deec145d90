/*
 * Keeps branch-scoped product licenses for the license server in two stores: the branch license
 * entries, which hold each branch's contingent and allocations, and a queue of pending requests
 * that could not yet be served. Requests move between them as licenses, contingent settings,
 * branches and users change. Mutating methods run under the write lock of one
 * ReaderWriterLockSlim. Most end with the same steps: allocate from the pendings, refresh the
 * groups with license errors, notify the no-lease clients, and tell connected clients
 * asynchronously that licenses changed. Queries take the read lock, and the license-expiry event
 * re-runs Init with the current licenses. Most methods log exceptions and do not rethrow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.License.Backends.Data;
using CALBEREL.Atlas.License.Backends.Data.Dac;
using CALBEREL.Atlas.License.Features;
using CALBEREL.Atlas.License.Managers.Remoting;
using CALBEREL.Atlas.License.LeasedLicense;
using CALBEREL.Atlas.License.ManagerProxies;
using CALBEREL.Atlas.License.Shared.Remoting;
using CALBEREL.Atlas.XML.License;
using CALBEREL.Atlas.License.Extensions;

namespace CALBEREL.Atlas.License.BranchLicenses
{
    /// <summary>
    /// Implements the public license operations and, explicitly, the information and debug
    /// interfaces; all of them share the entries and pendings below.
    /// </summary>
    internal class BranchLicenses : IBranchLicenseInformations, IBranchLicenseDebugInfos
    {
        /// <summary>
        /// Prefix that GetLogSource joins with a method name, giving for example "ATLicenseServer -
        /// BranchLicenses.Init".
        /// </summary>
        private const string LogSource = "ATLicenseServer - BranchLicenses";
        /// <summary>
        /// Guards Licenses, _branchLicenseEntries and _pendingLicenseRequests; every public member
        /// does its work inside this lock, and the expiry handler reaches it through Init.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock;
        private readonly ISingleLicenseNoLeaseClients _noLeaseClients;
        private readonly ILeasedSoftwareAssuranceLicense _softwareAssuranceLicense;
        private readonly ExpiredLicenseController _expiredLicenseController;
        /// <summary>
        /// Not readonly because the ProxyBranchManager property can replace it; the property
        /// creates it lazily on first read.
        /// </summary>
        private IProxyBranchManager _proxyBranchManager;
        private readonly ProxyClientConfigManager _proxyClientConfigManager;
        private readonly ProxyGeneralSettingsManager _proxyGeneralSettingsManager;
        private readonly ProxyUserManager _proxyUserManager;
        /// <summary>
        /// Per-branch contingents, allocations and user timestamps; it is the pool that every
        /// allocation pass draws from.
        /// </summary>
        internal readonly BranchLicenseEntries _branchLicenseEntries;
        /// <summary>
        /// Requests that have not been served yet; each allocation pass takes what it can from
        /// here, and the rest decide which config groups are reported as having license errors.
        /// </summary>
        private readonly PendingLicenseRequests _pendingLicenseRequests;
        /// <summary>
        /// True from construction until the first EnableContingent call ends; the finally block
        /// there clears it even when enabling throws.
        /// </summary>
        private bool _isSystemStart;

        /// <summary>
        /// Branch product licenses from the last Init; the expiry handler feeds a copy of this list
        /// back into Init.
        /// </summary>
        internal List<ILICXmlProductLicense> Licenses { get; private set; }
        internal PendingLicenseRequests PendingLicenseRequests { get { return _pendingLicenseRequests; } }

        /// <summary>
        /// Only builds the local stores and managers and subscribes to the expiry event; no backend
        /// call happens here.
        /// </summary>
        public BranchLicenses(ISingleLicenseNoLeaseClients noLeaseClients, ILeasedSoftwareAssuranceLicense softwareAssuranceLicense)
        {
            _noLeaseClients = noLeaseClients;
            _softwareAssuranceLicense = softwareAssuranceLicense;
            Licenses = new List<ILICXmlProductLicense>();
            _branchLicenseEntries = new BranchLicenseEntries(false);
            _pendingLicenseRequests = new PendingLicenseRequests();
            _proxyClientConfigManager = new ProxyClientConfigManager();
            _proxyGeneralSettingsManager = new ProxyGeneralSettingsManager();
            _proxyUserManager = new ProxyUserManager();
            _expiredLicenseController = new ExpiredLicenseController();
            _expiredLicenseController.OnNextLicenseExpired += _expiredLicenseController_OnNextLicenseExpired;
            _lock = new ReaderWriterLockSlim();
            _isSystemStart = true;
        }

        /// <summary>
        /// Init clears Licenses before it refills the list from its argument, so a ToList copy is
        /// passed; passing Licenses itself would clear the source and leave the entries with no
        /// licenses.
        /// </summary>
        void _expiredLicenseController_OnNextLicenseExpired(object sender, string expiredLicenseInfo)
        {
            LicenseLogService.InstanceEx.INFO(() => string.Format("{0} -> remove licenses", expiredLicenseInfo));
            Init(Licenses.ToList());
        }

        /// <summary>
        /// Created on first read if nothing was assigned; the setter lets callers supply another
        /// implementation.
        /// </summary>
        internal IProxyBranchManager ProxyBranchManager { get { return _proxyBranchManager ?? (_proxyBranchManager = new ProxyBranchManager()); } set { _proxyBranchManager = value; } }

        /// <summary>
        /// Rebuilds the entries from a new product list while keeping every user's claim: current
        /// allocations are queued as pendings first and are then re-allocated against the new
        /// licenses.
        /// </summary>
        public void Init(List<ILICXmlProductLicense> products)
        {
            _lock.ProcessInWriteLock(() =>
            {
                try
                {
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("Init"), () => "START");
                    // Each branch's allocated requests must be copied into the pendings before
                    // _branchLicenseEntries.Init replaces the entries; otherwise those users would
                    // lose their licenses without a pending request.
                    IEnumerable<ATGuid> branchIds = _branchLicenseEntries.GetBranchIds();
                    foreach (ATGuid branchId in branchIds)
                    {
                        BranchContent branchContent = _branchLicenseEntries.GetBranchContent(branchId);
                        _pendingLicenseRequests.AddRequests(branchContent.Allocated.ToList());
                    }
                    
                    Licenses.Clear();
                    // Keeps only products whose code parses as an int and is a branch code; a
                    // non-numeric code makes Int32.Parse throw, which reaches the catch after
                    // Licenses has already been cleared.
                    Licenses.AddRange(products.Where(product => ATProductCode.IsBranch(Int32.Parse(product.ProductInfo.Code))));
                    _branchLicenseEntries.Init(Licenses);

                    // When software assurance has expired, the entries are rebuilt but nothing is
                    // allocated: requests stay pending, clients are not notified and the expiry
                    // controller is not re-armed.
                    if (_softwareAssuranceLicense.IsSoftwareAssuranceExpired())
                    {
                        LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("Init"),
                            () => "Initialization canceled. Softwareassurance is expired.");
                        return;
                    }
                    // Serves as many pendings as the new licenses allow; the served requests are
                    // taken out of the pendings, and both outcomes go to the no-lease clients.
                    AllocateLicenseResult result = _branchLicenseEntries.AllocateLicensesAndRemoveFromPendings(_pendingLicenseRequests);
                    _noLeaseClients.Notify(result.Allocated, result.NotAllocated);
                    _pendingLicenseRequests.RefreshCacheGroupsWithLicenseErrors();
                    // Re-arms expiry tracking with the licenses just loaded, so the next expiry
                    // triggers Init again.
                    _expiredLicenseController.Init(Licenses);
                    _proxyClientConfigManager.NotifyAllClientsThatLicensesChangedAsync();
                }
                catch (Exception ex)
                {
                    LicenseLogService.InstanceEx.LOG_ERROR(GetLogSource("Init"), ex);
                }
                finally { LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("Init"), () => "FINISHED"); }
            }, false);
        }

        /// <summary>
        /// Returns a clone of the original contingent configuration while the contingent is
        /// enabled, and an empty ATLicenseContingent while it is disabled; the cast is needed
        /// because the read lock runs with type argument object.
        /// </summary>
        public IATLicenseContingent GetCurrent()
        {
            return (IATLicenseContingent)_lock.ProcessInReadLock<object>(() =>
            {
                if (!_branchLicenseEntries.IsContingentDisabled())
                {
                    return _branchLicenseEntries.OriginalContingentConfig.Clone();
                }
                return new ATLicenseContingent();
            });
        }

        public bool IsEnabledContingent
        {
            get { return _lock.ProcessInReadLock(() => !_branchLicenseEntries.IsContingentDisabled()); }
        }

        /// <summary>
        /// Drops all allocations and pendings. Clients learn of every allocation as released, and
        /// the now empty contingent is persisted if the contingent is enabled.
        /// </summary>
        public void Reset()
        {
            _lock.ProcessInWriteLock(() =>
            {
                try
                {
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("Reset"), () => "START");
                    IEnumerable<ATGuid> branchIds = _branchLicenseEntries.GetBranchIds();
                    // Select is lazy, so GetBranchContent runs again for each enumeration; both
                    // the log and the loop enumerate it before Reset clears the entries, so both
                    // see the same data.
                    IEnumerable<BranchContent> branchContents = branchIds.Select(branchId => _branchLicenseEntries.GetBranchContent(branchId));
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("Reset"), () => BranchLicensesLogMessages.GetContentOfBranches(branchContents));
                    foreach (BranchContent branchContent in branchContents)
                    {
                        // The allocations go in the third argument, which ProcessLicenseRequests
                        // also uses for released requests; nothing is reported as allocated or not
                        // allocated.
                        _noLeaseClients.Notify(null, null, branchContent.Allocated);
                    }
                    _branchLicenseEntries.Reset();
                    _pendingLicenseRequests.Reset();
                    SaveContingentInDb();
                    _proxyClientConfigManager.NotifyAllClientsThatLicensesChangedAsync();
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("Reset"), () => "FINISHED");
                }
                catch (Exception ex)
                {
                    LicenseLogService.InstanceEx.LOG_ERROR(GetLogSource("Reset"), ex);
                }
            }, false);
        }

        /// <summary>
        /// Has three paths. On the first call after start while the contingent is disabled, it
        /// enables the contingent from the backend-assigned values and then applies the new config
        /// as an update. While disabled later, it enables directly. While enabled, it updates.
        /// </summary>
        public void EnableContingent(ATLicenseContingent newContingentConfig)
        {
            try
            {
                _lock.ProcessInWriteLock(() =>
                {
                    Func<string> CreateLogSource = () => GetLogSource("EnableContingent");
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => BranchLicensesLogMessages.GetContingentContent(newContingentConfig));
                    
                    try
                    {
                        // Enabling with what the backend recorded as assigned first lets the
                        // following update see which branches the new config reduces or increases,
                        // instead of treating every branch as new.
                        if (IsSystemStart())
                        {
                            ATLicenseContingent contingentFromBackend = ProxyBranchManager.GetAssignedContingent(newContingentConfig.GetBranchIds());
                            DoEnableContingent(contingentFromBackend);
                            UpdateContingent(newContingentConfig);
                        }
                        else if (_branchLicenseEntries.IsContingentDisabled())
                        {
                            DoEnableContingent(newContingentConfig);
                        }
                        else
                        {
                            UpdateContingent(newContingentConfig);
                        }
                    }
                    finally
                    {

                        // Runs even if enabling throws, so the start path is tried only once; any
                        // exception then reaches the outer catch and is logged.
                        _isSystemStart = false;
                        SaveContingentInDb();
                    }
                }, false);
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(GetLogSource("EnableContingent"), ex);
            }
        }

        /// <summary>
        /// True only for an enable that comes before any other enable since construction and finds
        /// the contingent disabled.
        /// </summary>
        private bool IsSystemStart()
        {
            return _isSystemStart && _branchLicenseEntries.IsContingentDisabled();
        }

        /// <summary>
        /// While disabled, users may hold licenses from the undivided pool. Their requests are
        /// rebuilt before EnableContingent changes the entries, because CreateAllocateRequests
        /// reads user timestamps from them. They are queued as pendings and re-allocated under the
        /// contingent.
        /// </summary>
        private void DoEnableContingent(ATLicenseContingent newContingentConfig)
        {
            LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("EnableContingent"),
                () => "Contingent is currently disabled => do enable contingent - START");
            
            bool isAnyLicenseAllocated = _branchLicenseEntries.IsAnyLicenseAllocated();
            if (isAnyLicenseAllocated)
            {
                List<ATGuid> branchIds = newContingentConfig.GetBranchIds();
                List<ATLicenseUserConfigRequestData> allocateRequests = CreateAllocateRequests(branchIds);
                _pendingLicenseRequests.AddRequests(allocateRequests);
            }
            
            _branchLicenseEntries.EnableContingent(newContingentConfig);
            // Persists the enabled state asynchronously; it is written even if nothing was
            // allocated.
            _proxyGeneralSettingsManager.WriteEnableContingentStateToDbAsync(true);
            
            // If nothing was allocated, no requests were added above, so the allocation pass is
            // skipped.
            if (isAnyLicenseAllocated)
            {
                AllocateLicenseResult result = _branchLicenseEntries.AllocateLicensesAndRemoveFromPendings(_pendingLicenseRequests);
                _pendingLicenseRequests.RefreshCacheGroupsWithLicenseErrors();
                _noLeaseClients.Notify(result.Allocated, result.NotAllocated);
            }
            LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("EnableContingent"),
                () => "Contingent is currently disabled => do enable contingent - FINISHED");
        }

        /// <summary>
        /// For each branch and each of its users, it builds a request only if the user has a
        /// timestamp in the entries or in the pendings; users without one are skipped. The codes
        /// are the branch codes that are installed and required by a feature activated in that
        /// branch, so the list can be empty.
        /// </summary>
        private List<ATLicenseUserConfigRequestData> CreateAllocateRequests(IEnumerable<ATGuid> branchIds)
        {
            var requests = new List<ATLicenseUserConfigRequestData>();
            foreach (ATGuid branchId in branchIds)
            {
                IEnumerable<ATGuid> userIds = _proxyUserManager.GetUserIdsByBranchId(branchId);
                foreach (ATGuid userId in userIds)
                {
                    string timeStamp;
                    if (_branchLicenseEntries.TryGetUserTimeStamp(userId, out timeStamp)
                        || _pendingLicenseRequests.TryGetUserTimeStamp(userId, out timeStamp))
                    {
                        // IsFeatureActivatedInTheBranch runs for every user and every branch code,
                        // and each run asks the branch manager for the activated features again.
                        List<int> codes = ATProductCode.GetBranchCodes()
                            .Where(c => _branchLicenseEntries.IsFeatureInstalled(c) && IsFeatureActivatedInTheBranch(branchId, c))
                            .ToList();
                        var req = new ATLicenseUserConfigRequestData(codes, branchId, userId, timeStamp);
                        requests.Add(req);
                    }
                }
            }
            return requests;
        }

        /// <summary>
        /// True when any feature activated in the branch requires a product with this code. For
        /// example, if an activated feature needs codes 10 and 20, a productCode of 20 returns true
        /// and a productCode of 30 returns false.
        /// </summary>
        private bool IsFeatureActivatedInTheBranch(ATGuid branchId, int productCode)
        {
            List<ATFeature> activatedFeatures = _proxyBranchManager.GetActivatedFeatures(branchId);
            Dictionary<ATFeature, List<ATProductCode>> requiredProducts = FeatureServices.GetRequiredProducts(activatedFeatures);
            foreach (KeyValuePair<ATFeature, List<ATProductCode>> keyValuePair in requiredProducts)
            {
                if (keyValuePair.Value.Where(a_code => a_code.Code == productCode).Count() > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reductions are applied first, so the licenses they free are back in the pool before any
        /// branch grows. The growing branches, both the increased ones and the unchanged ones that
        /// had been cut for lack of licenses, are then served oldest timestamp first.
        /// </summary>
        private void UpdateContingent(ATLicenseContingent newContingentConfig)
        {
            LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("EnableContingent"),
                () => "Contingent is currently enabled => do update contingent - START");
            
            List<BranchScaleChangedData> branchesWithReducedContingent =
                _branchLicenseEntries.GetBranchesWithReducedContingent(newContingentConfig);
            foreach (BranchScaleChangedData data in branchesWithReducedContingent)
            {
                // Each reduced branch may push requests into the pendings and runs its own
                // allocation pass.
                DoUpdateBranch(data.BranchId, data.ProductCodeToCount, data.TimeStamp);
            }
            
            List<BranchScaleChangedData> branchesWithIncreasedContingent =
                _branchLicenseEntries.GetBranchesWithIncreasedContingent(newContingentConfig);
            List<BranchScaleChangedData> branchesWithUnchangedOriginalContingent =
                _branchLicenseEntries.GetBranchesWithUnchangedContingentThatWasReducedBecauseOfToLessLicenses(newContingentConfig);
            IEnumerable<BranchScaleChangedData> allBranchesThatCanIncreaseContingent =
                SortByBranchAge(branchesWithIncreasedContingent, branchesWithUnchangedOriginalContingent);
            foreach (BranchScaleChangedData data in allBranchesThatCanIncreaseContingent)
            {
                DoUpdateBranch(data.BranchId, data.ProductCodeToCount, data.TimeStamp);
            }
            LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("EnableContingent"),
                () => "Contingent is currently enabled => do update contingent - FINISHED");
        }

        /// <summary>
        /// Merges both lists; an unchanged branch is dropped if the increased list already has its
        /// BranchId. The result is ordered by the TimeStamp string. For example, increased [B1 at
        /// t2] and unchanged [B1, B2 at t1] give B2 and then B1. The ordering is applied lazily
        /// when the caller enumerates.
        /// </summary>
        internal IEnumerable<BranchScaleChangedData> SortByBranchAge(IEnumerable<BranchScaleChangedData> branchesWithIncreasedContingent,
            IEnumerable<BranchScaleChangedData> branchesWithUnchangedOriginalContingent)
        {
            var branchesToSort = new List<BranchScaleChangedData>();
            branchesToSort.AddRange(branchesWithIncreasedContingent);
            IEnumerable<BranchScaleChangedData> branchesThatOwnsUsersWithPendingsAndNotOwnsFreeLicenses = branchesWithUnchangedOriginalContingent.Where(
                branchUnchangedOriginalContingent => branchesToSort.Count(b => b.BranchId == branchUnchangedOriginalContingent.BranchId) == 0);
            branchesToSort.AddRange(branchesThatOwnsUsersWithPendingsAndNotOwnsFreeLicenses);
            return from data in branchesToSort
                   orderby data.TimeStamp
                   select data;
        }

        /// <summary>
        /// Does nothing further unless the branch scale changed. Otherwise the requests that lost
        /// their license join the pendings, and one allocation pass runs over all pendings, not
        /// only this branch's. Clients of this branch alone are then told that licenses changed.
        /// </summary>
        private void DoUpdateBranch(ATGuid branchId, Dictionary<int, int> contingent, string branchTimeStamp)
        {
            UpdateBranchResult result = _branchLicenseEntries.UpdateBranch(branchId, contingent, branchTimeStamp);
            if (result.BranchScaleWasChanged)
            {
                _pendingLicenseRequests.AddRequests(result.NotAllocated);
                AllocateLicenseResult allocateResult = _branchLicenseEntries.AllocateLicensesAndRemoveFromPendings(_pendingLicenseRequests);
                _pendingLicenseRequests.RefreshCacheGroupsWithLicenseErrors();
                _noLeaseClients.Notify(allocateResult.Allocated, allocateResult.NotAllocated);
                _proxyClientConfigManager.NotifyClientsThatLicensesChangedByBranchIdAsync(branchId);
            }
        }

        /// <summary>
        /// Public entry for a single branch: it applies the change under the write lock and then
        /// persists the contingent counts.
        /// </summary>
        public void UpdateBranch(ATGuid branchId, Dictionary<int, int> contingent, string branchTimeStamp)
        {
            try
            {
                _lock.ProcessInWriteLock(() =>
                {
                    DoUpdateBranch(branchId, contingent, branchTimeStamp);
                    SaveContingentInDb();
                }, false);
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(GetLogSource("UpdateBranch"), ex);
            }
        }

        /// <summary>
        /// Skipped while the contingent is disabled. Otherwise it sends, per branch and product,
        /// the assigned and configured counts derived from the current contingent info, which
        /// includes the pendings.
        /// </summary>
        private void SaveContingentInDb()
        {
            if (_branchLicenseEntries.IsContingentDisabled())
            {
                return;
            }
            
            ATLicenseContingentInfo contingentInfo = _branchLicenseEntries.GetContingentInfo(_pendingLicenseRequests);
            Dictionary<ATGuid, Dictionary<int, int>> assignedContingent = GetAssigned(contingentInfo);
            Dictionary<ATGuid, Dictionary<int, int>> configuredContingent = GetConfigured(contingentInfo);
            ProxyBranchManager.UpdateLicenseCountAsync(assignedContingent, configuredContingent);
        }

        private Dictionary<ATGuid, Dictionary<int, int>> GetAssigned(ATLicenseContingentInfo contingentInfo)
        {
            // Assigned means in use: for example, RealLicenseCount 5 and FreeLicenseCount 2 give
            // 3.
            Func<ATLicenseContingentInfoEntry, int> getProductCount = entry => entry.RealLicenseCount - entry.FreeLicenseCount;
            return GetContingentData(contingentInfo, getProductCount);
        }

        private Dictionary<ATGuid, Dictionary<int, int>> GetConfigured(ATLicenseContingentInfo contingentInfo)
        {
            return GetContingentData(contingentInfo,
                    entry => entry.ConfiguredLicenseCount);
        }

        /// <summary>
        /// Builds a map from branch to product code to the count that the selector returns;
        /// Dictionary.Add throws if the contingent info yields the same branch or code twice.
        /// </summary>
        private Dictionary<ATGuid, Dictionary<int, int>> GetContingentData(ATLicenseContingentInfo contingentInfo,
            Func<ATLicenseContingentInfoEntry, int> getProductCount)
        {
            var result = new Dictionary<ATGuid, Dictionary<int, int>>();
            IEnumerable<ATGuid> branchIdsFromContingentInfo = contingentInfo.GetBranchIds();
            
            foreach (ATGuid branchId in branchIdsFromContingentInfo)
            {
                result.Add(branchId, new Dictionary<int, int>());
                IEnumerable<int> productCodes = contingentInfo.GetProductCodes(branchId);
                foreach (int productCode in productCodes)
                {
                    ATLicenseContingentInfoEntry entry = contingentInfo.GetContingentInfoEntry(branchId, productCode);
                    result[branchId].Add(productCode, getProductCount.Invoke(entry));
                }
            }
            return result;
        }

        /// <summary>
        /// Does nothing if the contingent is already disabled. Otherwise it turns the per-branch
        /// contingent into one undivided pool and re-allocates every current holder against it.
        /// </summary>
        public void DisableContingent()
        {
            _lock.ProcessInWriteLock(() =>
            {
                try
                {
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("DisableContingent"), () => "START");
                    if (_branchLicenseEntries.IsContingentDisabled())
                    {
                        LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("DisableContingent - Contingent is disabled"), () => "FINISHED");
                        return;
                    }
                    // Allocations have to be captured before InitWithDisabledContingent rebuilds
                    // the entries; afterwards they are queued as pendings so that the allocation
                    // pass can serve them again.
                    IEnumerable<ATGuid> branchIds = _branchLicenseEntries.GetBranchIds();
                    var branchContents = new List<BranchContent>();
                    foreach (ATGuid branchId in branchIds)
                    {
                        branchContents.Add(_branchLicenseEntries.GetBranchContent(branchId));
                    }

                    _branchLicenseEntries.InitWithDisabledContingent();
                    branchContents.ForEach(branchContent =>
                    {
                        _pendingLicenseRequests.AddRequests(branchContent.Allocated);
                    });

                    AllocateLicenseResult result = _branchLicenseEntries.AllocateLicensesAndRemoveFromPendings(_pendingLicenseRequests);
                    _noLeaseClients.Notify(result.Allocated, result.NotAllocated);

                    // Allocated and not-allocated requests are both passed, so clients of every
                    // affected branch are told about the change.
                    _proxyClientConfigManager.NotifyClientsThatLicensesChangedByBranchIdAsync(new List<List<ATLicenseUserConfigRequestData>>
                    { result.Allocated.ToList(), result.NotAllocated.ToList()});
                    _proxyGeneralSettingsManager.WriteEnableContingentStateToDbAsync(false);
                    _pendingLicenseRequests.RefreshCacheGroupsWithLicenseErrors();
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("DisableContingent"), () => "FINISHED");
                }
                catch (Exception ex)
                {
                    LicenseLogService.InstanceEx.LOG_ERROR(GetLogSource("DisableContingent"), ex);
                }
            }, false);
        }

        /// <summary>
        /// Registers a branch with its contingent and timestamp and persists the counts; no
        /// allocation pass runs here.
        /// </summary>
        public void AddBranch(ATGuid branchId, Dictionary<int, int> contingent, string branchTimestamp)
        {
            _lock.ProcessInWriteLock(() =>
            {
                try
                {
                    Func<string> CreateLogSource = () => GetLogSource("AddBranch");
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () =>
                        "START\n\r" + BranchLicensesLogMessages.GetContingentContent(branchId, contingent, branchTimestamp));
                    
                    _branchLicenseEntries.AddBranch(branchId, contingent, branchTimestamp);
                    SaveContingentInDb();

                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => String.Format("FINISHED - Branch: '{0}'", branchId));
                }
                catch (Exception ex)
                {
                    string msg = String.Format("BranchId: '{0}' - Exception: {1}", branchId, ex);
                    LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, GetLogSource("AddBranch"), msg);
                }
            }, false);
        }

        /// <summary>
        /// Drops the branch's pendings before its entries, so no request for a removed branch stays
        /// queued; clients are not notified.
        /// </summary>
        public void RemoveBranch(ATGuid branchId)
        {
            _lock.ProcessInWriteLock(() =>
            {
                try
                {
                    Func<string> CreateLogSource = () => GetLogSource("RemoveBranch");
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => String.Format("START Branch: '{0}'", branchId));

                    _pendingLicenseRequests.RemoveBranch(branchId);
                    _branchLicenseEntries.RemoveBranch(branchId);
                    SaveContingentInDb();
                    
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => String.Format("FINISHED - Branch: '{0}'", branchId));
                }
                catch (Exception ex)
                {
                    string msg = String.Format("BranchId: '{0}' - Exception: {1}", branchId, ex);
                    LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, GetLogSource("RemoveBranch"), msg);
                }
            }, false);
        }

        /// <summary>
        /// Returns an empty ATLicenseContingentInfo if building it throws; the error is only
        /// logged.
        /// </summary>
        public ATLicenseContingentInfo GetContingentInfo()
        {
            return _lock.ProcessInReadLock(() =>
            {
                var contingentInfo = new ATLicenseContingentInfo();
                try
                {
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("GetContingentInfo"), () => "START");
                    contingentInfo = _branchLicenseEntries.GetContingentInfo(_pendingLicenseRequests);
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("GetContingentInfo"), () => "FINISHED");
                }
                catch (Exception ex)
                {
                    LicenseLogService.InstanceEx.LOG_ERROR(GetLogSource("GetContingentInfo"), ex);
                }
                return contingentInfo;
            });
        }

        /// <summary>
        /// Releases run first so the freed licenses can serve allocations in the same pass.
        /// Released requests are also removed from the pendings, and new allocate requests join
        /// them, so older pendings compete with the new ones.
        /// </summary>
        public void ProcessLicenseRequests(List<ATLicenseUserConfigRequestData> allocateRequests, List<ATLicenseUserConfigRequestData> releaseRequests)
        {
            _lock.ProcessInWriteLock(() =>
            {
                Func<string> CreateLogSource = () => GetLogSource("ProcessLicenseRequests");
                try
                {
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => "START");
                    LicenseLogService.LogProcessLicenseRequests(CreateLogSource, allocateRequests, releaseRequests);
                    _branchLicenseEntries.ReleaseLicenses(releaseRequests);
                    _pendingLicenseRequests.Remove(releaseRequests);
                    _pendingLicenseRequests.AddRequests(allocateRequests);
                    // With expired software assurance, the new requests just wait as pendings;
                    // only the error groups are refreshed and nobody is notified.
                    if (_softwareAssuranceLicense.IsSoftwareAssuranceExpired())
                    {
                        _pendingLicenseRequests.RefreshCacheGroupsWithLicenseErrors();
                        LicenseLogService.LOG_DEBUGHIGH(CreateLogSource,
                            () => "ProcessLicenseRequests - Requests added to pending changes but not allocated. Softwareassurance is expired.");
                        return;
                    }
                    AllocateLicenseResult result = _branchLicenseEntries.AllocateLicensesAndRemoveFromPendings(_pendingLicenseRequests);
                    _pendingLicenseRequests.RefreshCacheGroupsWithLicenseErrors();
                    LicenseLogService.LogAllocateLicenseResult(CreateLogSource, result);
                    _noLeaseClients.Notify(result.Allocated, result.NotAllocated, releaseRequests);
                    _proxyClientConfigManager.NotifyClientsThatLicensesChangedAsync(new List<List<ATLicenseUserConfigRequestData>>
                    { allocateRequests.ToList(), releaseRequests.ToList()});
                }
                catch (Exception ex)
                {
                    LicenseLogService.InstanceEx.LOG_ERROR(CreateLogSource(), ex);
                }
                finally
                {
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => "FINISHED");
                }
            }, false);
        }

        /// <summary>
        /// Frees everything the user holds in a branch, allocated or still pending, as one release
        /// request, and then lets other pending users take the freed licenses. If the release step
        /// fails, it logs and returns without notifying anyone.
        /// </summary>
        public void ReleaseAllLicenses(ATGuid branchId, ATGuid userId, string userTimestamp)
        {
            _lock.ProcessInWriteLock(() =>
            {
                try
                {
                    Func<string> CreateLogSource = () => GetLogSource("ReleaseAllLicenses");
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () =>
                        String.Format("START - Branch: '{0}' User: '{1}' TimeStamp: {2}", branchId, userId, userTimestamp));
                    
                    var releasedProducts = new List<int>();
                    try
                    {
                        releasedProducts = _branchLicenseEntries.ReleaseAllLicenses(branchId, userId, userTimestamp);
                        List<int> pendingProducts = _pendingLicenseRequests.GetProductsFromUser(branchId, userId);
                        // Merges without duplicates: for example, released [1, 2] and pending [2,
                        // 3] give [1, 2, 3].
                        pendingProducts.ForEach(p =>
                        {
                            if (!releasedProducts.Contains(p))
                            {
                                releasedProducts.Add(p);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        LicenseLogService.InstanceEx.LOG_ERROR(GetLogSource("ReleaseAllLicenses"), ex);
                        return;
                    }

                    List<ATLicenseUserConfigRequestData> releaseRequest = CreateReleaseRequest(releasedProducts, branchId, userId, userTimestamp);
                    // Removing the release request from the pendings clears the user's own waiting
                    // requests before the pass, so the user does not take back the licenses just
                    // freed.
                    _pendingLicenseRequests.Remove(releaseRequest);
                    AllocateLicenseResult result = _branchLicenseEntries.AllocateLicensesAndRemoveFromPendings(_pendingLicenseRequests);
                    _noLeaseClients.Notify(result.Allocated, result.NotAllocated, releaseRequest);
                    _pendingLicenseRequests.RefreshCacheGroupsWithLicenseErrors();
                    _proxyClientConfigManager.NotifyClientsThatLicensesChangedByBranchIdAsync(new List<List<ATLicenseUserConfigRequestData>>
                    { releaseRequest.ToList() });
                    LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("ReleaseAllLicenses"),
                        () => String.Format("FINISHED - Branch: '{0}' User: '{1}' TimeStamp: {2}", branchId, userId, userTimestamp));
                }
                catch (Exception ex)
                {
                    string msg = String.Format("BranchId: '{0}' UserId: '{1}' TimeStamp: '{2}' - Exception: {3}", branchId, userId, userTimestamp, ex);
                    LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, GetLogSource("ReleaseAllLicenses"), msg);
                }
            }, false);
        }

        /// <summary>
        /// Wraps all codes into one request for the user, branch and timestamp.
        /// </summary>
        private List<ATLicenseUserConfigRequestData> CreateReleaseRequest(List<int> productCodes, ATGuid branchId, ATGuid userId, string userTimeStamp)
        {
            return new List<ATLicenseUserConfigRequestData>(new[] {new ATLicenseUserConfigRequestData(productCodes, branchId, userId, userTimeStamp)});
        }

        /// <summary>
        /// Returns an empty list if the lookup throws; the error is only logged.
        /// </summary>
        public List<int> GetProductCodes(ATGuid branchId, ATGuid userId)
        {
            return _lock.ProcessInReadLock(() =>
            {
                var result = new List<int>();
                try
                {
                    Func<string> CreateLogSource = () => GetLogSource("GetProductCodes");
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => String.Format("START Branch: '{0}' User: '{1}'", branchId, userId));
                    result = _branchLicenseEntries.GetProductCodes(branchId, userId);
                    LicenseLogService.LOG_DEBUGHIGH(CreateLogSource, () => string.Format("FINISHED Branch: '{0}' User: '{1}'", branchId, userId));
                }
                catch (Exception ex)
                {
                    string msg = String.Format("BranchId: '{0}' UserId: '{1}' - Exception: {2}", branchId, userId, ex);
                    LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, GetLogSource("GetProductCodes"), msg);
                }
                return result;
            });
        }

        /// <summary>
        /// Each product the user still has pending is reported as Problem; for example, pending [7]
        /// gives {7: Problem}. The map is empty if nothing is pending or the lookup fails.
        /// </summary>
        public Dictionary<int, ATLicenseContingentInfoProductState> GetLicenseProblemsFromUser(
            ATGuid originalBranchId, ATGuid userId)
        {
            return _lock.ProcessInReadLock(() =>
            {
                LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("GetUserWithLicenseProblems"), () => String.Format("START Branch: '{0}' UserId: '{1}'", originalBranchId, userId));
                var result = new Dictionary<int, ATLicenseContingentInfoProductState>();
                try
                {
                    List<int> problems = _pendingLicenseRequests.GetProductsFromUser(originalBranchId, userId);
                    result = problems.ToDictionary(productCode => productCode, productCode => ATLicenseContingentInfoProductState.Problem);
                }
                catch (Exception ex)
                {
                    string msg = String.Format("BranchId: '{0}' UserId: '{1}' - Exception: {2}", originalBranchId, userId, ex);
                    LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, GetLogSource("GetUserWithLicenseProblems"), msg);
                }
                LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("GetUserWithLicenseProblems"), () => String.Format("FINISHED Branch: '{0}' UserId: '{1}'", originalBranchId, userId));
                return result;
            });
        }

        /// <summary>
        /// Reads the group ids cached by the last RefreshCacheGroupsWithLicenseErrors call.
        /// </summary>
        public List<ATGuid> GetConfigGroupIdsWithLicenseErrors()
        {
            return _lock.ProcessInReadLock(() =>
            {
                LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("GetBranchesWithLicenseErrors"), () => "START");
                List<ATGuid> groups = _pendingLicenseRequests.GetConfigGroupIdsWithLicenseErrors();
                LicenseLogService.LOG_DEBUGHIGH(() => GetLogSource("GetBranchesWithLicenseErrors"), () =>
                {
                    var msg = new StringBuilder("FINISHED");
                    msg.AppendLine();
                    msg.AppendFormat("Groups ('{0}') with licenseErrors", groups.Count);
                    msg.AppendLine();
                    groups.ForEach(g =>
                    {
                        msg.AppendFormat("-> '{0}'", g);
                        msg.AppendLine();
                    });
                    return msg.ToString();
                });
                return groups;
            });
        }

        /// <summary>
        /// Joins the class log prefix and the method name with a dot.
        /// </summary>
        private static string GetLogSource(string procedure)
        {
            return string.Format("{0}.{1}", LogSource, procedure);
        }

        /// <summary>
        /// Closes the expired license controller; the lock and the stores are left as they are.
        /// </summary>
        public void Close()
        {
            _expiredLicenseController.Close();
        }

        #region IBranchLicenseInformations
        /// <summary>
        /// Each member of IBranchLicenseInformations forwards to the entries under the read lock.
        /// </summary>
        Dictionary<int, int> IBranchLicenseInformations.GetProductCodeToUsedCount()
        {
            return _lock.ProcessInReadLock(() =>
            {
                return _branchLicenseEntries.GetProductCodeToUsedCount();
            });
        }

        IEnumerable<ATGuid> IBranchLicenseInformations.GetUserIds(int productCode)
        {
            return _lock.ProcessInReadLock(() =>
            {
                return _branchLicenseEntries.GetUserIds(productCode);
            });
        }

        IDictionary<ATGuid, List<int>> IBranchLicenseInformations.GetAllUserIdsToProductCodes()
        {
            return _lock.ProcessInReadLock(() =>
            {
                return _branchLicenseEntries.GetAllUserIdsToProductCodes();
            });
        }

        /// <summary>
        /// Finds the users in any branch that match the owner text and lists each user's allocated
        /// product codes without duplicates; a matching user with no products gets an empty list.
        /// </summary>
        Dictionary<ATGuid, List<int>> IBranchLicenseInformations.GetProductsFromUser(string licenseOwnerToSearch)
        {
            return _lock.ProcessInReadLock(() =>
            {
                IEnumerable<ATGuid> branchIds = ProxyBranchManager.GetAllBranchIds();
                IEnumerable<ATGuid> userIds = _proxyUserManager.FindUserIds(branchIds, licenseOwnerToSearch);
                var result = new Dictionary<ATGuid, List<int>>();
                foreach (ATGuid userId in userIds)
                {
                    result.Add(userId, new List<int>());
                    IEnumerable<int> products = _branchLicenseEntries.GetProductsFromUser(userId);
                    foreach (int productCode in products)
                    {
                        if (!result[userId].Contains(productCode))
                        {
                            result[userId].Add(productCode);
                        }
                    }
                }
                return result;
            });
        }

        bool IBranchLicenseInformations.IsLicenseAllocated(ATGuid userId, int productCode)
        {
            return _lock.ProcessInReadLock(() =>
            {
                return _branchLicenseEntries.IsLicenseAllocated(userId, productCode);
            });
        }
        #endregion

        #region IBranchLicenseDebugInfos

        /// <summary>
        /// Returns a deep copy, so the caller can inspect the pendings after the read lock is
        /// released.
        /// </summary>
        Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> IBranchLicenseDebugInfos.GetPendingLicenseRequests()
        {
            return _lock.ProcessInReadLock(() =>
            {
                return _pendingLicenseRequests.CreateDeepCopyFromContent();
            });
        }

        /// <summary>
        /// The branch tree is deep-copied for the same reason as the pendings above.
        /// </summary>
        Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> IBranchLicenseDebugInfos.GetBranchTree()
        {
            return _lock.ProcessInReadLock(() =>
            {
                return _branchLicenseEntries.BranchTree.CreateDeepCopy();
            });
        }

        #endregion


    }
}
