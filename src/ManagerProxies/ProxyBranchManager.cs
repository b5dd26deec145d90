/*
 * Gives the license code access to branch data: it sends assigned and configured license counts to
 * the branch manager in the background, collects each branch's assigned counts per product into an
 * ATLicenseContingent, lists branch ids, and derives activated features from a branch's
 * configuration groups. The branch manager is the object registered under the user manager name,
 * and the contingent read goes through the container manager. Background updates are dropped while
 * the module is not started; GetAssignedContingent and GetAllBranchIds throw
 * InvalidOperationException when a lookup returns null.
 */
using CALBEREL.Atlas.Container;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.User;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.License.ManagerProxies
{
    internal sealed class ProxyBranchManager : ProxyBase<IATBranchManager>, IProxyBranchManager
    {
        public ProxyBranchManager()
            : base(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager)
        {}

        /// <summary>
        /// The dictionaries are passed by reference into the queued task, so changes made to them
        /// before it runs are what gets sent.
        /// </summary>
        public void UpdateLicenseCountAsync(Dictionary<ATGuid, Dictionary<int, int>> assigned, Dictionary<ATGuid, Dictionary<int, int>> configured)
        {
            if (IsModuleNotStarted())
                return;

            Tuple<Dictionary<ATGuid, Dictionary<int, int>>, Dictionary<ATGuid, Dictionary<int, int>>> dataToBeUsedInAction = new Tuple<Dictionary<ATGuid, Dictionary<int, int>>, Dictionary<ATGuid, Dictionary<int, int>>>(assigned, configured);

            ExecuteAsync(dataToBeUsedInAction);
        }

        protected override void ExecuteProc(object data)
        {
            Tuple<Dictionary<ATGuid, Dictionary<int, int>>, Dictionary<ATGuid, Dictionary<int, int>>> argument = data as Tuple<Dictionary<ATGuid, Dictionary<int, int>>, Dictionary<ATGuid, Dictionary<int, int>>>;
            // Anything other than the expected tuple is ignored.
            if (argument == null)
                return;

            Dictionary<ATGuid, Dictionary<int, int>> assigned = argument.Item1;
            Dictionary<ATGuid, Dictionary<int, int>> configured = argument.Item2;

            Exception updateAssignedException;
            // Assigned counts go first; if that fails, the error is logged and configured counts
            // are not sent.
            if (!TryExecuteManagerAction(manager => manager.UpdateLicenseCountAssigned(assigned), out updateAssignedException))
            {
                LicenseLogService.InstanceEx.ERROR(updateAssignedException);
                return;
            }

            Exception updateConfiguredException;
            if (!TryExecuteManagerAction(manager => manager.UpdateLicenseCountConfigured(configured), out updateConfiguredException))
                LicenseLogService.InstanceEx.ERROR(updateConfiguredException);
        }

        public ATLicenseContingent GetAssignedContingent(IEnumerable<ATGuid> branchIds)
        {
            // Resolved on each call; no module state check is made here.
            IATContainerManager containerManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameContainerManager) as IATContainerManager;
            if (containerManager == null)
                throw new InvalidOperationException("Invoke GetObject to get ContainerManager returned null");

            ATLicenseContingent licenseContingent = new ATLicenseContingent();
            foreach (ATGuid branchId in branchIds)
            {
                ATBranch branch = containerManager.ContainerGet(branchId) as ATBranch;
                // A single unknown or non-branch id aborts the whole read with an exception; no
                // partial contingent is returned.
                if (branch == null)
                    throw new InvalidOperationException(string.Format("Invoke containerManager.ContainerGet with branchId '{0}' returned null", branchId));

                Dictionary<int, int> productCodeToAssignedCount = CreateProductCodesToAssignedCount(branch);
                // Each branch contributes its license timestamp together with its counts.
                licenseContingent.AddOrReplace(branchId, branch.LicenseTimestamp, productCodeToAssignedCount);
            }

            return licenseContingent;
        }

        private static Dictionary<int, int> CreateProductCodesToAssignedCount(ATBranch branch)
        {
            // Example: a branch with 10 foundation, 4 feature pack, 2 voicemail and 0 fax licenses
            // assigned maps the four product codes to 10, 4, 2 and 0; other products never appear.
            Dictionary<int, int> productToAssignedCount = new Dictionary<int, int>
                                                          {
                                                              { (int)Product.XPhoneFoundation, branch.LicenseCountFoundationAssigned },
                                                              { (int)Product.XPhoneFoundationFeaturePack, branch.LicenseCountFeatureAssigned },
                                                              { (int)Product.VoiceMail, branch.LicenseCountVoicemailAssigned },
                                                              { (int)Product.Fax, branch.LicenseCountFaxAssigned }
                                                          };
            return productToAssignedCount;
        }

        public IEnumerable<ATGuid> GetAllBranchIds()
        {
            IATBranchManager userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATBranchManager;
            if (userManager == null)
                throw new InvalidOperationException("Invoke GetObject to get BranchManager returned null");

            List<ATBranch> branches = userManager.BranchQueryAll(false, false, true);
            List<ATGuid> branchIds = new List<ATGuid>();

            // Repeated ObjectGuids are dropped, keeping the order of first occurrence.
            branches.ForEach(branch =>
                             {
                                 if (branchIds.Contains(branch.ObjectGuid) == false)
                                     branchIds.Add(branch.ObjectGuid);
                             });

            return branchIds;
        }

        public List<ATFeature> GetActivatedFeatures(ATGuid branchId)
        {
            (HashSet<string> allowedFunctions, ATConfigGroup defaultGroup) = GetActivatedFunctionsAndDefaultGroup(branchId);

            // Example: groups with functions {a, b} and {b, c} yield {a, b, c}, passed as a list
            // together with the default group.
            return GetManager().FunctionsToFeatures(allowedFunctions.ToList(), defaultGroup);
        }

        private (HashSet<string> allowedFunctions, ATConfigGroup defaultGroup) GetActivatedFunctionsAndDefaultGroup(ATGuid branchId)
        {
            IEnumerable<ATConfigGroup> configGroups = GetManager().ConfigGroupQueryAll(branchId, false, true, true);
            HashSet<string> allowedFunctions = new HashSet<string>();
            configGroups.ToList().ForEach(g => g.Functions.ForEach(f => allowedFunctions.Add(f)));

            // Throws InvalidOperationException when no group has the type "default".
            ATConfigGroup defaultGroup = configGroups.First(g => g.Type == "default");

            return (allowedFunctions, defaultGroup);
        }
    }
}
