// Stand-in for Hardcodet.Wpf.TaskbarNotification (Hardcodet.NotifyIcon.Wpf), which no registry here serves.
// H.NotifyIcon.Wpf does the tray work and maps the XAML namespace http://www.hardcodet.net/taskbar to its own
// TaskbarIcon (which has CloseBalloon, TrayBalloonTipClicked and TrayBalloonTipClosed); a second mapping here would
// make that XAML name ambiguous. This adds what MainWindow calls beyond it: BalloonIcon and ShowBalloonTip.
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Symbol shown in a balloon tip.
    /// </summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public static class TaskbarIconExtensions
    {
        public static void ShowBalloonTip(this TaskbarIcon taskbarIcon, string title, string message, BalloonIcon symbol)
        {
            taskbarIcon.ShowNotification(title, message, ToNotificationIcon(symbol));
        }

        private static NotificationIcon ToNotificationIcon(BalloonIcon symbol)
        {
            switch (symbol)
            {
                case BalloonIcon.Info:
                    return NotificationIcon.Info;
                case BalloonIcon.Warning:
                    return NotificationIcon.Warning;
                case BalloonIcon.Error:
                    return NotificationIcon.Error;
                default:
                    return NotificationIcon.None;
            }
        }
    }
}
