using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Torritix.Updater.TrayApp
{
    /// The tray icon (MainWindow's local:SysTrayIcon): the package's TaskbarIcon with the calls
    /// that MainWindow makes under their own names.
    public class SysTrayIcon : TaskbarIcon
    {
        public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        {
            ShowNotification(title, message, (NotificationIcon)icon);
        }

        public void Close()
        {
            Dispose();
        }
    }

    public enum BalloonIcon
    {
        None = NotificationIcon.None,
        Info = NotificationIcon.Info,
        Warning = NotificationIcon.Warning,
        Error = NotificationIcon.Error
    }
}
