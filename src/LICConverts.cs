/*
 * Converts license objects read from XML into the license model objects. ToLicensePackage walks
 * every product license element of a package and converts each one through ToLicense. ToLicense
 * picks the model class from the license type, and the ToLicenseProductInfo overloads turn the
 * product info strings into integers. While it converts, ToLicensePackage also checks each version
 * and adds a notice to both warning texts when any license is older than version 9. The class
 * holds no state, and its private constructor means it is used only through its static methods.
 */
using System;
using System.Collections;
using CALBEREL.Atlas.License.LicenseInfo;
using CALBEREL.Atlas.XML.License;

namespace CALBEREL.Atlas.License
{
    internal class LICConverts
    {
        internal static ATLicensePackage ToLicensePackage(LICXmlLicensePackageWrapper a_package)
        {
            // Collects the converted IATLicense objects in the order the package returns its
            // elements.
            ArrayList licenseList = new ArrayList();
            bool containsLicensesWithOldVersion = false;

            foreach (ILICXmlProductLicense productLicenseElement in a_package.GetAllProductLicenseElements())
            {
                // ToLicense throws for any license type other than reference and test, so a single
                // such element stops the whole package conversion.
                licenseList.Add(ToLicense(productLicenseElement));
                // int.Parse throws if a version is not a whole number. A single element with a
                // version such as 8 is enough to flag the whole package.
                if (int.Parse(productLicenseElement.ProductInfo.Version) < 9)
                    containsLicensesWithOldVersion = true;
            }

            // An empty system id is replaced by a resource text. Both warning texts get the
            // old-license notice when the flag is set, and both info texts are only trimmed.
            return new ATLicensePackage(a_package.LicenseNumber, a_package.ComputerIdentifier, GetSystemId(a_package.SystemID), a_package.Email, licenseList)
            {
                WarningTextDE = GetWarning(a_package.WarningTextDE, containsLicensesWithOldVersion),
                WarningTextEN = GetWarning(a_package.WarningTextEN, containsLicensesWithOldVersion),
                InfoTextDE = GetShortString(a_package.InfoTextDE),
                InfoTextEN = GetShortString(a_package.InfoTextEN),
            };
        }

        /// <summary>
        /// Example: "|Check| " with old licenses gives "Check", a newline and the notice. Without
        /// old licenses it gives just "Check". An empty text with old licenses gives the notice
        /// alone.
        /// </summary>
        private static string GetWarning(string a_warningText, bool a_containsLicensesWithOldVersion)
        {
            string compositedMessage = GetShortString(a_warningText);

            if (!a_containsLicensesWithOldVersion)
            {
                return compositedMessage;
            }

            if (string.IsNullOrEmpty(compositedMessage))
            {
                compositedMessage = ResX.Ids_LicenseFileContainsOldLicenses;
            }
            else
            {
                compositedMessage += Environment.NewLine;
                compositedMessage += ResX.Ids_LicenseFileContainsOldLicenses;
            }

            return compositedMessage;
        }

        /// <summary>
        /// Trims spaces and pipe characters only at both ends, so " |a|b| " becomes "a|b". A null
        /// text becomes an empty string.
        /// </summary>
        private static string GetShortString(string a_text)
        {
            if (a_text == null)
                return string.Empty;
            return a_text.Trim(new char[] { ' ', '|' });
        }

        /// <summary>
        /// A null or empty id is shown as the resource text for an unknown system id.
        /// </summary>
        private static string GetSystemId(string a_systemId)
        {
            if (!string.IsNullOrEmpty(a_systemId))
                return a_systemId;

            return ResX.Ids_LicenseUnknownSystemId;
        }

        /// <summary>
        /// This overload builds ATProductLicenseInfo with the description and the users flag, and
        /// drops the bundle. The overload further down keeps the bundle instead.
        /// </summary>
        internal static ATProductLicenseInfo ToLicenseProductInfo(LICXmlProductInfo a_productInfo, bool a_licenseForUsers)
        {
            return new ATProductLicenseInfo(Convert.ToInt32(a_productInfo.Code),
                                            Convert.ToInt32(a_productInfo.Edition),
                                            Convert.ToInt32(a_productInfo.Version),
                                            a_productInfo.Description,
                                            a_licenseForUsers);
        }


        /// <summary>
        /// A null license gives null rather than an exception. The related single license list
        /// always starts empty, and the product info comes from ResultedProductInfo through the
        /// bundle overload.
        /// </summary>
        internal static ATSingleLicenseClient ToSingleLicenseClient(LICXmlSingleLicense a_license, ATGuid a_licenseOwnerGuid)
        {
            if (a_license != null)
            {
                ArrayList relatedSingleLicenses = new ArrayList();

                return new ATSingleLicenseClient(a_license.Guid,
                                                 a_licenseOwnerGuid,
                                                 a_license.LicenseLfNr,
                                                 ToLicenseProductInfo(a_license.ResultedProductInfo),
                                                 a_license.ResultedLeaseTime,
                                                 a_license.ProductSpecificInformations,
                                                 ToLicense(a_license.License),
                                                 relatedSingleLicenses,
                                                 ToATLicenseBinaryDatas(a_license.BinaryDatas));
            }
            return null;
        }

        /// <summary>
        /// Copies the file name, date and data as they are into the model object.
        /// </summary>
        internal static ATLicenseBinaryDatas ToATLicenseBinaryDatas(LicXmlBinaryDatas a_binaryDatas)
        {
            return new ATLicenseBinaryDatas(a_binaryDatas.FileName, a_binaryDatas.Date, a_binaryDatas.Datas);
        }

        /// <summary>
        /// Also converts the bundle, which the overload with the users flag leaves out.
        /// </summary>
        internal static ATLicenseProductInfo ToLicenseProductInfo(LICXmlProductInfo a_productInfo)
        {
            return new ATLicenseProductInfo(Convert.ToInt32(a_productInfo.Code),
                                            Convert.ToInt32(a_productInfo.Edition),
                                            Convert.ToInt32(a_productInfo.Version),
                                            Convert.ToInt32(a_productInfo.Bundle));
        }

        /// <summary>
        /// Each case casts to the concrete XML class that belongs to its type, so a mismatched
        /// object throws InvalidCastException.
        /// </summary>
        internal static IATLicense ToLicense(ILICXmlProductLicense a_license)
        {
            switch (a_license.GetLicenseType())
            {
                case LicenseType.ReferenceLicense:
                {
                    LICXmlProductLicense srcLicense = (LICXmlProductLicense) a_license;

                    // Reference licenses carry a serial number and a supply channel, but no
                    // expiration date.
                    return new ATProductLicense(srcLicense.Guid,
                                                srcLicense.SerialNumber,
                                                srcLicense.Description,
                                                ToLicenseProductInfo(srcLicense.ProductInfo),
                                                srcLicense.LeaseTime,
                                                srcLicense.LicenseCount,
                                                srcLicense.LicenseForUsers,
                                                srcLicense.ProductSpecificInformations,
                                                srcLicense.SupplyChannel);
                }

                case LicenseType.TestLicense:
                {
                    LICXmlProductDemoLicense srcDemoLicense = (LICXmlProductDemoLicense) a_license;

                    // Demo licenses carry the expiration date string without parsing it, and no
                    // serial number.
                    return new ATProductDemoLicense(srcDemoLicense.Guid,
                                                    srcDemoLicense.Description,
                                                    ToLicenseProductInfo(srcDemoLicense.ProductInfo),
                                                    srcDemoLicense.LeaseTime,
                                                    srcDemoLicense.LicenseCount,
                                                    srcDemoLicense.LicenseForUsers,
                                                    srcDemoLicense.ProductSpecificInformations,
                                                    srcDemoLicense.ExpirationDate);
                }

                default:
                    // Reached for any other type, for example NotForResaleLicense.
                    throw new ArgumentOutOfRangeException(string.Format("Lizenztyp '{0}' wird in V5 nicht unterstützt", a_license.GetLicenseType()));
            }
        }

        /// <summary>
        /// Blocks creating instances, so callers use only the static members.
        /// </summary>
        private LICConverts()
        {
        }
    }
}
