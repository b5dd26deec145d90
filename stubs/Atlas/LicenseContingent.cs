// Stand-in for the Atlas licence client library (CALBEREL.Atlas): licence contingents per branch and the contingent information.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas
{
    public interface IATLicenseContingent
    {
        Dictionary<ATGuid, Dictionary<int, int>> Configuration { get; }

        string GetTimeStamp(ATGuid branchId);

        object Clone();
    }

    public class ATLicenseContingent : IATLicenseContingent
    {
        private readonly Dictionary<ATGuid, Dictionary<int, int>> _configuration;
        private readonly Dictionary<ATGuid, string> _timeStamps;

        public ATLicenseContingent()
        {
            _configuration = new Dictionary<ATGuid, Dictionary<int, int>>();
            _timeStamps = new Dictionary<ATGuid, string>();
        }

        public ATLicenseContingent(Dictionary<ATGuid, Dictionary<int, int>> configuration, SortedList<ATGuid, string> timeStamps)
            : this()
        {
            foreach (KeyValuePair<ATGuid, Dictionary<int, int>> branch in configuration)
            {
                string timeStamp;
                if (timeStamps == null || !timeStamps.TryGetValue(branch.Key, out timeStamp))
                {
                    timeStamp = string.Empty;
                }

                AddOrReplace(branch.Key, timeStamp, branch.Value);
            }
        }

        public Dictionary<ATGuid, Dictionary<int, int>> Configuration
        {
            get { return _configuration; }
        }

        public bool IsEmpty
        {
            get { return _configuration.Count == 0; }
        }

        public object Clone()
        {
            ATLicenseContingent copy = new ATLicenseContingent();
            foreach (KeyValuePair<ATGuid, Dictionary<int, int>> branch in _configuration)
            {
                copy.AddOrReplace(branch.Key, GetTimeStamp(branch.Key), branch.Value);
            }

            return copy;
        }

        public void AddOrReplace(ATGuid branchId, string timeStamp, Dictionary<int, int> productCodeToCount)
        {
            _configuration[branchId] = productCodeToCount == null ? new Dictionary<int, int>() : new Dictionary<int, int>(productCodeToCount);
            _timeStamps[branchId] = timeStamp ?? string.Empty;
        }

        public void Remove(ATGuid branchId)
        {
            _configuration.Remove(branchId);
            _timeStamps.Remove(branchId);
        }

        public void Clear()
        {
            _configuration.Clear();
            _timeStamps.Clear();
        }

        public bool ContainsBranch(ATGuid branchId)
        {
            return _configuration.ContainsKey(branchId);
        }

        public bool ContainsProduct(ATGuid branchId, int productCode)
        {
            Dictionary<int, int> products;
            return _configuration.TryGetValue(branchId, out products) && products.ContainsKey(productCode);
        }

        public List<ATGuid> GetBranchIds()
        {
            return _configuration.Keys.ToList();
        }

        public List<int> GetProductCodes(ATGuid branchId)
        {
            Dictionary<int, int> products;
            return _configuration.TryGetValue(branchId, out products) ? products.Keys.ToList() : new List<int>();
        }

        public int GetProductCount(ATGuid branchId, int productCode)
        {
            Dictionary<int, int> products;
            int count;
            if (_configuration.TryGetValue(branchId, out products) && products.TryGetValue(productCode, out count))
            {
                return count;
            }

            return 0;
        }

        public string GetTimeStamp(ATGuid branchId)
        {
            string timeStamp;
            return _timeStamps.TryGetValue(branchId, out timeStamp) ? timeStamp : string.Empty;
        }

        public IEnumerable<ATGuid> GetBranchIdsOrderedByAgeStartingWithOldest()
        {
            return _configuration.Keys.OrderBy(GetTimeStamp, StringComparer.Ordinal).ToList();
        }

        public List<ATGuid> GetBranchIdsByProductOrderedByAge(int productCode)
        {
            return _configuration.Where(branch => branch.Value.ContainsKey(productCode))
                                 .Select(branch => branch.Key)
                                 .OrderByDescending(GetTimeStamp, StringComparer.Ordinal)
                                 .ToList();
        }

        public List<int> GetProductCodesFromAllBranches()
        {
            return _configuration.Values.SelectMany(products => products.Keys).Distinct().ToList();
        }

        public int GetProductCountFromAllBranches(int productCode)
        {
            return _configuration.Keys.Sum(branchId => GetProductCount(branchId, productCode));
        }

        public Dictionary<int, int> GetProductCodeToCountFromAllBranches()
        {
            return GetProductCodesFromAllBranches().ToDictionary(code => code, GetProductCountFromAllBranches);
        }
    }

    public enum ATLicenseContingentInfoProductState
    {
        Valid,
        ContingentReduced,
        Problem
    }

    public interface IATLicenseContingentInfo
    {
    }

    public class ATLicenseContingentInfo : IATLicenseContingentInfo
    {
        public static readonly ATGuid NoContingentBranchId = new ATGuid("{00000000-1111-2222-3333-444444444444}");

        private readonly Dictionary<ATGuid, Dictionary<int, ATLicenseContingentInfoEntry>> _entries;

        public ATLicenseContingentInfo()
        {
            _entries = new Dictionary<ATGuid, Dictionary<int, ATLicenseContingentInfoEntry>>();
            ValidProductCountFromLicensePackage = new Dictionary<int, int>();
        }

        public Dictionary<int, int> ValidProductCountFromLicensePackage { get; set; }

        public void AddProduct(ATGuid branchId, int productCode, ATLicenseContingentInfoEntry entry)
        {
            Dictionary<int, ATLicenseContingentInfoEntry> products;
            if (!_entries.TryGetValue(branchId, out products))
            {
                products = new Dictionary<int, ATLicenseContingentInfoEntry>();
                _entries.Add(branchId, products);
            }

            products[productCode] = entry;
        }

        public IEnumerable<ATGuid> GetBranchIds()
        {
            return _entries.Keys.ToList();
        }

        public IEnumerable<int> GetProductCodes(ATGuid branchId)
        {
            Dictionary<int, ATLicenseContingentInfoEntry> products;
            return _entries.TryGetValue(branchId, out products) ? products.Keys.ToList() : new List<int>();
        }

        public ATLicenseContingentInfoEntry GetContingentInfoEntry(ATGuid branchId, int productCode)
        {
            Dictionary<int, ATLicenseContingentInfoEntry> products;
            ATLicenseContingentInfoEntry entry;
            if (_entries.TryGetValue(branchId, out products) && products.TryGetValue(productCode, out entry))
            {
                return entry;
            }

            return null;
        }
    }

    public class ATLicenseContingentInfoEntry
    {
        public ATLicenseContingentInfoEntry(int configuredLicenseCount, int realLicenseCount, int freeLicenseCount, int pendingLicenseCount,
                                            int allocatedLicenseCount, ATLicenseContingentInfoProductState state)
        {
            ConfiguredLicenseCount = configuredLicenseCount;
            RealLicenseCount = realLicenseCount;
            FreeLicenseCount = freeLicenseCount;
            PendingLicenseCount = pendingLicenseCount;
            AllocatedLicenseCount = allocatedLicenseCount;
            State = state;
        }

        public int ConfiguredLicenseCount { get; }

        public int RealLicenseCount { get; }

        public int FreeLicenseCount { get; }

        public int PendingLicenseCount { get; }

        public int AllocatedLicenseCount { get; }

        public ATLicenseContingentInfoProductState State { get; }
    }
}
