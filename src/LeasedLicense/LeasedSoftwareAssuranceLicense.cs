/*
 * Tracks the software assurance license through one license client created by the factory, and
 * keeps the assurance expiration date returned alongside it. Init runs its whole setup, dropping
 * an earlier client and creating the new one, inside a single write lock. CloseLicenseClient and
 * CreateLicenseClientAndSetValidTo take no lock themselves and rely on being called from there.
 * IsValid accepts a request only while the client is LICENSED and the request's ValidTo is not
 * later than the expiration date.
 */
namespace CALBEREL.Atlas.License.LeasedLicense
{
    using System;
    using System.Threading;

    internal class LeasedSoftwareAssuranceLicense : ILeasedSoftwareAssuranceLicense
    {
        private IATSingleLicenseClientFactory _licenseFactory;
        private ATSingleLicenseClient _singleLicenseClient;
        private DateTime _assuranceExpirationDate;
        /// <summary>
        /// Edition sent to the factory in the assurance request; set by Init.
        /// </summary>
        private int _editionInLicensePackage;
        private readonly ReaderWriterLockSlim _lock;

        private const string LogSource = "ATLicenseServer - LeasedSoftwareAssuranceLicense";

        public LeasedSoftwareAssuranceLicense()
        {
            _lock = new ReaderWriterLockSlim();
        }

        public void Init(IATSingleLicenseClientFactory licenseFactory, int editionInLicensePackage)
        {
            _lock.ProcessInWriteLock(() =>
                                     {
                                         _licenseFactory = licenseFactory;
                                         _editionInLicensePackage = editionInLicensePackage;
                                         CloseLicenseClient();
                                         CreateLicenseClientAndSetValidTo();
                                     });
        }

        private void CloseLicenseClient()
        {
            if (_singleLicenseClient == null)
                return;

            _singleLicenseClient.PollCycleInterval = TimeSpan.Zero;
            // The old client gets a zero poll interval before its reference is dropped, with no
            // other cleanup.
            _singleLicenseClient = null;
        }

        private void CreateLicenseClientAndSetValidTo()
        {
            CreateSoftwareAssuranceResult createSoftwareAssuranceResult = _licenseFactory.CreateSoftwareAssurance(CreateSoftwareAssuranceRequest());
            _singleLicenseClient = createSoftwareAssuranceResult.LicenseClient;
            _singleLicenseClient.PollCycleInterval = new TimeSpan(0, 2, 0);
            // The expiration date comes from the factory result, not from the client, and is kept
            // for IsValid and IsSoftwareAssuranceExpired.
            _assuranceExpirationDate = createSoftwareAssuranceResult.ExpirationDate;
            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"ATSingleLicenseClient for SoftwareAssurance created. State: '{_singleLicenseClient.LicenseState}' SofwareAssuranceExpirationDate: '{_assuranceExpirationDate}'");
        }

        private ATLicenseRequest CreateSoftwareAssuranceRequest()
        {
            var request = new ATLicenseRequest
                          {
                              Edition = _editionInLicensePackage,
                              ProductCode = (int)ProductCode.SoftwareAssurance,
                              Version = 9,
                              UsedBy = ATGuid.EmptyGuid().ToString()
                          };
            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"Request to create ATSingleLicenseClient for Softwareassurance: '{request}'");
            return request;
        }

        public bool IsValid(ATLicenseRequest request)
        {
            return _lock.ProcessInReadLock(() =>
            {
                // IsValid needs Init to have run first, since the client is read without a null
                // check.
                if (_singleLicenseClient.LicenseState != ATSingleLicenseClient.enumLicenseState.LICENSED)
                {
                    LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"Software assurance is not valid because of Servers ATSingleLicenseClients state: '{_singleLicenseClient.LicenseState}'");
                    return false;
                }

                // A ValidTo equal to the expiration date still passes; only a later date fails.
                if (request.ValidTo > _assuranceExpirationDate)
                {
                    LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"Request is not valid because of expirationDate. AssuranceExpirationDate: {_assuranceExpirationDate} - Request {request}");
                    return false;
                }

                return true;
            });
        }

        public bool IsSoftwareAssuranceExpired()
        {
            return _lock.ProcessInReadLock(() =>
                                           {
                                               // Assurance counts as expired only when it ends
                                               // before the current build date; an equal date is
                                               // not expired.
                                               return _assuranceExpirationDate < ATVersionDateResolver.GetCurrentBuildDate();
                                           });
        }
    }
}
