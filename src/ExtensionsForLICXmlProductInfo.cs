/*
 * Extensions on LICXmlProductInfo: a name taken from its numeric code, falling back to Description
 * for unknown products, and conversion handed to LICConverts.
 */
using CALBEREL.Atlas.XML.License;

namespace CALBEREL.Atlas.License
{
    internal static class ExtensionsForLICXmlProductInfo
    {
        public static string GetName(this LICXmlProductInfo xmlProductInfo)
        {
            // int.Parse throws when Code is not numeric.
            var productCode = int.Parse(xmlProductInfo.Code);
            ATProductCode atProductCode = ATProductCode.Parse(productCode);
            if (atProductCode.Code == (int)Product.Unknown)
            {
                return xmlProductInfo.Description;
            }
            return atProductCode.Name;
        }

        public static ATLicenseProductInfo ToLicenseProductInfo(this LICXmlProductInfo xmlProductInfo)
        {
            return LICConverts.ToLicenseProductInfo(xmlProductInfo);
        }
    }
}
