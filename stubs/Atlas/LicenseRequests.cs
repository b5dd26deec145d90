// Stand-in for the Atlas licence client library (CALBEREL.Atlas): the requests a client sends to the licence server.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CALBEREL.Atlas
{
    public class ATLicenseRequest : ICloneable
    {
        public ATLicenseRequest()
        {
            UsedBy = string.Empty;
            ValidTo = DateTime.MinValue;
        }

        public int ProductCode { get; set; }

        public int Edition { get; set; }

        public int Version { get; set; }

        public string UsedBy { get; set; }

        public DateTime ValidTo { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public bool IsRequestForProduct(int productCode)
        {
            return ProductCode == productCode;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "ProductCode: '{0}' Edition: '{1}' Version: '{2}' UsedBy: '{3}' ValidTo: '{4:yyyy-MM-dd}'",
                                 ProductCode, Edition, Version, UsedBy, ValidTo);
        }
    }

    public class ATLicenseRequestMultipleLicenses : ATLicenseRequest
    {
        public bool HasSizeLimit
        {
            get { return SizeLimit > 0; }
        }

        public int SizeLimit { get; set; }
    }

    public class ATLicenseFeatureRequest
    {
        public ATLicenseFeatureRequest()
        {
            UsedBy = string.Empty;
        }

        public ATFeature Feature { get; set; }

        public string UsedBy { get; set; }
    }

    public class ATLicenseUserConfigRequestData
    {
        public ATLicenseUserConfigRequestData(List<int> productCodes, ATGuid branchId, ATGuid userId, string userTimeStamp)
        {
            ProductCodes = productCodes ?? new List<int>();
            BranchId = branchId;
            UserId = userId;
            UserTimeStamp = userTimeStamp;
        }

        public List<int> ProductCodes { get; }

        public ATGuid BranchId { get; set; }

        public ATGuid UserId { get; }

        public string UserTimeStamp { get; }

        public void AddProduct(int productCode)
        {
            if (!ProductCodes.Contains(productCode))
            {
                ProductCodes.Add(productCode);
            }
        }

        public ATLicenseUserConfigRequestData CreateDeepCopy()
        {
            return new ATLicenseUserConfigRequestData(new List<int>(ProductCodes), BranchId, UserId, UserTimeStamp);
        }
    }
}
