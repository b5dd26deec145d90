/*
 * Carries the outcome of a license request: a state plus product details, user and validity dates.
 * Instances come only from the static factories, which fill the fields either from a
 * LeasedLicenseEntry with its XML license or, when no entry applies, from the ATLicenseRequest
 * alone.
 */
using System;

namespace CALBEREL.Atlas.License.LeasedLicense
{
    internal class LicenseResponse
    {
        public LicenseResponseState State { get; set; }
        public String UsedBy { get; set; }
        public ATProductLicenseInfo ProductInfo { get; set; }
        public DateTime ValidForUserUntil { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool IsDemo { get; set; }

        public XML.License.LICXmlSingleLicense XmlSingleLicense { get; set; }

        /// <summary>
        /// Private, so every instance comes from a factory; the defaults describe a refused
        /// request.
        /// </summary>
        private LicenseResponse()
        {
            UsedBy = String.Empty;
            State = LicenseResponseState.NoMoreAvailableLicense;
        }

        /// <summary>
        /// Copies the entry's dates, product and user; IsDemo is true only for LicenseKind.Demo.
        /// </summary>
        public static LicenseResponse CreateForLeasedLicense(LeasedLicenseEntry licenseEntry, XML.License.LICXmlSingleLicense xmlSingleLicense)
        {
            return new LicenseResponse
                   {
                       ExpirationDate = licenseEntry.ExpirationDate,
                       ProductInfo = licenseEntry.ProductInfo,
                       State = LicenseResponseState.LicenseLeasedForUser,
                       UsedBy = licenseEntry.UsedBy,
                       ValidForUserUntil = licenseEntry.ValidForUserUntil,
                       IsDemo = licenseEntry.Kind == LeasedLicenseEntry.LicenseKind.Demo,
                       XmlSingleLicense = xmlSingleLicense
                   };
        }

        /// <summary>
        /// Same fields as CreateForLeasedLicense, differing only in the LicenseExpired state.
        /// </summary>
        public static LicenseResponse CreateForExpiredLicense(LeasedLicenseEntry licenseEntry, XML.License.LICXmlSingleLicense xmlSingleLicense)
        {
            return new LicenseResponse
                   {
                       ExpirationDate = licenseEntry.ExpirationDate,
                       ProductInfo = licenseEntry.ProductInfo,
                       State = LicenseResponseState.LicenseExpired,
                       UsedBy = licenseEntry.UsedBy,
                       ValidForUserUntil = licenseEntry.ValidForUserUntil,
                       IsDemo = licenseEntry.Kind == LeasedLicenseEntry.LicenseKind.Demo,
                       XmlSingleLicense = xmlSingleLicense
                   };
        }

        /// <summary>
        /// Built from the request only: ValidForUserUntil stays at DateTime.MinValue,
        /// ExpirationDate null, IsDemo false and XmlSingleLicense null.
        /// </summary>
        public static LicenseResponse CreateForNoMoreAvailableLicense(ATLicenseRequest request)
        {
            return new LicenseResponse
                   {
                       State = LicenseResponseState.NoMoreAvailableLicense,
                       ProductInfo = CreateLicenseInfo(request),
                       UsedBy = request.UsedBy
                   };
        }

        private static ATProductLicenseInfo CreateLicenseInfo(ATLicenseRequest request)
        {
            // Takes product code, edition and version from the request; the last two arguments are
            // fixed at an empty string and false.
            return new ATProductLicenseInfo(request.ProductCode, request.Edition, request.Version, "", false);
        }

        /// <summary>
        /// Reports LicenseLeasedForUser without any lease data, so dates and XML license keep the
        /// same defaults as in CreateForNoMoreAvailableLicense.
        /// </summary>
        public static LicenseResponse CreateForNoLeasedClient(ATLicenseRequest request)
        {
            return new LicenseResponse
                   {
                       State = LicenseResponseState.LicenseLeasedForUser,
                       ProductInfo = CreateLicenseInfo(request),
                       UsedBy = request.UsedBy
                   };
        }

        public override string ToString()
        {
            // ExpirationDate and IsDemo are not shown; for request-based responses the printed
            // date is that of DateTime.MinValue.
            return String.Format("State: '{0}' - UsedBy: '{1}' - ProductInfo: '{2}' - ValidForUserUntil: '{3}'", State, UsedBy, ProductInfo, ValidForUserUntil.ToLongDateString());
        }
    }
}
