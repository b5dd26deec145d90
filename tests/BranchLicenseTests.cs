/*
 * Tests allocation of branch licences through ATLicenseServer: which users get product 0, which
 * wait, and when waiting users are served. Users and branches carry LicenseTimestamp strings that
 * rank their age, and in these tests the oldest requests win. Each test starts a TestHost with a
 * package and adds branches and users, then sends add and release lists through
 * ProcessLicenseRequests. It reads the outcome through GetProductCodes, contingent info, config
 * group error lists and no-lease client states. Client states, notifications, general settings and
 * branch manager counts change on other threads, so WaitFor polls them for up to five seconds.
 * Private fields are read by reflection in Field to reach the branch licences, the expiry
 * controller and the no-lease client table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.License.LeasedLicense;
using CALBEREL.Atlas.User;
using Xunit;
using State = CALBEREL.Atlas.ATSingleLicenseClient.enumLicenseState;

namespace AtlasLicense.Tests
{
    /// <summary>Branch licences, contingents and the expiry timer through ATLicenseServer, with the host's managers as TestHost registers them.</summary>
    public class BranchLicenseTests
    {
        /// <summary>
        /// The three branch guids share the middle "0000-0000-0000", which GroupOf replaces to
        /// derive each branch's default config group guid.
        /// </summary>
        private static readonly ATGuid BranchA = new ATGuid("{aaaaaaaa-0000-0000-0000-000000000001}");
        private static readonly ATGuid BranchB = new ATGuid("{bbbbbbbb-0000-0000-0000-000000000002}");
        private static readonly ATGuid BranchC = new ATGuid("{cccccccc-0000-0000-0000-000000000003}");

        [Fact]
        public void Requests_are_allocated_oldest_first_the_rest_wait_and_a_release_hands_the_licence_on()
        {
            using (var host = new TestHost())
            {
                // Product 0 has count 2, so of three users requesting it, one must wait.
                var server = host.Start(Package.WithServer(new Lic(0) { Count = 2 }, new Lic(44), new Lic(26), new Lic(27)));
                var (first, second, third) = (AddUser(host, BranchA, "2019-01"), AddUser(host, BranchA, "2019-02"), AddUser(host, BranchA, "2019-03"));

                // The list order is third, first, second. The licences still go to first and
                // second, so allocation follows the timestamps, not the list order.
                server.ProcessLicenseRequests(Requests(Request(third, 0), Request(first, 0), Request(second, 0)), Requests());

                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchA, second.ObjectGuid));
                Assert.Empty(server.GetProductCodes(BranchA, third.ObjectGuid));
                // The waiting user's problem map reports Problem for product 0, and the map is
                // indexed by product code.
                Assert.Equal(ATLicenseContingentInfoProductState.Problem, server.GetLicenseProblemsFromUser(BranchA, third.ObjectGuid)[0]);
                Assert.Equal(new[] { third.ConfigGroupId }, server.GetConfigGroupIdsWithLicenseErrors());
                // Taken before the release, this client of the waiting user starts as
                // LICENSE_NOT_ALLOCATED and becomes Valid once the licence passes to him.
                var client = NoLeaseClient(server, third, 0);
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, client.State);

                // Releasing the first user hands his licence to the waiting third user. That user
                // then has product 0 and the Core feature, the error list is empty, and a branch
                // notification for BranchA reaches client config.
                server.ReleaseAllLicenses(BranchA, first.ObjectGuid, first.LicenseTimestamp);

                Assert.Empty(server.GetProductCodes(BranchA, first.ObjectGuid));
                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchA, third.ObjectGuid));
                Assert.Contains(ATFeature.Core, server.GetFeatures(BranchA, third.ObjectGuid));
                Assert.Empty(server.GetConfigGroupIdsWithLicenseErrors());
                Assert.True(WaitFor(() => client.State == State.Valid));
                Assert.True(WaitFor(() => host.ClientConfig.Notifications.Any(n => n.Kind == ATCCSrvNotificationKind.Branch && n.Id == BranchA)));

                // Releasing the same user a second time changes nothing. The other two keep
                // product 0, and the released user has no problems listed.
                server.ReleaseAllLicenses(BranchA, first.ObjectGuid, first.LicenseTimestamp);

                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchA, second.ObjectGuid));
                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchA, third.ObjectGuid));
                Assert.Empty(server.GetLicenseProblemsFromUser(BranchA, first.ObjectGuid));
            }
        }

        [Fact]
        public void Contingents_split_licences_per_branch_trim_the_youngest_and_Disable_returns_one_pool()
        {
            using (var host = new TestHost())
            {
                // Three licences of product 0 are split between two branches. Branch A's timestamp
                // is older than branch B's.
                var server = host.Start(Package.WithServer(new Lic(0) { Count = 3 }, new Lic(44), new Lic(26), new Lic(27)));
                AddBranch(host, BranchA, "2019");
                AddBranch(host, BranchB, "2020");
                var a = AddUser(host, BranchA, "01");
                var (b1, b2) = (AddUser(host, BranchB, "02"), AddUser(host, BranchB, "03"));
                // General settings are stored first so that Enable and Disable can be checked
                // through their LicenseContingentsEnabled flag.
                ATGeneralSettingsManager.Instance.SetSettings(new ATGeneralSettingsSerial(), false);

                // The contingent asks for 2 + 2 = 4 of 3 licences, so the youngest branch, B, gets
                // only 1. Its configuration still reads 2.
                server.Enable(Contingent((BranchA, "2019", 2), (BranchB, "2020", 2)));
                server.ProcessLicenseRequests(Requests(Request(b2, 0), Request(b1, 0), Request(a, 0)), Requests());

                Assert.True(server.IsEnabled);
                Assert.Equal(2, server.GetCurrent().Configuration[BranchB][0]);
                var entry = ((ATLicenseContingentInfo)server.GetContingentInfo()).GetContingentInfoEntry(BranchB, 0);
                // Branch B's entry: configured 2, real 1, free 0 and pending 1. The pending one is
                // b2, which is younger than b1. The state is ContingentReduced.
                Assert.Equal((2, 1, 0, 1, ATLicenseContingentInfoProductState.ContingentReduced),
                             (entry.ConfiguredLicenseCount, entry.RealLicenseCount, entry.FreeLicenseCount, entry.PendingLicenseCount, entry.State));
                Assert.Empty(server.GetProductCodes(BranchB, b2.ObjectGuid));
                Assert.True(WaitFor(() => ATGeneralSettingsManager.Instance.GetSettings(false).LicenseContingentsEnabled));
                // The branch manager is sent the configured count of 2 for branch B.
                Assert.True(WaitFor(() => Count(host.Users.LicenseCountConfigured, BranchB) == 2));
                Assert.True(WaitFor(() => host.ClientConfig.Notifications.Any(n => n.Kind == ATCCSrvNotificationKind.Branch && n.Id == BranchB)));

                // Add for a branch already in the contingent leaves its count at 2. It does not
                // replace the existing entry.
                server.Add(BranchA, new Dictionary<int, int> { { 0, 3 } }, "2021");
                Assert.Equal(2, server.GetCurrent().Configuration[BranchA][0]);

                // Disabling removes the per-branch split. All 3 licences then serve a, b1 and b2
                // from one pool, so b2 gets product 0.
                server.Disable();

                Assert.False(server.IsEnabled);
                Assert.Empty(server.GetCurrent().Configuration);
                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchB, b2.ObjectGuid));
                Assert.True(WaitFor(() => !ATGeneralSettingsManager.Instance.GetSettings(false).LicenseContingentsEnabled));
            }
        }

        [Fact]
        public void Expired_demo_licences_are_left_out_and_the_expiry_timer_reinitialises_branch_licences()
        {
            using (var host = new TestHost())
            {
                var inTwoDays = DateTime.Today.AddDays(2);
                // Three product 0 licences are given: a normal one, a demo that expired yesterday
                // and a demo that expires in two days. The expired demo is left out, so 2 licences
                // serve 3 users, which gives 1, 1, 0.
                var server = host.Start(Package.WithServer(new Lic(0),
                                                           new Lic(0) { Demo = true, Expires = Package.Date(DateTime.Today.AddDays(-1)) },
                                                           new Lic(0) { Demo = true, Expires = Package.Date(inTwoDays) }));
                var users = new[] { AddUser(host, BranchA, "01"), AddUser(host, BranchA, "02"), AddUser(host, BranchA, "03") };
                server.ProcessLicenseRequests(Requests(users.Select(user => Request(user, 0)).ToArray()), Requests());
                Assert.Equal(new[] { 1, 1, 0 }, users.Select(user => server.GetProductCodes(BranchA, user.ObjectGuid).Count));

                // The controller arms its timer for 23:59:59 of the next expiration date (a date of today is still valid
                // until then), so the licence cannot really expire within a test: check what it computes from the
                // server's branch licences, then fire its timer before the licence's date and after it.
                var branchLicenses = (CALBEREL.Atlas.License.BranchLicenses.BranchLicenses)Field(server, "_branchLicenses");
                var now = DateTime.Now;
                // Only the licence expiring in two days is pending expiry. The normal licence has
                // no date, and the other demo has already expired.
                var next = ExpiredLicenseController.GetNextExpiredLicenses(now, branchLicenses.Licenses).Single();
                Assert.Equal(Package.Date(inTwoDays), next.ExpirationDate);
                // The span runs from now to 23:59:59 of the expiry day. Called at 10:00 today, it
                // is 2 days 13:59:59.
                Assert.Equal(inTwoDays.AddDays(1).AddSeconds(-1) - now, ExpiredLicenseController.GetTimeSpanToNextExpirationDate(next, now));

                // Notifications of kind All count the reinitialisations. The server's start has
                // made one already.
                Func<int> reinitialisations = () => host.ClientConfig.Notifications.Count(n => n.Kind == ATCCSrvNotificationKind.All);
                Assert.True(WaitFor(() => reinitialisations() == 1));
                var controller = (ExpiredLicenseController)Field(branchLicenses, "_expiredLicenseController");
                var expired = new List<string>();
                controller.OnNextLicenseExpired += (sender, infos) => expired.Add(infos);
                // TimerProc is private and takes a single state argument, which is passed as null.
                var timerProc = typeof(ExpiredLicenseController).GetMethod("TimerProc", BindingFlags.NonPublic | BindingFlags.Instance);

                // fired before the date, as at the timer's 20-day cap: nothing has expired
                timerProc.Invoke(controller, new object[] { null });
                Assert.Empty(expired);

                // the date has passed: the fired timer reports the licence and the branch licences leave it out
                typeof(CALBEREL.Atlas.XML.License.LICXmlProductLicenseBase).GetField("<ExpirationDate>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(next, Package.Date(DateTime.Today.AddDays(-1)));
                timerProc.Invoke(controller, new object[] { null });
                Assert.Single(expired);
                Assert.True(WaitFor(() => reinitialisations() == 2));
                // With both demos gone, one licence remains, and only the oldest user keeps
                // product 0.
                Assert.Equal(new[] { 1, 0, 0 }, users.Select(user => server.GetProductCodes(BranchA, user.ObjectGuid).Count));
            }
        }

        [Fact]
        public void A_younger_holder_gives_way_to_an_older_request_and_a_release_list_grants_the_oldest_pending()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(0)));
                var (older, young, youngest) = (AddUser(host, BranchA, "01"), AddUser(host, BranchA, "02"), AddUser(host, BranchA, "03"));
                // With one licence, young gets it first and youngest waits.
                server.ProcessLicenseRequests(Requests(Request(young, 0)), Requests());
                server.ProcessLicenseRequests(Requests(Request(youngest, 0)), Requests());
                var client = NoLeaseClient(server, young, 0);
                Assert.Equal(State.LICENSE_ALLOCATED, client.State);

                // An older request takes the licence from the younger holder, whose client then
                // turns Invalid.
                server.ProcessLicenseRequests(Requests(Request(older, 0)), Requests());

                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchA, older.ObjectGuid));
                Assert.Empty(server.GetProductCodes(BranchA, young.ObjectGuid));
                Assert.True(WaitFor(() => client.State == State.Invalid));

                // A release list that holds only the older user gives the licence to the oldest
                // pending request. That is young ("02") ahead of youngest ("03").
                server.ProcessLicenseRequests(Requests(), Requests(Request(older, 0)));

                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchA, young.ObjectGuid));
                Assert.Contains(0, server.GetLicenseProblemsFromUser(BranchA, youngest.ObjectGuid).Keys);
                Assert.True(WaitFor(() => client.State == State.Valid));
            }
        }

        [Fact]
        public void Contingent_counts_past_the_package_are_trimmed_from_the_youngest_branches_and_restored_when_a_branch_goes()
        {
            using (var host = new TestHost())
            {
                // Counts of 2, 2 and 1 ask for 5 of 3 licences. They are trimmed from the youngest
                // branch up: A keeps 2, B gets 1 and C gets 0.
                var server = host.Start(Package.WithServer(new Lic(0) { Count = 3 }));
                AddBranch(host, BranchA, "2019");
                AddBranch(host, BranchB, "2020");
                AddBranch(host, BranchC, "2021");
                var contingent = Contingent((BranchA, "2019", 2), (BranchB, "2020", 2), (BranchC, "2021", 1));

                server.Enable(contingent);
                Assert.Equal(new[] { 2, 1, 0 }, RealCounts(server, BranchA, BranchB, BranchC));

                // Disabling and enabling again gives the same split as the first Enable.
                server.Disable();
                server.Enable(contingent);
                Assert.Equal(new[] { 2, 1, 0 }, RealCounts(server, BranchA, BranchB, BranchC));

                // Removing branch A frees its 2 licences, so B returns to 2 and C to 1. Branch A
                // is also dropped from the configuration and from the branch manager's configured
                // counts.
                server.Remove(BranchA);
                Assert.Equal(new[] { 2, 1 }, RealCounts(server, BranchB, BranchC));
                Assert.False(server.GetCurrent().Configuration.ContainsKey(BranchA));
                Assert.True(WaitFor(() => host.Users.LicenseCountConfigured != null && !host.Users.LicenseCountConfigured.ContainsKey(BranchA)));
            }
        }

        [Fact]
        public void Update_that_shrinks_a_branch_makes_its_youngest_users_wait_and_Add_gives_a_new_branch_its_count()
        {
            using (var host = new TestHost())
            {
                // Four licences, with a contingent that gives branch A 3 of them, so all three of
                // A's users get product 0 at first.
                var server = host.Start(Package.WithServer(new Lic(0) { Count = 4 }));
                AddBranch(host, BranchA, "2019");
                AddBranch(host, BranchB, "2020");
                var users = new[] { AddUser(host, BranchA, "01"), AddUser(host, BranchA, "02"), AddUser(host, BranchA, "03") };
                server.Enable(Contingent((BranchA, "2019", 3)));
                server.ProcessLicenseRequests(Requests(users.Select(user => Request(user, 0)).ToArray()), Requests());
                var youngestClient = NoLeaseClient(server, users[2], 0);
                Assert.Equal(State.LICENSE_ALLOCATED, youngestClient.State);

                // Shrinking A to 1 keeps only the oldest user. The two younger users wait (pending
                // 2), and the youngest's client turns Invalid.
                server.Update(BranchA, new Dictionary<int, int> { { 0, 1 } }, "2019");

                Assert.Equal(new[] { 1, 0, 0 }, users.Select(user => server.GetProductCodes(BranchA, user.ObjectGuid).Count));
                Assert.Equal(2, ((ATLicenseContingentInfo)server.GetContingentInfo()).GetContingentInfoEntry(BranchA, 0).PendingLicenseCount);
                Assert.True(WaitFor(() => youngestClient.State == State.Invalid));
                // The branch manager is sent both the configured and the assigned count, and each
                // becomes 1.
                Assert.True(WaitFor(() => Count(host.Users.LicenseCountConfigured, BranchA) == 1 && Count(host.Users.LicenseCountAssigned, BranchA) == 1));

                // Raising A back to 2 grants the next oldest waiting user.
                server.Update(BranchA, new Dictionary<int, int> { { 0, 2 } }, "2019");
                Assert.Equal(new[] { 1, 1, 0 }, users.Select(user => server.GetProductCodes(BranchA, user.ObjectGuid).Count));

                // an update of a branch the contingent lacks is logged with the contingent's state, as every other operation logs it
                var log = new System.IO.StringWriter();
                var listener = new TextWriterTraceListener(log);
                Trace.Listeners.Add(listener);
                // Trace.Listeners is shared by the whole process. The finally block removes the
                // listener even if Update throws, so later tests do not write into this log.
                try { server.Update(BranchC, new Dictionary<int, int> { { 0, 1 } }, "2021"); }
                finally { Trace.Listeners.Remove(listener); }
                Assert.Contains("(contingent disabled: False, operation: UpdateBranch)", log.ToString());

                var b = AddUser(host, BranchB, "04");
                // Adding branch B with 2 lets its user take one of the licences A no longer uses.
                server.Add(BranchB, new Dictionary<int, int> { { 0, 2 } }, "2020");
                server.ProcessLicenseRequests(Requests(Request(b, 0)), Requests());
                Assert.Equal(new[] { 0 }, server.GetProductCodes(BranchB, b.ObjectGuid));
                Assert.Equal(2, server.GetCurrent().Configuration[BranchB][0]);
            }
        }

        [Fact]
        public void A_client_the_garbage_collector_took_is_forgotten_while_the_user_keeps_the_product_for_his_living_client()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(0)));
                var user = AddUser(host, BranchA, "01");
                var client = NoLeaseClient(server, user, 0);
                // _userIdToClientReferences maps a user and a product code to a list of weak
                // references to that user's clients.
                var clients = (SingleLicenseNoLeaseClients)Field(server, "_singleLicenseNoLeaseClients");
                var references = clients._userIdToClientReferences[user.ObjectGuid][0];
                // A weak reference with no target stands for a client the garbage collector has
                // taken.
                references.Add(new WeakReference<IATSingleLicenseNoLeaseClient>(null));

                // Allocation tells the living client (Valid), and afterwards the dead reference is
                // gone from the list. The user stays listed under product 0.
                server.ProcessLicenseRequests(Requests(Request(user, 0)), Requests());

                Assert.True(WaitFor(() => client.State == State.Valid));
                Assert.Single(references);
                Assert.Contains(user.ObjectGuid, clients._productCodesToUserIds[0]);
            }
        }

        [Fact]
        public void Disable_returns_waiting_users_to_one_pool_oldest_first_and_Reset_releases_everyone()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(0) { Count = 2 }));
                AddBranch(host, BranchA, "2019");
                AddBranch(host, BranchB, "2020");
                var (a1, a2, b) = (AddUser(host, BranchA, "01"), AddUser(host, BranchA, "02"), AddUser(host, BranchB, "03"));
                var contingent = Contingent((BranchA, "2019", 1), (BranchB, "2020", 1));
                // Each branch gets 1 licence. a1 takes A's licence and a2 waits, while b takes B's
                // licence.
                server.Enable(contingent);
                server.ProcessLicenseRequests(Requests(Request(a1, 0), Request(a2, 0), Request(b, 0)), Requests());
                Assert.Equal(new[] { 1, 0, 1 }, new[] { a1, a2, b }.Select(user => server.GetProductCodes(user.BranchId, user.ObjectGuid).Count));

                // After Disable, the 2 licences are given by timestamp across both branches: a1
                // ("01") and a2 ("02") hold them, and b ("03") waits. That puts b's config group
                // on the error list.
                server.Disable();

                Assert.Equal(new[] { 1, 1, 0 }, new[] { a1, a2, b }.Select(user => server.GetProductCodes(user.BranchId, user.ObjectGuid).Count));
                Assert.Equal(new[] { b.ConfigGroupId }, server.GetConfigGroupIdsWithLicenseErrors());

                // Enabling the same contingent again restores the per-branch result.
                server.Enable(contingent);
                Assert.Equal(new[] { 1, 0, 1 }, new[] { a1, a2, b }.Select(user => server.GetProductCodes(user.BranchId, user.ObjectGuid).Count));

                // Reset disables contingents and releases every user's licence.
                server.Reset();

                Assert.False(server.IsEnabled);
                Assert.All(new[] { a1, a2, b }, user => Assert.Empty(server.GetProductCodes(user.BranchId, user.ObjectGuid)));
                // Only b and a2 ask again, so they get both licences and a1 stays without.
                server.ProcessLicenseRequests(Requests(Request(b, 0), Request(a2, 0)), Requests());
                Assert.Equal(new[] { 0, 1, 1 }, new[] { a1, a2, b }.Select(user => server.GetProductCodes(user.BranchId, user.ObjectGuid).Count));
            }
        }

        /// <summary>A branch as the host knows it: in the branch list, in the container manager, with a default config group giving Core (product 0).</summary>
        private static void AddBranch(TestHost host, ATGuid id, string timeStamp)
        {
            // The branch, its default config group (with Core, which product 0 gives) and its
            // container entry are added under host.Users.SyncRoot, as AddUser also does.
            var branch = new ATBranch { ObjectGuid = id, Name = "Branch " + timeStamp, LicenseTimestamp = timeStamp };
            lock (host.Users.SyncRoot)
            {
                host.Users.Branches.Add(branch);
                host.Users.ConfigGroups.Add(new ATConfigGroup { ObjectGuid = GroupOf(id), BranchId = id, Name = "Default", Type = "default", Functions = { "Core" } });
            }
            host.Containers.Containers[id] = branch;
        }

        /// <summary>
        /// The fixed branch guids have the run "0000-0000-0000", which is replaced by
        /// "1111-1111-1111". A guid without that run maps to itself.
        /// </summary>
        private static ATGuid GroupOf(ATGuid branch) => new ATGuid(branch.ToString().Replace("0000-0000-0000", "1111-1111-1111"));

        private static ATUserSerial AddUser(TestHost host, ATGuid branch, string timeStamp)
        {
            // The user gets his branch's default config group, so an allocation of product 0 gives
            // him the Core feature.
            var user = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), BranchId = branch, ConfigGroupId = GroupOf(branch), LicenseTimestamp = timeStamp, Name = "User " + timeStamp };
            lock (host.Users.SyncRoot)
                host.Users.Users.Add(user);
            return user;
        }

        private static ATLicenseUserConfigRequestData Request(ATUserSerial user, params int[] codes) =>
            new ATLicenseUserConfigRequestData(codes.ToList(), user.BranchId, user.ObjectGuid, user.LicenseTimestamp);

        private static List<ATLicenseUserConfigRequestData> Requests(params ATLicenseUserConfigRequestData[] requests) => requests.ToList();

        /// <summary>
        /// The cast requires that the server returns a no-lease client for a request made with a
        /// user's guid.
        /// </summary>
        private static ATSingleLicenseNoLeaseClient NoLeaseClient(ATLicenseServer server, ATUserSerial user, int code) =>
            (ATSingleLicenseNoLeaseClient)server.CreateSingleLicenseClient(new ATLicenseRequest { ProductCode = code, Edition = 1, Version = 9, UsedBy = user.ObjectGuid.ToString() });

        /// <summary>
        /// Each branch gets one product 0 count. AddOrReplace means a branch given twice keeps its
        /// last count.
        /// </summary>
        private static ATLicenseContingent Contingent(params (ATGuid branch, string timeStamp, int count)[] branches)
        {
            var contingent = new ATLicenseContingent();
            foreach (var (branch, timeStamp, count) in branches)
                contingent.AddOrReplace(branch, timeStamp, new Dictionary<int, int> { { 0, count } });
            return contingent;
        }

        private static int[] RealCounts(ATLicenseServer server, params ATGuid[] branches)
        {
            var info = (ATLicenseContingentInfo)server.GetContingentInfo();
            return branches.Select(branch => info.GetContingentInfoEntry(branch, 0).RealLicenseCount).ToArray();
        }

        /// <summary>The count of XPhone Connect (0) the proxy sent to the branch manager for a branch, -1 when none.</summary>
        private static int Count(Dictionary<ATGuid, Dictionary<int, int>> counts, ATGuid branch) =>
            counts != null && counts.TryGetValue(branch, out var products) && products.TryGetValue(0, out var count) ? count : -1;

        /// <summary>
        /// GetField works on the runtime type, so only fields declared in that class are found, not
        /// private fields of base classes.
        /// </summary>
        private static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Polls for what a worker thread or task scheduler does, for at most five seconds.</summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked every 20 ms, and WaitFor returns false after five
                // seconds so that the assert fails rather than hangs.
                if (watch.Elapsed > TimeSpan.FromSeconds(5))
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
