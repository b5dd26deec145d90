/*
 * Tests the admin views of the licence server against licence packages built by Package and Lic:
 * product rows with total and used counts, lists of who holds user and line licences with their
 * search filters, and the expiry warning table. Each test builds a host with NewHost, starts it
 * with a package, grants licences and then reads the views. Licences are granted in two ways:
 * Lease makes a single-licence client for a user or line id and requires LICENSED, and Allocate
 * sends a config request for a user's branch. Lines go into static managers, so the line ids are
 * kept in _lines and removed again in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using Xunit;

namespace AtlasLicense.Tests
{
    public class AdminViewTests : IDisposable
    {
        /// <summary>
        /// Every user from AddUser belongs to this branch, and NewHost registers it in each host.
        /// </summary>
        private static readonly ATGuid Branch = ATGuid.NewGuid();
        /// <summary>
        /// NewHost gives this culture to the language manager, and the expected texts format their
        /// dates with its short pattern "d".
        /// </summary>
        private static readonly CultureInfo German = new CultureInfo("de-DE");
        /// <summary>
        /// xUnit makes a new instance for each test, so this list holds only the lines of the
        /// running test.
        /// </summary>
        private readonly List<ATGuid> _lines = new List<ATGuid>();

        // ---------------- product overview ----------------

        [Fact]
        public void Product_overview_has_one_row_per_licence_with_total_and_used_counts()
        {
            // A host started without a package is expected to give an empty product list and empty
            // user and line product infos.
            using (var empty = new TestHost())
            {
                var server = empty.Start();
                Assert.Empty(server.GetProductLicensesInfoList());
                Assert.Empty(server.GetUserLicenseProductInfos());
                Assert.Empty(server.GetTapiLineLicenseProductInfos());
            }

            using (var host = NewHost())
            {
                // Product 48 has count 2 and a far expiry, which the overview shows as no end date
                // (validUntil null). Product 21 and product 0 (count 3) are included, and product
                // 26 is a demo that expires in 30 days. A Lic without Count gives a total of 1, as
                // the demo row shows.
                var server = host.Start(Package.WithServer(new Lic(48) { Count = 2, Expires = "12/31/9999" }, new Lic(21), new Lic(0) { Count = 3 },
                                                           new Lic(26) { Demo = true, Expires = Package.InDays(30) }));
                var alice = AddUser(host, "Alice Smith", "Sales", "CORP\\u1");
                // Product 48 is leased once by the first user's guid, and product 0 is allocated
                // to two users. Used counts are therefore 1 for product 48 and 2 for product 0.
                Lease(server, 48, alice.ObjectGuid);
                Allocate(server, alice, "1", 0);
                Allocate(server, AddUser(host, "Bob Miller", "Sales", "CORP\\u2"), "2", 0);

                // Rows are keyed by product name. ToDictionary throws on a duplicate name, so this
                // package must give each product exactly one row.
                var rows = server.GetProductLicensesInfoList().Cast<ATLicenseProduct>().ToDictionary(row => row.ProductName);
                AssertRow(rows["TeamDesk"], forUsers: true, demo: false, validUntil: null, total: 2, used: 1);
                AssertRow(rows["XPhone Connect"], forUsers: true, demo: false, validUntil: null, total: 3, used: 2);
                AssertRow(rows["Fax"], forUsers: true, demo: true, validUntil: DateTime.Today.AddDays(30), total: 1, used: 0);
                // The server licence row counts for no users. The test expects 1 used although no
                // step here leases it.
                AssertRow(rows["XPhone Connect Server"], forUsers: false, demo: false, validUntil: null, total: 1, used: 1);
                // User licence infos come out in ascending code order. Product 21 is the only line
                // licence.
                Assert.Equal(new[] { 0, 26, 48 }, Codes(server.GetUserLicenseProductInfos()));
                Assert.Equal(new[] { 21 }, Codes(server.GetTapiLineLicenseProductInfos()));
            }
        }

        // ---------------- who holds licences ----------------

        [Fact]
        public void Holders_of_user_and_tapi_line_licences_are_listed_and_filtered_by_product_and_owner()
        {
            using (var host = NewHost())
            {
                // Product 48 expires in two years. Its holder entry therefore appends "(valid
                // until …)" with the German short date to the product name.
                var teamDesk = new Lic(48) { Expires = Package.InYears(2) };
                var server = host.Start(Package.WithServer(teamDesk, new Lic(21) { Count = 2 }, new Lic(0)));
                // The optional last argument is the department, so the first user is in "Support"
                // and the second has none.
                var alice = AddUser(host, "Alice Smith", "Sales", "CORP\\u1", "Support");
                var bob = AddUser(host, "Bob Miller", "Sales", "CORP\\u2");
                Lease(server, 48, alice.ObjectGuid);
                Allocate(server, bob, "1", 0);
                // UsedBy for a line lease is the line id string that AddLine returns. The first
                // line lists two users of the line.
                Lease(server, 21, AddLine("Line 1", "201", "PBX A", "Alice Smith", "Bob Miller"));
                Lease(server, 21, AddLine("202", "202", "PBX B"));

                // An empty guid and empty owner text apply no filter. Both user holders are
                // listed, the leased one and the allocated one, but line leases are not.
                var holders = UserLicenses(server, ATGuid.EmptyGuid(), "");
                Assert.Equal(2, holders.Count);
                var leased = holders.Single(entry => entry.ProductName.StartsWith("TeamDesk"));
                var validUntil = DateTime.Today.AddYears(2);
                // The owner text is the config group path, " > ", and the user name.
                Assert.Equal("Sales > Alice Smith", leased.LicenseOwner);
                Assert.Equal("Support", leased.Department);
                Assert.Equal($"TeamDesk (valid until {validUntil.ToString("d", German)})", leased.ProductName);
                Assert.Equal(validUntil, leased.ValidUntil.Date);
                Assert.Equal("Sales > Bob Miller", holders.Single(entry => entry.ProductName == "XPhone Connect").LicenseOwner);
                // Filtering by product 48's guid leaves only the leased entry.
                Assert.Equal(new[] { leased.ProductName }, Owners(server, new ATGuid(teamDesk.Guid), ""));
                Assert.Empty(UserLicenses(server, ATGuid.EmptyGuid(), "nobody"));

                // Sorting by owner text makes the order of the next assert fixed.
                var lines = server.GetLeasedTapiLineLicenses(ATGuid.EmptyGuid(), "").Cast<ATUserLicenseListEntry>().OrderBy(line => line.LicenseOwner).ToList();
                // A line whose name differs from its address shows the address in parentheses, and
                // the line named "202" with address "202" shows none. Then come " - ", the PBX
                // name and the usage user names in parentheses. TrimEnd ignores trailing
                // whitespace in the owner text.
                Assert.Equal(new[] { "202 - PBX B", "Line 1 (201) - PBX A (Alice Smith, Bob Miller)" }, lines.Select(line => line.LicenseOwner.TrimEnd()));
                Assert.All(lines, line => Assert.Equal("TAPI Line", line.ProductName));
                Assert.Empty(server.GetLeasedTapiLineLicenses(ATGuid.EmptyGuid(), "nobody"));
            }
        }

        // ---------------- expiry warnings ----------------

        [Fact]
        public void Expiry_warnings_have_a_row_per_expiry_day_with_text_and_products()
        {
            using (var host = NewHost())
            {
                // Product 9 is not a user licence, and product 0 has no expiry, so the warning
                // table has no rows.
                var server = host.Start(Package.Xml(new Lic(9) { ForUsers = false }, new Lic(0)));
                Assert.Empty(server.GetLicensesValidInformation().Tables["LicenceValidationInformation"].Rows);
            }

            using (var host = NewHost())
            {
                // Only product 0 expires, in 10 days, so exactly one warning row is expected.
                var server = host.Start(Package.Xml(new Lic(9) { ForUsers = false }, new Lic(0) { Expires = Package.InDays(10) }));
                var row = ExpiryRows(server).Single();
                var day = DateTime.Today.AddDays(10);
                Assert.Equal(10, row["Validity"]);
                // ValidDate is the last second of the expiry day: day + 1 day − 1 s. For an expiry
                // 10 days from today that is 23:59:59 on that day.
                Assert.Equal(day.AddDays(1).AddSeconds(-1), row["ValidDate"]);
                Assert.Equal($"The product licence expires in 10 days, on {day.ToString("d", German)}.", row["Description"]);
                // A product appears as "User: Product <code> V.<version>".
                Assert.Equal("User: Product 0 V.9", row["LicenseProducts"]);
            }
        }

        // ---------------- rules ----------------

        [Fact]
        public void Owner_search_matches_config_group_path_name_and_account()
        {
            using (var host = NewHost())
            {
                var teamDesk = new Lic(48);
                var server = host.Start(Package.WithServer(teamDesk, new Lic(0)));
                Lease(server, 48, AddUser(host, "Alice Smith", "Sales > Team A", "CORP\\u4711").ObjectGuid);
                Allocate(server, AddUser(host, "Bob Miller", "Support", "CORP\\u0815"), "1", 0);

                // The search text is matched without regard to case against config group path,
                // user name and account, and the trailing space of "SMITH " does not stop a match.
                // Product 48 has no expiry here, so its name has no suffix.
                Assert.Equal(new[] { "TeamDesk" }, Owners(server, ATGuid.EmptyGuid(), "team"));
                Assert.Equal(new[] { "TeamDesk" }, Owners(server, ATGuid.EmptyGuid(), "SMITH "));
                Assert.Equal(new[] { "TeamDesk" }, Owners(server, ATGuid.EmptyGuid(), "u4711"));
                Assert.Equal(new[] { "XPhone Connect" }, Owners(server, ATGuid.EmptyGuid(), "support"));
                Assert.Equal(new[] { "XPhone Connect" }, Owners(server, ATGuid.EmptyGuid(), "miller"));
                Assert.Equal(new[] { "XPhone Connect" }, Owners(server, ATGuid.EmptyGuid(), "u0815"));
                // With the product 48 filter, "alice" still matches. The second user holds only
                // product 0, so "bob" gives nothing.
                Assert.Equal(new[] { "TeamDesk" }, Owners(server, new ATGuid(teamDesk.Guid), "alice"));
                Assert.Empty(Owners(server, new ATGuid(teamDesk.Guid), "bob"));
            }
        }

        [Fact]
        public void Used_count_of_a_branch_product_is_its_allocations_split_over_its_licences()
        {
            using (var host = NewHost())
            {
                // Two product 0 licences are given: a normal one with count 2, and a demo with
                // count 3 that expires in 30 days. Three users are allocated product 0.
                var server = host.Start(Package.WithServer(new Lic(0) { Count = 2 }, new Lic(0) { Count = 3, Demo = true, Expires = Package.InDays(30) }));
                for (var i = 1; i <= 3; i++)
                    Allocate(server, AddUser(host, "User " + i, "Sales", "CORP\\u" + i), i.ToString(), 0);

                var rows = server.GetProductLicensesInfoList().Cast<ATLicenseProduct>().Where(row => row.ProductName == "XPhone Connect").ToList();
                Assert.Equal(new[] { false, true }, rows.Select(row => row.IsDemo));
                Assert.Equal(new[] { 2, 3 }, rows.Select(row => row.TotalCount));
                // The three allocations fill the normal licence first (2 of 2) and put the
                // remaining 1 on the demo, with the normal row first.
                Assert.Equal(new[] { 2, 1 }, rows.Select(row => row.LeasedLicenseCount));
            }
        }

        [Fact]
        public void Expiry_rows_are_grouped_by_day_and_kept_apart_for_demo_licences()
        {
            using (var host = NewHost())
            {
                // Expiries in 10 days are grouped by demo flag: normal 0 and 26 share a row, and
                // demo 44 and 48 share another. Product 27, in 20 days, is alone. Past expiries of
                // −3 and −5 days share one row per demo flag, each with Validity −2.
                var server = host.Start(Package.Xml(new Lic(9) { ForUsers = false },
                                                    new Lic(0) { Expires = Package.InDays(10) }, new Lic(26) { Expires = Package.InDays(10) }, new Lic(27) { Expires = Package.InDays(20) },
                                                    new Lic(44) { Expires = Package.InDays(10), Demo = true }, new Lic(48) { Expires = Package.InDays(10), Demo = true },
                                                    new Lic(10) { Expires = Package.InDays(-3) }, new Lic(35) { Expires = Package.InDays(-5) }, new Lic(21) { Expires = Package.InDays(-3), Demo = true }));

                // Rows are keyed by their product list, which holds comma-separated products in
                // code order.
                var products = ExpiryRows(server).ToDictionary(row => (string)row["LicenseProducts"], row => (int)row["Validity"]);
                Assert.Equal(new Dictionary<string, int>
                {
                    { "User: Product 0 V.9, User: Product 26 V.9", 10 },
                    { "User: Product 27 V.9", 20 },
                    { "User: Product 44 V.9, User: Product 48 V.9", 10 },
                    { "User: Product 10 V.9, User: Product 35 V.9", -2 },
                    { "User: Product 21 V.9", -2 }
                }, products);
            }
        }

        [Fact]
        public void Expiry_texts_say_today_tomorrow_in_n_days_since_yesterday_and_since_n_days()
        {
            using (var host = NewHost())
            {
                // Each licence expires on a different day, so each gets its own row. The Demo flag
                // decides between "product licence" and "test licence".
                var server = host.Start(Package.Xml(new Lic(9) { ForUsers = false },
                                                    new Lic(0) { Expires = Package.InDays(0) }, new Lic(26) { Expires = Package.InDays(1), Demo = true },
                                                    new Lic(27) { Expires = Package.InDays(5), Demo = true }, new Lic(44) { Expires = Package.InDays(-2) },
                                                    new Lic(48) { Expires = Package.InDays(-5), Demo = true }));

                var texts = ExpiryRows(server).ToDictionary(row => (string)row["LicenseProducts"], row => (string)row["Description"]);
                Assert.Equal("The product licence expires today.", texts["User: Product 0 V.9"]);
                Assert.Equal("The test licence expires tomorrow.", texts["User: Product 26 V.9"]);
                Assert.Equal($"The test licence expires in 5 days, on {DateTime.Today.AddDays(5).ToString("d", German)}.", texts["User: Product 27 V.9"]);
                // An expiry two days back is expected as "yesterday", and one five days back as
                // "(-4 days)". In both cases the text gives one day less than the InDays offset.
                Assert.Equal("The product licence expired yesterday.", texts["User: Product 44 V.9"]);
                Assert.Equal($"The test licence expired on {DateTime.Today.AddDays(-5).ToString("d", German)} (-4 days).", texts["User: Product 48 V.9"]);
            }
        }

        // ---------------- helpers ----------------

        /// <summary>A host with the branch its users belong to, and whose culture is German.</summary>
        private static TestHost NewHost()
        {
            // The language manager is registered through ATLoaderServices, which is where the
            // server's texts take their German culture from.
            var host = new TestHost();
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager, new ATUserLanguageManager { Culture = German });
            host.Users.Branches.Add(new ATBranch { ObjectGuid = Branch, Name = "Branch" });
            return host;
        }

        private static ATUserSerial AddUser(TestHost host, string name, string path, string account, string department = "")
        {
            // Each user gets new guids for itself and its config group. ConfigGroupPath is what
            // owner lists show and search.
            var user = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), BranchId = Branch, ConfigGroupId = ATGuid.NewGuid(), ConfigGroupPath = path,
                                          Name = name, AccountName = account, Department = department };
            host.Users.Users.Add(user);
            return user;
        }

        private string AddLine(string name, string address, string pbxName, params string[] users)
        {
            var lineId = ATGuid.NewGuid();
            var pbxId = ATGuid.NewGuid();
            _lines.Add(lineId);
            // The PBX, the line and the line's usages are stored in static dictionaries keyed by
            // guid, and the line points to its PBX through PBXGuid.
            ATTPBXManager.PBXs[pbxId] = new ATTPBXObjectSerial { ObjectGuid = pbxId, Name = pbxName };
            ATTPBXLineManager.Lines[lineId] = new ATTPBXLineObjectSerial { ObjectGuid = lineId, Name = name, LineAddress = address, PBXGuid = pbxId };
            ATTAdmin.LineUsages[lineId] = users.Select(user => new ATTPBXLineUsageSerial { UserName = user }).ToList();
            return lineId.ToString();
        }

        /// <summary>
        /// Product, edition 1, version 9 and the user or line id are requested. Asserting LICENSED
        /// stops the test at the first lease that fails.
        /// </summary>
        private static void Lease(ATLicenseServer server, int code, object usedBy) =>
            Assert.Equal(ATSingleLicenseClient.enumLicenseState.LICENSED,
                         server.CreateSingleLicenseClient(new ATLicenseRequest { ProductCode = code, Edition = 1, Version = 9, UsedBy = usedBy.ToString() }).LicenseState);

        /// <summary>
        /// One add request for the user's branch, guid and timestamp is sent with an empty release
        /// list.
        /// </summary>
        private static void Allocate(ATLicenseServer server, ATUserSerial user, string timeStamp, params int[] codes) =>
            server.ProcessLicenseRequests(new List<ATLicenseUserConfigRequestData> { new ATLicenseUserConfigRequestData(codes.ToList(), user.BranchId, user.ObjectGuid, timeStamp) },
                                          new List<ATLicenseUserConfigRequestData>());

        private static List<ATUserLicenseListEntry> UserLicenses(ATLicenseServer server, ATGuid productId, string owner) =>
            server.GetLeasedUserLicenses(productId, owner).Cast<ATUserLicenseListEntry>().ToList();

        /// <summary>
        /// Only the product names are kept, which include the "valid until" suffix where there is
        /// one.
        /// </summary>
        private static IEnumerable<string> Owners(ATLicenseServer server, ATGuid productId, string owner) =>
            UserLicenses(server, productId, owner).Select(entry => entry.ProductName);

        private static IEnumerable<int> Codes(ArrayList infos) => infos.Cast<ATProductLicenseInfo>().Select(info => info.Code);

        private static IEnumerable<DataRow> ExpiryRows(ATLicenseServer server) =>
            server.GetLicensesValidInformation().Tables["LicenceValidationInformation"].Rows.Cast<DataRow>();

        private static void AssertRow(ATLicenseProduct row, bool forUsers, bool demo, DateTime? validUntil, int total, int used)
        {
            Assert.Equal(forUsers, row.LicenseForUsers);
            Assert.Equal(demo, row.IsDemo);
            // Only the date part of ValidUntil is compared, and a row without an end compares as
            // null.
            Assert.Equal(validUntil, row.ValidUntil?.Date);
            Assert.Equal(total, row.TotalCount);
            Assert.Equal(used, row.LeasedLicenseCount);
        }

        /// <summary>
        /// TryRemove skips ids that are already gone. PBX entries are not removed here.
        /// </summary>
        public void Dispose()
        {
            foreach (var lineId in _lines)
            {
                ATTPBXLineManager.Lines.TryRemove(lineId, out _);
                ATTAdmin.LineUsages.TryRemove(lineId, out _);
            }
        }
    }
}
