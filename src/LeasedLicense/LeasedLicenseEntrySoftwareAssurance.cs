/*
 * Seat type for software assurance licenses, whose license never counts as expired.
 */
using System;

namespace CALBEREL.Atlas.License.LeasedLicense
{
    [Serializable]
    public class LeasedLicenseEntrySoftwareAssurance : LeasedLicenseEntry
    {
        public LeasedLicenseEntrySoftwareAssurance(string usedBy, int leaseTime, ATProductLicenseInfo productInfo,
                                                    DateTime? expirationDate, LicenseKind kindOfLicense) 
            : base(usedBy, leaseTime, productInfo, expirationDate, kindOfLicense)
        {
        }

        /// <summary>
        /// Always false, so expiry checks in the seat collection never exclude these seats.
        /// </summary>
        public override bool IsLicenseExpired()
        {
            return false;
        }
    }
}
