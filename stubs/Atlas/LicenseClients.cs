// Stand-in for the Atlas licence client library (CALBEREL.Atlas): the licence clients the server hands out, holding what they are given.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CALBEREL.Atlas
{
    public class ATSingleLicenseClient
    {
        public enum enumLicenseState
        {
            LICENSED,
            LICENSE_ALLOCATED,
            LICENSE_NOT_ALLOCATED,
            Valid,
            Invalid
        }

        private volatile enumLicenseState _licenseState;

        public ATSingleLicenseClient(ATGuid licenseId, ATGuid licenseOwnerGuid, int licenseLfNr, ATLicenseProductInfo productInfo, int leaseTime,
                                     Hashtable productSpecificInformations, IATLicense license, ArrayList relatedSingleLicenses, ATLicenseBinaryDatas binaryDatas)
        {
            LicenseId = licenseId;
            LicenseOwnerGuid = licenseOwnerGuid;
            LicenseLfNr = licenseLfNr;
            ProductInfo = productInfo;
            LeaseTime = leaseTime;
            ProductSpecificInformations = productSpecificInformations;
            License = license;
            RelatedSingleLicenses = relatedSingleLicenses;
            BinaryDatas = binaryDatas;
            IsDemo = license is ATProductDemoLicense;
            _licenseState = enumLicenseState.LICENSED;
            ATLicensePollCycleService.Register(this);
        }

        public ATSingleLicenseClient(ATLicenseProductInfo productInfo, bool isDemo, ATGuid licenseOwnerGuid, enumLicenseState state)
        {
            LicenseId = ATGuid.EmptyGuid();
            LicenseOwnerGuid = licenseOwnerGuid;
            ProductInfo = productInfo;
            IsDemo = isDemo;
            _licenseState = state;
            ATLicensePollCycleService.Register(this);
        }

        public TimeSpan PollCycleInterval { get; set; }

        public enumLicenseState LicenseState
        {
            get { return _licenseState; }
            protected set { _licenseState = value; }
        }

        public ATGuid LicenseId { get; }

        public ATGuid LicenseOwnerGuid { get; }

        public int LicenseLfNr { get; }

        public ATLicenseProductInfo ProductInfo { get; }

        public bool IsDemo { get; }

        public int LeaseTime { get; }

        public Hashtable ProductSpecificInformations { get; }

        public IATLicense License { get; }

        public ArrayList RelatedSingleLicenses { get; }

        public ATLicenseBinaryDatas BinaryDatas { get; }
    }

    public interface IATSingleLicenseNoLeaseClient
    {
        ATGuid LicenseOwnerGuid { get; }

        int ProductCode { get; }

        ATLicenseRequest OriginalRequest { get; }

        ATSingleLicenseClient.enumLicenseState State { get; }

        void NotifyStateChange(ATSingleLicenseClient.enumLicenseState newState);
    }

    public class ATSingleLicenseNoLeaseClient : ATSingleLicenseClient, IATSingleLicenseNoLeaseClient
    {
        public ATSingleLicenseNoLeaseClient(ATLicenseProductInfo productInfo, bool isDemo, ATGuid licenseOwnerGuid, enumLicenseState state,
                                            ATLicenseRequest originalRequest)
            : base(productInfo, isDemo, licenseOwnerGuid, state)
        {
            OriginalRequest = originalRequest;
        }

        public int ProductCode
        {
            get { return ProductInfo.Code; }
        }

        public ATLicenseRequest OriginalRequest { get; }

        public enumLicenseState State
        {
            get { return LicenseState; }
        }

        public void NotifyStateChange(enumLicenseState newState)
        {
            LicenseState = newState;
        }
    }

    public class ATSingleLicenseClientCollection : IEnumerable
    {
        private readonly ArrayList _clients;

        public ATSingleLicenseClientCollection(ArrayList clients)
        {
            _clients = clients ?? new ArrayList();
        }

        public int Count
        {
            get { return _clients.Count; }
        }

        public ATSingleLicenseClient this[int index]
        {
            get { return (ATSingleLicenseClient)_clients[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return _clients.GetEnumerator();
        }
    }

    public class ATMultibleLicenseClient
    {
        public ATMultibleLicenseClient(ATSingleLicenseClientCollection clients, ATLicenseRequestMultipleLicenses request)
        {
            Clients = clients;
            Request = request;
        }

        public ATSingleLicenseClientCollection Clients { get; }

        public ATLicenseRequestMultipleLicenses Request { get; }
    }

    public class ATLicenseFeatureClient
    {
        public ATLicenseFeatureClient(List<ATSingleLicenseClient> clients, ATFeature feature)
        {
            Clients = clients;
            Feature = feature;
        }

        public List<ATSingleLicenseClient> Clients { get; }

        public ATFeature Feature { get; }
    }
}
