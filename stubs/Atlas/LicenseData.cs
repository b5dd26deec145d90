// Stand-in for the Atlas licence client library (CALBEREL.Atlas): licences, the licence package and its information, as data holders.
using System;
using System.Collections;

namespace CALBEREL.Atlas
{
    public interface IATLicense
    {
        ATGuid Guid { get; }

        string Description { get; }

        ATLicenseProductInfo ProductInfo { get; }

        int LeaseTime { get; }

        int LicenseCount { get; }

        bool LicenseForUsers { get; }

        Hashtable ProductSpecificInformations { get; }
    }

    public class ATProductLicense : IATLicense
    {
        public ATProductLicense(ATGuid guid, string serialNumber, string description, ATLicenseProductInfo productInfo, int leaseTime, int licenseCount,
                                bool licenseForUsers, Hashtable productSpecificInformations, string supplyChannel)
        {
            Guid = guid;
            SerialNumber = serialNumber;
            Description = description;
            ProductInfo = productInfo;
            LeaseTime = leaseTime;
            LicenseCount = licenseCount;
            LicenseForUsers = licenseForUsers;
            ProductSpecificInformations = productSpecificInformations;
            SupplyChannel = supplyChannel;
        }

        public ATGuid Guid { get; }

        public string SerialNumber { get; }

        public string Description { get; }

        public ATLicenseProductInfo ProductInfo { get; }

        public int LeaseTime { get; }

        public int LicenseCount { get; }

        public bool LicenseForUsers { get; }

        public Hashtable ProductSpecificInformations { get; }

        public string SupplyChannel { get; }
    }

    public class ATProductDemoLicense : IATLicense
    {
        public ATProductDemoLicense(ATGuid guid, string description, ATLicenseProductInfo productInfo, int leaseTime, int licenseCount,
                                    bool licenseForUsers, Hashtable productSpecificInformations, string expirationDate)
        {
            Guid = guid;
            Description = description;
            ProductInfo = productInfo;
            LeaseTime = leaseTime;
            LicenseCount = licenseCount;
            LicenseForUsers = licenseForUsers;
            ProductSpecificInformations = productSpecificInformations;
            ExpirationDate = expirationDate;
        }

        public ATGuid Guid { get; }

        public string Description { get; }

        public ATLicenseProductInfo ProductInfo { get; }

        public int LeaseTime { get; }

        public int LicenseCount { get; }

        public bool LicenseForUsers { get; }

        public Hashtable ProductSpecificInformations { get; }

        public string ExpirationDate { get; }
    }

    public class ATLicenseBinaryDatas
    {
        public ATLicenseBinaryDatas(string fileName, DateTime date, byte[] datas)
        {
            FileName = fileName;
            Date = date;
            Datas = datas;
        }

        public string FileName { get; }

        public DateTime Date { get; }

        public byte[] Datas { get; }
    }

    public class ATLicensePackage
    {
        public ATLicensePackage(string licenseNumber, string computerIdentifier, string systemId, string email, ArrayList licenses)
        {
            LicenseNumber = licenseNumber;
            ComputerIdentifier = computerIdentifier;
            SystemId = systemId;
            Email = email;
            Licenses = licenses ?? new ArrayList();
            WarningTextDE = string.Empty;
            WarningTextEN = string.Empty;
            InfoTextDE = string.Empty;
            InfoTextEN = string.Empty;
        }

        public string LicenseNumber { get; }

        public string ComputerIdentifier { get; }

        public string SystemId { get; }

        public string Email { get; }

        public ArrayList Licenses { get; }

        public string WarningTextDE { get; set; }

        public string WarningTextEN { get; set; }

        public string InfoTextDE { get; set; }

        public string InfoTextEN { get; set; }
    }

    public class ATLicensePackageInfo
    {
        public ATLicensePackageInfo(string licenseNumber, string version, string systemId, string hardwareId, string email, string customerName,
                                    string customerStreetAndHouseNo, string customerZipCode, string customerCity, string customerCountry)
        {
            LicenseNumber = licenseNumber;
            Version = version;
            SystemId = systemId;
            HardwareId = hardwareId;
            Email = email;
            CustomerName = customerName;
            CustomerStreetAndHouseNo = customerStreetAndHouseNo;
            CustomerZipCode = customerZipCode;
            CustomerCity = customerCity;
            CustomerCountry = customerCountry;
        }

        public string LicenseNumber { get; }

        public string Version { get; }

        public string SystemId { get; }

        public string HardwareId { get; }

        public string Email { get; }

        public string CustomerName { get; }

        public string CustomerStreetAndHouseNo { get; }

        public string CustomerZipCode { get; }

        public string CustomerCity { get; }

        public string CustomerCountry { get; }
    }

    public class ATSoftwareAssuranceInfo
    {
        public ATSoftwareAssuranceInfo(string expirationDate, string edition)
        {
            ExpirationDate = expirationDate;
            Edition = edition;
        }

        public string ExpirationDate { get; }

        public string Edition { get; }
    }
}
