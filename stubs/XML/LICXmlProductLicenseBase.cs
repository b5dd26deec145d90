// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): what the three licence kinds share, read from
// the <Object> element inside a licence's <Signature>. The signature is only carried along, never verified.
using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace CALBEREL.Atlas.XML.License
{
    public abstract class LICXmlProductLicenseBase : ILICXmlProductLicense
    {
        private readonly XmlElement _objectElement;
        private readonly XmlElement _signatureElement;

        protected LICXmlProductLicenseBase(XmlNode objectNode, LicenseType licenseTypeByKind)
        {
            _objectElement = objectNode as XmlElement;
            if (_objectElement == null || _objectElement.LocalName != "Object")
            {
                throw new XmlException("A licence is read from an <Object> element.");
            }

            XmlElement parent = _objectElement.ParentNode as XmlElement;
            _signatureElement = parent != null && parent.LocalName == "Signature" ? parent : null;

            Guid = ReadGuid(GetRequiredChild("Guid").InnerText);
            ProductInfo = new LICXmlProductInfo(GetRequiredChild("ProductInfo"));
            Description = GetChildText("Description");
            ExpirationDate = GetChildText("ExpirationDate");
            LicenseCount = ReadInt("LicenseCount");
            LeaseTime = ReadInt("LeaseTime");
            LicenseForUsers = ReadBool("LicenseForUsers");
            LicenseType = ReadLicenseType(licenseTypeByKind);
            ProductSpecificInformations = ReadProductSpecificInformations();
        }

        public ATGuid Guid { get; }

        public LICXmlProductInfo ProductInfo { get; }

        public string Description { get; }

        public string Version
        {
            get { return ProductInfo.Version; }
        }

        public string ExpirationDate { get; }

        public int LicenseCount { get; }

        public int LeaseTime { get; }

        public bool LicenseForUsers { get; }

        public LicenseType LicenseType { get; }

        public Hashtable ProductSpecificInformations { get; }

        public abstract LicenseType GetLicenseType();

        public XmlDocument GetSignedXml()
        {
            XmlDocument document = new XmlDocument();
            if (_signatureElement != null)
            {
                document.AppendChild(document.ImportNode(_signatureElement, true));
            }
            else
            {
                XmlElement signature = document.CreateElement("Signature", _objectElement.NamespaceURI);
                signature.AppendChild(document.ImportNode(_objectElement, true));
                document.AppendChild(signature);
            }
            return document;
        }

        protected string GetChildText(string name)
        {
            XmlElement child = GetChild(name);
            return child == null ? null : child.InnerText.Trim();
        }

        private XmlElement GetChild(string name)
        {
            foreach (XmlNode node in _objectElement.ChildNodes)
            {
                if (node is XmlElement element && element.LocalName == name)
                {
                    return element;
                }
            }
            return null;
        }

        private XmlElement GetRequiredChild(string name)
        {
            XmlElement child = GetChild(name);
            if (child == null)
            {
                throw new XmlException(string.Format("The licence has no <{0}> element.", name));
            }
            return child;
        }

        private static ATGuid ReadGuid(string text)
        {
            try
            {
                return new ATGuid(text.Trim());
            }
            catch (FormatException e)
            {
                throw new XmlException(string.Format("The licence Guid '{0}' is not a GUID.", text), e);
            }
        }

        private int ReadInt(string name)
        {
            string text = GetChildText(name);
            if (text == null)
            {
                return 0;
            }
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                throw new XmlException(string.Format("The licence element <{0}> is not a number: '{1}'.", name, text));
            }
            return value;
        }

        private bool ReadBool(string name)
        {
            string text = GetChildText(name);
            if (text == null || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            throw new XmlException(string.Format("The licence element <{0}> is not true or false: '{1}'.", name, text));
        }

        private LicenseType ReadLicenseType(LicenseType licenseTypeByKind)
        {
            string text = GetChildText("LicenseType");
            if (text == null)
            {
                return licenseTypeByKind;
            }
            if (Array.IndexOf(Enum.GetNames(typeof(LicenseType)), text) < 0)
            {
                throw new XmlException(string.Format("The licence type '{0}' is unknown.", text));
            }
            return (LicenseType)Enum.Parse(typeof(LicenseType), text);
        }

        private Hashtable ReadProductSpecificInformations()
        {
            Hashtable informations = new Hashtable();
            XmlElement list = GetChild("ProductSpecificInformations");
            if (list == null)
            {
                return informations;
            }

            foreach (XmlNode node in list.ChildNodes)
            {
                if (node is XmlElement information && information.LocalName == "Information")
                {
                    if (!information.HasAttribute("Key"))
                    {
                        throw new XmlException("A licence <Information> element has no Key.");
                    }
                    informations[information.GetAttribute("Key")] = information.HasAttribute("Value") ? information.GetAttribute("Value") : null;
                }
            }
            return informations;
        }
    }
}
