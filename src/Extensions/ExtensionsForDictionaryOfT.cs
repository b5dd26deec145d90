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
                if (!copyPerBranch.ContainsKey(branch))
                {
                    copyPerBranch.Add(branch, new Dictionary<int, SortedList<string, ATGuid>>());
                }

                var typeKeys = source[branch].Keys;
                foreach (var typeKey in typeKeys)
                {
                    if (!copyPerBranch[branch].ContainsKey(typeKey))
                    {
                        copyPerBranch[branch].Add(typeKey, new SortedList<string, ATGuid>());
                    }

                    foreach (var itemKvp in source[branch][typeKey])
                    {
                        if (!copyPerBranch[branch][typeKey].ContainsKey(itemKvp.Key))
                        {
                            copyPerBranch[branch][typeKey].Add(itemKvp.Key, itemKvp.Value);
                        }
                    }
                }
            }

            return copyPerBranch;
        }
    }
}
