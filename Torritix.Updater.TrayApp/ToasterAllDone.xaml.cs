using System;
using System.Windows;
using Torritix.Updater.Core.WCF;

namespace Torritix.Updater.TrayApp
{
    /// Asks for the restart that the installed updates need: now through the service, or later.
    public partial class ToasterAllDone
    {
        public event Action OnRebootLaterClicked;

        public ToasterAllDone()
        {
            InitializeComponent();
        }

        private void RebootNowButton_Click(object sender, RoutedEventArgs e)
        {
            CloseBalloon();
            TorritixUpdateWcfClient.RebootMachine();
        }

        private void RebootLaterButton_Click(object sender, RoutedEventArgs e)
        {
            CloseBalloon();
            if (OnRebootLaterClicked != null)
                OnRebootLaterClicked();
        }
    }
}
