/*
 * Maps each licensed feature to the product codes it needs. The static constructor fills the map
 * once, in groups, and every later query reads it without changing it. Lookups go both ways: from
 * a feature to its products, and from a set of owned product codes back to the features they fully
 * cover.
 */
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.Config;

namespace CALBEREL.Atlas.License.Features
{
    internal static class FeatureServices
    {
        /// <summary>
        /// Every feature in one group maps to the same list instance, so a change to a list
        /// returned by GetRequiredProducts shows for all features of that group.
        /// </summary>
        private static readonly Dictionary<ATFeature, List<ATProductCode>> FeatureToRequiredProducts;

        /// <summary>
        /// Dictionary.Add throws on a duplicate feature. Listing a feature in two groups would
        /// therefore fail type initialization, and FeatureServices would be unusable.
        /// </summary>
        static FeatureServices()
        {
            FeatureToRequiredProducts = new Dictionary<ATFeature, List<ATProductCode>>();

            AddProductXPhoneFoundation();
            AddProductXPhoneFoundationFeaturePack();
            AddProductEnterpriseServer();
            AddProductFax();
            AddProductVoiceMail();
            AddFederation();
            AddTeamDesk();
        }

        private static void AddProductXPhoneFoundation()
        {
            var features = new List<ATFeature> {
                ATFeature.Core,
                ATFeature.DESC,
                ATFeature.UMTS,
                ATFeature.CTI,
                ATFeature.Database,
                ATFeature.DomainAdapterLDAP,
                ATFeature.MassClearing,
                ATFeature.Analytics
            };
            var products = new List<ATProductCode> { ATProductCode.Parse((int)Product.XPhoneFoundation) };
            features.ForEach(feature => FeatureToRequiredProducts.Add(feature, products));
        }

        private static void AddProductXPhoneFoundationFeaturePack()
        {
            var features = new List<ATFeature> {
                ATFeature.Forwarding,
                ATFeature.LDAPMembership,
                ATFeature.Picklock,
                ATFeature.MobileVoIP,
                ATFeature.XPhoneCMT,
                ATFeature.AutomaticConfiguration,
                ATFeature.Manual,
            };
            // Order matters here: GetRequiredProductIgnoreDependentProducts takes the last entry,
            // so these features resolve to the feature pack rather than to the foundation product.
            var requiredProducts = new List<ATProductCode> {
                ATProductCode.Parse((int)Product.XPhoneFoundation),
                ATProductCode.Parse((int)Product.XPhoneFoundationFeaturePack)
            };

            features.ForEach(feature => FeatureToRequiredProducts.Add(feature, requiredProducts));
        }

        private static void AddProductEnterpriseServer()
        {
            var features = new List<ATFeature> {
                ATFeature.Master
            };

            var products = new List<ATProductCode>
            {
                ATProductCode.Parse((int) Product.EnterpriseServer)
            };

            features.ForEach(feature => FeatureToRequiredProducts.Add(feature, products));
        }

        private static void AddProductFax()
        {
            var features = new List<ATFeature> {
                ATFeature.FAXSERVER
            };

            var products = new List<ATProductCode>
            {
                ATProductCode.Parse((int) Product.Fax),
            };

            features.ForEach(feature => FeatureToRequiredProducts.Add(feature, products));
        }

        private static void AddProductVoiceMail()
        {
            var features = new List<ATFeature> {
                ATFeature.VOICEMAIL
            };

            var products = new List<ATProductCode>
            {
                ATProductCode.Parse((int) Product.VoiceMail),
            };

            features.ForEach(feature => FeatureToRequiredProducts.Add(feature, products));
        }

        private static void AddFederation()
        {
            // The configuration flag is read only once, when the type initializes. If it is off,
            // DomainFederation has no entry, and later changes to the flag are not seen.
            if (ATConfigFile.IsFederationActivated == false)
            {
                return;
            }

            var features = new List<ATFeature> {
                ATFeature.DomainFederation
            };

            var products = new List<ATProductCode>
            {
                ATProductCode.Parse((int) Product.XPhoneFoundationFeaturePack),
            };

            features.ForEach(feature => FeatureToRequiredProducts.Add(feature, products));
        }

        private static void AddTeamDesk()
        {
            var features = new List<ATFeature> {
                ATFeature.TeamDesk
            };

            var products = new List<ATProductCode>
            {
                ATProductCode.Parse((int) Product.TeamDesk),
            };

            features.ForEach(feature => FeatureToRequiredProducts.Add(feature, products));
        }

        public static List<ATProductCode> GetRequiredProducts(ATFeature feature)
        {
            // Throws KeyNotFoundException for an unmapped feature instead of returning an empty
            // list.
            return FeatureToRequiredProducts[feature];
        }

        public static Dictionary<ATFeature, List<ATProductCode>> GetRequiredProducts(IEnumerable<ATFeature> features)
        {
            // Requested features without a mapping are silently dropped from the result.
            return FeatureToRequiredProducts.Where(f => features.Contains(f.Key)).ToDictionary(i => i.Key, i => i.Value);
        }

        public static List<ATFeature> GetRequiredFeature(List<int> productCodes)
        {
            var features = new List<ATFeature>();
            // A feature qualifies only if all of its required products are among the given codes.
            // With only the foundation code, for example, Core qualifies but Forwarding does not,
            // because Forwarding also needs the feature pack.
            var featuresToProducts = FeatureToRequiredProducts.Where(kvp => kvp.Value.TrueForAll(atCode => productCodes.Contains(atCode.Code)));

            featuresToProducts.ToList().ForEach(featureToProductCodes =>
                                                {
                                                    if (!features.Contains(featureToProductCodes.Key))
                                                    {
                                                        features.Add(featureToProductCodes.Key);
                                                    }
                                                });
            return features;
        }

        public static ATProductCode GetRequiredProductIgnoreDependentProducts(ATFeature feature)
        {
            if (FeatureToRequiredProducts.TryGetValue(feature, out var products))
            {
                // Returns the last product in the list, which is the most specific one: a feature
                // pack feature yields the feature pack code. Unmapped features yield the Unknown
                // code.
                return products.Last();
            }
            return ATProductCode.Parse((int)Product.Unknown);
        }
    }
}
