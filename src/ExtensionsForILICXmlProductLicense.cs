using System;
using System.Globalization;
using CALBEREL.Atlas.XML.License;

namespace CALBEREL.Atlas.License
{
    /// <summary>
    /// Helpers for product license elements. Expiration strings are read as MM/dd/yyyy and, once
    /// parsed, count as valid through 23:59:59 of that day.
    /// </summary>
    internal static class ExtensionsForILICXmlProductLicense
    {
        /// <summary>
        /// Returns the expirtation date of the product license element, or <c>null</c> if there is no such date defined.
        /// </summary>
        /// <param name="license">The product license.</param>
        internal static DateTime? GetValidUntil(this ILICXmlProductLicense license)
        {
            // Null, empty or non-matching strings all yield null, so IsNotExpired returns true and
            // IsExpired returns false for them.
            if (license.ExpirationDate == null)
                return null;

            else if (DateTime.TryParseExact(license.ExpirationDate, new[] { "MM/dd/yyyy" }, new CultureInfo("en-US"), DateTimeStyles.None, out var expirationDate))
            {
                // Moves to the last second of the day so the license stays valid for the whole
                // final day.
                expirationDate = expirationDate.AddHours(23);
                expirationDate = expirationDate.AddMinutes(59);
                expirationDate = expirationDate.AddSeconds(59);
                return expirationDate;
            }
            else
                return null;
        }

        internal static bool IsDemo(this ILICXmlProductLicense license)
        {
            return license is LICXmlProductDemoLicense;
        }

        /// <summary>
        /// Indicates, whether the current date is before the expiration date defined in a passed product license element.
        /// </summary>
        /// <param name="license">The product license.</param>
        /// <returns><c>true</c> if the passed license is valid, <c>false</c> otherwise.</returns>
        internal static bool IsNotExpired(this ILICXmlProductLicense license)
        {
            DateTime? expirationDate = license.GetValidUntil();
            return !expirationDate.HasValue || expirationDate.Value > DateTime.Now;
        }

        /// <summary>
        /// Returns, whether the version of a product license element is equal to the version of the current XPhone server.
        /// A version that cannot be parsed is accepted.
        /// </summary>
        internal static bool FitsCurrentServerVersion(this ILICXmlProductLicense license)
        {
            // Null or non-numeric versions also pass, since TryParse fails on them.
            if (!int.TryParse(license.ProductInfo.Version, out int version))
                return true;

            return version == 9;
        }

        /// <summary>
        /// Indicates, whether the current date is after the expiration date defined in a passed product license element.
        /// </summary>
        /// <param name="license">The product license.</param>
        /// <returns><c>true</c> if the passed license is expired, <c>false</c> otherwise.</returns>
        internal static bool IsExpired(this ILICXmlProductLicense license)
        {
            DateTime? expirationDate = license.GetValidUntil();
            return expirationDate.HasValue && expirationDate.Value < DateTime.Now;
        }

        /// <summary>
        /// Determines the expiration date defined in a passed product license element.
        /// </summary>
        /// <param name="license">The product license</param>
        /// <returns>The expiration date or <c>DateTime.MinValue</c> if there no expiration date defined.</returns>
        public static DateTime ExpirationDateToDateTime(this ILICXmlProductLicense license)
        {
            try
            {
                if (string.IsNullOrEmpty(license.ExpirationDate))
                    return DateTime.MinValue;

                // Unlike GetValidUntil, single-digit months or days parse here too; a missing
                // part, a non-number or an out-of-range value falls to the catch and returns
                // MinValue. Parts after the year are ignored.
                string[] dateElements = license.ExpirationDate.Split('/');

                Func<string[], int, int> convertDateElement = (items, index) => Convert.ToInt32(items[index]);

                int month = convertDateElement(dateElements, 0);
                int day = convertDateElement(dateElements, 1);
                int year = convertDateElement(dateElements, 2);

                DateTime dateTime = new DateTime(year, month, day, 23, 59, 59);

                return dateTime;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns the count of days between now and the expiration date of the license.
        /// </summary>
        /// <returns>The number of days; negative if the license has expired or has no expiration date</returns>
        public static int GetRemainingDays(this ILICXmlProductLicense license)
        {
            // TimeSpan.Days truncates toward zero, so less than a full day left gives 0; MinValue
            // for a missing date gives a large negative count.
            var days = (ExpirationDateToDateTime(license) - DateTime.Now).Days;

            return days;
        }

        /// <summary>
        /// Returns a translated string of the type of the license, which can be removed to a clientside description.
        /// </summary>
        public static string GetLicenseTypeForDescription(this ILICXmlProductLicense license)
        {
            switch (license.LicenseType)
            {
                // Reference and unknown types return an empty string so no label is added.
                case LicenseType.ReferenceLicense:
                    return string.Empty;

                case LicenseType.NotForResaleLicense:
                    return "Not For Resale";

                case LicenseType.TestLicense:
                    return "Testversion";

                default:
                    return string.Empty;
            }
        }

        public static bool IsProductLicenseWithUnlimitedValidity(this ILICXmlProductLicense license)
        {
            DateTime? expirationDate = license.GetValidUntil();
            // Only LICXmlProductLicense instances qualify; an unparseable date counts as unlimited
            // here as well.
            return license is LICXmlProductLicense && expirationDate == null;
        }
    }
}
