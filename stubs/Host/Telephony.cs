// Stand-in for the Atlas host server's telephony configuration (CALBEREL.Atlas.Telephony.Config): PBXs, lines and line users the host fills, in memory.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.Telephony.Config
{
    public enum ATTPBXLineQueryParam
    {
        conditionLineID
    }

    public enum ATTPBXQueryParam
    {
        PBXID
    }

    public enum ATTAdminObject
    {
        PBXLineUsage
    }

    public enum ATTAdminObjectWatch
    {
        None,
        PermanentOverStop
    }

    public class ATTPBXLineObjectSerial
    {
        public ATGuid ObjectGuid { get; set; }

        public string Name { get; set; }

        public string LineAddress { get; set; }

        public ATGuid PBXGuid { get; set; }
    }

    public class ATTPBXObjectSerial
    {
        public ATGuid ObjectGuid { get; set; }

        public string Name { get; set; }
    }

    public class ATTPBXLineUsageSerial
    {
        public string UserName { get; set; }
    }

    public class ATTPBXLineManager
    {
        public static ConcurrentDictionary<ATGuid, ATTPBXLineObjectSerial> Lines { get; } = new ConcurrentDictionary<ATGuid, ATTPBXLineObjectSerial>();

        public ICollection Query(ATTPBXLineQueryParam param, string value)
        {
            ArrayList result = new ArrayList();
            ATGuid lineId = ATTQuery.ToGuid(value);
            ATTPBXLineObjectSerial line;
            if (param == ATTPBXLineQueryParam.conditionLineID && lineId != null && Lines.TryGetValue(lineId, out line))
            {
                result.Add(line);
            }

            return result;
        }
    }

    public class ATTPBXManager
    {
        public static ConcurrentDictionary<ATGuid, ATTPBXObjectSerial> PBXs { get; } = new ConcurrentDictionary<ATGuid, ATTPBXObjectSerial>();

        public ICollection Query(ATTPBXQueryParam param, string value)
        {
            ArrayList result = new ArrayList();
            ATGuid pbxId = ATTQuery.ToGuid(value);
            ATTPBXObjectSerial pbx;
            if (param == ATTPBXQueryParam.PBXID && pbxId != null && PBXs.TryGetValue(pbxId, out pbx))
            {
                result.Add(pbx);
            }

            return result;
        }
    }

    internal static class ATTQuery
    {
        public static ATGuid ToGuid(string value)
        {
            System.Guid guid;
            return System.Guid.TryParse(value, out guid) ? new ATGuid(guid) : null;
        }
    }

    public class ATTConfigManager
    {
        public ATTConfigManager(bool flag)
        {
        }

        public ATTPBXLineManager PBXLineManager { get; } = new ATTPBXLineManager();

        public ATTPBXManager PBXManager { get; } = new ATTPBXManager();
    }

    public class ATTAdmin
    {
        public ATTAdmin(object serverObjects)
        {
            ServerObjects = serverObjects;
        }

        public static ConcurrentDictionary<ATGuid, List<ATTPBXLineUsageSerial>> LineUsages { get; } = new ConcurrentDictionary<ATGuid, List<ATTPBXLineUsageSerial>>();

        public object ServerObjects { get; }

        public List<ATGuid> WatchedIds { get; } = new List<ATGuid>();

        public void ClearObjectWatch()
        {
            WatchedIds.Clear();
        }

        public void CreateObjectWatch(ATGuidCollection ids, ATTAdminObject watchedObject, ATTAdminObjectWatch watch, ATTAdminObjectWatch watchOnStop)
        {
            if (ids != null)
            {
                WatchedIds.AddRange(ids);
            }
        }

        public IEnumerable<ATTPBXLineUsageSerial> GetPBXLineUsage(ATGuid lineId)
        {
            List<ATTPBXLineUsageSerial> usages;
            if (lineId == null || !LineUsages.TryGetValue(lineId, out usages))
            {
                return new ATTPBXLineUsageSerial[0];
            }

            lock (usages)
            {
                return usages.ToArray();
            }
        }
    }
}
