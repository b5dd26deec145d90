using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.XML.License;
using System.Threading;
using CALBEREL.Atlas;

namespace CALBEREL.Atlas.License
{
    /// <summary>
    /// Class that allows to easily lookup various product license informations.
    /// </summary>
    /// <remarks>
    /// For a more detailled description see: <see cref="IProductInfoLookUp"/>.
    /// </remarks>
    internal class ProductInfoLookUp
    {
        #region Constant
        /// <summary>
        /// Contains for each edition the priority. The value one is the edition with the top priority.
        /// </summary>
        public const int EditionWithTopPriority = 1;
        #endregion

        #region Variables
        private readonly ReaderWriterLockSlim _lock;
        /// <summary>
        /// Holds the same entries in the same order as _licenseInfosIncludingDescription. The two
        /// lists differ only in whether the license type is appended to the description.
        /// </summary>
        private readonly List<ATProductLicenseInfo> _licenseInfosWithoutDescription;
        private readonly List<ATProductLicenseInfo> _licenseInfosIncludingDescription;
        /// <summary>
        /// Keyed by license Guid. The value is the sum of LicenseCount over every license in the
        /// set that has that Guid.
        /// </summary>
        private readonly Dictionary<ATGuid, int> _productLicenseGuidToCount;
        private readonly List<ILICXmlProductLicense> _productLicenses;
        #endregion
        #region Constructor
        public ProductInfoLookUp()
        {
            _lock = new ReaderWriterLockSlim();
            _productLicenses = new List<ILICXmlProductLicense>();
            _productLicenseGuidToCount = new Dictionary<ATGuid, int>();
            _licenseInfosIncludingDescription = new List<ATProductLicenseInfo>();
            _licenseInfosWithoutDescription = new List<ATProductLicenseInfo>();
        }
        #endregion
        /// <summary>
        /// Setup all product licenses of a license set.
        /// </summary>
        public void Init(List<ILICXmlProductLicense> xmlProductLicenses)
        {
            // Everything is rebuilt under the write lock, so readers see either the old set or the
            // new one. Int32.Parse in CreateLicenseInfo throws on a non-numeric code, edition or
            // version, and that exception propagates out of Init.
            _lock.ProcessInWriteLock(() =>
            {
                _licenseInfosIncludingDescription.Clear();
                _licenseInfosWithoutDescription.Clear();
                _productLicenseGuidToCount.Clear();
                foreach (ILICXmlProductLicense xmlProductLicense in xmlProductLicenses)
                {
                    _licenseInfosIncludingDescription.Add(this.CreateLicenseInfo(xmlProductLicense));
                    _licenseInfosWithoutDescription.Add(this.CreateLicenseInfo(xmlProductLicense, false));
                    IncrementProductCount(xmlProductLicense);
                }
                _productLicenses.Clear();
                // ToList copies the caller's list, so later changes to that list do not reach
                // _productLicenses.
                _productLicenses.AddRange(xmlProductLicenses.ToList());
            });
        }
        private ATProductLicenseInfo CreateLicenseInfo(ILICXmlProductLicense xmlProductLicense, bool addLicenseTypeToDescription = true)
        {
            return new ATProductLicenseInfo(
                xmlProductLicense.Guid,
                Int32.Parse(xmlProductLicense.ProductInfo.Code),
                Int32.Parse(xmlProductLicense.ProductInfo.Edition),
                Int32.Parse(xmlProductLicense.ProductInfo.Version),
                xmlProductLicense.ProductInfo.Bundle,
                GetDescription(xmlProductLicense, addLicenseTypeToDescription),
                xmlProductLicense.LicenseForUsers,
                xmlProductLicense.GetValidUntil(),
                xmlProductLicense is LICXmlProductDemoLicense);
        }
        /// <summary>
        /// Example: a name "X" with product code 45, the Inside edition and license type "T" gives
        /// "X INSIDE (T)", or "X INSIDE" without the type. Inside is checked before Plus, so at
        /// most one suffix is added.
        /// </summary>
        private string GetDescription(ILICXmlProductLicense xmlProductLicense, bool addLicenseTypeToDescription)
        {
            string description = xmlProductLicense.ProductInfo.GetName();
            if (IsAppLinkInside(xmlProductLicense.ProductInfo))
            {
                description = description + " INSIDE";
            }
            else if (IsAppLinkPlus(xmlProductLicense.ProductInfo))
            {
                description = description + " PLUS";
            }
            string licenseType = xmlProductLicense.GetLicenseTypeForDescription();
            // A null or empty license type never adds the parentheses, whatever the flag says.
            if (string.IsNullOrEmpty(licenseType) == true)
            {
                return description;
            }
            if (addLicenseTypeToDescription)
            {
                return description + " (" + licenseType + ")";
            }
            return description;
        }

        private bool IsAppLinkInside(LICXmlProductInfo productInfo)
        {
            return IsSpecificAppLinkEdition(productInfo, ATProductCode.AppLinkEditions.Inside);
        }
        private bool IsAppLinkPlus(LICXmlProductInfo productInfo)
        {
            return IsSpecificAppLinkEdition(productInfo, ATProductCode.AppLinkEditions.Plus);
        }
        /// <summary>
        /// This uses TryParse instead of Parse, so a non-numeric code or edition yields false here
        /// rather than throwing. Only product code 45 can match.
        /// </summary>
        private bool IsSpecificAppLinkEdition(LICXmlProductInfo productInfo, ATProductCode.AppLinkEditions editionToCheck)
        {
            int productCode = -1;
            int edition = -1;
            if (int.TryParse(productInfo.Code, out productCode) && productCode == 45)
            {
                if (int.TryParse(productInfo.Edition, out edition))
                {
                    if (edition == (int)editionToCheck)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A duplicate Guid is summed. For example, counts of 3 and 2 for the same Guid are stored
        /// as 5.
        /// </summary>
        private void IncrementProductCount(ILICXmlProductLicense xmlProductLicense)
        {
            if (_productLicenseGuidToCount.ContainsKey(xmlProductLicense.Guid) == true)
            {
                _productLicenseGuidToCount[xmlProductLicense.Guid] += xmlProductLicense.LicenseCount;
            }
            else
            {
                _productLicenseGuidToCount.Add(xmlProductLicense.Guid, xmlProductLicense.LicenseCount);
            }
        }

        public void PrintAll()
        {
            var allInfos = this.GetAll(true);
            allInfos.ForEach(info =>
            {
            });
        }

        /// <summary>
        /// Gets all stored license informations.
        /// </summary>
        /// <returns>All stored licences informations.</returns>
        public List<ATProductLicenseInfo> GetAll(bool addLicenseTypeToDescription = true)
        {
            return _lock.ProcessInReadLock(() =>
            {
                // A new list is returned. False sorts before true, so within one code non-demo
                // licenses come before demo licenses.
                return (addLicenseTypeToDescription ? _licenseInfosIncludingDescription : _licenseInfosWithoutDescription).OrderBy(info => info.Code).ThenBy(info => info.IsDemo).ToList();
            });
        }

        /// <summary>
        /// Gets specific license information.
        /// </summary>
        /// <returns>Returns all licence informations with the passed params. If no license with the passed license properies was found, null will be returned.</returns>
        public ATProductLicenseInfo GetInfo(int productCode, int edition, int version)
        {
            var licInfos = this.GetInfo(info => info.Code == productCode && info.Edition == edition && info.Version == version);
            if (licInfos.Count == 0)
            {
                return null;
            }
            // OrderBy is stable, so among equal codes this is the first match in Init order.
            return licInfos.First();
        }

        /// <summary>
        /// Gets specific license informations.
        /// </summary>
        /// <param name="predicate">Filter information bases on a condition.</param>
        /// <param name="containsDescriptionTheLicenseType">If true, description contains license type.</param>
        /// <returns>Returns all licence informations which fulfilled the passed condition. If no license is founded, which fulfilled the condition,
        /// an empty list will be returned.</returns>
        public List<ATProductLicenseInfo> GetInfo(Func<ATProductLicenseInfo, bool> predicate, bool containsDescriptionTheLicenseType = true)
        {
            // The predicate is evaluated inside the ProcessInReadLock callback.
            return _lock.ProcessInReadLock(() =>
            {
                if (containsDescriptionTheLicenseType == false)
                {
                    return _licenseInfosWithoutDescription.Where(predicate).OrderBy(info => info.Code).ToList();
                }
                return _licenseInfosIncludingDescription.Where(predicate).OrderBy(info => info.Code).ToList();
            });
        }

        public int GetProductCount(ATGuid productLicenseGuid)
        {
            return _lock.ProcessInReadLock(() =>
            {
                int resultValue = 0;
                // An unknown Guid leaves resultValue at 0, so the method returns 0 instead of
                // throwing.
                _productLicenseGuidToCount.TryGetValue(productLicenseGuid, out resultValue);
                return resultValue;
            });
        }

        /// <summary>
        /// Returns the product code of a specific product license.
        /// </summary>
        /// <param name="productId">Id of requested product license.</param>
        /// <returns>Return product code of requested product. If the product code is unknown, the value -1 will be returned.</returns>
        public ATProductCode GetProductCode(ATGuid productId)
        {
            var productIdInfos = this.GetInfo(info => info.Guid == productId);
            if (productIdInfos.Count > 0)
            {
                return ATProductCode.Parse(productIdInfos.First().Code);
            }
            return ATProductCode.Parse((int)Product.Unknown);
        }

        /// <summary>
        /// Returns all valid product codes and how many times they were purchased.
        /// </summary>
        /// <returns>All valid product codes and how many times they were purchased.</returns>
        public Dictionary<int, int> GetValidProductCodeToCount()
        {
            // A null ValidUntil counts as valid here. The comparison against local DateTime.Now is
            // inclusive.
            var validLicInfos = this.GetInfo(info =>
            {
                if (info.ValidUntil == null)
                {
                    return true;
                }
                return info.ValidUntil.Value >= DateTime.Now;
            });

            return _lock.ProcessInReadLock(() =>
            {
                var productCodeToCount = new Dictionary<int, int>();
                // Grouping by Guid adds each Guid's summed count only once, even when several
                // entries share that Guid. Example: Guid A with code 10 and count 5, plus Guid B
                // with code 10 and count 2, gives {10: 7}.
                validLicInfos.GroupBy(licInfo => licInfo.Guid).Select(group => group.First()).ToList().ForEach(licInfo =>
                {
                    int count = _productLicenseGuidToCount[licInfo.Guid];
                    if (productCodeToCount.ContainsKey(licInfo.Code))
                    {
                        productCodeToCount[licInfo.Code] += count;
                        return;
                    }
                    productCodeToCount.Add(licInfo.Code, count);
                });
                return productCodeToCount;
            });
        }

        /// <summary>
        /// Return the edition of the software assurance product license. For example, the LibertyLine Software Assurance (code:41) has the edition
        /// basic (edition:1), advanced (edition:2) and professional (edition:3).
        /// </summary>
        /// <returns>If a software assurance was found, the edition of a software assurance will be returned; otherwise the basic edition.</returns>
        public int GetSoftwareAssuranceEdition()
        {
            // When several entries have code 41, the first one in Init order wins.
            var infos = this.GetInfo(info => { return info.Code == 41; });
            if (infos.Count > 0)
            {
                return infos.First().Edition;
            }
            // This is the fallback when no license with code 41 exists.
            return 1;
        }

        /// <summary>
        /// Returns all valid licenses.
        /// </summary>
        /// <returns>All valid licenses.</returns>
        public List<ILICXmlProductLicense> GetValidLicenses()
        {
            return _lock.ProcessInReadLock(() =>
            {
                return _productLicenses.Where(lic =>
                {
                    // Unlimited validity is checked first. Unlike GetValidProductCodeToCount, a
                    // missing valid-until date otherwise makes a license invalid here.
                    if( lic.IsProductLicenseWithUnlimitedValidity() == true)
                    {
                        return true;
                    }
                    DateTime? validUntilDate = lic.GetValidUntil();
                    if (validUntilDate == null)
                    {
                        return false;
                    }
                    return validUntilDate >= DateTime.Now;
                }).ToList();
            });
        }

        /// <summary>
        /// Return other products (from the masterdata), which have the same product code.
        /// </summary>
        /// <param name="productId">Guid of the product, whose other editions / version, should searched.</param>
        /// <returns>All other products, which have the same product code and a different guid.</returns>
        public List<ATProductLicenseInfo> GetOtherProductsWithSameProductCode(ATGuid productId)
        {
            var requestedProducts = this.GetInfo(p => p.Guid == productId);
            if (requestedProducts.Count == 0)
            {
                // An unknown Guid returns an empty list, never null.
                return new List<ATProductLicenseInfo>();
            }
            var requestedProduct = requestedProducts.First();
            // Every entry with the requested Guid is excluded, including duplicates of that Guid.
            return this.GetInfo(p => p.Code == requestedProduct.Code && p.Guid != requestedProduct.Guid);
        }
    }
}
