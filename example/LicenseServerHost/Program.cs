using System;
using System.Diagnostics;
using System.IO;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Container;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using Microsoft.Win32;

namespace LicenseServerHost
{
    /// <summary>
    /// Plays the Atlas host's part: registers the host's managers, starts the licence server,
    /// optionally installs a licence package, prints what the server answers and shuts it down.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // the installer's part: the key that holds the hidden GUID of the hardware id
            Registry.LocalMachine.CreateSubKey(@"Software\CALBEREL\XPhoneServer").Close();

            // the host's part: its managers, started modules, and the log on standard error
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Error));
            Trace.AutoFlush = true;
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, new ATUserManager());
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameContainerManager, new ATContainerManager());
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager, new ATUserLanguageManager());
            ATLoaderServices.RegisterObject("ClientConfig", "ClientConfig.Manager", new ATCCSrvManager());
            ATLoaderServices.SetModuleState(ATLoaderServices.ModuleIdAtlas, ATModuleState.Started);
            ATLoaderServices.SetModuleState("ClientConfig", ATModuleState.Started);

            Run(args);
            return 0;
        }

        // apart from Main, so that the server is built only once the host's part is done
        private static void Run(string[] args)
        {
            var server = ATLicenseServer.Instance;
            try
            {
                if (args.Length > 0)
                {
                    try
                    {
                        server.AddLicensePackage(Path.GetFileName(args[0]), File.ReadAllText(args[0]));
                    }
                    catch (ATException e)
                    {
                        Console.WriteLine("Licence package refused: " + e.Message);
                    }
                }

                Console.WriteLine("IsAlive: " + server.IsAlive());
                Console.WriteLine("Hardware id: " + server.GetHardwareId());
                Console.WriteLine("Licence number: " + server.GetInstalledLicensePackage().LicenseNumber);
                Console.WriteLine("Software assurance until: " + server.GetSoftwareAssuranceDate().ExpirationDate);
                foreach (ATLicenseProduct product in server.GetProductLicensesInfoList())
                    Console.WriteLine($"{product.ProductName}: {product.TotalCount} total, {product.LeasedLicenseCount} used");
            }
            finally
            {
                server.Close();
            }
        }
    }
}
