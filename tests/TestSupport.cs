/*
 * Builds licence packages as XML text and a test host around the license server. Lic writes one
 * licence element; Package wraps licences in a fixed header whose ComputerIdentifier is never this
 * machine's. TestHost makes a temporary folder with an atlas.xml that points the loader at its
 * Licenses subfolder, registers shared managers with the loader, and builds servers over
 * LicenseInfo, by default with AcceptingHardwareId so foreign packages load. Because hosts set
 * static loader state and share one user manager, test parallelization is switched off for the
 * assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Container;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.License.HardwareId;
using CALBEREL.Atlas.License.LeasedLicense;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AtlasLicense.Tests
{
    /// <summary>A hardware id that accepts every package: the tests start behind the hardware-id check.</summary>
    internal sealed class AcceptingHardwareId : IHardwareId
    {
        /// <summary>
        /// Check answers Valid for any input, so the foreign ComputerIdentifier written by
        /// Package.Xml passes.
        /// </summary>
        public string GetId() => "TESTS-ONLY";

        public HardwareIdCheckResult Check(string toCheck) => HardwareIdCheckResult.Valid;
    }

    /// <summary>One licence, as it stands in a package.</summary>
    internal sealed class Lic
    {
        /// <summary>
        /// Defaults edition 1 and version 9 match the request the tests send for product 21; Count
        /// is written as LicenseCount.
        /// </summary>
        public int Code, Edition = 1, Version = 9, Count = 1, LeaseTime = 600;
        public bool ForUsers = true, Demo;
        public string Expires;
        /// <summary>
        /// Each licence gets a new guid unless a test sets one, as when two licences share a guid.
        /// </summary>
        public string Guid = ATGuid.NewGuid().ToString();

        public Lic(int code) { Code = code; }

        /// <summary>
        /// The signature elements are left empty and the fields sit in its Object element; Demo
        /// changes the element name and a null Expires leaves ExpirationDate out. For Lic(21) this
        /// gives SerialNumber SN-21 and Description Product 21.
        /// </summary>
        public string ToXml()
        {
            var kind = Demo ? "ProductDemoLicense" : "ProductLicense";
            var description = "Product " + Code;
            var expires = Expires == null ? "" : $"<ExpirationDate>{Expires}</ExpirationDate>";
            return $"<{kind}><Signature><SignedInfo/><SignatureValue/><Object><Guid>{Guid}</Guid><SerialNumber>SN-{Code}</SerialNumber>" +
                   $"<Description>{description}</Description><ProductInfo Code=\"{Code}\" Edition=\"{Edition}\" Version=\"{Version}\" Bundle=\"0\" Description=\"{description}\"/>" +
                   $"<LicenseCount>{Count}</LicenseCount><LeaseTime>{LeaseTime}</LeaseTime><LicenseForUsers>{ForUsers.ToString().ToLower()}</LicenseForUsers>{expires}" +
                   "<SupplyChannel>Test</SupplyChannel></Object></Signature></" + kind + ">";
        }
    }

    internal static class Package
    {
        /// <summary>A hardware id that is never this machine's.</summary>
        public const string ForeignHardwareId = "02AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF-GG";

        /// <summary>A date as licence files write it.</summary>
        public static string Date(DateTime date) => date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// InDays(-2) is two days ago, which makes a licence already expired.
        /// </summary>
        public static string InDays(int days) => Date(DateTime.Today.AddDays(days));

        public static string InYears(int years) => Date(DateTime.Today.AddYears(years));

        /// <summary>Server (9) and software assurance (41, valid for a year) plus the given licences.</summary>
        public static string WithServer(params Lic[] licenses) =>
            Xml(new[] { new Lic(9) { ForUsers = false }, new Lic(41) { ForUsers = false, Expires = InYears(1) } }.Concat(licenses).ToArray());

        /// <summary>
        /// Every package gets the same licence number, system id, customer data and texts, and the
        /// licences follow in the given order.
        /// </summary>
        public static string Xml(params Lic[] licenses)
        {
            var xml = new StringBuilder("<LicensePackage><LicenseNumber>LN-4711</LicenseNumber><Version>9</Version><SystemID>SYS-1</SystemID>");
            xml.Append($"<ComputerIdentifier>{ForeignHardwareId}</ComputerIdentifier><Email>admin@example.org</Email>");
            xml.Append("<CustomerData Name=\"Example Ltd\" StreetAndHouseNo=\"Main Street 1\" ZIPCode=\"12345\" City=\"Town\" Country=\"DE\"/>");
            xml.Append("<InfoText DE=\"Info\" EN=\"Info text\"/><WarningText DE=\"Warnung\" EN=\"Warning text\"/>");
            foreach (var license in licenses)
                xml.Append(license.ToXml());
            return xml.Append("</LicensePackage>").ToString();
        }
    }

    /// <summary>
    /// Plays the host: a temporary licence folder named by atlas.xml, the stand-in managers registered with the loader,
    /// and servers built behind the hardware-id check. Every server it builds is closed on Dispose.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// A new folder under the temporary directory for each host, so hosts never see each
        /// other's packages.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "atlas-license-tests", Guid.NewGuid().ToString("N"));
        public string LicenseFolder => Path.Combine(Folder, "Licenses");
        // the host registers one user manager per process (UserRepository keeps the first it finds): each test host empties it
        private static readonly ATUserManager SharedUsers = new ATUserManager();
        /// <summary>
        /// The static manager is shared by every host and emptied in the constructor.
        /// </summary>
        public readonly ATUserManager Users = SharedUsers;
        public readonly ATContainerManager Containers = new ATContainerManager();
        public readonly ATCCSrvManager ClientConfig = new ATCCSrvManager();
        private readonly System.Collections.Generic.List<ATLicenseServer> _servers = new System.Collections.Generic.List<ATLicenseServer>();

        /// <summary>
        /// The shared user manager is cleared under its own lock before the loader is pointed at
        /// this host's atlas.xml and the managers are registered; the modules are marked Started
        /// only after their objects are registered.
        /// </summary>
        public TestHost()
        {
            Directory.CreateDirectory(Folder);
            lock (Users.SyncRoot)
            {
                Users.Users.Clear();
                Users.Branches.Clear();
                Users.ConfigGroups.Clear();
                Users.UpdateLicenseCountAssigned(null);
                Users.UpdateLicenseCountConfigured(null);
            }
            File.WriteAllText(Path.Combine(Folder, "atlas.xml"), $"<atlas><license path=\"{LicenseFolder}\"/></atlas>");
            ATLoaderServices.ConfigFilePath = Path.Combine(Folder, "atlas.xml");
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, Users);
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameContainerManager, Containers);
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager, new ATUserLanguageManager());
            ATLoaderServices.RegisterObject("ClientConfig", "ClientConfig.Manager", ClientConfig);
            ATLoaderServices.SetModuleState(ATLoaderServices.ModuleIdAtlas, ATModuleState.Started);
            ATLoaderServices.SetModuleState("ClientConfig", ATModuleState.Started);
            // Registered once per process, however many hosts are built.
            ServerInstance.CloseOnExit();
        }

        /// <summary>Writes the package into the licence folder and starts a server, by default behind the hardware-id check.</summary>
        public ATLicenseServer Start(string packageXml = null, IHardwareId hardwareId = null)
        {
            // The package is always written as license.xml, and the folder is created only when a
            // package is given.
            if (packageXml != null)
            {
                Directory.CreateDirectory(LicenseFolder);
                File.WriteAllText(Path.Combine(LicenseFolder, "license.xml"), packageXml);
            }
            // A new LicenseInfo per server, so each server reads the folder afresh.
            var licenseInfo = new CALBEREL.Atlas.License.LicenseInfo.LicenseInfo(hardwareId ?? new AcceptingHardwareId(), new CALBEREL.Atlas.License.LicenseInfo.LicenseInfoFileParser());
            var server = new ATLicenseServer(new LeasedLicenses(), licenseInfo, new LeasedServerLicense(), new LeasedSoftwareAssuranceLicense());
            _servers.Add(server);
            return server;
        }

        public void Dispose()
        {
            // Every server built by Start is closed before the folder is removed; an IOException
            // while deleting is ignored so Dispose does not throw.
            _servers.ForEach(server => server.Close());
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>The server that the first touch of ATLicenseServer.Instance builds is closed when the tests end.</summary>
    internal static class ServerInstance
    {
        /// <summary>
        /// Set after the first call so later hosts add no further handlers.
        /// </summary>
        private static bool _registered;

        public static void CloseOnExit()
        {
            if (_registered)
                return;
            _registered = true;
            // Both unload and process exit close the singleton, so it is closed however the test
            // run ends.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => ATLicenseServer.Instance.Close();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => ATLicenseServer.Instance.Close();
        }
    }
}
