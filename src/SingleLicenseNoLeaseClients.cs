/*
 * Keeps a registry of single-license clients and pushes license state changes to them on a
 * dedicated worker thread. Add stores each client as a weak reference under its owner GUID and
 * product code, and keeps a reverse map from product code to owner GUIDs. Notify deep-copies the
 * allocated, not-allocated and released request lists into a queue. For each queued item, the
 * worker first prunes references to collected clients. It then strips from the release lists any
 * product codes that are being reallocated to the same user, and finally tells the matching
 * clients that they are Invalid or Valid. Close stops the queue, and the worker exits once the
 * queue is drained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.License.LeasedLicense;

namespace CALBEREL.Atlas.License
{
    internal class SingleLicenseNoLeaseClients : ISingleLicenseNoLeaseClients, ISingleLicenseNoLeaseClientsDebugInfos
    {
        /// <summary>
        /// One queued batch of allocation results, held as private deep copies so that later
        /// trimming never touches the caller's lists.
        /// </summary>
        internal class Notification
        {
            private readonly List<ATLicenseUserConfigRequestData> m_allocated;
            private readonly List<ATLicenseUserConfigRequestData> m_notAllocated;
            private readonly List<ATLicenseUserConfigRequestData> m_released;

            public IEnumerable<ATLicenseUserConfigRequestData> Allocated
            {
                get { return m_allocated; }
            }

            public IEnumerable<ATLicenseUserConfigRequestData> NotAllocated
            {
                get { return m_notAllocated; }
            }

            public IEnumerable<ATLicenseUserConfigRequestData> Released
            {
                get { return m_released; }
            }

            public Notification(IEnumerable<ATLicenseUserConfigRequestData> a_allocated, IEnumerable<ATLicenseUserConfigRequestData> a_notAllocated, IEnumerable<ATLicenseUserConfigRequestData> a_released)
            {
                // A null argument becomes an empty list, so the notify loops never see null.
                m_allocated = GetEnsuredValidValue(a_allocated);
                m_notAllocated = GetEnsuredValidValue(a_notAllocated);
                m_released = GetEnsuredValidValue(a_released);
            }

            private List<ATLicenseUserConfigRequestData> GetEnsuredValidValue(IEnumerable<ATLicenseUserConfigRequestData> a_member)
            {
                if (a_member == null)
                {
                    return new List<ATLicenseUserConfigRequestData>();
                }

                var copies = new List<ATLicenseUserConfigRequestData>();
                // Deep copies matter because RemoveReleasedProductsThatWillBeReallocated edits
                // ProductCodes on these objects in place.
                a_member.ForEach(a_m => copies.Add(a_m.CreateDeepCopy()));

                return copies;
            }

            /// <summary>
            /// Drops product codes from the not-allocated and released entries when the same user
            /// also gets them allocated. Without this, a client would first be told Invalid and
            /// then Valid. The lookups return the same objects held in m_notAllocated and
            /// m_released, so the removals show up directly in NotAllocated and Released.
            /// </summary>
            public void RemoveReleasedProductsThatWillBeReallocated()
            {
                var notAllocatedReleases = CreateForIndexedAccess(m_notAllocated);
                var releasedReleases = CreateForIndexedAccess(m_released);

                foreach (var allocate in m_allocated)
                {
                    RemoveReleasedProductsThatWillBeReallocated(notAllocatedReleases, allocate);
                    RemoveReleasedProductsThatWillBeReallocated(releasedReleases, allocate);
                }
            }

            private Dictionary<ATGuid, Dictionary<ATGuid, ATLicenseUserConfigRequestData>> CreateForIndexedAccess(List<ATLicenseUserConfigRequestData> a_source)
            {
                var result = new Dictionary<ATGuid, Dictionary<ATGuid, ATLicenseUserConfigRequestData>>();
                // Groups by branch and then by user; if a list holds several entries for one
                // branch and user, only the first is indexed and trimmed.
                a_source.ForEach(r =>
                {
                    if (!result.ContainsKey(r.BranchId))
                    {
                        result.Add(r.BranchId,new Dictionary<ATGuid, ATLicenseUserConfigRequestData>());
                    }

                    if (!result[r.BranchId].ContainsKey(r.UserId))
                    {
                        result[r.BranchId].Add(r.UserId, r);
                    }
                });

                return result;
            }

            private void RemoveReleasedProductsThatWillBeReallocated(Dictionary<ATGuid, Dictionary<ATGuid, ATLicenseUserConfigRequestData>> a_releases, ATLicenseUserConfigRequestData a_allocate)
            {
                ATLicenseUserConfigRequestData release;
                if (!TryGetReleaseRequestThatWillBeReallocated(a_releases, a_allocate, out release))
                {
                    return;
                }

                var productsToRemove = GetCodesToRemove(a_allocate, release);
                productsToRemove.ForEach(c => release.ProductCodes.Remove(c));
            }

            /// <summary>
            /// Matches on UserId alone and searches every branch. It returns the first hit in
            /// dictionary order, so the allocation's BranchId plays no part.
            /// </summary>
            private bool TryGetReleaseRequestThatWillBeReallocated(Dictionary<ATGuid, Dictionary<ATGuid, ATLicenseUserConfigRequestData>> a_releases, ATLicenseUserConfigRequestData a_allocate, out ATLicenseUserConfigRequestData a_release)
            {
                a_release = null;
                foreach (var branch in a_releases)
                {
                    if (a_releases[branch.Key].TryGetValue(a_allocate.UserId, out a_release))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Builds the intersection in a separate list, because removing codes while enumerating
            /// a_release.ProductCodes would break the enumeration. For example, release {1,2,3} and
            /// allocate {2,3,5} give {2,3}.
            /// </summary>
            private List<int> GetCodesToRemove(ATLicenseUserConfigRequestData a_allocate, ATLicenseUserConfigRequestData a_release)
            {
                var result = new List<int>();
                foreach (var productCode in a_release.ProductCodes)
                {
                    if (a_allocate.ProductCodes.Contains(productCode))
                    {
                        result.Add(productCode);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Pruning plan: user GUID, then product code, then positions in that product's reference
        /// list, recorded in increasing order as they are found.
        /// </summary>
        private class ReferencesToRemove
        {
            private readonly Dictionary<ATGuid, Dictionary<int, List<int>>> _userIdsToProductsToReferenceIndexToDelete;

            public ReferencesToRemove()
            {
                _userIdsToProductsToReferenceIndexToDelete = new Dictionary<ATGuid, Dictionary<int, List<int>>>();
            }

            public IEnumerable<ATGuid> GetUserIds()
            {
                return _userIdsToProductsToReferenceIndexToDelete.Keys;
            }

            public IEnumerable<int> GetProductCodesFromUser(ATGuid userId)
            {
                if (_userIdsToProductsToReferenceIndexToDelete.ContainsKey(userId))
                {
                    return _userIdsToProductsToReferenceIndexToDelete[userId].Keys;
                }

                return new List<int>();
            }

            /// <summary>
            /// The user must already be present, because the outer indexer throws for an unknown
            /// GUID. An unknown product code yields an empty list.
            /// </summary>
            public IEnumerable<int> GetIndexesToRemove(ATGuid userId, int productCode)
            {
                if (_userIdsToProductsToReferenceIndexToDelete[userId].ContainsKey(productCode))
                {
                    return _userIdsToProductsToReferenceIndexToDelete[userId][productCode];
                }

                return new List<int>();
            }

            public void AddReferenceIndexToDelete(ATGuid userId, int productCode, int indexToDelete)
            {
                if (!_userIdsToProductsToReferenceIndexToDelete.ContainsKey(userId))
                {
                    _userIdsToProductsToReferenceIndexToDelete.Add(userId, new Dictionary<int, List<int>>());
                }

                if (!_userIdsToProductsToReferenceIndexToDelete[userId].ContainsKey(productCode))
                {
                    _userIdsToProductsToReferenceIndexToDelete[userId].Add(productCode, new List<int>());
                }

                // Ignores a position that is already listed, so the removal pass never removes the
                // same slot twice.
                if (_userIdsToProductsToReferenceIndexToDelete[userId][productCode].Contains(indexToDelete))
                {
                    return;
                }

                _userIdsToProductsToReferenceIndexToDelete[userId][productCode].Add(indexToDelete);
            }
        }

        private readonly BlockingCollection<Notification> _notifications;
        /// <summary>
        /// Timeout for each TryTake in the worker. Between batches, the worker wakes at least once
        /// a minute to check whether Close was called.
        /// </summary>
        private readonly TimeSpan _waitOneMinute = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Owner GUID, then product code, then weak references to the registered clients. Because
        /// the references are weak, the registry does not keep clients alive. Slots whose client
        /// was collected are pruned before each notification, and emptied containers are removed
        /// with them.
        /// </summary>
        internal readonly ConcurrentDictionary<ATGuid, ConcurrentDictionary<int, SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>>>> _userIdToClientReferences;
        /// <summary>
        /// Reverse index from product code to the owner GUIDs that have clients for it. Add fills
        /// it and pruning empties it.
        /// </summary>
        internal ConcurrentDictionary<int, SynchronizedCollection<ATGuid>> _productCodesToUserIds;
        /// <summary>
        /// Held by Add and by each single removal step, so registration and pruning do not
        /// interleave on the same lists.
        /// </summary>
        private readonly object _sync;

        private readonly Thread _worker;
        private readonly ILeasedServerLicense _serverLicense;
        private readonly ILeasedSoftwareAssuranceLicense _softwareAssuranceLicense;

        public SingleLicenseNoLeaseClients(ILeasedServerLicense serverLicense, ILeasedSoftwareAssuranceLicense softwareAssuranceLicense)
        {
            _serverLicense = serverLicense;
            _softwareAssuranceLicense = softwareAssuranceLicense;

            _userIdToClientReferences = new ConcurrentDictionary<ATGuid, ConcurrentDictionary<int, SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>>>>();
            _productCodesToUserIds = new ConcurrentDictionary<int, SynchronizedCollection<ATGuid>>();
            _notifications = new BlockingCollection<Notification>();
            _sync = new object();

            // The worker starts in the constructor and runs ProcessNotificationsProc until Close
            // completes the queue. As a new Thread it is a foreground thread, so it keeps running
            // until then.
            _worker = new Thread(ProcessNotificationsProc);
            _worker.Start();
        }

        public void Notify(List<ATLicenseUserConfigRequestData> allocated, List<ATLicenseUserConfigRequestData> notAllocated, List<ATLicenseUserConfigRequestData> released)
        {
            try
            {
                // After Close, further batches are dropped silently. An Add that fails anyway is
                // caught and logged rather than thrown to the caller.
                if (_notifications.IsAddingCompleted)
                {
                    return;
                }

                _notifications.Add(new Notification(allocated, notAllocated, released));
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.ERROR(ex);
            }
        }

        private void ProcessNotificationsProc()
        {
            while (true)
            {
                try
                {
                    Notification notification = null;
                    // TryTake returns false on timeout, or at once when the queue is completed and
                    // empty. The inner loop therefore drains every batch queued before Close.
                    while (_notifications.TryTake(out notification, _waitOneMinute))
                    {
                        // Order matters here. Collected clients are pruned first. Then reallocated
                        // codes are stripped from the releases, so that Invalid goes out only for
                        // products the user really loses. Valid is sent last.
                        RemoveUnavailableWeakReferences();
                        notification.RemoveReleasedProductsThatWillBeReallocated();
                        NotifyClients(notification.NotAllocated, ATSingleLicenseClient.enumLicenseState.Invalid);
                        NotifyClients(notification.Released, ATSingleLicenseClient.enumLicenseState.Invalid);
                        NotifyClients(notification.Allocated, ATSingleLicenseClient.enumLicenseState.Valid);
                    }

                    // Leaves only after adding is completed and the queue is empty. Any exception
                    // is logged and the loop keeps going.
                    if (_notifications.IsAddingCompleted)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    LicenseLogService.InstanceEx.ERROR(e);
                }
            }
        }

        /// <summary>
        /// Works in two phases: it collects dead positions from snapshots without the lock, then
        /// removes them one at a time under _sync.
        /// </summary>
        internal void RemoveUnavailableWeakReferences()
        {
            ReferencesToRemove referencesToRemove = GetDataToRemoveGcCollectedReferences();
            RemoveGcCollectedReferences(referencesToRemove);
        }

        private ReferencesToRemove GetDataToRemoveGcCollectedReferences()
        {
            ReferencesToRemove result = new ReferencesToRemove();

            foreach (ATGuid userId in _userIdToClientReferences.Keys)
            {
                ICollection<int> productCodes = _userIdToClientReferences[userId].Keys;
                foreach (int productCode in productCodes)
                {
                    IATSingleLicenseNoLeaseClient client = null;
                    int index = 0;
                    // ToList takes a snapshot so enumeration is stable. The positions recorded
                    // here refer to that snapshot's order.
                    foreach (WeakReference<IATSingleLicenseNoLeaseClient> reference in _userIdToClientReferences[userId][productCode].ToList())
                    {
                        if (!reference.TryGetTarget(out client))
                        {
                            result.AddReferenceIndexToDelete(userId, productCode, index);
                        }

                        // Clears the local so the loop does not keep the last live client
                        // reachable.
                        client = null;
                        index++;
                    }
                }
            }

            return result;
        }

        private void RemoveGcCollectedReferences(ReferencesToRemove dataToRemoveReferences)
        {
            IEnumerable<ATGuid> userIds = dataToRemoveReferences.GetUserIds();

            foreach (var userId in userIds)
            {
                if (IsUserMissing(userId))
                {
                    continue;
                }

                IEnumerable<int> productCodes = dataToRemoveReferences.GetProductCodesFromUser(userId);
                foreach (int productCode in productCodes)
                {
                    List<int> indexesToRemove = dataToRemoveReferences.GetIndexesToRemove(userId, productCode).ToList();
                    // Goes from the last recorded position down to the first. For example, with
                    // positions [1,3], slot 3 is removed first, so slot 1 still points at the same
                    // entry.
                    for (int pos = GetPosFromLastEntry(indexesToRemove); pos >= 0; pos--)
                    {
                        lock (_sync)
                        {
                            int index = indexesToRemove[pos];
                            // After each removal, cleanup runs up the chain. An emptied product
                            // list is removed and the user is taken out of that product's user
                            // set. A user with no referenced product is removed. A product with no
                            // users left loses its entry.
                            RemoveGcCollectedReference(userId, productCode, index);

                            if (HasUserNoMoreReferencesForProduct(userId, productCode))
                            {
                                RemoveClientReferenceContainerForProduct(userId, productCode);
                                RemoveUserFromProduct(userId, productCode);
                            }

                            if (HasUserNoMoreReferencesForAnyProduct(userId))
                            {
                                RemoveClient(userId);
                            }

                            if (HasProductNoMoreUsers(productCode))
                            {
                                RemoveUserContainer(productCode);
                            }
                        }
                    }
                }
            }
        }

        private bool IsUserMissing(ATGuid userId)
        {
            return !_userIdToClientReferences.ContainsKey(userId);
        }

        /// <summary>
        /// Returns -1 for an empty list, so the caller's loop does not run.
        /// </summary>
        private static int GetPosFromLastEntry(IEnumerable<int> indexesToRemove)
        {
            // last entry in list is highest index
            // from highest to lowest index prevents corrupt entries because of changes in list caused by RemoveGcCollectedReference.

            return indexesToRemove.Count() - 1;
        }

        private void RemoveGcCollectedReference(ATGuid userId, int productCode, int indexToRemove)
        {
            _userIdToClientReferences[userId][productCode].RemoveAt(indexToRemove);
        }

        private bool HasUserNoMoreReferencesForProduct(ATGuid userId, int productCode)
        {
            return _userIdToClientReferences[userId][productCode].Count == 0;
        }

        private void RemoveClientReferenceContainerForProduct(ATGuid userId, int productCode)
        {
            SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>> trash;
            _userIdToClientReferences[userId].TryRemove(productCode, out trash);
        }

        /// <summary>
        /// Also true when the user has no product entries at all, for example right after its only
        /// product container was removed.
        /// </summary>
        private bool HasUserNoMoreReferencesForAnyProduct(ATGuid userId)
        {
            bool noReferences = true;
            _userIdToClientReferences[userId].ForEach(pair =>
            {
                if (pair.Value.Count > 0)
                {
                    noReferences = false;
                }
            });

            return noReferences;
        }
        
        private void RemoveClient(ATGuid userId)
        {
            ConcurrentDictionary<int, SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>>> trash;
            _userIdToClientReferences.TryRemove(userId, out trash);
        }

        private void RemoveUserFromProduct(ATGuid userId, int productCode)
        {
            if (!_productCodesToUserIds.ContainsKey(productCode))
            {
                return;
            }

            if (_productCodesToUserIds[productCode].Contains(userId))
            {
                _productCodesToUserIds[productCode].Remove(userId);
            }
        }

        private bool HasProductNoMoreUsers(int productCode)
        {
            // False when the product has no entry, so RemoveUserContainer is only called for an
            // existing, empty set.
            return _productCodesToUserIds.ContainsKey(productCode) && _productCodesToUserIds[productCode].Count == 0;
        }

        private void RemoveUserContainer(int productCode)
        {
            SynchronizedCollection<ATGuid> trash = null;
            _productCodesToUserIds.TryRemove(productCode, out trash);
        }

        private void NotifyClients(IEnumerable<ATLicenseUserConfigRequestData> requests, ATSingleLicenseClient.enumLicenseState newState)
        {
            foreach (var request in requests)
            {
                ConcurrentDictionary<int, SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>>> productCodesToClientReferences;
                // Users with no registered clients are skipped. TryGetValue also covers a user
                // removed between the two checks.
                if (IsUserMissing(request.UserId) || !_userIdToClientReferences.TryGetValue(request.UserId, out productCodesToClientReferences))
                {
                    continue;
                }

                // Only products in the request that have a registered list are notified; codes
                // stripped earlier are not among them.
                NotifyClients(request.ProductCodes, productCodesToClientReferences, newState);
            }
        }

        private void NotifyClients(IEnumerable<int> productCodes, ConcurrentDictionary<int, SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>>> productCodesToClientReferences, ATSingleLicenseClient.enumLicenseState newState)
        {
            foreach (int productCode in productCodes)
            {
                SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>> clientReferences;
                if (!productCodesToClientReferences.TryGetValue(productCode, out clientReferences))
                {
                    continue;
                }

                clientReferences.ForEach(reference => NotifyClient(reference, newState));
            }
        }

        private void NotifyClient(WeakReference<IATSingleLicenseNoLeaseClient> reference, ATSingleLicenseClient.enumLicenseState newState)
        {
            IATSingleLicenseNoLeaseClient client = null;
            if (!reference.TryGetTarget(out client))
            {
                return;
            }

            // A requested Valid is downgraded to Invalid when the server license is unavailable or
            // when software assurance rejects the client's OriginalRequest.
            if (IsRequestToChangeToValidState(newState) && IsNotAllowedToChangeToValidState(client))
            {
                newState = ATSingleLicenseClient.enumLicenseState.Invalid;
            }

            // Only Invalid changes are logged at debug level; every state, Valid included, is
            // still passed to the client.
            if (newState == ATSingleLicenseClient.enumLicenseState.Invalid)
            {
                LicenseLogService.InstanceEx.LOG_DEBUGHIGH(ATLogEventType.STARTUP, "Licenses - SingleLicenseNoLeaseClients", string.Format("Notify ATSingleLicenseNoLeaseClient to change its state to: {0}", newState));
            }
            client.NotifyStateChange(newState);
        }

        private bool IsRequestToChangeToValidState(ATSingleLicenseClient.enumLicenseState newState)
        {
            return ATSingleLicenseClient.enumLicenseState.Valid == newState;
        }

        private bool IsNotAllowedToChangeToValidState(IATSingleLicenseNoLeaseClient client)
        {
            bool IsServerLicenseNotAvailable = !_serverLicense.IsAvailable();
            bool IsSoftwareAssuranceInvalid = !_softwareAssuranceLicense.IsValid(client.OriginalRequest);

            bool NotAllowedToChangeToValidState = IsServerLicenseNotAvailable || IsSoftwareAssuranceInvalid;
            if (NotAllowedToChangeToValidState)
            {
                LicenseLogService.InstanceEx.LOG_WARNING(ATLogEventType.STARTUP, "Licenses - SingleLicenseNoLeaseClients", string.Format("ATSingleLicenseNoLeaseClient not allowed to change to valid state. IsServerLicenseNotAvailable: '{0}' IsSoftwareAssuranceInvalid: '{1}'", IsServerLicenseNotAvailable, IsSoftwareAssuranceInvalid));
            }
            return NotAllowedToChangeToValidState;
        }

        public void Add(IATSingleLicenseNoLeaseClient client)
        {
            lock (_sync)
            {
                AddClientToWeakReferences(client);
                AddClientToProducts(client);
            }
        }

        /// <summary>
        /// There are three cases. If the owner and product both exist, the reference is appended.
        /// If the owner exists but the product does not, a new one-element list is created. If the
        /// owner is new, a product map holding that list is created. Registering the same client
        /// twice gives two references, and it is then notified twice.
        /// </summary>
        private void AddClientToWeakReferences(IATSingleLicenseNoLeaseClient client)
        {
            if (_userIdToClientReferences.ContainsKey(client.LicenseOwnerGuid))
            {
                if (_userIdToClientReferences[client.LicenseOwnerGuid].ContainsKey(client.ProductCode))
                {
                    WeakReference<IATSingleLicenseNoLeaseClient> reference = CreateWeakReference(client);
                    _userIdToClientReferences[client.LicenseOwnerGuid][client.ProductCode].Add(reference);
                }

                if (!_userIdToClientReferences[client.LicenseOwnerGuid].ContainsKey(client.ProductCode))
                {
                    SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>> referenceSet = CreateListOfWeakReferences(client);
                    _userIdToClientReferences[client.LicenseOwnerGuid].TryAdd(client.ProductCode, referenceSet);
                }
            }
            else
            {
                _userIdToClientReferences.TryAdd(client.LicenseOwnerGuid, CreateProductCodeToClient(client));
            }
        }

        private WeakReference<IATSingleLicenseNoLeaseClient> CreateWeakReference(IATSingleLicenseNoLeaseClient client)
        {
            // The false argument means the reference does not track the object through
            // finalization.
            return new WeakReference<IATSingleLicenseNoLeaseClient>(client, false);
        }

        private SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>> CreateListOfWeakReferences(IATSingleLicenseNoLeaseClient client)
        {
            WeakReference<IATSingleLicenseNoLeaseClient> reference = CreateWeakReference(client);
            return new SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>> { reference };
        }

        private ConcurrentDictionary<int, SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>>> CreateProductCodeToClient(IATSingleLicenseNoLeaseClient client)
        {
            var result = new ConcurrentDictionary<int, SynchronizedCollection<WeakReference<IATSingleLicenseNoLeaseClient>>>();
            result.TryAdd(client.ProductCode, CreateListOfWeakReferences(client));
            return result;
        }

        private void AddClientToProducts(IATSingleLicenseNoLeaseClient client)
        {
            if (_productCodesToUserIds.ContainsKey(client.ProductCode))
            {
                if (!_productCodesToUserIds[client.ProductCode].Contains(client.LicenseOwnerGuid))
                {
                    _productCodesToUserIds[client.ProductCode].Add(client.LicenseOwnerGuid);
                }
            }
            else
            {
                // The update factory returns the existing set unchanged. So if the key appears
                // between the check and this call, the owner GUID is not added to that set.
                Func<int, SynchronizedCollection<ATGuid>> addValueFactory = (productCode) => { return new SynchronizedCollection<ATGuid> { client.LicenseOwnerGuid }; };
                Func<int, SynchronizedCollection<ATGuid>, SynchronizedCollection<ATGuid>> updateValueFactory = (productCode, userIds) => { return userIds; };
                _productCodesToUserIds.AddOrUpdate(client.ProductCode, addValueFactory, updateValueFactory);
            }
        }

        /// <summary>
        /// Only marks the queue complete. The worker finishes the batches already queued, and Close
        /// does not wait for it.
        /// </summary>
        public void Close()
        {
            try
            {
                _notifications.CompleteAdding();
            }
            catch (Exception e)
            {
                LicenseLogService.InstanceEx.ERROR(e);
            }
        }

        /// <summary>
        /// Debug snapshot of states per owner and product. When several live clients share a
        /// product, the one enumerated last wins. Collected clients are left out, and the maps are
        /// read without taking _sync.
        /// </summary>
        Dictionary<ATGuid, Dictionary<int, ATSingleLicenseClient.enumLicenseState>> ISingleLicenseNoLeaseClientsDebugInfos.GetClientsLicenseStates()
        {
            Dictionary<ATGuid, Dictionary<int, ATSingleLicenseClient.enumLicenseState>> result = new Dictionary<ATGuid, Dictionary<int, ATSingleLicenseClient.enumLicenseState>>();

            foreach (ATGuid userId in _userIdToClientReferences.Keys)
            {
                ICollection<int> productCodes = _userIdToClientReferences[userId].Keys;
                foreach (int productCode in productCodes)
                {
                    foreach (WeakReference<IATSingleLicenseNoLeaseClient> reference in _userIdToClientReferences[userId][productCode])
                    {
                        IATSingleLicenseNoLeaseClient client = null;
                        if (reference.TryGetTarget(out client))
                        {
                            if (!result.ContainsKey(userId))
                            {
                                result.Add(userId, new Dictionary<int, ATSingleLicenseClient.enumLicenseState>());
                            }

                            if (!result[userId].ContainsKey(productCode))
                            {
                                result[userId].Add(productCode, client.State);
                            }
                            else
                            {
                                result[userId][productCode] = client.State;
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
