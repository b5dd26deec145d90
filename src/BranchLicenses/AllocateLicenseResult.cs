/*
 * Holds the outcome of a license allocation as two lists: requests that received a license and
 * requests that did not. Both lists are kept as passed in, not copied.
 */
using System.Collections.Generic;
using CALBEREL.Atlas;


namespace CALBEREL.Atlas.License.BranchLicenses
{
    internal class AllocateLicenseResult
    {
        public List<ATLicenseUserConfigRequestData> Allocated { get; private set; }

        public List<ATLicenseUserConfigRequestData> NotAllocated { get; private set; }

        public AllocateLicenseResult(List<ATLicenseUserConfigRequestData> allocated,
                                     List<ATLicenseUserConfigRequestData> notAllocated)
        {
            Allocated = allocated;
            NotAllocated = notAllocated;
        }

    }
}
