/*
 * Builds the license data an administration view shows: per-product usage summaries, per-user and
 * per-TAPI-line license lists, and a table of upcoming and past expirations. Product summaries
 * start from the product lookup. Each entry's used count comes either from leased-license records
 * or from a branch-license usage map that is shared and reduced as entries are built. User lists
 * merge leased entries with branch-license entries, and user and line details come from the user
 * and PBX repositories. Expiration rows are rebuilt on every call into the _validInformations
 * field, and the filter helpers query that field while ProcessLicense runs.
 */
namespace CALBEREL.Atlas.License
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using LicenseInfo;
    using LeasedLicense;
    using Log;
    using ToolKit.Extensions;
    using BranchLicenses;
    using XML.License;

    internal class LicenseAdminInformation
    {
        /// <summary>
        /// Supplies valid licenses, product infos and per-product counts; almost every public
        /// method reads from it.
        /// </summary>
        private readonly ProductInfoLookUp _productInfoLookUp;
        private readonly ILeasedLicensesInformations _leasedLicenseInformations;
        private IUserRepository _atlasDirectoryRepository;
        private IPbxRepository _pbxRepository;
        private readonly ILicenseReader _licenseReader;
        private readonly IBranchLicenseInformations _branchLicenseInformations;
        /// <summary>
        /// Written fresh by each GetLicensesValidInformation call and then read and extended by the
        /// ProcessLicense helpers, so those helpers only work after that reset.
        /// </summary>
        private DataSet _validInformations;

        private readonly ATProductLicenseInfoEqualityComparer _comparerThatIgnoresValidUntil;
	    /// <summary>
	    /// Always null; branch-license list entries pass it to GetValidUntil, so their date becomes
	    /// DateTime.MinValue.
	    /// </summary>
	    private readonly DateTime? _validUntilIsNotAvailableInBranchLicenses = null;

        public LicenseAdminInformation(ProductInfoLookUp productInfoLookUp, ILeasedLicensesInformations leasedLicenseInformations, ILicenseReader licenseReader, IBranchLicenseInformations branchLicenseInformations)
        {
            _productInfoLookUp = productInfoLookUp;
            _leasedLicenseInformations = leasedLicenseInformations;
            _licenseReader = licenseReader;
            _branchLicenseInformations = branchLicenseInformations;
            // The comparer is built with false and later removes duplicates from the user and
            // TAPI-line product info lists.
            _comparerThatIgnoresValidUntil = new ATProductLicenseInfoEqualityComparer(false);
        }

        internal IPbxRepository PbxRepository
        {
            // Created lazily on first read unless a setter has already supplied another
            // repository.
            get => _pbxRepository ?? (_pbxRepository = new PbxRepository());
            set => _pbxRepository = value;
        }
        
        internal IUserRepository UserRepository
        {
            // Same lazy pattern as PbxRepository: a default UserRepository is built only if none
            // was assigned.
            get => _atlasDirectoryRepository ?? (_atlasDirectoryRepository = new UserRepository());
            set => _atlasDirectoryRepository = value;
        }

        private const string LogSource = "ATLicenseServer - LicenseAdminInformation";
        /// <summary>
        /// Index of the row taken from DataTable.Select results when an existing row is extended.
        /// </summary>
        private const int FirstRow = 0;

        /// <summary>
        /// Returns one summary per distinct, non-activation product info, with used counts taken
        /// from leased records or from the branch usage map.
        /// </summary>
        public List<ATLicenseProduct> GetProductLicenseInfos()
        {
            // This map is shared by every callback below, and each callback subtracts what it
            // returns. Products that share a code therefore split the branch usage instead of each
            // reporting the full amount.
            var branchProductCodesToUsedCount = _branchLicenseInformations.GetProductCodeToUsedCount();
            var allLicenses = _productInfoLookUp.GetValidLicenses();
            // A second query of the valid licenses, keyed by Guid, so the callback can tell
            // whether an info has a valid license and read its LicenseCount.
            var licenseIdToLicense = _productInfoLookUp.GetValidLicenses().ToDictionary(lic => lic.Guid);

            // Distinct here uses the default equality of the info type, not the comparer used by
            // the user and line lists.
            var productInfosLicense = _productInfoLookUp.GetAll(false).Distinct().ToList();
            var licenseProducts = new List<ATLicenseProduct>();
            foreach (var info in productInfosLicense)
            {
                if (info.IsActivationLicense())
                {
                    continue;
                }

                //Up to V9 all licenses in the branch license xml are unified, so we decrease in CreateListEntry the
                //used count form the overall count that we got from the branch licenses.
                ATLicenseProduct entry = CreateListEntry(info, (info)=>
                {
                    // Branch usage for versions below 9 is not attributed per entry, so these
                    // report zero and leave the shared map untouched.
                    if (info.Version < 9)
                    {
                        return 0;
                    }
                    var branchLicenseUsedCount = branchProductCodesToUsedCount[info.Code];
                    // An info with no valid license behind its Guid reports zero and does not
                    // touch the map.
                    if (!licenseIdToLicense.TryGetValue(info.Guid, out var license))
                    {
                        return 0;
                    }

                    // License codes are strings, so each one is parsed to compare with the numeric
                    // info code. A non-numeric code would throw here.
                    var productLicenses = allLicenses
                        .Where(l => Int32.Parse(l.ProductInfo.Code) == info.Code)
                        .ToList();
                    //all licenses for this product should have the same expiration date, else we have to decrease the counter 
                    //for each license that he can use.
                    bool noLicenseHasExpirationDate =
                        productLicenses.TrueForAll(l => !l.GetValidUntil().HasValue);
                    // Grouping by edition: two editions of the same code make two groups, so
                    // multipleLicenses becomes true.
                    var productEditionGroups = productLicenses
                        .Where(l => Int32.Parse(l.ProductInfo.Code) == info.Code)
                        .GroupBy(l => l.ProductInfo.Edition);

                    //If we have multiple licenses for one product with one the edition we have to 
                    //decrease the decrease counter, cause only one license but multiple etries in the branch
                    //license file
                    bool multipleLicenses = productEditionGroups.Count() > 1;
                    
                    // Unlike productLicenses, this check spans every valid license of every
                    // product.
                    bool allLicensesShareOneExpirationDate = false;
                    //due to basic design of Atlas Service all licenses must have the same expiration date, so
                    //we only have to add an filter here if all licenses have an expiration date.
                    if (allLicenses.TrueForAll(l => l.GetValidUntil().HasValue))
                    {
                        // Groups by ExpirationDate while the check above used GetValidUntil(). One
                        // group means every license carries the same date.
                        int amountOfDifferentDates =
                            allLicenses.GroupBy(l => l.ExpirationDate).Count();
                        //Exactly one unique expiration date should exist for all types of licenses
                        if (amountOfDifferentDates == 1)
                        {
                            allLicensesShareOneExpirationDate = true;
                        }

                    }
                    //No differentiated license dates exist ==> we can decrease the global count entered for this license
                    //(branchLicenseUsedCount)
                    bool decreaseCounter = noLicenseHasExpirationDate || allLicensesShareOneExpirationDate;
                    // Several editions always disable the full-count path, even when the dates
                    // agree.
                    if (multipleLicenses)
                    {
                        decreaseCounter = false;
                    }

                    //for product editions we don't want to decrease the counter, cause the global
                    //user count is counted for both editions
                    int countToReturn = 0;
                    // The full-count path hands this entry everything still left in the map for
                    // its code, so later infos with the same code get zero.
                    if (decreaseCounter)
                    {

                        countToReturn = branchLicenseUsedCount;
                    }
                    else
                    {
                        // Capped path. Example: 12 used and LicenseCount 10 returns 10 and leaves
                        // 2 in the map for the next info with this code. With 7 used it returns 7
                        // and leaves 0.
                        int maxCount = licenseIdToLicense[info.Guid].LicenseCount;
                        countToReturn = branchLicenseUsedCount >= maxCount ? maxCount : branchLicenseUsedCount;
                        var counterBasedOnProductNotLicense = _productInfoLookUp.GetProductCount(info.Guid);
                    }
                    
                    //We have to decrease it to avoid a too high used count for products
                    branchProductCodesToUsedCount[info.Code] -= countToReturn;
                    return countToReturn;
                });
                licenseProducts.Add(entry);
            }
            
            Log(licenseProducts);

            return licenseProducts;
        }

        /// <summary>
        /// Builds one product summary. The usage callback is invoked only for non-leased codes, so
        /// the branch map is reduced only for those.
        /// </summary>
        private ATLicenseProduct CreateListEntry(ATProductLicenseInfo atProductLicenseInfo,
            Func<ATProductLicenseInfo, int> getBranchProductUsedCount)
        {
            var entries = _leasedLicenseInformations.GetByProductLicenseInfo(atProductLicenseInfo);
            // Counts every leased record for the product, whether or not it is currently marked
            // Leased.
            var leasedLicenseCount = entries.Count();
            // Leased product codes count only records flagged Leased. Other codes ask the callback
            // for their share of branch usage.
            var usedLicenses = ATProductCode.IsLeased(atProductLicenseInfo.Code)
                ? entries.Count(entry => entry.Leased)
                : getBranchProductUsedCount(atProductLicenseInfo);

            // A ValidUntil of 9999-12-31 stands for no expiry and becomes null. Any other date,
            // including 9999-12-30, is kept unchanged.
            DateTime? validUntil = atProductLicenseInfo.ValidUntil.HasValue &&
                                   atProductLicenseInfo.ValidUntil.Value.Year == 9999 &&
                                   atProductLicenseInfo.ValidUntil.Value.Month == 12 &&
                                   atProductLicenseInfo.ValidUntil.Value.Day == 31
                ? null
                : atProductLicenseInfo.ValidUntil;
            //AppLogin is always unlimited and the server does not add an unlimited license date to the service
            //Hence we MUST set it to null so that the UI shows "Unlimited".
            if (atProductLicenseInfo.Code == (int)ATProductCode.AppLogin &&
                atProductLicenseInfo.Edition == (int)ATProductEdition.ApplicationLogin)
            {
                validUntil = null;
            }
            // The formatted name from code, version and edition is preferred. The raw Description
            // is used only when formatting gives null or an empty string.
            string productName = ATProductCode.GetFormatName(atProductLicenseInfo.Code, atProductLicenseInfo.Version, atProductLicenseInfo.Edition);
            if (string.IsNullOrEmpty(productName))
            {
                productName = atProductLicenseInfo.Description;
            }
            // Summaries are created with an empty Guid, not the license Guid.
            return new ATLicenseProduct(ATGuid.EmptyGuid(), productName,
                atProductLicenseInfo.LicenseForUsers, atProductLicenseInfo.IsDemo, validUntil, leasedLicenseCount, usedLicenses);
        }

        /// <summary>
        /// Without a ValidUntil the plain Description is returned. Otherwise the date is written as
        /// a short date in the user's language culture, wrapped in the demo or product resource
        /// text, and appended after a space.
        /// </summary>
        internal string GetProductName(ATProductLicenseInfo productLicenseInfo)
        {
            if (!productLicenseInfo.ValidUntil.HasValue)
            {
                return productLicenseInfo.Description;
            }
            var validUntilAsString = productLicenseInfo.ValidUntil.Value.ToString("d", CultureInfo.CurrentCulture.GetCultureByUserLanguageManager());
            var validUntilText = productLicenseInfo.IsDemo ? ResX.Ids_DemoLanguageInfo(validUntilAsString) : ResX.Ids_ProductLanguageInfo(validUntilAsString);
            return $"{productLicenseInfo.Description} {validUntilText}";
        }

        /// <summary>
        /// Builds and writes the summary text only when DebugHigh logging is enabled, so the loop
        /// costs nothing otherwise.
        /// </summary>
        private void Log(List<ATLicenseProduct> licenseInfos)
        {
            if (!LicenseLogService.InstanceEx.IsLogEnabled(ATLogLevel.DebugHigh))
            {
                return;
            }

            var logMessage = new StringBuilder("List of ProductLicenseInfos:");
            logMessage.AppendLine();
            licenseInfos.ForEach(entry =>
            {
                logMessage.AppendLine($"Name: {entry.ProductName} TotalCount: {entry.TotalCount} LeasedLicenseCount: {entry.LeasedLicenseCount}");
            });

            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, logMessage.ToString());
        }

        /// <summary>
        /// Leased-license rows come first, followed by rows derived from branch-license usage. Both
        /// use the same product and owner filter.
        /// </summary>
        public List<ATUserLicenseListEntry> GetLeasedUserLicenses(ATGuid productId, string licenseOwnerToSearch)
        {
            var result = new List<ATUserLicenseListEntry>();
            result.AddRange(GetUsedLeasedLicenses(productId, licenseOwnerToSearch));
            result.AddRange(GetUsedBranchLicenses(productId, licenseOwnerToSearch));
            return result;
        }

        /// <summary>
        /// Leased entries are gathered for the requested product and also for every other product
        /// with the same code. Together they list all editions and versions of that code.
        /// </summary>
        private IEnumerable<ATUserLicenseListEntry> GetUsedLeasedLicenses(ATGuid productId, string licenseOwnerToSearch)
        {
            var leasedLicenses = _leasedLicenseInformations.GetUserLicensesByProductAndOwner(productId, licenseOwnerToSearch);

            var sameProductCodeProducts = _productInfoLookUp.GetOtherProductsWithSameProductCode(productId);
            if (sameProductCodeProducts.Count > 0)
            {
                // Appends to the list returned for the requested product, so that call must return
                // a mutable list.
                sameProductCodeProducts.ForEach(p=> leasedLicenses.AddRange(_leasedLicenseInformations.GetUserLicensesByProductAndOwner(p.Guid, licenseOwnerToSearch)));
            }
            var listEntries = new List<ATUserLicenseListEntry>();
            // IsProductToShowInOverviewUserAndLines returns true for every code, so every gathered
            // entry becomes a row.
            leasedLicenses.Where(entry => IsProductToShowInOverviewUserAndLines(entry.ProductInfo.Code))
                        .ForEach(entry => { listEntries.Add(CreateUserLicenseListEntry(entry)); });
            return listEntries;
        }

        /// <summary>
        /// Config group path and department are looked up by the UsedBy value of the lease. The row
        /// keeps the lease Id and its expiration, with null expiration mapped to DateTime.MinValue.
        /// </summary>
        private ATUserLicenseListEntry CreateUserLicenseListEntry(LeasedLicenseEntry leasedLicense)
        {
            return new ATUserLicenseListEntry(
                leasedLicense.Id,
                UserRepository.GetConfigGroupPath(leasedLicense.UsedBy),
                UserRepository.GetDepartment(leasedLicense.UsedBy),
                GetProductName(leasedLicense.ProductInfo),
                GetValidUntil(leasedLicense.ExpirationDate));
        }

        /// <summary>
        /// Chooses the query by which filters are set. An empty product Guid with an owner searches
        /// by owner. A product without an owner searches by product. Both set searches by both.
        /// Neither set lists all usage. The four conditions exclude each other, so the order of the
        /// checks does not change the result.
        /// </summary>
        private IEnumerable<ATUserLicenseListEntry> GetUsedBranchLicenses(ATGuid productId, string licenseOwnerToSearch)
        {
            if (IsSpecificOwner(productId, licenseOwnerToSearch))
            {
                return GetUsedBranchLicensesForSpecificOwner(licenseOwnerToSearch);
            }

            if (IsSpecificProduct(productId, licenseOwnerToSearch))
            {
                return GetUsedBranchLicensesForSpecificProduct(productId);
            }

            if (IsSpecificProductAndSpecificOwner(productId, licenseOwnerToSearch))
            {
                return GetUsedBranchLicensesForSpecificProductAndSpecificOwner(productId, licenseOwnerToSearch);
            }

            return GetAllUsedBranchLicenses();
        }

        private bool IsSpecificOwner(ATGuid productId, string licenseOwnerToSearch)
        {
            return (productId.IsEmptyGuid && !string.IsNullOrEmpty(licenseOwnerToSearch));
        }

        /// <summary>
        /// Each key of the returned map is a user id and its value is that user's product codes.
        /// One row is produced for every pair.
        /// </summary>
        private IEnumerable<ATUserLicenseListEntry> GetUsedBranchLicensesForSpecificOwner(string licenseOwnerToSearch)
        {
            var userIdsToProductCodes = _branchLicenseInformations.GetProductsFromUser(licenseOwnerToSearch);
            var listEntries = new List<ATUserLicenseListEntry>();
            foreach (var user in userIdsToProductCodes)
            {
                var userId = user.Key;
                // Every code passes this check, because the predicate always returns true.
                var userLicenseCodes = user.Value.Where(IsProductToShowInOverviewUserAndLines);
                listEntries.AddRange(userLicenseCodes.Select((productCode)=>CreateUserLicenseListEntry(userId, productCode)));
            }
            return listEntries;
        }

        /// <summary>
        /// Returns true for any code. It is used as the filter in every user and line listing, so
        /// all codes are shown.
        /// </summary>
        private bool IsProductToShowInOverviewUserAndLines(int productCode) 
        {
            return true;
        }

        private bool IsSpecificProduct(ATGuid productId, string licenseOwnerToSearch)
        {
            return !productId.IsEmptyGuid && string.IsNullOrEmpty(licenseOwnerToSearch);
        }

        /// <summary>
        /// Resolves the product Guid to its code and lists every branch user of that code. Product
        /// identity is by code only, so every edition and version of the code is included.
        /// </summary>
        private IEnumerable<ATUserLicenseListEntry> GetUsedBranchLicensesForSpecificProduct(ATGuid productId)
        {
            var productCode = _productInfoLookUp.GetProductCode(productId);
            var usedLicenseUserIds = new List<ATGuid>();
            usedLicenseUserIds.AddRange(_branchLicenseInformations.GetUserIds(productCode.Code));
            var entries = new List<ATUserLicenseListEntry>();
            usedLicenseUserIds.ForEach(userId =>
            {
                entries.Add(CreateUserLicenseListEntry(userId, productCode.Code));
            });
            return entries;
        }

        private bool IsSpecificProductAndSpecificOwner(ATGuid productId, string licenseOwnerToSearch)
        {
            return !productId.IsEmptyGuid && !string.IsNullOrEmpty(licenseOwnerToSearch);
        }

        /// <summary>
        /// Like the owner search, but keeps only the codes that equal the requested product's code.
        /// A user without that code adds no row.
        /// </summary>
        private IEnumerable<ATUserLicenseListEntry> GetUsedBranchLicensesForSpecificProductAndSpecificOwner(ATGuid productId, string licenseOwnerToSearch)
        {
            var atProductCode = _productInfoLookUp.GetProductCode(productId);
            var userIdsToProductCodes = _branchLicenseInformations.GetProductsFromUser(licenseOwnerToSearch);
            var entries = new List<ATUserLicenseListEntry>();
            foreach (var user in userIdsToProductCodes)
            {
                var userId = user.Key;
                var userLicenses = user.Value;
                entries.AddRange(userLicenses.
                                                Where(code => code == atProductCode.Code).
                                                Select(productCode =>CreateUserLicenseListEntry(userId, productCode)));
            }
            return entries;
        }

        /// <summary>
        /// Every user in the branch usage map gets one row per product code.
        /// </summary>
        private IEnumerable<ATUserLicenseListEntry> GetAllUsedBranchLicenses()
        {
            var entries = new List<ATUserLicenseListEntry>();
            var userIdsToProductCodes = _branchLicenseInformations.GetAllUserIdsToProductCodes();
            foreach (var userId in userIdsToProductCodes.Keys)
            {
                var productCodes = userIdsToProductCodes[userId].Where(IsProductToShowInOverviewUserAndLines);
                entries.AddRange(productCodes.Select(productCode =>CreateUserLicenseListEntry(userId, productCode)));
            }
            return entries;
        }

        /// <summary>
        /// Branch usage has no lease record, so each row gets a fresh random Guid as its Id, and a
        /// repeated call gives different Ids. The product name comes from parsing the numeric code,
        /// and the date is always the MinValue placeholder.
        /// </summary>
        private ATUserLicenseListEntry CreateUserLicenseListEntry(ATGuid userId, int productCode)
        {
            var dummyGuid = ATGuid.NewGuid();

            var configGroupPath = UserRepository.GetConfigGroupPath(userId.ToString());
            var department = UserRepository.GetDepartment(userId.ToString());
            var productName = ATProductCode.Parse(productCode).Name;
            
            return new ATUserLicenseListEntry(dummyGuid, configGroupPath, department, productName, GetValidUntil(_validUntilIsNotAvailableInBranchLicenses));
        }

        /// <summary>
        /// DateTime.MinValue is returned in place of null so that list rows always carry a concrete
        /// date.
        /// </summary>
        private DateTime GetValidUntil(DateTime? validUntil)
        {
            if (!validUntil.HasValue)
            {
                return DateTime.MinValue;
            }

            return validUntil.Value;
        }

        /// <summary>
        /// Lines whose details lookup returns null are left out of the result, so lines unknown to
        /// the PBX repository produce no row.
        /// </summary>
        public List<ATUserLicenseListEntry> GetLeasedTapiLineLicenses(ATGuid productId, string licenseOwnerToSearch)
        {
            var leasedLicenses = _leasedLicenseInformations.GetTapiLineLicensesByProductAndOwner(productId,
                licenseOwnerToSearch).Where(license => IsProductToShowInOverviewUserAndLines(license.ProductInfo.Code));
            var listEntries = new List<ATUserLicenseListEntry>();
            leasedLicenses.ForEach(entry =>
            {
                var tapiLineDescription = PbxRepository.GetLineDetails(entry.UsedBy);
                if (tapiLineDescription != null)
                {
                    listEntries.Add(CreateTapiLineLicenseListEntry(entry, tapiLineDescription));
                }
            });

            return listEntries;
        }

        /// <summary>
        /// The line users are appended to the builder returned by GetLineDetails, which changes
        /// that object. The combined text becomes a single description field in the four-argument
        /// row constructor.
        /// </summary>
        private ATUserLicenseListEntry CreateTapiLineLicenseListEntry(LeasedLicenseEntry leasedLicense, StringBuilder description)
        {
            string id = leasedLicense.UsedBy;
            description.AppendLine(PbxRepository.GetLineUsers(id));

            return new ATUserLicenseListEntry(
                leasedLicense.Id,
                description.ToString(),
                GetProductName(leasedLicense.ProductInfo),
                GetValidUntil(leasedLicense.ExpirationDate));
        }

        /// <summary>
        /// User product infos of version 9 or higher that are not TAPI lines. Duplicates are
        /// collapsed by the comparer field, and GetInfo is called with false, as GetAll is in
        /// GetProductLicenseInfos.
        /// </summary>
        public List<ATProductLicenseInfo> GetUserLicenseProductInfos()
        {
            return _productInfoLookUp.GetInfo(info =>
                    !info.IsTapiLine() &&
                    info.LicenseForUsers && 
                    info.Version >= 9 &&
                    IsProductToShowInOverviewUserAndLines(info.Code),
                    false
                ).Distinct(_comparerThatIgnoresValidUntil)
                .ToList();
        }

        /// <summary>
        /// Counterpart of GetUserLicenseProductInfos that keeps only TAPI line infos, with the same
        /// version, user-license and duplicate rules.
        /// </summary>
        public List<ATProductLicenseInfo> GetTapiLineLicenseProductInfos()
        {
            return _productInfoLookUp.GetInfo(info =>
                    info.IsTapiLine() &&
                    info.LicenseForUsers && 
                    info.Version >= 9 &&
                    IsProductToShowInOverviewUserAndLines(info.Code),
                    false
                ).Distinct(_comparerThatIgnoresValidUntil)
                .ToList();
        }

        /// <summary>
        /// Replaces the table on each call, then feeds in product licenses before demo licenses.
        /// Within each kind, rows are merged by the rules in ProcessLicense.
        /// </summary>
        public DataSet GetLicensesValidInformation()
        {
            _validInformations = CreateLicenseValidInformationsDataSet();
            //remove all licenses with product code AppLogin and edition ApplicationLogin from license validation information.
            //We should have no significant license due to branch license!

            _licenseReader.GetLicenses(LicenseType.Product)
                            .Where(a_license =>!(a_license.ProductInfo.Code == ((int) ATProductCode.AppLogin).ToString() &&
                                a_license.ProductInfo.Edition ==
                                ((int) ATProductEdition.ApplicationLogin).ToString()))
                            .ForEach(ProcessLicense);
            // Demo licenses get the same AppLogin and ApplicationLogin exclusion. Because they run
            // second, they can only extend rows whose Description filter marks them as demo.
            _licenseReader.GetLicenses(LicenseType.Demo)
                            .Where(a_license => !(a_license.ProductInfo.Code == ((int)ATProductCode.AppLogin).ToString() &&
                                a_license.ProductInfo.Edition ==
                                    ((int)ATProductEdition.ApplicationLogin).ToString()))
				            .ForEach(ProcessLicense);
            return _validInformations;
        }

        /// <summary>
        /// Validity holds remaining days, which are negative once expired. ValidDate is filled only
        /// for unexpired rows. Description and LicenseProducts are strings.
        /// </summary>
        private DataSet CreateLicenseValidInformationsDataSet()
        {
            var dataSet = new DataSet();
            var validationInfoTable = dataSet.Tables.Add("LicenceValidationInformation");
            validationInfoTable.Columns.Add(new DataColumn("Validity", typeof(Int32)));
            validationInfoTable.Columns.Add(new DataColumn("ValidDate", typeof(DateTime)));
            validationInfoTable.Columns.Add(new DataColumn("Description"));
            validationInfoTable.Columns.Add(new DataColumn("LicenseProducts"));
            return dataSet;
        }

        /// <summary>
        /// Licenses without an expiration text add no row. Every other license either starts a row
        /// or extends one.
        /// </summary>
        private void ProcessLicense(ILICXmlProductLicense license)
        {
            if (IsLicenseWithoutExpirationDate(license))
            {
                return;
            }
            if (IsLicenseExpired(license))
            {
                ProcessExpiredLicense(license);
            }
            else
            {
                ProcessUnexpiredLicense(license);
            }
        }

        private bool IsLicenseWithoutExpirationDate(ILICXmlProductLicense license)
        {
            return string.IsNullOrEmpty(license.ExpirationDate);
        }

        private bool IsLicenseExpired(ILICXmlProductLicense license)
        {
            var validUntil = DateTime.MinValue;
            // The date must match MM/dd/yyyy in the invariant culture. An unparseable date returns
            // false, so that license goes down the unexpired path.
            if (!DateTime.TryParseExact(license.ExpirationDate, "MM/dd/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out validUntil))
            {
                return false;
            }
            // The parsed date is midnight, so a license dated today already counts as expired once
            // that day has begun.
            return validUntil < DateTime.Now;
        }

        /// <summary>
        /// All expired licenses of one kind, demo or product, share a single row. The first one
        /// creates it and later ones append to its product list.
        /// </summary>
        private void ProcessExpiredLicense(ILICXmlProductLicense license)
        {
            if (IsFirstExpiredLicense(license))
            {
                CreateExpiredEntry(license);
            }
            else
            {
                ExtendExistingExpiredEntry(license);
            }
        }

        private bool IsFirstExpiredLicense(ILICXmlProductLicense license)
        {
            var filter = GetFilterForExpiredLicense(license);
            // An empty result means no expired row of this kind exists yet.
            var result = _validInformations.Tables["LicenceValidationInformation"].Select(filter);
            return result.Length == 0;
        }

        /// <summary>
        /// returns the filter for an table entry of an expired license.
        /// </summary>
        /// <param name="license">the license entry.</param>
        /// <returns>the filter for an table entry of an expired license.</returns>
        private string GetFilterForExpiredLicense(ILICXmlProductLicense license)
        {
            // Matches any negative Validity, so expired licenses are grouped regardless of how
            // many days ago they expired.
            var setFilter = "Validity<0";

            setFilter += GetFilterByProductOrDemo(license);
            return setFilter;
        }

        /// <summary>
        /// returns the filter for an table entry that contains the information if an license 
        /// is <see cref="ILICXmlProductLicense.IsDemo"/> ot not.
        /// </summary>
        /// <param name="license">the license entry to check.</param>
        /// <returns>the filter for an table entry of an license.</returns>
        /// <remarks>Columns names must not contain square brackets for LIKE filtering./</remarks>
        private string GetFilterByProductOrDemo(ILICXmlProductLicense license)
        {
            // Demo and product rows are told apart only by whether the stored Description contains
            // "test". Grouping therefore depends on the resource texts written by
            // GetDescriptionWithExpirationInfo.
            string setFilter = " AND ";
            setFilter += "Description";
            setFilter += license.IsDemo() ? " LIKE '%test%'" : " NOT LIKE '%test%'";
            return setFilter;
        }

        private void CreateExpiredEntry(ILICXmlProductLicense license)
        {
            var newRow = _validInformations.Tables["LicenceValidationInformation"].NewRow();
            // The row keeps the remaining days of the first expired license of its kind. Its
            // Description is based on that license alone.
            var remainingDays = license.GetRemainingDays();
            newRow["Validity"] = remainingDays;
            newRow["Description"] = GetDescriptionWithExpirationInfo(license, remainingDays);
            newRow["LicenseProducts"] = GetProductWithTypeAndVersion(license);
            _validInformations.Tables["LicenceValidationInformation"].Rows.Add(newRow);
        }

        private void ExtendExistingExpiredEntry(ILICXmlProductLicense license)
        {
            var filter = GetFilterForExpiredLicense(license);
            // ExtendExistingExpiredEntry runs only after IsFirstExpiredLicense found a match, so
            // index 0 exists.
            var existingRow = _validInformations.Tables["LicenceValidationInformation"].Select(filter)[FirstRow];
            // Appends in the same "User|Server: Description V.version" form as
            // GetProductWithTypeAndVersion, separated by ", ".
            existingRow["LicenseProducts"] = $"{existingRow["LicenseProducts"]}, {(license.LicenseForUsers ? "User" : "Server")}: {license.Description} V.{license.Version}";
        }

        /// <summary>
        /// Unexpired licenses are grouped per exact remaining-days value and kind. Example: two
        /// product licenses with 30 days left share one row, while one with 31 days gets its own
        /// row.
        /// </summary>
        private void ProcessUnexpiredLicense(ILICXmlProductLicense license)
        {
            if (IsFirstUnexpiredEntryOnThisDay(license))
            {
                CreateUnexpiredEntry(license);
            }
            else
            {
                ExtendExistingUnexpiredEntry(license);
            }
        }

        private bool IsFirstUnexpiredEntryOnThisDay(ILICXmlProductLicense license)
        {
            var filter = GetFilterByRemainingDays(license);
            var result =
                _validInformations.Tables["LicenceValidationInformation"].Select(filter);
            return !result.Any();
        }

        private string GetFilterByRemainingDays(ILICXmlProductLicense license)
        {
            // Validity is an integer column, so the remaining days are placed into the filter as a
            // bare number, for example "Validity=30 AND Description NOT LIKE '%test%'".
            var setFilter =
                $"Validity={license.GetRemainingDays()}";
            setFilter += GetFilterByProductOrDemo(license);
            return setFilter;
        }

        private void ExtendExistingUnexpiredEntry(ILICXmlProductLicense license)
        {
            var filter = GetFilterByRemainingDays(license);

            var rowsWithExistingValid =
                _validInformations.Tables["LicenceValidationInformation"].Select(filter);
            // Index 0 is present because this method runs only after
            // IsFirstUnexpiredEntryOnThisDay found a match for the same filter.
            var existingRow = rowsWithExistingValid[FirstRow];
            existingRow["LicenseProducts"] = $"{existingRow["LicenseProducts"]}, {(license.LicenseForUsers ? "User" : "Server")}: {license.Description} V.{license.Version}";
        }

        private void CreateUnexpiredEntry(ILICXmlProductLicense license)
        {
            var newRow = _validInformations.Tables["LicenceValidationInformation"].NewRow();
            newRow["LicenseProducts"] = GetProductWithTypeAndVersion(license);
            var remainingDays = license.GetRemainingDays();
            newRow["Validity"] = remainingDays;
            newRow["Description"] =
                GetDescriptionWithExpirationInfo(license, remainingDays);
            // Only unexpired rows get ValidDate, so expired rows leave that column unset.
            newRow["ValidDate"] = license.ExpirationDateToDateTime();
            _validInformations.Tables["LicenceValidationInformation"].Rows.Add(newRow);
        }

        private string GetProductWithTypeAndVersion(ILICXmlProductLicense license)
        {
            return $"{(license.LicenseForUsers ? "User" : "Server")}: {license.Description} V.{license.Version}";
        }

        /// <summary>
        /// Chooses the text by remaining days: -1 gives "since yesterday", below -1 "since a couple
        /// of days", 0 "today", 1 "tomorrow", and anything above 1 "in a couple of days". Each has
        /// a demo and a product variant.
        /// </summary>
        private static string GetDescriptionWithExpirationInfo(ILICXmlProductLicense license, int validity)
        {
            if (IsExpiredSinceYesterday(validity))
            {
                return license.IsDemo()
                    ? ResX.Ids_LicenseExpiredSinceYesterdayTest
                    : ResX.Ids_LicenseExpiredSinceYesterdayProduct;
            }

            if (IsExpiredSinceACoupleOfDays(validity))
            {
                // The couple-of-days texts receive the remaining days from the license again,
                // along with its short expiration date in the user's culture.
                return license.IsDemo()
                    ? ResX.Ids_LicenseExpiredSinceACoupleOfDaysTest(license.GetRemainingDays(), GetExpirationDate(license))
                    : ResX.Ids_LicenseExpiredSinceACoupleOfDaysProduct(license.GetRemainingDays(),
                        GetExpirationDate(license));
            }

            if (IsExpiresToday(validity))
            {
                return license.IsDemo() ? ResX.Ids_LicenseExpiresTodayTest : ResX.Ids_LicenseExpiresTodayProduct;
            }

            if (IsExpiresTomorrow(validity))
            {
                return license.IsDemo() ? ResX.Ids_LicenseExpiresTomorrowTest : ResX.Ids_LicenseExpiresTomorrowProduct;
            }

            // The demo variant takes the validity argument, while the product variant asks the
            // license for its remaining days again.
            return license.IsDemo()
                ? ResX.Ids_LicenseExpiresInACoupleOfDaysTest(validity, GetExpirationDate(license))
                : ResX.Ids_LicenseExpiresInACoupleOfDaysProduct(license.GetRemainingDays(), GetExpirationDate(license));
        }

        private static bool IsExpiredSinceYesterday(int validity)
        {
            return validity == -1;
        }

        private static bool IsExpiredSinceACoupleOfDays(int validity)
        {
            return validity < -1;
        }

        private static bool IsExpiresToday(int validity)
        {
            return validity == 0;
        }

        private static bool IsExpiresTomorrow(int validity)
        {
            return validity == 1;
        }

        /// <summary>
        /// Converts the expiration text with the license's own helper and formats it as a short
        /// date, using the same user-language culture as GetProductName.
        /// </summary>
        private static string GetExpirationDate(ILICXmlProductLicense license)
        {
            var expirationDate = license.ExpirationDateToDateTime();
            return expirationDate.ToString("d", CultureInfo.CurrentCulture.GetCultureByUserLanguageManager());
        }
    }
}
