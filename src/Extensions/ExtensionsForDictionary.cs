/*
 * Copies a dictionary whose keys and values share one struct type; because values are structs,
 * every entry is copied by value.
 */
using System.Collections.Generic;
using System.Linq;


namespace CALBEREL.Atlas.License.Extensions
{
    internal static class ExtensionsForDictionary
    {
        public static Dictionary<T, T> CreateDeepCopy<T>(this Dictionary<T, T> source)
            where T : struct
        {
            return source.Keys.ToDictionary(key => key, key => source[key]);
        }
    }
}
