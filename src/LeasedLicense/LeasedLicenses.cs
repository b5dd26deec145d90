/*
 * Keeps the pool of leasable license entries and serves lease, renew and release requests against
 * it, with access to LicenseEntries going through one ReaderWriterLockSlim. Init sorts the XML
 * product licenses, creates the entries from them, and carries lease time over from entries that
 * were in use. GetLicense chooses between extending a lease the requester already holds, replacing
 * an expired one, releasing expired leases to free a slot, or reporting that none is left. A
 * product 47 request also takes a product 45 pack lease. The query methods filter leased user or
 * TAPI-line entries by product guid and by owner text resolved through the user repository.
 */
namespace CALBEREL.Atlas.License.LeasedLicense
{
    using LeasedLicense;
    using Log;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using XML.License;

    internal class LeasedLicenses : ILeasedLicenses, ILeasedLicensesInformations
    {
        /// <summary>
        /// Guards LicenseEntries. Request paths enter upgradeable read mode and take the write lock
        /// from inside it for changes, which ReaderWriterLockSlim permits for the single
        /// upgradeable holder.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim _lock;
        private const string LogSource = "ATLicenseServer - LeasedLicenses";
        private IUserRepository _atlasDirectoryRepository;

        public LeasedLicenseEntries LicenseEntries { get; private set; }

        internal IUserRepository UserRepository
        {
            // Created lazily on first read; a value assigned through the setter is used instead of
            // the default UserRepository.
            get { return _atlasDirectoryRepository ?? (_atlasDirectoryRepository = new UserRepository()); }
            set { _atlasDirectoryRepository = value; }
        }

        public LeasedLicenses()
        {
            _lock = new System.Threading.ReaderWriterLockSlim();
            LicenseEntries = new LeasedLicenseEntries();
        }


        public void Init(List<ILICXmlProductLicense> productLicenses)
        {
            List<ILICXmlProductLicense> sorted;
            try
            {
                // Sorts a copy, so the caller's list keeps its order. Reverse then puts the
                // highest code, version and edition first, and on a numeric tie places a
                // LICXmlProductLicense before other implementations.
                sorted = productLicenses.ToList();
                sorted.Sort(new LICXmlProductLicenseComparer());
                sorted.Reverse();
            }
            catch (Exception ex)
            {
                // A comparer failure leaves the current entries and their leases untouched.
                LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.FatalError, LogSource, $"Exception sorting XML Productlicenses: '{ex}'");
                return;
            }

            // In-use entries are collected before the new entries are created, and materialized
            // into a list so the collection no longer follows LicenseEntries.
            List<LeasedLicenseEntry> toTransfer = GetLicensesToTransferLeaseTime().ToList();
            LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, $"Licenses to transfer: '{toTransfer.Count()}'");
            _lock.ProcessInWriteLock(() =>
            {
                // Creation and lease transfer share one write lock, so no reader sees the new
                // entries before the transfer has run.
                LicenseEntries.CreateLicenseEntries(sorted);
                LicenseEntries.TransferLeaseTime(toTransfer);
            });

        }

        private IEnumerable<LeasedLicenseEntry> GetLicensesToTransferLeaseTime()
        {
            // An entry counts as in use when UsedBy is neither null nor empty.
            return LicenseEntries.Where(entry => !string.IsNullOrEmpty(entry.UsedBy)).ToList();
        }

        public List<LicenseResponse> GetMultipleLicenses(ATLicenseRequestMultipleLicenses request)
        {
            return _lock.ProcessInUpgradeableReadLock(() =>
            {
                // The lookup runs under the upgradeable read lock; the changes happen in
                // LeaseOrExtendLeasedLicenses, which takes the write lock from within it.
                var leasedEntries = LicenseEntries.GetLicenseEntries(request);
                return LeaseOrExtendLeasedLicenses(leasedEntries, request);
            });
        }

        private List<LicenseResponse> LeaseOrExtendLeasedLicenses(IEnumerable<LeasedLicenseEntry> licenses, ATLicenseRequest request)
        {
            return _lock.ProcessInWriteLock(() =>
            {
                List<LicenseResponse> leasedLicenseResponses = new List<LicenseResponse>();
                foreach (var license in licenses)
                {
                    // Only an entry that isn't leased gets the requester as UsedBy. An already
                    // leased entry keeps its holder, yet every returned entry has its lease time
                    // extended.
                    if (!license.Leased)
                    {
                        license.UsedBy = request.UsedBy;
                    }

                    license.ExtendLeaseTime();
                    leasedLicenseResponses.Add(LicenseResponse.CreateForLeasedLicense(license, LicenseEntries.GetXmlSingleLicense(license)));
                }

                return leasedLicenseResponses;
            });
        }

        public void ReleaseAllExpired()
        {
            _lock.ProcessInWriteLock(() => { LicenseEntries.ReleaseAllExpired(); });
        }

        public LicenseResponse GetLicense(ATLicenseRequest request)
        {
            return _lock.ProcessInUpgradeableReadLock(() =>
            {
                // An empty pool answers no-more-available before any lookup.
                if (LicenseEntries.Count == 0)
                {
                    return LicenseResponse.CreateForNoMoreAvailableLicense(request);
                }

                // Product 47 takes its own path because it also needs a product 45 pack lease.
                if (request.IsRequestForProduct(47))
                {
                    return GetLicenseAppLinkPlusPack(request);
                }

                (bool isAvailable, bool isLeased) = LicenseEntries.GetAvailabilityAndLeasedInfo(request);

                // A lease the requester already holds is checked before availability, so an
                // existing holder is not turned away when the pool reports nothing free.
                if (isLeased)
                {
                    return ProcessLicenseLeasedForUser(request, isAvailable);
                }

                if (!isAvailable)
                {
                    return ProcessLicenseNotAvailable(request);
                }

                LeasedLicenseEntry leasedLicense = LeaseLicenseForUser(request);
                return LicenseResponse.CreateForLeasedLicense(leasedLicense, LicenseEntries.GetXmlSingleLicense(leasedLicense));
            });
        }

        /// <summary>
        /// Handles a product 47 request, which needs a product 45 lease for the same requester:
        /// edition 0 is preferred and edition 1 is the fallback. Both pack requests are clones, so
        /// the caller's request is not modified. Availability of both editions is read once, before
        /// any lease is taken here. Example: if edition 0 is unavailable and edition 1 is
        /// available, the edition 1 clone is leased, then product 47.
        /// </summary>
        private LicenseResponse GetLicenseAppLinkPlusPack(ATLicenseRequest appLinkPlus)
        {
            var appLinkPack1To3 = (ATLicenseRequest)appLinkPlus.Clone();
            appLinkPack1To3.ProductCode = 45;
            appLinkPack1To3.Edition = 1;

            var appLinkPack1 = (ATLicenseRequest)appLinkPlus.Clone();
            appLinkPack1.ProductCode = 45;
            appLinkPack1.Edition = 0;


            bool areAvailabilityAppLinkPackagesMissing = !LicenseEntries.IsLicenseAvailable(appLinkPack1);
            bool isAvailabilityAppLinkPack1To3Missing = !LicenseEntries.IsLicenseAvailable(appLinkPack1To3);

            if (LicenseEntries.IsLicenseLeasedForUser(appLinkPlus))
            {
                bool isLeaseTimeExpired = false;
                // The requester already holds product 47 and a pack, so only the product 47 lease
                // is handled. IsLicenseAvailable for product 47 serves as the availability flag
                // that decides whether an expired lease is renewed.
                if (LicenseEntries.IsLicenseLeasedForUser(appLinkPack1) || LicenseEntries.IsLicenseLeasedForUser(appLinkPack1To3))
                {
                    isLeaseTimeExpired = LicenseEntries.IsLicenseAvailable(appLinkPlus);
                    return ProcessLicenseLeasedForUser(appLinkPlus, isLeaseTimeExpired);
                }

                // Product 47 is held without any pack, and neither pack edition is free, so
                // nothing is handed out.
                if (areAvailabilityAppLinkPackagesMissing && isAvailabilityAppLinkPack1To3Missing)
                {
                    return LicenseResponse.CreateForNoMoreAvailableLicense(appLinkPlus);
                }

                // A pack is leased first; the held product 47 lease is then handled as in
                // ProcessLicenseLeasedForUser.
                LeaseLicenseForUser(areAvailabilityAppLinkPackagesMissing ? appLinkPack1To3 : appLinkPack1);
                isLeaseTimeExpired = LicenseEntries.IsLicenseAvailable(appLinkPlus);
                return ProcessLicenseLeasedForUser(appLinkPlus, isLeaseTimeExpired);
            }

            // The requester holds no product 47 lease; without a free one, the method returns
            // before any pack lease is taken.
            if (!LicenseEntries.IsLicenseAvailable(appLinkPlus))
            {
                return LicenseResponse.CreateForNoMoreAvailableLicense(appLinkPlus);
            }

            LeasedLicenseEntry leasedLicense = null;

            // An existing pack lease is enough, so only product 47 is leased.
            if (LicenseEntries.IsLicenseLeasedForUser(appLinkPack1) || LicenseEntries.IsLicenseLeasedForUser(appLinkPack1To3))
            {
                leasedLicense = LeaseLicenseForUser(appLinkPlus);
                return LicenseResponse.CreateForLeasedLicense(leasedLicense, LicenseEntries.GetXmlSingleLicense(leasedLicense));
            }

            if (areAvailabilityAppLinkPackagesMissing && isAvailabilityAppLinkPack1To3Missing)
            {
                return LicenseResponse.CreateForNoMoreAvailableLicense(appLinkPlus);
            }

            // The pack lease is taken before product 47, each in its own write lock.
            LeaseLicenseForUser(areAvailabilityAppLinkPackagesMissing ? appLinkPack1To3 : appLinkPack1);
            leasedLicense = LeaseLicenseForUser(appLinkPlus);
            return LicenseResponse.CreateForLeasedLicense(leasedLicense, LicenseEntries.GetXmlSingleLicense(leasedLicense));
        }

        /// <summary>
        /// Handles a license the requester already holds. If it is expired and still available, the
        /// old lease is released and a fresh one taken. If it is expired and not available, it is
        /// released and answered as expired with the old entry. If it is not expired, the lease
        /// time is extended whatever isLicenseAvailable says.
        /// </summary>
        private LicenseResponse ProcessLicenseLeasedForUser(ATLicenseRequest request, bool isLicenseAvailable)
        {
            var leasedLicense = LicenseEntries.GetLicenseEntry(request);
            var isLicenseExpired = leasedLicense.IsLicenseExpired();
            if (isLicenseExpired && isLicenseAvailable)
            {
                ReleaseLicense(request);
                var newLeasedLicense = LeaseLicenseForUser(request);
                return LicenseResponse.CreateForLeasedLicense(newLeasedLicense, LicenseEntries.GetXmlSingleLicense(newLeasedLicense));
            }

            if (isLicenseExpired && !isLicenseAvailable)
            {
                ReleaseLicense(request);
                return LicenseResponse.CreateForExpiredLicense(leasedLicense, LicenseEntries.GetXmlSingleLicense(leasedLicense));
            }

            _lock.ProcessInWriteLock(leasedLicense.ExtendLeaseTime);
            return LicenseResponse.CreateForLeasedLicense(leasedLicense, LicenseEntries.GetXmlSingleLicense(leasedLicense));
        }

        internal LeasedLicenseEntry LeaseLicenseForUser(ATLicenseRequest request)
        {
            LeasedLicenseEntry licenseEntry = null;
            // The entry is captured by the closure and returned after the write lock is released.
            _lock.ProcessInWriteLock(() => licenseEntry = LicenseEntries.LeaseLicenseForUser(request));
            return licenseEntry;
        }

        private LicenseResponse ProcessLicenseNotAvailable(ATLicenseRequest request)
        {
            bool isAvailable = false;
            // Releasing expired leases and the availability check share one write lock; the lease
            // itself is taken in a second write lock afterwards.
            _lock.ProcessInWriteLock(() => isAvailable = LicenseEntries.ReleaseLicensesWithExpiredLeaseTimeAndCheckForAvailableLicense(request));
            if (isAvailable)
            {
                LeasedLicenseEntry licenseEntry = LeaseLicenseForUser(request);
                return LicenseResponse.CreateForLeasedLicense(licenseEntry, LicenseEntries.GetXmlSingleLicense(licenseEntry));
            }
            return LicenseResponse.CreateForNoMoreAvailableLicense(request);
        }

        public bool Renew(ATGuid licenseId)
        {
            return _lock.ProcessInWriteLock(() =>
            {
                // An unknown id returns false and changes nothing.
                if (LicenseEntries.TryGetByEntryId(licenseId, out LeasedLicenseEntry license))
                {
                    license.ExtendLeaseTime();
                    return true;
                }
                return false;
            });
        }

        public void ResetAllLicenseLeaseTimeForClient(ATGuid userId)
        {
            _lock.ProcessInUpgradeableReadLock(() =>
            {
                _lock.ProcessInWriteLock(() => { LicenseEntries.ReleaseLicenseByUserId(userId); });
            });
        }

        public void Release(ATGuid licenseId)
        {
            _lock.ProcessInUpgradeableReadLock(() =>
            {
                _lock.ProcessInWriteLock(() => { LicenseEntries.ReleaseLicenseByLicenseId(licenseId); });
            });
        }

        private void ReleaseLicense(ATLicenseRequest request)
        {
            _lock.ProcessInWriteLock(() => LicenseEntries.ReleaseLicense(request));
        }

        public void Save()
        {
        }

        public bool ContainsProduct(int productCode)
        {
            return _lock.ProcessInReadLock(() => LicenseEntries.Any(entry => entry.ProductInfo.Code == productCode));
        }

        public void Clear()
        {
            _lock.ProcessInWriteLock(() => LicenseEntries.Clear());
        }

        List<LeasedLicenseEntry> ILeasedLicensesInformations.GetByProductLicenseInfo(ATProductLicenseInfo atProductLicenseInfo)
        {
            // A match needs both ProductInfo.Equals and the same IsDemo flag.
            return _lock.ProcessInReadLock(() => LicenseEntries.Where(entry => entry.ProductInfo.Equals(atProductLicenseInfo) && entry.ProductInfo.IsDemo == atProductLicenseInfo.IsDemo).ToList());
        }

        List<LeasedLicenseEntry> ILeasedLicensesInformations.GetTapiLineLicensesByProductAndOwner(ATGuid productId, string licenseOwnerToSearch)
        {
            return GetLicensesByProductAndOwner(GetTapiPredicateWithoutRestrictions(), productId, licenseOwnerToSearch);
        }

        private Func<LeasedLicenseEntry, bool> GetTapiPredicateWithoutRestrictions()
        {
            // Base filter for TAPI-line queries: the entry is leased, licensed for users, a TAPI
            // line and not expired.
            Func<LeasedLicenseEntry, bool> predicate = (entry) =>
                                                       {
                                                           return entry.Leased
                                                                  && entry.ProductInfo.LicenseForUsers
                                                                  && entry.ProductInfo.IsTapiLine()
                                                                  && !entry.IsLicenseExpired();
                                                       };
            return predicate;
        }

        List<LeasedLicenseEntry> ILeasedLicensesInformations.GetUserLicensesByProductAndOwner(ATGuid productId, string licenseOwnerToSearch)
        {
            return GetLicensesByProductAndOwner(GetUserPredicateWithoutRestrictions(), productId, licenseOwnerToSearch);
        }

        private Func<LeasedLicenseEntry, bool> GetUserPredicateWithoutRestrictions()
        {
            // Base filter for user queries: like the TAPI filter, but it excludes TAPI lines and
            // needs ValidForUserUntil to be later than the local clock time.
            Func<LeasedLicenseEntry, bool> predicate = (entry) =>
                                                       {
                                                           return entry.Leased
                                                                  && entry.ProductInfo.LicenseForUsers
                                                                  && entry.ValidForUserUntil > DateTime.Now
                                                                  && !entry.ProductInfo.IsTapiLine()
                                                                  && !entry.IsLicenseExpired();
                                                       };
            return predicate;
        }

        /// <summary>
        /// Narrows the base predicate by the search arguments. An empty product guid with an empty
        /// owner adds no filter, so every entry passing the base predicate is returned. The other
        /// three combinations are mutually exclusive, so at most one branch applies. Owner checks
        /// call the user repository for each candidate entry while the read lock is held.
        /// </summary>
        private List<LeasedLicenseEntry> GetLicensesByProductAndOwner(Func<LeasedLicenseEntry, bool> predicateWithoutRestrictions,
                                                                      ATGuid productId, string licenseOwner)
        {
            List<LeasedLicenseEntry> matchingLicenses = new List<LeasedLicenseEntry>();
            var predicate = predicateWithoutRestrictions;
            if (IsSearchForSpecificOwner(productId, licenseOwner))
            {
                predicate = ExtendPredicateForSpecificOwner(predicate, licenseOwner);
            }
            else if (IsSearchForSpecificProduct(productId, licenseOwner))
            {
                predicate = ExtendPredicateForSpecificProduct(predicate, productId);
            }
            else if (IsSearchForSpecificProductAndSpecificOwner(productId, licenseOwner))
            {
                predicate = ExtendPredicateForSpecificProductAndSpecificOwner(predicate, productId, licenseOwner);
            }

            // Results are copied into a new list under the read lock, so callers get no live view
            // of LicenseEntries.
            _lock.ProcessInReadLock(() => { LicenseEntries.Where(predicate).ToList().ForEach(matchingLicenses.Add); });
            return matchingLicenses;
        }

        private bool IsSearchForSpecificOwner(ATGuid productId, string licenseOwner)
        {
            return productId == ATGuid.EmptyGuid() && !string.IsNullOrEmpty(licenseOwner);
        }

        private Func<LeasedLicenseEntry, bool> ExtendPredicateForSpecificOwner(Func<LeasedLicenseEntry, bool> predicateToExtend, string licenseOwner)
        {
            return (entry) =>
                   {
                       return predicateToExtend.Invoke(entry) && IsLicenseAssignedToOwner(entry, licenseOwner);
                   };
        }

        private bool IsSearchForSpecificProduct(ATGuid productId, string licenseOwner)
        {
            return productId != ATGuid.EmptyGuid() && string.IsNullOrEmpty(licenseOwner);
        }

        private Func<LeasedLicenseEntry, bool> ExtendPredicateForSpecificProduct(Func<LeasedLicenseEntry, bool> predicateToExtend, ATGuid productId)
        {
            return (entry) =>
                   {
                       return predicateToExtend.Invoke(entry) && entry.ProductInfo.Guid == productId;
                   };
        }

        private bool IsSearchForSpecificProductAndSpecificOwner(ATGuid productId, string licenseOwner)
        {
            return productId != ATGuid.EmptyGuid() && !string.IsNullOrEmpty(licenseOwner);
        }

        private Func<LeasedLicenseEntry, bool> ExtendPredicateForSpecificProductAndSpecificOwner(Func<LeasedLicenseEntry, bool> predicateToExtend, ATGuid productId, string licenseOwner)
        {
            return (entry) =>
                   {
                       return predicateToExtend.Invoke(entry) && entry.ProductInfo.Guid == productId && IsLicenseAssignedToOwner(entry, licenseOwner);
                   };
        }

        internal bool IsLicenseAssignedToOwner(LeasedLicenseEntry leasedLicense, string ownerToSearch)
        {
            // The owner matches on either the first part of the config group path or the account
            // name of the entry's UsedBy.
            string ownerCommonName = UserRepository.GetConfigGroupPath(leasedLicense.UsedBy);
            string cn = RemoveOu(ownerCommonName);
            return ContainsLicenseOwner(cn, ownerToSearch) || ContainsAccountTheLicenseOwner(leasedLicense, ownerToSearch);
        }

        /// <summary>
        /// Keeps the text before the first comma, trimmed and lower-cased; for example "Ab Cd, ef"
        /// gives "ab cd". Text without a comma is returned unchanged.
        /// </summary>
        private string RemoveOu(string commonName)
        {
            string cn = commonName;
            if (commonName.IndexOf(",") >= 0)
            {
                cn = commonName.Substring(0, commonName.IndexOf(",")).Trim().ToLower();
            }

            return cn;
        }

        /// <summary>
        /// Splits on single spaces and matches when any word contains the search term as a
        /// substring, ignoring case. Example: "ab cd" searched with " CD " tests "cd" against "ab"
        /// and "cd" and returns true. An empty or null term returns false.
        /// </summary>
        private bool ContainsLicenseOwner(string searchstring, string ownerToSearch)
        {
            if (string.IsNullOrEmpty(ownerToSearch))
                return false;

            string[] columns = searchstring.Split(' ');

            ownerToSearch = ownerToSearch.ToLower().Trim(); // trim to ignore trailing empty spaces
            return columns.Any(element => element.ToLower().IndexOf(ownerToSearch) >= 0);
        }

        private bool ContainsAccountTheLicenseOwner(LeasedLicenseEntry leasedLicense, string ownerToSearch)
        {
            string account = UserRepository.GetAccountName(leasedLicense.UsedBy);
            // An empty account name never matches; otherwise this is a lower-cased substring
            // match, as for the common name.
            if (account.Length > 0 && account.ToLower().IndexOf(ownerToSearch.ToLower().Trim()) >= 0)
            {
                return true;
            }

            return false;
        }
    }
}
