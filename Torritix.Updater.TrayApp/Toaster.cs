/*
 * Base control for the content shown in a tray balloon. Message gives XAML a bindable text and
 * BalloonIcon a bindable image path, both as dependency properties, and CloseBalloon lets a
 * subclass dismiss the balloon it sits in.
 */
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;

namespace Torritix.Updater.TrayApp
{
    /// What the toasters share: a message, an image and closing their balloon.
    public class Toaster : UserControl
    {
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(Toaster));
        public static readonly DependencyProperty BalloonIconProperty = DependencyProperty.Register("BalloonIcon", typeof(string), typeof(Toaster));

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// The path of the image the toaster shows.
        public string BalloonIcon
        {
            get { return (string)GetValue(BalloonIconProperty); }
            set { SetValue(BalloonIconProperty, value); }
        }

        protected void CloseBalloon()
        {
            // Finds the tray icon that hosts this control; when none is found, the null check
            // skips the close and nothing happens.
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            if (taskbarIcon != null)
                taskbarIcon.CloseBalloon();
        }
    }
}
