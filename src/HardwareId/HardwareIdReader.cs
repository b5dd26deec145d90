/*
 * Supplies the two raw inputs of the hardware id, a network adapter's physical address and a
 * generated value, storing both as values under an existing key in HKEY_LOCAL_MACHINE so later
 * reads are stable. The stored address is reused while some adapter still reports it; otherwise
 * the first operational adapter with an address is taken and written back. The generated value is
 * created once with a leading null character, which is stripped on each read. Registry and adapter
 * failures are logged and turned into empty strings or false, while a missing address or value
 * ends in a thrown exception.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace CALBEREL.Atlas.License.HardwareId
{
    internal class HardwareIdReader : IHardwareIdReader
    {
        private const string LogSource = "ATLicenseServer - HardwareIdReader";
        public const string RegPath = "Software\\CALBEREL\\XPhoneServer";
        public const string RegValHiddenGuid = "Info";
        public const string RegValMacAddress = "Info2";

        public string GetMacAddress()
        {
            // Example: a stored "001122334455" that an adapter still reports is returned as
            // stored; if no adapter reports it, an operational adapter's address is returned and
            // stored instead.
            if (ExistsMacAddressInRegistry())
            {
                string macAddressFromRegistry = ReadFromRegistry(RegValMacAddress);
                if (IsNetworkAdapterMissing(macAddressFromRegistry))
                    return ProcessMacAddressFromNetworkInterface();

                return ProcessMacAddressFromRegistry();
            }

            return ProcessMacAddressFromNetworkInterface();
        }

        private bool ExistsMacAddressInRegistry()
        {
            return string.IsNullOrEmpty(ReadFromRegistry(RegValMacAddress)) == false;
        }

        /// <summary>
        /// Returns an empty string when the key or value is absent or any error occurs; errors are
        /// logged, not thrown. The key is opened read-only and closed in every case.
        /// </summary>
        internal virtual string ReadFromRegistry(string regValueName)
        {
            string data = string.Empty;
            RegistryKey rk = null;
            try
            {
                rk = Registry.LocalMachine.OpenSubKey(RegPath);
                if (rk == null)
                    return string.Empty;

                if (rk.GetValueNames().Contains(regValueName) == false)
                    return string.Empty;

                data = rk.GetValue(regValueName).ToString();
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(LogSource + ".ReadFromRegistry", ex);
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                    rk.Dispose();
                }
            }
            return data;
        }

        private bool IsNetworkAdapterMissing(string macAddress)
        {
            try
            {
                // Exact string comparison against PhysicalAddress.ToString; also true when there
                // are no interfaces at all.
                return NetworkInterface.GetAllNetworkInterfaces().All(nic => nic.GetPhysicalAddress().ToString() != macAddress);
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(LogSource + ".NetworkAdapterMissing", ex);
            }

            // After an enumeration error the adapter counts as present, so the stored address is
            // kept.
            return false;
        }

        internal virtual string GetMacAddressFromNetworkInterface()
        {
            string macFromNetworkAdapter = string.Empty;
            try
            {
                // Only interfaces that are up are considered; those with an empty physical address
                // are passed over and the first non-empty one wins. If none qualifies, the result
                // is empty.
                foreach (NetworkInterface netAdapter in NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up))
                {
                    macFromNetworkAdapter = netAdapter.GetPhysicalAddress().ToString();
                    if (string.IsNullOrEmpty(macFromNetworkAdapter) == false)
                        break;
                }
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(LogSource + ".ExistsNetworkAdapter", ex);
            }

            return macFromNetworkAdapter;
        }

        private string ProcessMacAddressFromRegistry()
        {
            string macAddressFromRegistry = ReadFromRegistry(RegValMacAddress);
            // Re-reads and re-checks the stored address, replacing it with a live adapter's
            // address if no adapter reports it.
            if (IsNetworkAdapterMissing(macAddressFromRegistry))
            {
                string macFromNetworkAdapter = GetMacAddressFromNetworkInterface();
                if (string.IsNullOrEmpty(macFromNetworkAdapter))
                    throw new Exception("Get DATA1 missing");

                WriteToRegistry(RegValMacAddress, macFromNetworkAdapter);

                return macFromNetworkAdapter;
            }

            return macAddressFromRegistry;
        }

        private string ProcessMacAddressFromNetworkInterface()
        {
            string macFromNetworkAdapter = GetMacAddressFromNetworkInterface();
            if (string.IsNullOrEmpty(macFromNetworkAdapter))
                throw new Exception("Get DATA1 missing");

            // Stored so later calls keep returning this adapter's address even if another adapter
            // comes up first.
            WriteToRegistry(RegValMacAddress, macFromNetworkAdapter);

            return macFromNetworkAdapter;
        }

        private void WriteToRegistry(string name, string val)
        {
            RegistryKey rk = null;
            try
            {
                // Opened writable; if the key does not exist nothing is created and the write is
                // skipped without error, so the value is fetched again next time.
                rk = Registry.LocalMachine.OpenSubKey(RegPath, true);
                if (rk == null)
                    return;

                rk.SetValue(name, val);
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(LogSource + ".WritesToRegistry", ex);
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                    rk.Dispose();
                }
            }
        }

        public string GetHiddenGuid()
        {
            // Creates the value only when it is absent or empty, so an existing one is never
            // replaced.
            if (IsHiddenGuidMissingInRegistry())
                CreateAndWriteHiddenGuidToRegistry();

            string hiddenGuid = ReadFromRegistry(RegValHiddenGuid);
            // Still empty when the key is missing or the write failed; GetId wraps this exception
            // as ATHardwareIdException.
            if (string.IsNullOrEmpty(hiddenGuid))
                throw new Exception();

            string cleanedGuid = RemoveLeadingNullCharacter(hiddenGuid);

            return cleanedGuid;
        }

        private bool IsHiddenGuidMissingInRegistry()
        {
            return string.IsNullOrEmpty(ReadFromRegistry(RegValHiddenGuid));
        }

        private void CreateAndWriteHiddenGuidToRegistry()
        {
            // The leading '\0' is part of the stored string and is removed again on each read.
            string hiddenGuid = '\0' + ATGuid.NewGuid().ToString();
            WriteToRegistry(RegValHiddenGuid, hiddenGuid);
        }

        private string RemoveLeadingNullCharacter(string hiddenGuid)
        {
            // Drops the first character unconditionally; a one-character value becomes empty.
            int length = hiddenGuid.Length - 1;
            return hiddenGuid.Substring(1, length);
        }

        public bool ExistsNetworkAdapter()
        {
            try
            {
                // GetMacAddress runs again for each interface compared, so each call can read and
                // write the registry; if it throws, the error is logged and false is returned.
                return NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.GetPhysicalAddress().ToString() == GetMacAddress());
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(LogSource + ".ExistsNetworkAdapter", ex);
            }

            return false;
        }
    }
}
