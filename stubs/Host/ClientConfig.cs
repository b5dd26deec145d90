// Stand-in for the Atlas host server's client configuration manager (CALBEREL.Atlas.ClientConfig): records each notification it is given.
using System.Collections.Generic;

namespace CALBEREL.Atlas.ClientConfig
{
    public enum CCServerSectionType
    {
        Licensing
    }

    public enum ATCCSrvNotificationKind
    {
        All,
        Branch,
        User
    }

    public interface IATCCSrvManager
    {
        void FireOnSectionChanged(CCServerSectionType section);

        void FireOnSectionChangedBranch(ATGuid branchId, CCServerSectionType section);

        void FireOnSectionChangedUser(ATGuid userId, CCServerSectionType section);
    }

    public class ATCCSrvNotification
    {
        public ATCCSrvNotification(ATCCSrvNotificationKind kind, ATGuid id, CCServerSectionType section)
        {
            Kind = kind;
            Id = id;
            Section = section;
        }

        public ATCCSrvNotificationKind Kind { get; }

        public ATGuid Id { get; }

        public CCServerSectionType Section { get; }
    }

    public class ATCCSrvManager : IATCCSrvManager
    {
        private readonly List<ATCCSrvNotification> _notifications = new List<ATCCSrvNotification>();

        public List<ATCCSrvNotification> Notifications
        {
            get
            {
                lock (_notifications)
                {
                    return new List<ATCCSrvNotification>(_notifications);
                }
            }
        }

        public void FireOnSectionChanged(CCServerSectionType section)
        {
            Add(new ATCCSrvNotification(ATCCSrvNotificationKind.All, null, section));
        }

        public void FireOnSectionChangedBranch(ATGuid branchId, CCServerSectionType section)
        {
            Add(new ATCCSrvNotification(ATCCSrvNotificationKind.Branch, branchId, section));
        }

        public void FireOnSectionChangedUser(ATGuid userId, CCServerSectionType section)
        {
            Add(new ATCCSrvNotification(ATCCSrvNotificationKind.User, userId, section));
        }

        private void Add(ATCCSrvNotification notification)
        {
            lock (_notifications)
            {
                _notifications.Add(notification);
            }
        }
    }
}
