using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using Xunit;

namespace AtlasLicense.Tests
{
    /// <summary>The rules of the stand-ins that branch, contingent and product lookups rest on.</summary>
    public class StandInRuleTests
    {
        [Fact]
        public void ATGuid_is_a_value_key_in_dictionaries_and_sorted_lists()
        {
            var text = Guid.NewGuid().ToString();
            var byId = new Dictionary<ATGuid, int> { [new ATGuid(text)] = 1 };
            Assert.True(byId.ContainsKey(new ATGuid("{" + text.ToUpper() + "}")));
            Assert.True(ATGuid.Parse("").IsEmptyGuid);

            var sorted = new SortedList<ATGuid, string> { [new ATGuid("{00000000-0000-0000-0000-000000000002}")] = "b", [new ATGuid("{00000000-0000-0000-0000-000000000001}")] = "a" };
            Assert.Equal("ab", string.Concat(sorted.Values));
        }

        [Fact]
        public void Contingent_keeps_copies_orders_branches_by_age_and_answers_zero_for_what_it_lacks()
        {
            ATGuid older = ATGuid.NewGuid(), younger = ATGuid.NewGuid();
            var counts = new Dictionary<int, int> { [0] = 2 };
            var contingent = new ATLicenseContingent();
            contingent.AddOrReplace(younger, "20260102", counts);
            contingent.AddOrReplace(older, "20260101", new Dictionary<int, int> { [0] = 1, [27] = 1 });
            counts[0] = 99;

            Assert.Equal(2, contingent.GetProductCount(younger, 0));
            Assert.Equal(0, contingent.GetProductCount(younger, 27));
            Assert.Equal(0, contingent.GetProductCount(ATGuid.NewGuid(), 0));
            Assert.Equal(new[] { older, younger }, contingent.GetBranchIdsOrderedByAgeStartingWithOldest().ToArray());
            Assert.Equal(new[] { younger, older }, contingent.GetBranchIdsByProductOrderedByAge(0).ToArray());
            Assert.Equal(3, contingent.GetProductCountFromAllBranches(0));

            var clone = (ATLicenseContingent)contingent.Clone();
            clone.Configuration[younger][0] = 5;
            Assert.Equal(2, contingent.GetProductCount(younger, 0));
        }

        [Fact]
        public void Product_infos_are_equal_by_code_edition_version_and_valid_until_unless_told_to_ignore_it()
        {
            var unlimited = new ATProductLicenseInfo(ATGuid.NewGuid(), 21, 1, 9, "0", "TAPI Line", false, null, false);
            var sameOtherGuid = new ATProductLicenseInfo(ATGuid.NewGuid(), 21, 1, 9, "0", "TAPI Line (demo)", false, null, true);
            var limited = new ATProductLicenseInfo(ATGuid.NewGuid(), 21, 1, 9, "0", "TAPI Line", false, DateTime.Today, false);

            Assert.Equal(unlimited, sameOtherGuid);
            Assert.Equal(unlimited.GetHashCode(), sameOtherGuid.GetHashCode());
            Assert.NotEqual(unlimited, limited);
            Assert.True(new ATProductLicenseInfoEqualityComparer(false).Equals(unlimited, limited));
            Assert.False(new ATProductLicenseInfoEqualityComparer(true).Equals(unlimited, limited));
        }
    }
}
