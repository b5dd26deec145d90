/*
 * Carries the outcome of a branch update: whether the branch scale changed, and the requests left
 * without a license, which start as an empty list.
 */
using System.Collections.Generic;

namespace CALBEREL.Atlas.License.BranchLicenses
{
    internal class UpdateBranchResult
    {
        public bool BranchScaleWasChanged { get; private set; }
        
        public List<ATLicenseUserConfigRequestData> NotAllocated { get; private set; }

        public UpdateBranchResult(bool branchScaleWasChanged)
        {
            BranchScaleWasChanged = branchScaleWasChanged;
            NotAllocated = new List<ATLicenseUserConfigRequestData>();
        }

        /// <summary>
        /// Stores the given list itself, not a copy.
        /// </summary>
        public void SetNotAllocated(List<ATLicenseUserConfigRequestData> notAllocated)
        {
            NotAllocated = notAllocated;
        }
    }
}
