/*
 * Turns an IATLicenseContingent into an ATLicenseContingent by rebuilding every client's
 * dictionary of int pairs and collecting each client's time stamp into a SortedList keyed by the
 * same client ids. The inner dictionaries are new objects, so later edits to the source's inner
 * dictionaries do not reach the result.
 */
using System.Collections.Generic;

namespace CALBEREL.Atlas.License
{
    internal static class ExtensionsForIATLicenseContingentConfig
    {
        public static ATLicenseContingent ToATLicenseContingentConfig(this IATLicenseContingent source)
        {
            var deepCopy = DeepCopyConfig(source.Configuration);
            var list = DeepCopyTimeStamp(source);
            return new ATLicenseContingent(deepCopy, list);
        }

        private static Dictionary<ATGuid, Dictionary<int, int>> DeepCopyConfig(Dictionary<ATGuid, Dictionary<int, int>> source)
        {
            var copy = new Dictionary<ATGuid, Dictionary<int, int>>();
            var sourceKeyCollection = source.Keys;
            foreach (var clientKey in sourceKeyCollection)
            {
                // A new inner dictionary per client keeps the copy from sharing it with the
                // source.
                copy.Add(clientKey, new Dictionary<int, int>());
                foreach (KeyValuePair<int, int> keyValuePair in source[clientKey])
                {
                    int key = keyValuePair.Key;
                    int value = keyValuePair.Value;
                    copy[clientKey].Add(key, value);
                }
            }

            return copy;
        }

        private static SortedList<ATGuid, string> DeepCopyTimeStamp(IATLicenseContingent source)
        {
            var timeStamps = new SortedList<ATGuid, string>();
            foreach (var keyValuePair in source.Configuration)
            {
                var client = keyValuePair.Key;
                // Time stamps are read only for clients present in Configuration, so the two
                // collections hold the same keys.
                var timeStamp = source.GetTimeStamp(client);
                timeStamps.Add(client, timeStamp);
            }
            return timeStamps;
        }
    }
}
