/*
 * Turns a feature request into a feature client. It looks up the feature's required products in
 * FeatureServices and builds one license request per product, each carrying the caller's UsedBy
 * and version 9. It then asks the license server singleton for one single-license client per
 * request and bundles them with the feature.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas;

namespace CALBEREL.Atlas.License.Features
{
    internal class BuilderForFeatureClient
    {
        public ATLicenseFeatureClient Build(ATLicenseFeatureRequest request)
        {
            var licenseRequests = CreateLicenseRequests(request);
            var singleLicenseClients = new List<ATSingleLicenseClient>();

            licenseRequests.ForEach(licenseRequest => singleLicenseClients.Add(ATLicenseServer.Instance.CreateSingleLicenseClient(licenseRequest)));
            return new ATLicenseFeatureClient(singleLicenseClients, request.Feature);
        }

        private List<ATLicenseRequest> CreateLicenseRequests(ATLicenseFeatureRequest request)
        {
            // The lookup throws KeyNotFoundException for a feature with no mapping, for example
            // DomainFederation when federation is off.
            var products = FeatureServices.GetRequiredProducts(request.Feature);
            var licenseRequests = new List<ATLicenseRequest>();
            products.ForEach(product => licenseRequests.Add(CreateLicenseRequest(product, request.UsedBy)));

            return licenseRequests;
        }

        private ATLicenseRequest CreateLicenseRequest(ATProductCode productCode, string usedBy)
        {
            return new ATLicenseRequest
            {
                ProductCode = productCode.Code,
                UsedBy = usedBy,
                Version = 9
            };
        }
    }
}
