/*
 * Holds a single license client together with its expiration date; both are set once by the
 * constructor and can only be read from outside.
 */
using System;

namespace CALBEREL.Atlas.License
{
    internal class CreateSoftwareAssuranceResult
    {
        public ATSingleLicenseClient LicenseClient { get; private set; }

        public DateTime ExpirationDate { get; private set; }

        public CreateSoftwareAssuranceResult(ATSingleLicenseClient licenseClient, DateTime expirationDate)
        {
            LicenseClient = licenseClient;
            ExpirationDate = expirationDate;
        }
    }
}
