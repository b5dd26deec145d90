/*
 * Holds one license seat: who uses it, its product, its lease length and lease end, and the
 * license end date. A seat counts as leased while UsedBy is non-empty, and Release clears only
 * that name, leaving the old lease end in place.
 */
using System;
namespace CALBEREL.Atlas.License.LeasedLicense
{
    [Serializable]
    public class LeasedLicenseEntry
    {
        public string UsedBy { get; set; }

        public ATProductLicenseInfo ProductInfo { get; set; }

        public int LeaseSeconds { get; set; }

        public DateTime ValidForUserUntil { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public LicenseKind Kind { get; set; }

        public ATGuid Id { get; set; }

        public bool Leased => !string.IsNullOrEmpty(UsedBy);

        public enum LicenseKind
        {
            Product,
            Demo
        }

        /// <summary>
        /// Gives an empty user, a LeaseSeconds of -1 and an empty Id, with no product info set.
        /// </summary>
        public LeasedLicenseEntry()
        {
            UsedBy = string.Empty;
            LeaseSeconds = -1;
            ValidForUserUntil = DateTime.MinValue;
            Id = ATGuid.EmptyGuid();
        }

        public LeasedLicenseEntry(string usedBy, int leaseTime, ATProductLicenseInfo productInfo, DateTime? expirationDate,
                                                                                                LicenseKind kindOfLicense)
        {
            UsedBy = usedBy;
            LeaseSeconds = leaseTime;
            ProductInfo = productInfo;
            ExpirationDate = expirationDate;
            // The lease end starts at creation time, so a new seat already counts as
            // lease-expired.
            ValidForUserUntil = DateTime.Now;
            Kind = kindOfLicense;
            Id = ATGuid.NewGuid();
        }


        /// <summary>
        /// Sets the lease end to now plus LeaseSeconds, capped at ExpirationDate; with 3600 seconds
        /// and an expiration 30 minutes away, the lease ends at the expiration.
        /// </summary>
        public void ExtendLeaseTime()
        {
            ValidForUserUntil = ExpirationDate == null
                ? DateTime.Now.AddSeconds(LeaseSeconds)
                : (DateTime.Now.AddSeconds(LeaseSeconds) < ExpirationDate) ? DateTime.Now.AddSeconds(LeaseSeconds)
                                                                           : ExpirationDate.Value;
        }

        public virtual bool IsLicenseExpired()
        {
            // A seat with no expiration date never expires.
            if (ExpirationDate == null)
            {
                return false;
            }
            return ExpirationDate.Value < DateTime.Now;
        }

        public bool IsLeaseTimeExpired()
        {
            return ValidForUserUntil < DateTime.Now;
        }

        public void Release()
        {
            UsedBy = string.Empty;
        }
    }
}
