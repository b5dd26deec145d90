/*
 * Tells client configuration clients that licensing has changed. Each public method first returns
 * silently if the module is not started. Otherwise it packs an action id and its payload into a
 * tuple and passes it to ExecuteAsync. ExecuteProc accepts only such tuples and switches on the id
 * to notify everyone, one branch, or distinct users. Each failure is logged and does not stop the
 * remaining notifications.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.License.ManagerProxies
{
    internal sealed class ProxyClientConfigManager : ProxyBase<IATCCSrvManager>
    {
        public ProxyClientConfigManager()
            : base("ClientConfig",
                   "ClientConfig.Manager")
        {
        }



        /// <summary>
        /// Notifies all clients that licenses has changed.
        /// </summary>
        public void NotifyAllClientsThatLicensesChangedAsync()
        {
            if (IsModuleNotStarted())
            {
                return;
            }

            // NotifyAll needs no payload, so null is passed as the second item.
            var dataToNotifyClients = new Tuple<ActionIds, object>(ActionIds.NotifyAll, null);
            ExecuteAsync(dataToNotifyClients);
        }



        /// <summary>
        /// Notifies clients that licenses has changed.
        /// </summary>
        /// <param name="branchId">The branch identifier.</param>
        public void NotifyClientsThatLicensesChangedByBranchIdAsync(ATGuid branchId)
        {
            if (IsModuleNotStarted())
            {
                return;
            }

            var dataToNotifyClients = new Tuple<ActionIds, object>(ActionIds.NotifyByBranchId, branchId);
            ExecuteAsync(dataToNotifyClients);
        }



        /// <summary>
        /// Notifies clients that licenses has changed.
        /// </summary>
        /// <param name="requests">The requests.</param>
        public void NotifyClientsThatLicensesChangedByBranchIdAsync(List<List<ATLicenseUserConfigRequestData>> requests)
        {
            if (IsModuleNotStarted())
            {
                return;
            }

            // Each request in the nested lists triggers one branch notification, so a branch that
            // appears in several requests is notified several times.
            var dataToNotifyClients = new Tuple<ActionIds, object>(ActionIds.NotifyByRequests, requests);
            ExecuteAsync(dataToNotifyClients);
        }



        /// <summary>
        /// Notifies the clients that licenses has changed by users identifiers.
        /// </summary>
        /// <param name="requests">The requests.</param>
        public void NotifyClientsThatLicensesChangedAsync(List<List<ATLicenseUserConfigRequestData>> requests)
        {
            if (IsModuleNotStarted())
            {
                return;
            }

            // Unlike the branch overload, this action reduces the requests to distinct user ids
            // before notifying.
            var dataToNotifyClients = new Tuple<ActionIds, object>(ActionIds.NotifyUsers, requests);
            ExecuteAsync(dataToNotifyClients);
        }



        protected override void ExecuteProc(object data)
        {
            // Any data that is not this exact tuple type is ignored without logging.
            if (!(data is Tuple<ActionIds, object> descriptor))
            {
                return;
            }

            switch (descriptor.Item1)
            {
                case ActionIds.NotifyAll:
                    NotifyAll();
                    break;
                case ActionIds.NotifyByRequests:
                    if (TryMapToListOfRequests(descriptor, out var requestsWithLicenses))
                    {
                        NotifyByRequests(requestsWithLicenses);
                    }
                    break;
                case ActionIds.NotifyByBranchId:
                    if (TryMapToBranchId(descriptor, out var branchId))
                    {
                        NotifyByBranchId(branchId);
                    }
                    break;
                case ActionIds.NotifyUsers:
                    if (TryMapToListOfRequests(descriptor, out var requests))
                    {
                        NotifyByUserId(requests);
                    }
                    break;
            }
        }

        private bool TryMapToListOfRequests(Tuple<ActionIds, object> data, out List<List<ATLicenseUserConfigRequestData>> requests)
        {
            requests = null;
            if (data.Item2 == null)
            {
                return false;
            }
            // A payload of another type gives null here, so the action is skipped.
            requests = data.Item2 as List<List<ATLicenseUserConfigRequestData>>;

            return requests != null;
        }

        private bool TryMapToBranchId(Tuple<ActionIds, object> data, out ATGuid branchId)
        {
            branchId = ATGuid.EmptyGuid();
            // The branch id is recovered from the payload's string form. If that string does not
            // parse as a Guid, the method returns false with an empty id.
            var successfullyParsed = Guid.TryParse(data.Item2.ToString(), out var guid);
            if (successfullyParsed)
            {
                branchId = new ATGuid(guid);
                return true;
            }
            return false;
        }

        private void NotifyAll()
        {
            // The licensing section is marked changed for all clients; a failure is logged with
            // the exception from the attempt.
            var result = TryExecuteManagerAction(manager => manager.FireOnSectionChanged(CCServerSectionType.Licensing),
                                                out var exception);
            if (!result)
            {
                LicenseLogService.InstanceEx.ERROR(exception);
            }
        }

        private void NotifyByRequests(List<List<ATLicenseUserConfigRequestData>> requests)
        {
            requests.ForEach(listOfRequests => listOfRequests.ForEach(requestData => NotifyByBranchId(requestData.BranchId)));
        }

        private void NotifyByBranchId(ATGuid branchId)
        {
            var result = TryExecuteManagerAction(manager => manager.FireOnSectionChangedBranch(branchId,
                                                 CCServerSectionType.Licensing),
                                                 out var exception);
            if (!result)
            {
                LicenseLogService.InstanceEx.ERROR(exception);
            }
        }


        private void NotifyByUserId(List<List<ATLicenseUserConfigRequestData>> requests)
        {
            // Users are collected in first-seen order without duplicates. A user with three
            // requests, for example, is notified once.
            var userIds = new List<ATGuid>();
            requests.ForEach(listOfRequests => listOfRequests.ForEach(
                             requestData =>
                             {
                                 if (!userIds.Contains(requestData.UserId))
                                 {
                                     userIds.Add(requestData.UserId);
                                 }
                             }));

            // Each user is notified separately, so one failed notification is logged and the loop
            // continues with the next user.
            userIds.ForEach(
                            id =>
                            {
                                var result = TryExecuteManagerAction(manager => manager.FireOnSectionChangedUser(id, CCServerSectionType.Licensing), out var exception);
                                if (!result)
                                {
                                    LicenseLogService.InstanceEx.ERROR(exception);
                                }

                            });
        }

        private enum ActionIds
        {
            NotifyAll,
            NotifyByBranchId,
            NotifyByRequests,
            NotifyUsers
        }
    }
}
