/*
 * Defines the notification kinds. Every kind except TrialInfoNotificationMessage carries no data,
 * so the subclass chosen is the whole content of the message.
 */
namespace Mellera.Sync.Messaging.Messages
{
    /// <summary>
    /// A balloon notification; the type tells which text to show.
    /// </summary>
    public abstract class NotificationMessage
    {
    }

    public class SyncFinisedNotificationMessage : NotificationMessage
    {
    }

    public class FirstTimeInfoNotificationMessage : NotificationMessage
    {
    }

    public class InsufficientStorageNotificationMessage : NotificationMessage
    {
    }

    public class TrialEndedNotificationMessage : NotificationMessage
    {
    }

    public class TrialInfoNotificationMessage : NotificationMessage
    {
        public TrialInfoNotificationMessage(int daysLeft)
        {
            DaysLeft = daysLeft;
        }

        /// <summary>
        /// The days left are stored exactly as given; the constructor does not check the range, so
        /// zero or a negative count passes through.
        /// </summary>
        public int DaysLeft { get; }
    }
}
