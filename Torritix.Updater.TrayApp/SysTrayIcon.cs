using System.Windows.Controls;
using System.Windows.Data;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Torritix.Updater.TrayApp
{
    /// The tray icon (MainWindow's local:SysTrayIcon): the package's TaskbarIcon with the calls
    /// that MainWindow makes under their own names.
    public class SysTrayIcon : TaskbarIcon
    {
        /// The package raises PreviewTrayToolTipOpen, where MainWindow sets ToolTipText, only for a
        /// TrayToolTip: this one shows ToolTipText, in place of the shell's standard tooltip.
        public SysTrayIcon()
        {
            var toolTip = new ToolTip();
            toolTip.SetBinding(ContentControl.ContentProperty, new Binding("ToolTipText") { Source = this });
            TrayToolTip = toolTip;
            TrayIcon.UseStandardTooltip = false;
        }

        /// The package creates the icon only when the control is loaded; MainWindow's constructor
        /// shows the intro balloon before that.
        public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        {
            if (!IsCreated)
                ForceCreate(false);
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
