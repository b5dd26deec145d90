// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): the <ProductInfo> attributes of a licence.
using System.Xml;

namespace CALBEREL.Atlas.XML.License
{
    public class LICXmlProductInfo
    {
        internal LICXmlProductInfo(XmlElement productInfo)
        {
            Code = GetAttribute(productInfo, "Code");
            Edition = GetAttribute(productInfo, "Edition");
            Version = GetAttribute(productInfo, "Version");
            Bundle = GetAttribute(productInfo, "Bundle");
            Description = GetAttribute(productInfo, "Description");
        }

        public string Code { get; }

        public string Edition { get; }

        public string Version { get; }

        public string Bundle { get; }

        public string Description { get; }

        private static string GetAttribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }
    }
}
