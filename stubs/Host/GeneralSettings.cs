// Stand-in for the Atlas host server's general settings (CALBEREL.Atlas.ATGeneralSettingsManager): keeps the settings in memory.
namespace CALBEREL.Atlas
{
    public class ATGeneralSettingsSerial
    {
        public bool LicenseContingentsEnabled { get; set; }
    }

    public interface IATGeneralSettingsManager
    {
        ATGeneralSettingsSerial GetSettings(bool flag);

        void SetSettings(ATGeneralSettingsSerial settings, bool flag);
    }

    public class ATGeneralSettingsManager : IATGeneralSettingsManager
    {
        private readonly object _sync = new object();
        private ATGeneralSettingsSerial _settings = new ATGeneralSettingsSerial();

        public static IATGeneralSettingsManager Instance { get; } = new ATGeneralSettingsManager();

        public ATGeneralSettingsSerial GetSettings(bool flag)
        {
            lock (_sync)
            {
                return Copy(_settings);
            }
        }

        public void SetSettings(ATGeneralSettingsSerial settings, bool flag)
        {
            lock (_sync)
            {
                _settings = Copy(settings);
            }
        }

        private static ATGeneralSettingsSerial Copy(ATGeneralSettingsSerial settings)
        {
            return new ATGeneralSettingsSerial { LicenseContingentsEnabled = settings.LicenseContingentsEnabled };
        }
    }
}
