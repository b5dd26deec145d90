// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): a <ProductLicense> of the licence file.
using System.Xml;

namespace CALBEREL.Atlas.XML.License
{
    public class LICXmlProductLicense : LICXmlProductLicenseBase
    {
        public LICXmlProductLicense(XmlNode objectNode) : base(objectNode, LicenseType.ReferenceLicense)
        {
            SerialNumber = GetChildText("SerialNumber");
            SupplyChannel = GetChildText("SupplyChannel");
        }

        public string SerialNumber { get; }

        public string SupplyChannel { get; }

        public override LicenseType GetLicenseType()
        {
            return LicenseType.Product;
        }
    }
}
