/*
 * Sums requested license counts per branch and product code. Add merges repeated requests by
 * adding their counts, and the getters return copies, or 0 for anything not yet requested.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.License.BranchLicenses
{
    internal class PendingLicenseRequest
    {
        private readonly Dictionary<ATGuid, Dictionary<int, int>> _requests;

        public PendingLicenseRequest()
        {
            _requests = new Dictionary<ATGuid, Dictionary<int, int>>();
        }

        /// <summary>
        /// Creates the branch entry on first use, then adds each count to any existing one.
        /// Example: adding {5: 2} and then {5: 3} for one branch leaves 5 → 5. Counts are added as
        /// given, zero or negative included.
        /// </summary>
        public void Add(ATGuid branchId, Dictionary<int, int> productCodeToCount)
        {
            if (!_requests.ContainsKey(branchId))
            {
                _requests.Add(branchId, new Dictionary<int, int>());
            }
            foreach (KeyValuePair<int, int> keyValuePair in productCodeToCount)
            {
                if (_requests[branchId].ContainsKey(keyValuePair.Key))
                {
                    _requests[branchId][keyValuePair.Key] += keyValuePair.Value;
                }
                else
                {
                    _requests[branchId].Add(keyValuePair.Key, keyValuePair.Value);
                }
            }
        }

        public List<ATGuid> GetBranchIds()
        {
            return _requests.Keys.ToList();
        }

        public List<int> GetProductCodes(ATGuid branchId)
        {
            if (_requests.ContainsKey(branchId))
            {
                return _requests[branchId].Keys.ToList();
            }

            return new List<int>();
        }

        /// <summary>
        /// Returns 0 for an unknown branch or product rather than throwing.
        /// </summary>
        public int GetProductCount(ATGuid branchId, int productCode)
        {
            if (!_requests.ContainsKey(branchId))
            {
                return 0;
            }
            if (!_requests[branchId].ContainsKey(productCode))
            {
                return 0;
            }
            return _requests[branchId][productCode];
        }

        public bool IsBranchMissing(ATGuid branchId)
        {
            return !_requests.ContainsKey(branchId);
        }
    }
}
