/*
 * Pairs a branch id with the license requests allocated in that branch, and reports whether any
 * were allocated.
 */
using System.Collections.Generic;
using CALBEREL.Atlas;


namespace CALBEREL.Atlas.License.BranchLicenses
{
    internal class BranchContent
    {

        public ATGuid BranchId { get; private set; }

        public List<ATLicenseUserConfigRequestData> Allocated { get; private set; }

        public BranchContent(ATGuid branchId, List<ATLicenseUserConfigRequestData> requests)
        {
            BranchId = branchId;
            Allocated = requests;
        }

        public bool WereSomeLicensesAllocated()
        {
            // A null list passed to the constructor makes this throw instead of returning false.
            return Allocated.Count > 0;
        }
    }
}
