// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): one leased licence taken from a licence of the file.
using System.Collections;

namespace CALBEREL.Atlas.XML.License
{
    public class LICXmlSingleLicense
    {
        public LICXmlSingleLicense(ATGuid id, int lfNr, ILICXmlProductLicense license)
        {
            Guid = id;
            LicenseLfNr = lfNr;
            License = license;
            ResultedLeaseTime = license.LeaseTime;
            ResultedProductInfo = license.ProductInfo;
            ProductSpecificInformations = license is LICXmlProductLicenseBase fileLicense
                ? (Hashtable)fileLicense.ProductSpecificInformations.Clone()
                : new Hashtable();
            BinaryDatas = new LicXmlBinaryDatas();
        }

        public ATGuid Guid { get; }

        public int LicenseLfNr { get; }

        public int ResultedLeaseTime { get; }

        public LICXmlProductInfo ResultedProductInfo { get; }

        public Hashtable ProductSpecificInformations { get; }

        public ILICXmlProductLicense License { get; }

        public LicXmlBinaryDatas BinaryDatas { get; }
    }
}
