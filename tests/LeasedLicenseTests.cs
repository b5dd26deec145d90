/*
 * Tests of leased licences: a request for a product code yields a single-licence client that is
 * licensed when a free entry is leased to the requesting user, and not allocated otherwise. Each
 * test starts a server from a package through TestHost, leases through Lease with edition 1 and
 * version 9, and reads the leased count by product name. The tests cover renewal, reset, expiry
 * sweeps timed with real sleeps on short lease times, multiple-licence requests, demo licences and
 * a product that takes another product's entry.
 */
using System;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.License;
using Xunit;
using State = CALBEREL.Atlas.ATSingleLicenseClient.enumLicenseState;

namespace AtlasLicense.Tests
{
    public class LeasedLicenseTests
    {
        private const int TapiLine = 21, AppLink = 45, AppLinkPlus = 47;

        /// <summary>
        /// ValidTo defaults to DateTime.MinValue; the validity test shows that today is leased
        /// while two years ahead is refused.
        /// </summary>
        private static ATSingleLicenseClient Lease(ATLicenseServer server, int code, string user, DateTime? validTo = null) =>
            server.CreateSingleLicenseClient(new ATLicenseRequest
            {
                ProductCode = code, Edition = 1, Version = 9, UsedBy = user, ValidTo = validTo ?? DateTime.MinValue
            });

        /// <summary>
        /// Users are plain guid strings, and LicenseOwnerGuid equals the guid parsed from the same
        /// string.
        /// </summary>
        private static string NewUser() => ATGuid.NewGuid().ToString();

        /// <summary>
        /// Single throws if the name is absent or repeated, so a wrong product name fails the test.
        /// </summary>
        private static int UsedCount(ATLicenseServer server, string productName) =>
            server.GetProductLicensesInfoList().Cast<ATLicenseProduct>().Single(p => p.ProductName == productName).LeasedLicenseCount;

        // A free entry is leased to the requesting user; an unknown product code is not allocated.
        [Fact]
        public void CreateSingleLicenseClient_leases_a_free_entry_to_the_user()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(TapiLine)));
                var user = NewUser();

                var client = Lease(server, TapiLine, user);

                Assert.Equal(State.LICENSED, client.LicenseState);
                Assert.Equal(new ATGuid(user), client.LicenseOwnerGuid);
                Assert.NotEqual(ATGuid.EmptyGuid(), client.LicenseId);
                Assert.Equal(1, UsedCount(server, "TAPI Line"));
                // Code 99 is not in the package, so the request comes back not allocated instead
                // of throwing.
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, 99, user).LicenseState);
            }
        }

        // Renew keeps a held lease, reset frees one entry, reset-all frees every lease of a user.
        [Fact]
        public void Renew_reset_and_reset_all_change_what_the_next_request_gets()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(TapiLine), new Lic(AppLink)));
                string a = NewUser(), b = NewUser(), c = NewUser();

                var aLine = Lease(server, TapiLine, a);
                // Renewing an unknown id returns false; renewing a held lease returns true and
                // keeps it, so b is refused.
                Assert.False(server.RenewLicense(ATGuid.NewGuid()));
                Assert.True(server.RenewLicense(aLine.LicenseId));
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, TapiLine, b).LicenseState);

                // Resetting the lease time frees a's entry at once: b gets the same LicenseId, so
                // the id belongs to the entry, not to the user.
                server.ResetLicenseLeaseTime(aLine.LicenseId);
                var bLine = Lease(server, TapiLine, b);
                Assert.Equal(State.LICENSED, bLine.LicenseState);
                Assert.Equal(aLine.LicenseId, bLine.LicenseId);
                Assert.Equal(State.LICENSED, Lease(server, AppLink, b).LicenseState);

                // Resetting all of b's leases frees both the TAPI line and AppLink entries for c.
                server.ResetAllLicenseLeaseTimeForClient(new ATGuid(b));
                Assert.Equal(State.LICENSED, Lease(server, TapiLine, c).LicenseState);
                Assert.Equal(State.LICENSED, Lease(server, AppLink, c).LicenseState);
            }
        }

        // One leased client per entry up to SizeLimit; nothing without a server licence.
        [Fact]
        public void CreateMultipleLicenseClient_leases_entries_up_to_the_size_limit()
        {
            using (var host = new TestHost())
            {
                var request = new ATLicenseRequestMultipleLicenses { ProductCode = TapiLine, Edition = 1, Version = 9, UsedBy = NewUser(), SizeLimit = 2 };

                // Three entries exist, but SizeLimit 2 caps the result at two clients, each with
                // its own entry.
                var clients = host.Start(Package.WithServer(new Lic(TapiLine) { Count = 3 })).CreateMultipleLicenseClient(request).Clients;

                Assert.Equal(2, clients.Count);
                Assert.All(clients.Cast<ATSingleLicenseClient>(), client => Assert.Equal(State.LICENSED, client.LicenseState));
                Assert.NotEqual(clients[0].LicenseId, clients[1].LicenseId);

                // The same host starts a second server from a package built with Package.Xml
                // instead of WithServer; the multiple request then yields an empty list rather
                // than refused clients.
                var withoutServer = host.Start(Package.Xml(new Lic(41) { ForUsers = false, Expires = Package.InYears(1) }, new Lic(TapiLine) { Count = 3 }));
                Assert.Equal(0, withoutServer.CreateMultipleLicenseClient(request).Clients.Count);
            }
        }

        [Fact]
        public void Nothing_is_leased_without_server_licence_or_with_an_assurance_that_does_not_cover_the_request()
        {
            using (var host = new TestHost())
            {
                var noServer = host.Start(Package.Xml(new Lic(41) { ForUsers = false, Expires = Package.InYears(1) }, new Lic(TapiLine)));
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(noServer, TapiLine, NewUser()).LicenseState);

                // Entry 9 is present but the 41 entry ended a year ago, and the request is still
                // refused.
                var assuranceEndedBeforeBuild = host.Start(Package.Xml(new Lic(9) { ForUsers = false },
                    new Lic(41) { ForUsers = false, Expires = Package.InYears(-1) }, new Lic(TapiLine)));
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(assuranceEndedBeforeBuild, TapiLine, NewUser()).LicenseState);

                var server = host.Start(Package.WithServer(new Lic(TapiLine)));
                // A ValidTo two years ahead is refused, while today's date is leased.
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, TapiLine, NewUser(), DateTime.Today.AddYears(2)).LicenseState);
                Assert.Equal(State.LICENSED, Lease(server, TapiLine, NewUser(), DateTime.Today).LicenseState);
            }
        }

        [Fact]
        public void Same_user_keeps_its_entry_and_a_request_past_the_count_is_not_allocated()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(TapiLine) { Count = 2 }));
                string a = NewUser();

                var first = Lease(server, TapiLine, a);
                // A repeat request by the same user returns the entry already held, leaving the
                // second licence free for another user.
                Assert.Equal(first.LicenseId, Lease(server, TapiLine, a).LicenseId);

                var other = Lease(server, TapiLine, NewUser());
                Assert.Equal(State.LICENSED, other.LicenseState);
                Assert.NotEqual(first.LicenseId, other.LicenseId);
                // Both licences are held, so a third user is refused.
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, TapiLine, NewUser()).LicenseState);
            }
        }

        // A renewed or re-requested lease outlives its lease time; ReleaseAllExpiredLeasedLicenses frees leases past it.
        [Fact]
        public void Renew_and_repeated_request_extend_the_lease_and_expired_leases_are_released()
        {
            using (var host = new TestHost())
            {
                // The sleeps treat lease time 2 as seconds. At 1.2 s, the renewal and the repeated
                // request move both lease ends to about 3.2 s. The sweep at 2.4 s therefore keeps
                // both, where unrenewed leases would have ended at 2 s. The sweep at 3.9 s frees
                // them.
                var server = host.Start(Package.WithServer(new Lic(TapiLine) { LeaseTime = 2 }, new Lic(AppLink) { LeaseTime = 2 }));
                string a = NewUser(), b = NewUser();
                var aLine = Lease(server, TapiLine, a);
                Lease(server, AppLink, b);

                Thread.Sleep(1200);
                Assert.True(server.RenewLicense(aLine.LicenseId));
                Lease(server, AppLink, b);

                Thread.Sleep(1200);
                server.ReleaseAllExpiredLeasedLicenses();
                Assert.Equal(1, UsedCount(server, "TAPI Line"));
                Assert.Equal(1, UsedCount(server, "AppLink"));

                Thread.Sleep(1500);
                server.ReleaseAllExpiredLeasedLicenses();
                Assert.Equal(0, UsedCount(server, "TAPI Line"));
                Assert.Equal(0, UsedCount(server, "AppLink"));
            }
        }

        // Releasing a user's expired lease of one product, on another product's request, keeps that user's other leases.
        [Fact]
        public void A_request_that_releases_expired_leases_keeps_the_holders_other_leases()
        {
            using (var host = new TestHost())
            {
                // The TAPI line lease lasts 1 s. After 1.2 s, another user's AppLink request is
                // refused because a still holds AppLink, yet a's expired TAPI lease is freed on
                // that request without a sweep.
                var server = host.Start(Package.WithServer(new Lic(TapiLine) { LeaseTime = 1 }, new Lic(AppLink)));
                string a = NewUser();
                Lease(server, TapiLine, a);
                var aAppLink = Lease(server, AppLink, a);

                Thread.Sleep(1200);
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, AppLink, NewUser()).LicenseState);

                // A's repeat AppLink request gets its old entry, showing the expiry release left
                // it in place.
                Assert.Equal(aAppLink.LicenseId, Lease(server, AppLink, a).LicenseId);
                Assert.Equal(0, UsedCount(server, "TAPI Line"));
            }
        }

        [Fact]
        public void AppLink_Plus_takes_an_AppLink_pack_beside_it()
        {
            using (var host = new TestHost())
            {
                // Leasing AppLink Plus also takes the single AppLink entry, so b's AppLink Plus
                // request is refused although a second AppLink Plus licence is free.
                var server = host.Start(Package.WithServer(new Lic(AppLinkPlus) { Count = 2 }, new Lic(AppLink)));
                string a = NewUser(), b = NewUser();

                Assert.Equal(State.LICENSED, Lease(server, AppLinkPlus, a).LicenseState);
                Assert.Equal(1, UsedCount(server, "AppLink"));
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, AppLinkPlus, b).LicenseState);
            }
        }

        [Fact]
        public void A_demo_licence_past_its_date_is_not_leased()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(TapiLine) { Demo = true, Expires = Package.InYears(-1) },
                                                           new Lic(AppLink) { Demo = true, Expires = Package.InYears(1) }));

                // The demo that expired a year ago is refused; the one a year ahead is leased and
                // marked IsDemo.
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, TapiLine, NewUser()).LicenseState);
                var demo = Lease(server, AppLink, NewUser());
                Assert.Equal(State.LICENSED, demo.LicenseState);
                Assert.True(demo.IsDemo);
            }
        }

        // Licences are kept in order of product code, so a demo beside a taken product licence of its code is found
        // also within the second after a refused request, when no release sweep looks at every entry.
        [Fact]
        public void A_demo_beside_a_taken_product_licence_of_its_code_is_leased()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(TapiLine), new Lic(AppLink),
                                                           new Lic(AppLink) { Demo = true, Expires = Package.InYears(1) }));
                Lease(server, TapiLine, NewUser());
                // This refused second TAPI request opens the second in which no release sweep
                // visits every entry.
                Assert.Equal(State.LICENSE_NOT_ALLOCATED, Lease(server, TapiLine, NewUser()).LicenseState);

                // The first AppLink lease takes the product licence, not the demo, and the next
                // one still finds the demo beside it.
                Assert.False(Lease(server, AppLink, NewUser()).IsDemo);
                var demo = Lease(server, AppLink, NewUser());
                Assert.Equal(State.LICENSED, demo.LicenseState);
                Assert.True(demo.IsDemo);
            }
        }
    }
}
