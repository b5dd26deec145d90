/*
 * Tests HardwareId against the real local-machine registry. One test makes sure the installer key
 * exists and checks the id both raw and in package-version form. The other deletes the key,
 * expects ATHardwareIdException and writes the key's values back.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.License.HardwareId;
using Microsoft.Win32;
using Xunit;

namespace AtlasLicense.Tests
{
    public class HardwareIdTests
    {
        [Fact]
        public void Check_accepts_this_id_with_and_without_package_version_and_refuses_another()
        {
            // Creating the key under LocalMachine needs write rights the test process must hold.
            Registry.LocalMachine.CreateSubKey(HardwareIdReader.RegPath).Close(); // the installer's key
            var hardwareId = new HardwareId();
            var id = hardwareId.GetId();

            Assert.Equal(HardwareIdCheckResult.Valid, hardwareId.Check(id));
            // The id is also accepted when prefixed by LicensePackageVersion, with dashes removed
            // and lower-cased.
            Assert.Equal(HardwareIdCheckResult.Valid, hardwareId.Check(HardwareId.LicensePackageVersion + id.Replace("-", "").ToLower()));
            Assert.Equal(HardwareIdCheckResult.InvalidHardwareId, hardwareId.Check(Package.ForeignHardwareId));
        }

        [Fact]
        public void Missing_installer_key_gives_ATHardwareIdException()
        {
            // Value names and data are saved before the key is deleted, so the finally block can
            // recreate it only when it existed.
            var saved = Registry.LocalMachine.OpenSubKey(HardwareIdReader.RegPath);
            var values = saved == null ? new string[0] : saved.GetValueNames();
            var data = System.Array.ConvertAll(values, name => saved.GetValue(name));
            saved?.Close();
            if (saved != null)
                Registry.LocalMachine.DeleteSubKeyTree(HardwareIdReader.RegPath);
            try
            {
                Assert.Throws<ATHardwareIdException>(() => new HardwareId().GetId());
            }
            finally
            {
                if (saved != null)
                    using (var key = Registry.LocalMachine.CreateSubKey(HardwareIdReader.RegPath))
                        for (var i = 0; i < values.Length; i++)
                            key.SetValue(values[i], data[i]);
            }
        }
    }
}
