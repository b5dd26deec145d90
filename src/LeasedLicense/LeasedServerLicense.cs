/*
 * Holds one license client for the server product, edition Single, version 9, created through the
 * factory given to Init, and reports whether that client is in the LICENSED state. Init stores the
 * factory, drops any earlier client and creates a new one, each step under its own write lock.
 * IsAvailable needs Init to have run first, since it reads the client without a null check.
 */
namespace CALBEREL.Atlas.License.LeasedLicense
{
    using System;
    using System.Threading;

    internal class LeasedServerLicense : ILeasedServerLicense
    {
        private IATSingleLicenseClientFactory _licenseFactory;
        private ATSingleLicenseClient _singleLicenseClient;
        private readonly ReaderWriterLockSlim _lock;
        private const string LogSource = "ATLicenseServer - LeasedServerLicense";

        public LeasedServerLicense()
        {
            _lock = new ReaderWriterLockSlim();
        }

        public void Init(IATSingleLicenseClientFactory licenseFactory)
        {
            _lock.ProcessInWriteLock(() => _licenseFactory = licenseFactory);
            CloseLicenseClient();
            // CloseLicenseClient has just cleared the client, so this check holds and a new client
            // is created.
            if (IsRequiredToCreateLicenseClient())
            {
                CreateLicenseClient();
            }
        }

        private void CloseLicenseClient()
        {
            _lock.ProcessInWriteLock(() =>
            {
                if (_singleLicenseClient == null)
                    return;

                // The old client gets a zero poll interval before its reference is dropped; no
                // other cleanup happens here.
                _singleLicenseClient.PollCycleInterval = TimeSpan.Zero;
                _singleLicenseClient = null;
            });
        }

        private bool IsRequiredToCreateLicenseClient()
        {
            return _lock.ProcessInReadLock(() => _singleLicenseClient == null);
        }

        private void CreateLicenseClient()
        {
            _lock.ProcessInWriteLock(() =>
                                     {
                                         _singleLicenseClient = _licenseFactory.CreateServer(CreateServerRequest());
                                         // The new client polls every two minutes.
                                         _singleLicenseClient.PollCycleInterval = new TimeSpan(0, 2, 0);
                                     });
            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"ATSingleLicenseClient for Servercheck created. State: '{_singleLicenseClient.LicenseState}'");
        }

        private ATLicenseRequest CreateServerRequest()
        {
            var request = new ATLicenseRequest
                          {
                              Edition = (int)ServerEdition.Single,
                              ProductCode = (int)ProductCode.Server,
                              Version = 9,
                              UsedBy = ATGuid.EmptyGuid().ToString(),
                              ValidTo = ATVersionDateResolver.GetCurrentBuildDate()
                          };
            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"Request to create ATSingleLicenseClient for Server: '{request}'");
            return request;
        }

        public bool IsAvailable()
        {
            return _lock.ProcessInReadLock(() =>
                                           {
                                               // Logging happens only when the state is anything
                                               // other than LICENSED.
                                               bool isAvailable = _singleLicenseClient.LicenseState == ATSingleLicenseClient.enumLicenseState.LICENSED;
                                               if (_singleLicenseClient.LicenseState != ATSingleLicenseClient.enumLicenseState.LICENSED)
                                               {
                                                   LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"IsAvailable returns: '{isAvailable}'. Servers ATSingleLicenseClients state: '{_singleLicenseClient.LicenseState}'");
                                               }

                                               return isAvailable;
                                           });
        }
    }
}
