/*
 * Tests of feature licensing on an ATLicenseServer started by a TestHost. Each test builds a host
 * whose users all sit in one shared branch, starts a server from a package and allocates product
 * codes to users through ProcessLicenseRequests. It then checks features, feature clients and the
 * debug views. Feature clients are built through a helper that points ATLicenseServer.Instance at
 * the test server for the call and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.User;
using Xunit;
using State = CALBEREL.Atlas.ATSingleLicenseClient.enumLicenseState;

namespace AtlasLicense.Tests
{
    public class FeatureTests
    {
        /// <summary>
        /// One branch id for the whole class: NewHost registers it and AddUser puts every user in
        /// it, so GetFeatures and the debug maps are queried with it. Each test still builds its
        /// own host.
        /// </summary>
        private static readonly ATGuid Branch = ATGuid.NewGuid();

        // ---------------- features ----------------

        [Fact]
        public void Feature_client_holds_a_licence_client_per_required_product_and_features_follow_allocations()
        {
            using (var host = NewHost())
            {
                // Alice is allocated both products of the package, so every feature needing 0 and
                // 44 is hers.
                var server = host.Start(Package.WithServer(new Lic(0), new Lic(44)));
                var alice = AddUser(host, "1");
                Allocate(server, alice, 0, 44);

                // Forwarding needs products 0 and 44, so the feature client holds one
                // single-licence client per product, in that order, and both are licensed through
                // alice's allocations.
                var client = CreateFeatureClient(server, ATFeature.Forwarding, alice);
                Assert.Equal(ATFeature.Forwarding, client.Feature);
                Assert.Equal(new[] { 0, 44 }, client.Clients.Select(c => c.ProductInfo.Code));
                Assert.All(client.Clients, c => Assert.True(HasLicence(c)));

                Assert.Equal(new[] { 0, 44 }, server.GetRequiredProductsForFeature(ATFeature.Forwarding).Select(p => p.Code));
                // Core needs only product 0 and FAXSERVER needs 26; 26 is not in the package, so
                // the required products come from the feature, not from what is licensed.
                var required = server.GetRequiredProductsForFeatures(new[] { ATFeature.Core, ATFeature.FAXSERVER });
                Assert.Equal(new[] { 0 }, required[ATFeature.Core].Select(p => p.Code));
                Assert.Equal(new[] { 26 }, required[ATFeature.FAXSERVER].Select(p => p.Code));
                Assert.Equal(44, server.GetProductCode(ATFeature.Forwarding).Code);
                // DomainFederation gives a product code of -1.
                Assert.Equal(-1, server.GetProductCode(ATFeature.DomainFederation).Code);
                Assert.Contains(ATFeature.Forwarding, server.GetFeatures(Branch, alice.ObjectGuid));
            }
        }

        // ---------------- debug data ----------------

        [Fact]
        public void Debug_data_shows_product_infos_pending_requests_branch_tree_client_states_and_groups_with_errors()
        {
            using (var host = NewHost())
            {
                var server = host.Start(Package.WithServer(new Lic(0)));
                var alice = AddUser(host, "1");
                var bob = AddUser(host, "2");
                // Product 0 has the default count here, and alice is allocated first, so she gets
                // it and bob's request stays pending.
                Allocate(server, alice, 0);
                Allocate(server, bob, 0);
                // Bob asks for version 9 of product 0 directly; GC.KeepAlive at the end keeps this
                // client reachable while the debug views are read.
                var bobClient = server.CreateSingleLicenseClient(new ATLicenseRequest { ProductCode = 0, Version = 9, UsedBy = bob.ObjectGuid.ToString() });

                IDebugData debug = server;
                // The expected list holds 9 and 41 besides the package's product 0.
                Assert.Equal(new[] { 0, 9, 41 }, debug.GetAllProductLicenseInfos().Select(info => info.Code));
                // Alice is filed under the no-contingent branch id, keyed by her timestamp "1",
                // whereas bob's pending request is filed under the real branch.
                Assert.Equal(alice.ObjectGuid, debug.GetBranchLicensesBranchTree()[ATLicenseContingentInfo.NoContingentBranchId][0]["1"]);
                Assert.Equal(bob.ObjectGuid, debug.GetPendingLicenseRequests()[Branch][0]["2"]);
                // Either not-allocated or invalid is accepted as bob's client state.
                Assert.Contains(debug.GetSingleLicenseClientStates()[bob.ObjectGuid][0], new[] { State.LICENSE_NOT_ALLOCATED, State.Invalid });
                Assert.Equal(new[] { bob.ConfigGroupId }, debug.GetConfigGroupIdsWithLicenseErrors());
                GC.KeepAlive(bobClient);
            }
        }

        // ---------------- rules ----------------

        [Fact]
        public void A_user_has_a_feature_only_while_every_product_it_needs_is_allocated_to_him()
        {
            using (var host = NewHost())
            {
                // Product 0 has two licences and 44 the default count, so both users get 0 but
                // only alice, allocated first, gets 44.
                var server = host.Start(Package.WithServer(new Lic(0) { Count = 2 }, new Lic(44)));
                var alice = AddUser(host, "1");
                var bob = AddUser(host, "2");
                Allocate(server, alice, 0, 44);
                Allocate(server, bob, 0, 44);

                Assert.Contains(ATFeature.Core, server.GetFeatures(Branch, bob.ObjectGuid));
                Assert.DoesNotContain(ATFeature.Forwarding, server.GetFeatures(Branch, bob.ObjectGuid));
                // Bob's Forwarding client shows product 0 licensed and 44 not, which is why he
                // lacks the feature.
                Assert.Equal(new[] { true, false }, CreateFeatureClient(server, ATFeature.Forwarding, bob).Clients.Select(HasLicence));
                // A user with no allocation has no features at all, not even Core.
                Assert.Empty(server.GetFeatures(Branch, AddUser(host, "3").ObjectGuid));

                // After alice's release, bob gains Forwarding without a new Allocate call, so the
                // test relies on his earlier request for 44 being served from the freed licence.
                server.ReleaseAllLicenses(Branch, alice.ObjectGuid, "1");
                Assert.Contains(ATFeature.Forwarding, server.GetFeatures(Branch, bob.ObjectGuid));
                Assert.Empty(server.GetFeatures(Branch, alice.ObjectGuid));
            }
        }

        [Fact]
        public void Feature_of_a_leased_product_leases_it_for_the_user_while_licences_last()
        {
            using (var host = NewHost())
            {
                // Product 48 is given with Edition 0 and the default count.
                var server = host.Start(Package.WithServer(new Lic(48) { Edition = 0 }));

                // The first user's TeamDesk client is licensed outright; the second user finds the
                // only licence taken.
                Assert.Equal(State.LICENSED, CreateFeatureClient(server, ATFeature.TeamDesk, AddUser(host, "1")).Clients.Single().LicenseState);
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, CreateFeatureClient(server, ATFeature.TeamDesk, AddUser(host, "2")).Clients.Single().LicenseState);
            }
        }

        // ---------------- helpers ----------------

        /// <summary>A host with the branch its users belong to.</summary>
        private static TestHost NewHost()
        {
            var host = new TestHost();
            host.Users.Branches.Add(new ATBranch { ObjectGuid = Branch, Name = "Branch" });
            return host;
        }

        /// <summary>
        /// Adds a user in the shared branch with a fresh object guid and config group; the
        /// timestamp string also forms the name and is the key the debug views and
        /// ReleaseAllLicenses use.
        /// </summary>
        private static ATUserSerial AddUser(TestHost host, string licenseTimeStamp)
        {
            var user = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), BranchId = Branch, ConfigGroupId = ATGuid.NewGuid(), Name = "User " + licenseTimeStamp,
                                          LicenseTimestamp = licenseTimeStamp };
            host.Users.Users.Add(user);
            return user;
        }

        /// <summary>
        /// Sends one allocation request for the given codes with an empty second list. Call order
        /// decides who gets a scarce licence, as the rules test shows.
        /// </summary>
        private static void Allocate(ATLicenseServer server, ATUserSerial user, params int[] codes) =>
            server.ProcessLicenseRequests(new List<ATLicenseUserConfigRequestData> { new ATLicenseUserConfigRequestData(codes.ToList(), user.BranchId, user.ObjectGuid, user.LicenseTimestamp) },
                                          new List<ATLicenseUserConfigRequestData>());

        /// <summary>Allocated when the client was built, or told so since by the server's notification thread.</summary>
        private static bool HasLicence(ATSingleLicenseClient client) =>
            client.LicenseState == State.LICENSE_ALLOCATED || client.LicenseState == State.Valid || client.LicenseState == State.LICENSED;

        /// <summary>The feature client builder asks ATLicenseServer.Instance, so the test server stands in for it meanwhile.</summary>
        private static ATLicenseFeatureClient CreateFeatureClient(ATLicenseServer server, ATFeature feature, ATUserSerial user)
        {
            // Instance is static and shared, so the finally block restores the previous value even
            // when building the client throws.
            var previous = ATLicenseServer.Instance;
            ATLicenseServer.Instance = server;
            try
            {
                return server.CreateFeatureClient(new ATLicenseFeatureRequest { Feature = feature, UsedBy = user.ObjectGuid.ToString() });
            }
            finally
            {
                ATLicenseServer.Instance = previous;
            }
        }
    }
}
