// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): a licence file (<LicensePackage>) with its
// customer data and its licences in file order. Signatures are carried by the licences, never verified.
using System.Collections.Generic;
using System.Xml;

namespace CALBEREL.Atlas.XML.License
{
    public class LICXmlLicensePackage
    {
        private readonly List<ILICXmlProductLicense> _licenses = new List<ILICXmlProductLicense>();

        public LICXmlLicensePackage()
        {
        }

        public string LicenseNumber { get; private set; }

        public string Version { get; private set; }

        public string SystemID { get; private set; }

        public string ComputerIdentifier { get; private set; }

        public string Email { get; private set; }

        public string CustomerDataName { get; private set; }

        public string CustomerDataStreetAndHouseNo { get; private set; }

        public string CustomerDataZIPCode { get; private set; }

        public string CustomerDataCity { get; private set; }

        public string CustomerDataCountry { get; private set; }

        public string InfoTextDE { get; private set; }

        public string InfoTextEN { get; private set; }

        public string WarningTextDE { get; private set; }

        public string WarningTextEN { get; private set; }

        public IEnumerable<ILICXmlProductLicense> GetAllProductLicenseElements()
        {
            return _licenses.ToArray();
        }

        /// <summary>
        /// Reads the licence file at <paramref name="path"/>. Throws (XmlException, IO exceptions) when the file cannot be
        /// read or is no licence package.
        /// </summary>
        public static LICXmlLicensePackage Load(string path)
        {
            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.Load(path);
            return Load(document);
        }

        /// <summary>
        /// Reads a licence package from a loaded document. Throws XmlException when it is no licence package.
        /// </summary>
        private static LICXmlLicensePackage Load(XmlDocument document)
        {
            XmlElement root = document.DocumentElement;
            if (root == null || root.LocalName != "LicensePackage")
            {
                throw new XmlException("The document is no licence package (root element is not <LicensePackage>).");
            }

            LICXmlLicensePackage package = new LICXmlLicensePackage();
            XmlElement customerData = GetChild(root, "CustomerData");
            XmlElement infoText = GetChild(root, "InfoText");
            XmlElement warningText = GetChild(root, "WarningText");

            package.LicenseNumber = GetChildText(root, "LicenseNumber");
            package.Version = GetChildText(root, "Version");
            package.SystemID = GetChildText(root, "SystemID");
            package.ComputerIdentifier = GetChildText(root, "ComputerIdentifier");
            package.Email = GetChildText(root, "Email");
            package.CustomerDataName = GetAttribute(customerData, "Name");
            package.CustomerDataStreetAndHouseNo = GetAttribute(customerData, "StreetAndHouseNo");
            package.CustomerDataZIPCode = GetAttribute(customerData, "ZIPCode");
            package.CustomerDataCity = GetAttribute(customerData, "City");
            package.CustomerDataCountry = GetAttribute(customerData, "Country");
            package.InfoTextDE = GetAttribute(infoText, "DE");
            package.InfoTextEN = GetAttribute(infoText, "EN");
            package.WarningTextDE = GetAttribute(warningText, "DE");
            package.WarningTextEN = GetAttribute(warningText, "EN");

            foreach (XmlNode node in root.ChildNodes)
            {
                if (!(node is XmlElement element))
                {
                    continue;
                }

                switch (element.LocalName)
                {
                    case "ProductLicense":
                        package._licenses.Add(new LICXmlProductLicense(GetObject(element)));
                        break;
                    case "ProductDemoLicense":
                        package._licenses.Add(new LICXmlProductDemoLicense(GetObject(element)));
                        break;
                    case "ProductUpdateLicense":
                        package._licenses.Add(new LICXmlProductUpdateLicense(GetObject(element)));
                        break;
                }
            }
            return package;
        }

        private static XmlElement GetObject(XmlElement license)
        {
            XmlElement signature = GetChild(license, "Signature");
            XmlElement objectElement = signature == null ? null : GetChild(signature, "Object");
            if (objectElement == null)
            {
                throw new XmlException(string.Format("The <{0}> has no <Signature><Object> element.", license.LocalName));
            }
            return objectElement;
        }

        private static XmlElement GetChild(XmlElement parent, string name)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.LocalName == name)
                {
                    return element;
                }
            }
            return null;
        }

        private static string GetChildText(XmlElement parent, string name)
        {
            XmlElement child = GetChild(parent, name);
            return child == null ? null : child.InnerText.Trim();
        }

        private static string GetAttribute(XmlElement element, string name)
        {
            return element != null && element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }
    }
}
