/*
 * Keeps a flat list of individual license seats built from product license definitions, and
 * leases, releases and queries those seats for users. CreateLicenseEntries rebuilds the list by
 * adding each product license's seats one after another. Add records, for every product info and
 * product code, the index where its run of seats starts. Leasing moves a per-code search position
 * past the seat it takes and files the seat under its user. Releasing resets that position to the
 * start of the run and drops the user's matching entries. Some lookups scan forward from these
 * positions and stop at the first seat with another code, so they rely on each code's seats lying
 * together.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.License.LeasedLicense;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.XML;
using CALBEREL.Atlas.XML.License;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.License.LeasedLicense
{
    class LeasedLicenseEntries : List<LeasedLicenseEntry>
    {
      
        /// <summary>
        /// Index of the first entry added for each product info. TransferLeaseTime starts its
        /// search there, and IncrementOffset moves it forward only while the next entry still has
        /// the same product info.
        /// </summary>
        internal Dictionary<ATProductLicenseInfo, int> ProductInfoToOffset { get; private set; }
      
        /// <summary>
        /// Per-seat XML license keyed by its Guid. It is filled by
        /// CreateLicenseEntriesPerLicenseType and read by GetXmlSingleLicense through the entry Id.
        /// </summary>
        internal Dictionary<ATGuid, LICXmlSingleLicense> LicenseIdToXmlSingleLicense { get; private set; }
        /// <summary>
        /// Lets TryGetByEntryId find a seat by its Id without scanning the list; for a duplicate
        /// Id, Add keeps the first entry.
        /// </summary>
        internal Dictionary<ATGuid, LeasedLicenseEntry> LicenseEntryIdToLicenseEntry { get; private set; }

        /// <summary>
        /// Per product code, the index where searches for a free seat begin. LeaseLicenseForUser
        /// and TransferLeaseTime move it past a seat they take, and each release resets it from
        /// ProductCodeToPosFirstNotLeasedItemInit.
        /// </summary>
        internal Dictionary<int, int> ProductCodeToPosFirstNotLeasedItem { get; }

        /// <summary>
        /// Index of the first entry of each product code. It is fixed once Add records it, is
        /// cleared only by Clear, and is the value restored after a release.
        /// </summary>
        internal Dictionary<int, int> ProductCodeToPosFirstNotLeasedItemInit { get; }

        /// <summary>
        /// Seats leased per user name, so IsLeased can answer without scanning the whole list.
        /// </summary>
        internal Dictionary<string, List<LeasedLicenseEntry>> UserToLeasedLicenseEntries { get; }

        /// <summary>
        /// Time the last full release pass ended. It is null until the first pass, so the first
        /// call always does the full pass.
        /// </summary>
        private DateTime? _timeStampAllExpiredLicensesReleased;
        private const string LogSource = "ATLicenseServer - LeasedLicenseEntries";

        internal LeasedLicenseEntries()
        {
            ProductInfoToOffset = new Dictionary<ATProductLicenseInfo, int>();
            LicenseIdToXmlSingleLicense = new Dictionary<ATGuid, LICXmlSingleLicense>();
            LicenseEntryIdToLicenseEntry = new Dictionary<ATGuid, LeasedLicenseEntry>();
            ProductCodeToPosFirstNotLeasedItem = new Dictionary<int, int>();
            ProductCodeToPosFirstNotLeasedItemInit = new Dictionary<int, int>();
            UserToLeasedLicenseEntries = new Dictionary<string, List<LeasedLicenseEntry>>();
            _timeStampAllExpiredLicensesReleased = null;
        }


        /// <summary>
        /// Returns null instead of throwing when no XML license is stored under the entry's Id.
        /// </summary>
        public LICXmlSingleLicense GetXmlSingleLicense(LeasedLicenseEntry leasedLicenseEntry)
        {
            if (!LicenseIdToXmlSingleLicense.ContainsKey(leasedLicenseEntry.Id))
            {
                return null;
            }

            return LicenseIdToXmlSingleLicense[leasedLicenseEntry.Id];
        }

        /// <summary>
        /// Hides List.Add so that every insertion also updates the indexes. Calls made through a
        /// List&lt;LeasedLicenseEntry&gt; reference reach the base method and skip them.
        /// </summary>
        public new void Add(LeasedLicenseEntry entry)
        {
            base.Add(entry);
            // base.Add runs first, so Count - 1 is the index of the entry just added; with three
            // entries already present, the new one gets offset 3.
            int offset = GetOffset();
            // Only the first entry for a product info or code sets its position, and later entries
            // of the same run leave it alone, so each value marks where its run starts.
            if (!this.ContainsKey(entry.ProductInfo))
            {
                ProductInfoToOffset.Add(entry.ProductInfo, offset);
            }

            if (!ProductCodeToPosFirstNotLeasedItem.ContainsKey(entry.ProductInfo.Code))
            {
                ProductCodeToPosFirstNotLeasedItem.Add(entry.ProductInfo.Code, offset);
            }

            if (!ProductCodeToPosFirstNotLeasedItemInit.ContainsKey(entry.ProductInfo.Code))
            {
                ProductCodeToPosFirstNotLeasedItemInit.Add(entry.ProductInfo.Code, offset);
            }

            if (!LicenseEntryIdToLicenseEntry.ContainsKey(entry.Id))
            {
                LicenseEntryIdToLicenseEntry.Add(entry.Id, entry);
            }
        }

        /// <summary>
        /// Compares each key with Equals instead of using a dictionary lookup, so the cost grows
        /// with the number of distinct product infos.
        /// </summary>
        private bool ContainsKey(ATProductLicenseInfo productInfo)
        {
            return ProductInfoToOffset.Keys.Any((ATProductLicenseInfo info) => info.Equals(productInfo));
        }

        private int GetOffset()
        {
            return Count - 1;
        }

        /// <summary>
        /// An unknown product info gives 0, so the caller then scans from the start of the list.
        /// </summary>
        internal int GetOffset(ATProductLicenseInfo productInfo)
        {
            if (this.ContainsKey(productInfo))
            {
                return ProductInfoToOffset.First((KeyValuePair<ATProductLicenseInfo, int> kvp) => kvp.Key.Equals(productInfo)).Value;
            }

            return 0;
        }

        /// <summary>
        /// Hides List.Clear so the indexes are emptied together with the list; the release throttle
        /// timestamp is kept.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            ProductInfoToOffset.Clear();
            LicenseIdToXmlSingleLicense.Clear();
            LicenseEntryIdToLicenseEntry.Clear();
            ProductCodeToPosFirstNotLeasedItem.Clear();
            ProductCodeToPosFirstNotLeasedItemInit.Clear();
            UserToLeasedLicenseEntries.Clear();
        }

        /// <summary>
        /// Moves a product's start offset one step forward, but only when a next entry exists and
        /// has the same product info, so the offset never leaves its run. For example, with a run
        /// at indexes 2 to 4 and the offset at 4, the entry at 5 is past the end or belongs to
        /// another product, so nothing changes.
        /// </summary>
        internal void IncrementOffset(ATProductLicenseInfo productInfo)
        {

            if (!ContainsKey(productInfo))
            {
                return;
            }

            var originalOffset = ProductInfoToOffset.First((kvp) => kvp.Key.Equals(productInfo)).Value;
            if (IsEndOfList(originalOffset))
            {
                return;
            }

            if (IsNextOffsetReservedForOtherProductInfo(originalOffset, productInfo))
            {
                return;
            }

            IncrementOffset(originalOffset, productInfo);
        }

        private bool IsEndOfList(int originalOffset)
        {
            // Increments only the local copy; with Count 5, an offset of 4 yields 5 >= 5, which
            // means there is no next entry.
            return ++originalOffset >= Count;
        }

        private bool IsNextOffsetReservedForOtherProductInfo(int originalOffset, ATProductLicenseInfo productInfo)
        {
            // The caller has already checked through IsEndOfList that offset + 1 lies inside the
            // list.
            LeasedLicenseEntry nextItemInLicenseList = this[++originalOffset];
            return !nextItemInLicenseList.ProductInfo.Equals(productInfo);
        }

        private void IncrementOffset(int originalOffset, ATProductLicenseInfo productInfo)
        {
            // Finds the stored key that Equals the given info and writes the new offset under it.
            ATProductLicenseInfo key = ProductInfoToOffset.First((kvp) => kvp.Key.Equals(productInfo)).Key;
            ProductInfoToOffset[key] = ++originalOffset;
        }

        /// <summary>
        /// Clear runs first, so the list and every index are rebuilt from nothing and leases held
        /// before are dropped.
        /// </summary>
        public void CreateLicenseEntries(IEnumerable<ILICXmlProductLicense> xmlProductLicenses)
        {
            Clear();
            foreach (ILICXmlProductLicense xmlProductLicense in xmlProductLicenses)
            {
                CreateLicenseEntriesPerLicenseType(xmlProductLicense);
            }
        }

        /// <summary>
        /// Adds LicenseCount consecutive seats for one product license, all sharing the same end
        /// date, and pairs each seat with an XML single license numbered by its position i.
        /// Dictionary.Add throws if a Guid repeats, and a LicenseCount of zero or less adds
        /// nothing.
        /// </summary>
        private void CreateLicenseEntriesPerLicenseType(ILICXmlProductLicense productLicense)
        {
            DateTime? validUntil = productLicense.GetValidUntil();
            for (var i = 0; i < productLicense.LicenseCount; i++)
            {
                LeasedLicenseEntry newLicenseEntry = CreateLicenseEntry(productLicense, validUntil);
                Add(newLicenseEntry);
                var newXmlSingleLicense = CreateXmlSingleLicense(newLicenseEntry.Id, productLicense, i);
                LicenseIdToXmlSingleLicense.Add(newXmlSingleLicense.Guid, newXmlSingleLicense);
            }
        }

        private LeasedLicenseEntry CreateLicenseEntry(ILICXmlProductLicense xmlProductLicense, DateTime? validUntil)
        {
            LeasedLicenseEntry toCreate = null;
            // Code 41 builds a software assurance seat, whose license never counts as expired and
            // whose lease time is used as given, even 0.
            if (IsSoftwareAssurance(xmlProductLicense.ProductInfo))
            {
                string usedBy = string.Empty;
                int leaseTime = xmlProductLicense.LeaseTime;
                ATProductLicenseInfo productInfo = CreateProductLicenseInfo(xmlProductLicense, validUntil);
                DateTime? expirationDate = validUntil;
                LeasedLicenseEntry.LicenseKind kindOfLicense = ((xmlProductLicense is LICXmlProductDemoLicense) ? LeasedLicenseEntry.LicenseKind.Demo : LeasedLicenseEntry.LicenseKind.Product);
                toCreate = new LeasedLicenseEntrySoftwareAssurance(usedBy, leaseTime, productInfo, expirationDate, kindOfLicense);
            }
            else
            {
                int leaseSeconds = xmlProductLicense.LeaseTime;
                // Other seats with no lease time get 144000 seconds, which is 40 hours.
                if (leaseSeconds == 0)
                {
                    leaseSeconds = 144000;
                }

                LeasedLicenseEntry.LicenseKind kindOfLicense = ((xmlProductLicense is LICXmlProductDemoLicense) ? LeasedLicenseEntry.LicenseKind.Demo : LeasedLicenseEntry.LicenseKind.Product);
                toCreate = new LeasedLicenseEntry(string.Empty, leaseSeconds, CreateProductLicenseInfo(xmlProductLicense, validUntil), validUntil, kindOfLicense);
            }

            return toCreate;
        }

        private bool IsSoftwareAssurance(LICXmlProductInfo productInfo)
        {
            // int.Parse throws FormatException for a code that is not a whole number, which aborts
            // the rebuild.
            return int.Parse(productInfo.Code) == 41;
        }

        /// <summary>
        /// Edition and version must also parse as integers; the demo flag comes from the license's
        /// runtime type.
        /// </summary>
        private ATProductLicenseInfo CreateProductLicenseInfo(ILICXmlProductLicense xmlProductLicense, DateTime? validUntil)
        {
            return new ATProductLicenseInfo(xmlProductLicense.Guid,
                                               int.Parse(xmlProductLicense.ProductInfo.Code),
                                               int.Parse(xmlProductLicense.ProductInfo.Edition),
                                               int.Parse(xmlProductLicense.ProductInfo.Version),
                                               xmlProductLicense.ProductInfo.Bundle,
                                               xmlProductLicense.ProductInfo.GetName(),
                                               xmlProductLicense.LicenseForUsers,
                                               validUntil,
                                               xmlProductLicense is LICXmlProductDemoLicense);
        }

        private LICXmlSingleLicense CreateXmlSingleLicense(ATGuid licenseEntryId, ILICXmlProductLicense xmlProductLicense, int licenseCounter)
        {
            return new LICXmlSingleLicense(licenseEntryId, licenseCounter, xmlProductLicense);
        }

        /// <summary>
        /// For each incoming seat, copies its user and lease end onto the first unused seat with
        /// equal product info at or after that product's offset. It then files the user, advances
        /// the per-code search position and moves the product offset. The break lets each incoming
        /// seat fill at most one slot, and an incoming seat with no free match changes nothing.
        /// </summary>
        public void TransferLeaseTime(IEnumerable<LeasedLicenseEntry> licencesToTransfer)
        {
            foreach (LeasedLicenseEntry licenseEntryToTransfer in licencesToTransfer)
            {
                int offset = this.GetOffset(licenseEntryToTransfer.ProductInfo);
                for (int i = offset; i < Count; i++)
                {
                    if (this[i].ProductInfo.Equals(licenseEntryToTransfer.ProductInfo) && string.IsNullOrEmpty(this[i].UsedBy))
                    {
                        this[i].UsedBy = licenseEntryToTransfer.UsedBy;
                        this[i].ValidForUserUntil = licenseEntryToTransfer.ValidForUserUntil;

                        if (!UserToLeasedLicenseEntries.ContainsKey(licenseEntryToTransfer.UsedBy))
                        {
                            UserToLeasedLicenseEntries.Add(licenseEntryToTransfer.UsedBy, new List<LeasedLicenseEntry>());
                        }

                        UserToLeasedLicenseEntries[licenseEntryToTransfer.UsedBy].Add(licenseEntryToTransfer);
                        // The code key exists here because Add registered it for the matching
                        // seat.
                        this.ProductCodeToPosFirstNotLeasedItem[licenseEntryToTransfer.ProductInfo.Code] = this.ProductCodeToPosFirstNotLeasedItem[licenseEntryToTransfer.ProductInfo.Code] + 1;
                        IncrementOffset(licenseEntryToTransfer.ProductInfo);
                        break;

                    }
                }
            }
        }

        /// <summary>
        /// Scans every entry and ignores the per-code start positions.
        /// </summary>
        public bool IsLicenseAvailable(ATLicenseRequest request)
        {
            var result = this.Any((LeasedLicenseEntry entry) => IsLicenseAvailable(entry, request));
            return result;
        }

        private bool IsLicenseAvailable(LeasedLicenseEntry entry, ATLicenseRequest request)
        {
            // A seat is free when it matches the request, its license has not expired and it has
            // no user.
            var result = entry.ProductInfo.EqualsATLicenseRequest(request) && !entry.IsLicenseExpired() && 
                !entry.Leased;
            return result;
        }

        /// <summary>
        /// Within one second of the last full pass, this only checks availability through the
        /// per-code index. Otherwise it walks every entry, releasing leased, unexpired seats whose
        /// lease end has passed, and checks availability in the same loop after any release, so a
        /// seat freed on this pass counts as available. Seats whose license has expired keep their
        /// user here.
        /// </summary>
        public bool ReleaseLicensesWithExpiredLeaseTimeAndCheckForAvailableLicense(ATLicenseRequest request)
        {
            if (InvokedRecently())
            {
                return CheckForAvailableLicense(request);
            }

            var foundAvailableLicense = false;
            foreach (LeasedLicenseEntry entry in this)
            {
                if (entry.Leased && !entry.IsLicenseExpired() && entry.ValidForUserUntil <= DateTime.Now)
                {
                    UpdateIndexedAccessAndReleaseEntry(entry);
                }
                if (!foundAvailableLicense && IsLicenseAvailable(entry, request))
                {
                    foundAvailableLicense = true;
                }
            }
            // Stamped after the loop, so the one-second window counts from the end of the full
            // pass.
            _timeStampAllExpiredLicensesReleased = DateTime.Now;

            return foundAvailableLicense;
        }

        private bool InvokedRecently()
        {
            if (_timeStampAllExpiredLicensesReleased != null)
            {
                // Example: if the last pass ended at 10:00:00.000, this gives true at 10:00:00.800
                // and false at 10:00:01.200.
                return _timeStampAllExpiredLicensesReleased.Value.AddSeconds(1) >= DateTime.Now;
            }
            return false;
        }

        private bool CheckForAvailableLicense(ATLicenseRequest request)
        {
            // A product code that was never added has no seats, so the answer is false.
            if (!ProductCodeToPosFirstNotLeasedItem.TryGetValue(request.ProductCode, out int startPos))
            {
                return false;
            }

            for (int pos = startPos; pos < Count; pos++)
            {
                // Stops at the first entry of another code, assuming the code's seats follow
                // startPos without gaps.
                if (this[pos].ProductInfo.Code != request.ProductCode)
                {
                    break;
                }
                if (IsLicenseAvailable(this[pos], request))
                {
                    return true;
                }
            }
            return false;
        }

        private void ResetPosForIndexedAccess(int code)
        {
            // Going back to the run's first index lets searches see a released seat even if it
            // lies before the current position.
            ProductCodeToPosFirstNotLeasedItem[code] = ProductCodeToPosFirstNotLeasedItemInit[code];
        }

        /// <summary>
        /// Removes every entry in the user's list with the same code, edition and version, not only
        /// the one being released; an unknown user changes nothing.
        /// </summary>
        private void RemoveReleasedEntriesFromIndexedAccess(string usedBy, int code, int edition, int version)
        {
            if (UserToLeasedLicenseEntries.TryGetValue(usedBy, out List<LeasedLicenseEntry> value))
            {
                value.RemoveAll((LeasedLicenseEntry e) => e.ProductInfo.Code == code
                                            && e.ProductInfo.Edition == edition && e.ProductInfo.Version == version);
            }
        }

        /// <summary>
        /// Scans all entries for one that matches the request and is held by the requesting user.
        /// </summary>
        public bool IsLicenseLeasedForUser(ATLicenseRequest request)
        {
            var result = this.Any((LeasedLicenseEntry entry) => IsLicenseLeasedForUser(entry, request));
            return result;
        }

        private bool IsLicenseLeasedForUser(LeasedLicenseEntry entry, ATLicenseRequest request)
        {
            var result = entry.ProductInfo.EqualsATLicenseRequest(request) && entry.UsedBy == request.UsedBy;
            return result;
        }

        /// <summary>
        /// Returns (available, leased). The names in the literals are not part of the declared
        /// return type, so callers read Item1 and Item2. When the user already holds a matching
        /// seat, availability is reported as false without any search.
        /// </summary>
        public (bool, bool) GetAvailabilityAndLeasedInfo(ATLicenseRequest request)
        {
            if (!IsLeased(request))
            {
                return (IsAvailable: IsAvailable(request), Leased: false);
            }

            return (IsAvailable: false, Leased: true);
        }

        /// <summary>
        /// Uses the per-user index, so only seats filed under request.UsedBy by leasing or transfer
        /// count.
        /// </summary>
        private bool IsLeased(ATLicenseRequest request)
        {
            return UserToLeasedLicenseEntries.TryGetValue(request.UsedBy, out List<LeasedLicenseEntry> value) &&
                                                                     value.Any((e) => IsLicenseLeasedForUser(e, request));
        }
        private bool IsAvailable(ATLicenseRequest request)
        {
            if (!ProductCodeToPosFirstNotLeasedItem.ContainsKey(request.ProductCode))
            {
                return false;
            }
            
            int startPos = ProductCodeToPosFirstNotLeasedItem[request.ProductCode];
            // Same bounded search as CheckForAvailableLicense, but each seat is tested before the
            // code check ends the loop.
            for (int pos = startPos; pos < Count; pos++)
            {
                if (IsLicenseAvailable(this[pos], request))
                {
                    return true;
                }

                if(AreAllLicensesChecked(request, pos))
                {
                    break;
                }
            }
            return false;
        }

        private bool AreAllLicensesChecked(ATLicenseRequest request, int pos)
        {
            return this[pos].ProductInfo.Code != request.ProductCode;
        }

        /// <summary>
        /// Collects matching unexpired seats in list order, whether leased or not, and stops at
        /// SizeLimit when HasSizeLimit is set; a limit of 0 gives an empty list.
        /// </summary>
        public List<LeasedLicenseEntry> GetLicenseEntries(ATLicenseRequestMultipleLicenses request)
        {
            var list = new List<LeasedLicenseEntry>();

            foreach (LeasedLicenseEntry entry in
                this.Where((entry) => entry.ProductInfo.EqualsATLicenseRequest(request) && !entry.IsLicenseExpired()))
            {
                if (request.HasSizeLimit && list.Count >= request.SizeLimit)
                {
                    break;
                }

                list.Add(entry);
            }

            return list;
        }

        public LeasedLicenseEntry GetLicenseEntry(ATLicenseRequest request)
        {
            // Returns the first matching seat held by the requesting user, or null.
            var licenseEntry = this.FirstOrDefault((LeasedLicenseEntry entry) => entry.ProductInfo.EqualsATLicenseRequest(request) && entry.UsedBy == request.UsedBy);

            return licenseEntry;
        }

        /// <summary>
        /// Releases every leased seat whose lease end has passed, including seats whose license has
        /// expired.
        /// </summary>
        public void ReleaseAllExpired()
        {
            foreach (var entry in this.Where((entry) => entry.Leased && entry.IsLeaseTimeExpired()))
            {
                UpdateIndexedAccessAndReleaseEntry(entry);
            }
        }

        public void ReleaseLicense(ATLicenseRequest request)
        {
            LeasedLicenseEntry entry = GetLicenseEntry(request);
            if (entry != null)
            {
                UpdateIndexedAccessAndReleaseEntry(entry);
            }
        }

        /// <summary>
        /// Unknown Ids are ignored.
        /// </summary>
        public void ReleaseLicenseByLicenseId(ATGuid id)
        {
            if (TryGetByEntryId(id, out LeasedLicenseEntry entry))
            {
                UpdateIndexedAccessAndReleaseEntry(entry);
            }                
        }

        public void ReleaseLicenseByUserId(ATGuid id)
        {
            // Matches seats whose user name equals the Guid's string form.
            this.Where((entry) => entry.UsedBy == id.ToString()).ForEach(UpdateIndexedAccessAndReleaseEntry);
        }

        /// <summary>
        /// Order matters: the user index is cleaned using entry.UsedBy before Release empties it,
        /// and releasing first would leave the user's list untouched.
        /// </summary>
        private void UpdateIndexedAccessAndReleaseEntry(LeasedLicenseEntry entry)
        {
            ResetPosForIndexedAccess(entry.ProductInfo.Code);
            RemoveReleasedEntriesFromIndexedAccess(entry.UsedBy, entry.ProductInfo.Code, entry.ProductInfo.Edition, entry.ProductInfo.Version);
            entry.Release();
        }

        /// <summary>
        /// Searches from the per-code start position for the first free seat, moves that position
        /// just past it and files the seat under the user, then sets the user and extends the
        /// lease. When no seat is found, or the code has no position, foundLicense stays null and
        /// the member access below throws; the catch logs the error and returns null.
        /// </summary>
        public LeasedLicenseEntry LeaseLicenseForUser(ATLicenseRequest request)
        {
            try
            {
                LeasedLicenseEntry foundLicense = null;
                if (this.ProductCodeToPosFirstNotLeasedItem.TryGetValue(request.ProductCode, out int startPos))
                {
                    for (int pos = startPos; pos < Count; pos++)
                    {
                        LeasedLicenseEntry entry = this[pos];
                        if (entry.ProductInfo.EqualsATLicenseRequest(request)
                            && !entry.IsLicenseExpired()
                            && !entry.Leased)
                        {
                            foundLicense = entry;
                            // Later searches for this code begin after pos until a release resets
                            // the position.
                            this.ProductCodeToPosFirstNotLeasedItem[request.ProductCode] = pos + 1;
                            if (!this.UserToLeasedLicenseEntries.ContainsKey(request.UsedBy))
                            {                                
                                this.UserToLeasedLicenseEntries.Add(request.UsedBy, new List<LeasedLicenseEntry>());
                            }
                            this.UserToLeasedLicenseEntries[request.UsedBy].Add(foundLicense);
                            break;
                        }
                    }
                }

                foundLicense.UsedBy = request.UsedBy;
                foundLicense.ExtendLeaseTime();
                return foundLicense;
            }
            catch (Exception e)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.Error, LogSource,
                    $"Exception in LeaseLicenseForUser Request: \'{request}\' Exception: {e}");                
            }
            return null;
        }

        public bool TryGetByEntryId(ATGuid id, out LeasedLicenseEntry entry)
        {
            return LicenseEntryIdToLicenseEntry.TryGetValue(id, out entry); 
        }

        /// <summary>
        /// Pairs an availability flag with a seat.
        /// </summary>
        public class LicenseAvailableInfo
        {
            public bool IsAvailable { get; private set; }

            public LeasedLicenseEntry LeasedLicenseEntry { get; private set; }

            public LicenseAvailableInfo(bool isAvailable, LeasedLicenseEntry leasedLicenseEntry)
            {
                IsAvailable = isAvailable;
                this.LeasedLicenseEntry = leasedLicenseEntry;
            }
        }
    }
}
