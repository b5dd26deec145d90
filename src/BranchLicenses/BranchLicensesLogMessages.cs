/*
 * Builds multi-line log text about branch license allocations and per-branch product contingents,
 * and defines a holder pairing a branch with a product-code-to-count map and a timestamp. Each
 * static method fills a StringBuilder line by line, and the contingent methods turn product codes
 * into names through ATProductCode.Parse. Nothing is shared between calls, so they can be made in
 * any order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALBEREL.Atlas.License.BranchLicenses
{
    /// <summary>
    /// Its properties are set only by the constructor, which keeps the caller's dictionary
    /// reference rather than a copy, so later changes to that dictionary show through
    /// ProductCodeToCount.
    /// </summary>
    internal class BranchScaleChangedData
    {
        public ATGuid BranchId
        {
            get;
            private set;
        }

        public Dictionary<int, int> ProductCodeToCount
        {
            get;
            private set;
        }

        public string TimeStamp { get; private set; }

        public BranchScaleChangedData(ATGuid branchId, Dictionary<int, int> productCodeToCount, string timeStamp)
        {
            BranchId = branchId;
            ProductCodeToCount = productCodeToCount;
            TimeStamp = timeStamp;
        }
    }

    internal static class BranchLicensesLogMessages
    {
        public static string GetContentOfBranches(IEnumerable<BranchContent> branchContent)
        {
            StringBuilder branchBuilder = new StringBuilder("Count of branches: ");
            // A sequence that is not already a list is materialized once, so counting it and then
            // looping over it does not enumerate a lazy source twice.
            IList<BranchContent> content = branchContent as IList<BranchContent> ?? branchContent.ToList();

            // The count stays on the header line, and each branch starts a new line, so two
            // branches give a header such as "Count of branches: '2'" followed by two branch
            // lines.
            branchBuilder.AppendFormat("'{0}'", content.Count());
            foreach (BranchContent singleContent in content)
            {
                branchBuilder.AppendLine();
                // A branch with an empty Allocated collection gets its own message instead of a
                // user count of zero.
                if (singleContent.Allocated.Count == 0)
                {
                    branchBuilder.AppendFormat("Branch: '{0}' - contains no clients to release", singleContent.BranchId);
                    continue;
                }
                branchBuilder.AppendFormat("Branch: '{0}' - Count of users: '{1}'", singleContent.BranchId,
                    singleContent.Allocated.Count);
            }

            return branchBuilder.ToString();
        }
        /// <summary>
        /// The output is a header line with the branch and timestamp, a dashed separator, and then
        /// one line per dictionary entry in enumeration order; an empty dictionary leaves only the
        /// header and separator.
        /// </summary>
        public static string GetContingentContent(ATGuid branchId, Dictionary<int, int> contingent, string branchTimestamp)
        {
            StringBuilder contingentBuilder = new StringBuilder();
            contingentBuilder.AppendFormat("Branch: '{0}' - TimeStamp: '{1}'", branchId, branchTimestamp);
            contingentBuilder.AppendLine();
            contingentBuilder.AppendLine("--------------------");

            foreach (KeyValuePair<int, int> singleContingent in contingent)
            {
                int productCode = singleContingent.Key;
                int count = singleContingent.Value;

                contingentBuilder.AppendFormat("Product: '{0}' - Count: '{1}'", GetProductName(productCode), count);
                contingentBuilder.AppendLine();
            }

            return contingentBuilder.ToString();
        }

        private static string GetProductName(int productCode)
        {
            return ATProductCode.Parse(productCode).Name;
        }

        public static string GetContingentContent(ATLicenseContingent contingentConfig)
        {
            StringBuilder sb = new StringBuilder("Contingent content:");
            sb.AppendLine();

            List<ATGuid> branchIds = contingentConfig.GetBranchIds();
            sb.AppendFormat("Count of Branches: '{0}'", branchIds.Count);

            // Temporaere Liste, um pro Branch die Inhalte abzulegen.
            Dictionary<int, int> branchContingent = new Dictionary<int, int>();

            foreach (ATGuid singleBranch in branchIds)
            {
                // The single scratch dictionary is cleared for each branch; otherwise Add would
                // throw when a product code from an earlier branch comes up again.
                branchContingent.Clear();

                List<int> productCodes = contingentConfig.GetProductCodes(singleBranch);
                foreach (int productCode in productCodes)
                {
                    int count = contingentConfig.GetProductCount(singleBranch, productCode);
                    branchContingent.Add(productCode, count);
                }

                sb.AppendLine("----------------------");
                sb.AppendFormat("Branch: '{0}'", singleBranch);
                sb.AppendLine();

                foreach (KeyValuePair<int, int> singleContingent in branchContingent)
                {
                    int productCode = singleContingent.Key;
                    int count = singleContingent.Value;

                    sb.AppendFormat("Product: '{0}' - Count: '{1}'", GetProductName(productCode), count);
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }
    }
}
