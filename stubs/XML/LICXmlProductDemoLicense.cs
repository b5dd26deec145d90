// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): a <ProductDemoLicense> of the licence file.
using System.Xml;

namespace CALBEREL.Atlas.XML.License
{
    public class LICXmlProductDemoLicense : LICXmlProductLicenseBase
    {
        public LICXmlProductDemoLicense(XmlNode objectNode) : base(objectNode, LicenseType.TestLicense)
        {
        }

        public override LicenseType GetLicenseType()
        {
            return LicenseType.Demo;
        }
    }
}
