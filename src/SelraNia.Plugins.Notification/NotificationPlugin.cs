namespace SelraNia.Plugins.Notification
{
    using SelraNia.Common.Entities;
    using SelraNia.Common.Plugins.Service;
    using SelraNia.Common.Types;
    using SelraNia.Server.Interfaces;
    using SelraNia.Server.Logic;

    /// <summary>
    /// The default notification rules: nothing for a meeting when meeting notifications are disabled;
    /// a status notification only when the document's status changed; events and reminders are allowed.
    /// </summary>
    public class NotificationPlugin : INotificationPlugin
    {
        public bool IsNotificationAllowed(DistributionEventArgs args, NotificationType type, bool forDelegate, bool disableMeetingNotifications)
        {
            Doc doc = DocCache.GetDoc(args.EntityID);
            if (doc == null || (disableMeetingNotifications && doc.DocType == DocTypeEnum.Meeting))
            {
                return false;
            }
            return type != NotificationType.Status || doc.Status != args.PreviousStatus;
        }

        public void Dispose()
        {
        }
    }
}
