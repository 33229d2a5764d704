/*
 * Event signature that delivers a NotificationMessage to display, along with its sender.
 */
using Mellera.Sync.Messaging.Messages;

namespace Mellera.Sync.UI.ViewModels
{
    public delegate void ShowNotificationEventHandler(object sender, NotificationMessage e);
}
