// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): a <ProductUpdateLicense> of the licence file.
// It is a product licence (LICConverts.ToLicense casts every Product licence to LICXmlProductLicense).
using System.Xml;

namespace CALBEREL.Atlas.XML.License
{
    public class LICXmlProductUpdateLicense : LICXmlProductLicense
    {
        public LICXmlProductUpdateLicense(XmlNode objectNode) : base(objectNode)
        {
        }
    }
}
