/*
 * Each test builds a TestHost, starts ATLicenseServer instances over its temporary licence folder
 * and drives them through the server's calls: adding, checking and removing packages, reading
 * package details and counting licences. Packages come from Package and Lic as XML text. Servers
 * use the accepting hardware id unless a test passes HardwareId, which compares the package's
 * ComputerIdentifier with this machine. A package written before Start is read at start-up, so the
 * order of writing and starting matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CALBEREL.Atlas;
using CALBEREL.Atlas.License.HardwareId;
using Xunit;

namespace AtlasLicense.Tests
{
    /// <summary>The licence file: installed, checked, removed, described and counted, read by LicenseInfo behind (or, where said, at) the hardware-id check.</summary>
    public class LicenseFileTests
    {
        /// <summary>
        /// Product 21, edition 1, version 9 matches Lic(21)'s defaults; UsedBy is a fresh guid on
        /// every call, so each client is a new user.
        /// </summary>
        private static ATLicenseRequest TapiLine() =>
            new ATLicenseRequest { ProductCode = 21, Edition = 1, Version = 9, UsedBy = ATGuid.NewGuid().ToString() };

        [Fact]
        public void Install_check_and_remove_a_package()
        {
            using (var host = new TestHost())
            {
                var server = host.Start();
                // With no package in the folder, a request for product 21 is not allocated.
                Assert.Equal(ATSingleLicenseClient.enumLicenseState.LICENSE_NOT_ALLOCATED, server.CreateSingleLicenseClient(TapiLine()).LicenseState);

                server.AddLicensePackage("customer.xml", Package.WithServer(new Lic(21)));

                Assert.True(File.Exists(Path.Combine(host.LicenseFolder, "customer.xml")));
                Assert.True(server.IsLicenseInstalled(21));
                // The added package takes effect without a restart, so the same request is now
                // licensed.
                Assert.Equal(ATSingleLicenseClient.enumLicenseState.LICENSED, server.CreateSingleLicenseClient(TapiLine()).LicenseState);

                var other = Encoding.UTF8.GetBytes(Package.WithServer(new Lic(45)));
                // Checking returns a message instead of throwing and installs nothing, as the next
                // assertion shows for product 45.
                Assert.Equal("The licence package is valid.", server.CheckLicensePackage(other, "other.xml"));
                Assert.False(server.IsLicenseInstalled(45));

                server.AddLicensePackage("renewed.xml", Package.WithServer(new Lic(21), new Lic(45)));
                // Adding a second package deletes the first file: the folder holds one package,
                // and the new one brings 45 in beside 21.
                Assert.False(File.Exists(Path.Combine(host.LicenseFolder, "customer.xml")));
                Assert.True(server.IsLicenseInstalled(45));

                server.RemoveLicensePackage();

                Assert.Empty(Directory.GetFiles(host.LicenseFolder));
                Assert.False(server.IsLicenseInstalled(21));
                Assert.Empty(server.GetInstalledLicensePackage().Licenses);
            }
        }

        [Fact]
        public void Packages_that_fail_the_checks_are_refused_and_nothing_is_installed()
        {
            using (var host = new TestHost())
            {
                var server = host.Start();
                // Text that is not XML is refused with an ATException before anything is written
                // to the folder.
                var notXml = Assert.Throws<ATException>(() => server.AddLicensePackage("broken.xml", "no licence"));
                Assert.Contains("not a readable licence package", notXml.Message);
                Assert.Empty(Directory.GetFiles(host.LicenseFolder));
                Assert.Contains("not a readable licence package", server.CheckLicensePackage(new byte[] { 1, 2 }, "broken.xml"));

                // A second server on the same host, this time checked by HardwareId instead of the
                // accepting id.
                var atHardwareCheck = host.Start(null, new HardwareId());
                var foreign = Package.WithServer(new Lic(21));
                var refused = Assert.Throws<ATException>(() => atHardwareCheck.AddLicensePackage("foreign.xml", foreign));
                // Package.Xml always writes ForeignHardwareId as ComputerIdentifier, so the
                // refusal and the check message both name it.
                Assert.Contains(Package.ForeignHardwareId, refused.Message);
                Assert.Contains(Package.ForeignHardwareId, atHardwareCheck.CheckLicensePackage(Encoding.UTF8.GetBytes(foreign), "foreign.xml"));
                Assert.False(atHardwareCheck.IsLicenseInstalled(21));
            }
        }

        [Fact]
        public void Package_for_another_hardware_id_gives_no_licences_at_start_up()
        {
            using (var host = new TestHost())
            {
                // The package is read during start-up and rejected there, so not even the server
                // licence 9 that WithServer adds is installed.
                var server = host.Start(Package.WithServer(new Lic(21)), new HardwareId());

                Assert.False(server.IsLicenseInstalled(9));
                Assert.Empty(server.GetValidProductCodeToCount());
                Assert.Equal(ATSingleLicenseClient.enumLicenseState.LICENSE_NOT_ALLOCATED, server.CreateSingleLicenseClient(TapiLine()).LicenseState);
            }
        }

        [Fact]
        public void Package_information_is_read_from_the_current_package()
        {
            using (var host = new TestHost())
            {
                var empty = host.Start();
                // With no package, the licence number is null while the assurance expiration date
                // is an empty string.
                Assert.Null(empty.GetInstalledLicensePackage().LicenseNumber);
                Assert.Equal(string.Empty, empty.GetSoftwareAssuranceDate().ExpirationDate);

                var assurance = new Lic(41) { Edition = 2, Expires = "03/31/2030" };
                // Package.Xml adds no server licences, so these three are all there are; 41 with
                // edition 2 is the software assurance.
                var server = host.Start(Package.Xml(new Lic(9), assurance, new Lic(21) { Count = 3 }));

                var package = server.GetInstalledLicensePackage();
                Assert.Equal(new[] { "LN-4711", Package.ForeignHardwareId, "SYS-1", "admin@example.org", "Info text", "Warning text" },
                             new[] { package.LicenseNumber, package.ComputerIdentifier, package.SystemId, package.Email, package.InfoTextEN, package.WarningTextEN });
                Assert.Equal(3, package.Licenses.Count);

                var info = server.GetLicensePackageInformations();
                Assert.Equal(new[] { "Example Ltd", "Main Street 1", "12345", "Town", "DE" },
                             new[] { info.CustomerName, info.CustomerStreetAndHouseNo, info.CustomerZipCode, info.CustomerCity, info.CustomerCountry });

                var softwareAssurance = server.GetSoftwareAssuranceDate();
                // The date written as 03/31/2030 comes back as 20300331, and the edition as the
                // text 2.
                Assert.Equal("20300331", softwareAssurance.ExpirationDate);
                Assert.Equal("2", softwareAssurance.Edition);
            }
        }

        [Fact]
        public void What_is_installed_leaves_expired_licences_out_of_the_count()
        {
            using (var host = new TestHost())
            {
                var server = host.Start(Package.WithServer(new Lic(21) { Count = 2 }, new Lic(21) { Count = 3 },
                                                           new Lic(48) { Count = 5, Expires = Package.InDays(-2) },
                                                           new Lic(45) { Count = 2, Guid = "{45454545-0000-0000-0000-000000000045}" },
                                                           new Lic(45) { Count = 1, Guid = "{45454545-0000-0000-0000-000000000045}" }));

                Assert.True(server.IsLicenseInstalled(21));
                Assert.False(server.IsLicenseInstalled(35));
                var counts = server.GetValidProductCodeToCount();
                // Counts for one code add up: 2 plus 3 gives 5 for product 21.
                Assert.Equal(5, counts[21]);
                Assert.False(counts.ContainsKey(48));
                // The two 45 licences are added although they share a guid, 2 plus 1 giving 3; the
                // 48 licence, expired two days ago, gets no entry.
                Assert.Equal(3, counts[45]);
                // Lookup is by code, edition and version; 35 is not in the package, so it gives
                // null.
                Assert.Equal(21, server.GetProductInfo(21, 1, 9).Code);
                Assert.Null(server.GetProductInfo(35, 1, 9));
            }
        }
    }
}
