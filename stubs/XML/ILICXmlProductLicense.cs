// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): one licence of a licence file.
using System.Xml;

namespace CALBEREL.Atlas.XML.License
{
    public interface ILICXmlProductLicense
    {
        ATGuid Guid { get; }

        LICXmlProductInfo ProductInfo { get; }

        string Description { get; }

        string Version { get; }

        string ExpirationDate { get; }

        int LicenseCount { get; }

        int LeaseTime { get; }

        bool LicenseForUsers { get; }

        LicenseType LicenseType { get; }

        LicenseType GetLicenseType();

        XmlDocument GetSignedXml();
    }
}
