/*
 * Helper rules for product license records: fixed product-code and edition checks, matching a held
 * license against a requested one, and turning a record back into a request. Each method only
 * reads the record's Code, Edition and Version, so the results depend on those three values alone.
 */
namespace CALBEREL.Atlas.License
{
    internal static class ExtensionsForATProductLicenseInfo
    {
        /// <summary>
        /// True only when Code is 35 or 21; edition and version are not looked at.
        /// </summary>
        public static bool IsTapiLine(this ATProductLicenseInfo a_info)
        {
            return a_info.Code == 35 ||
                   a_info.Code == 21;
        }

        /// <summary>
        /// Code must equal the request's code and Version must be at least the requested one. For
        /// request codes 45 and 9 the request's Edition is ignored and any edition in a fixed set
        /// matches (0–2 for 45, 0–3 for 9). For example, request {45, edition 2, version 3} matches
        /// info {45, edition 0, version 4}. Every other code needs an exact edition match.
        /// </summary>
        public static bool EqualsATLicenseRequest(this ATProductLicenseInfo productInfo, ATLicenseRequest request)
        {
            if (45 == request.ProductCode)
            {
                return productInfo.Code == request.ProductCode &&
                       productInfo.Version >= request.Version &&
                       (productInfo.Edition == 1 ||
                        productInfo.Edition == 0 ||
                        productInfo.Edition == 2);
            }

            if (9 == request.ProductCode)
            {
                return productInfo.Code == request.ProductCode &&
                       productInfo.Version >= request.Version &&
                       (productInfo.Edition == 0 ||
                        productInfo.Edition == 1 ||
                        productInfo.Edition == 2 ||
                        productInfo.Edition == 3);
            }

            return productInfo.Code == request.ProductCode &&
                   productInfo.Edition == request.Edition &&
                   productInfo.Version >= request.Version;
        }

        /// <summary>
        /// Copies Edition, Code and Version one to one into a new request, so the result's
        /// ProductCode is the record's Code.
        /// </summary>
        public static ATLicenseRequest ToATLicenseRequest(this ATProductLicenseInfo productInfo)
        {
            return new ATLicenseRequest {Edition = productInfo.Edition, ProductCode = productInfo.Code, Version = productInfo.Version};
        }

        /// <summary>
        /// Both conditions must hold: code 41 together with edition 2.
        /// </summary>
        public static bool IsActivationLicense(this ATProductLicenseInfo productInfo)
        {
            return productInfo.Code == 41 
                && productInfo.Edition == 2; 
        }
    }
}
