/*
 * Copies a three-level map from branch id to product code to a sorted list of names and ids. It
 * builds a new dictionary or sorted list at every level, so adding or removing entries in the copy
 * leaves the source unchanged. The ATGuid values themselves are added as they are, not cloned.
 */
using System.Collections.Generic;
using CALBEREL.Atlas;


namespace CALBEREL.Atlas.License.Extensions
{
    internal static class ExtensionsForDictionaryOfT
    {
        public static Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> CreateDeepCopy(this Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> source)
        {
            var copyPerBranch = new Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>>();
            foreach (var branch in source.Keys)
            {
                // Source keys are already unique at each level, so each branch and product code
                // gets exactly one new container.
                if (!copyPerBranch.ContainsKey(branch))
                {
                    copyPerBranch.Add(branch, new Dictionary<int, SortedList<string, ATGuid>>());
                }

                var productCodes = source[branch].Keys;
                foreach (var productCode in productCodes)
                {
                    if (!copyPerBranch[branch].ContainsKey(productCode))
                    {
                        copyPerBranch[branch].Add(productCode, new SortedList<string, ATGuid>());
                    }

                    foreach (var itemKvp in source[branch][productCode])
                    {
                        // A SortedList throws on a duplicate key, so entries are added only when
                        // absent.
                        if (!copyPerBranch[branch][productCode].ContainsKey(itemKvp.Key))
                        {
                            copyPerBranch[branch][productCode].Add(itemKvp.Key, itemKvp.Value);
                        }
                    }
                }
            }

            return copyPerBranch;
        }
    }
}
