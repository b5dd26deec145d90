// Stand-in for the Atlas licence client library (CALBEREL.Atlas): product infos and the rows of the licence overview.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CALBEREL.Atlas
{
    public class ATLicenseProductInfo
    {
        public ATLicenseProductInfo(int code, int edition, int version)
            : this(code, edition, version, 0)
        {
        }

        public ATLicenseProductInfo(int code, int edition, int version, int bundle)
        {
            Code = code;
            Edition = edition;
            Version = version;
            Bundle = bundle;
        }

        public int Code { get; }

        public int Edition { get; }

        public int Version { get; }

        public int Bundle { get; }
    }

    public class ATProductLicenseInfo
    {
        public ATProductLicenseInfo(int code, int edition, int version, string description, bool licenseForUsers)
            : this(ATGuid.EmptyGuid(), code, edition, version, string.Empty, description, licenseForUsers, null, false)
        {
        }

        public ATProductLicenseInfo(ATGuid guid, int code, int edition, int version, string bundle, string description, bool licenseForUsers,
                                    DateTime? validUntil, bool isDemo)
        {
            Guid = guid;
            Code = code;
            Edition = edition;
            Version = version;
            Bundle = bundle;
            Description = description;
            LicenseForUsers = licenseForUsers;
            ValidUntil = validUntil;
            IsDemo = isDemo;
        }

        public ATGuid Guid { get; }

        public int Code { get; }

        public int Edition { get; }

        public int Version { get; }

        public string Bundle { get; }

        public string Description { get; }

        public bool LicenseForUsers { get; }

        public DateTime? ValidUntil { get; }

        public bool IsDemo { get; }

        public override bool Equals(object obj)
        {
            return new ATProductLicenseInfoEqualityComparer(true).Equals(this, obj as ATProductLicenseInfo);
        }

        public override int GetHashCode()
        {
            return new ATProductLicenseInfoEqualityComparer(true).GetHashCode(this);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Code: {0} Edition: {1} Version: {2} Description: {3} ValidUntil: {4:yyyy-MM-dd}",
                                 Code, Edition, Version, Description, ValidUntil);
        }
    }

    public class ATProductLicenseInfoEqualityComparer : IEqualityComparer<ATProductLicenseInfo>
    {
        private readonly bool _compareValidUntil;

        public ATProductLicenseInfoEqualityComparer(bool compareValidUntil)
        {
            _compareValidUntil = compareValidUntil;
        }

        public bool Equals(ATProductLicenseInfo x, ATProductLicenseInfo y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Code == y.Code
                   && x.Edition == y.Edition
                   && x.Version == y.Version
                   && (!_compareValidUntil || x.ValidUntil == y.ValidUntil);
        }

        public int GetHashCode(ATProductLicenseInfo obj)
        {
            if (obj == null)
            {
                return 0;
            }

            int hash = obj.Code;
            hash = hash * 397 ^ obj.Edition;
            hash = hash * 397 ^ obj.Version;
            if (_compareValidUntil)
            {
                hash = hash * 397 ^ obj.ValidUntil.GetHashCode();
            }

            return hash;
        }
    }

    public class ATLicenseProduct
    {
        public ATLicenseProduct(ATGuid id, string productName, bool licenseForUsers, bool isDemo, DateTime? validUntil, int totalCount, int leasedLicenseCount)
        {
            Id = id;
            ProductName = productName;
            LicenseForUsers = licenseForUsers;
            IsDemo = isDemo;
            ValidUntil = validUntil;
            TotalCount = totalCount;
            LeasedLicenseCount = leasedLicenseCount;
        }

        public ATGuid Id { get; }

        public string ProductName { get; }

        public bool LicenseForUsers { get; }

        public bool IsDemo { get; }

        public DateTime? ValidUntil { get; }

        public int TotalCount { get; }

        public int LeasedLicenseCount { get; }
    }

    public class ATUserLicenseListEntry
    {
        public ATUserLicenseListEntry(ATGuid id, string licenseOwner, string department, string productName, DateTime validUntil)
        {
            Id = id;
            LicenseOwner = licenseOwner;
            Department = department;
            ProductName = productName;
            ValidUntil = validUntil;
        }

        public ATUserLicenseListEntry(ATGuid id, string licenseOwner, string productName, DateTime validUntil)
            : this(id, licenseOwner, string.Empty, productName, validUntil)
        {
        }

        public ATGuid Id { get; }

        public string LicenseOwner { get; }

        public string Department { get; }

        public string ProductName { get; }

        public DateTime ValidUntil { get; }
    }
}
