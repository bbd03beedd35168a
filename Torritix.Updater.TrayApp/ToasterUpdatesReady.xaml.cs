/*
 * Balloon content offering a list of updates: each button first closes the balloon, then raises
 * OnUpdateClicked with the Updates list or OnCancelClicked, and each event fires only if it has a
 * subscriber.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Torritix.Updater.Core.WCF;

namespace Torritix.Updater.TrayApp
{
    /// Offers the updates to download or install: "Update" hands them on, "Later" lets a reminder come.
    public partial class ToasterUpdatesReady
    {
        public event Action<List<Update>> OnUpdateClicked;
        public event Action OnCancelClicked;

        public ToasterUpdatesReady()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set by whoever shows this toaster; it is handed on unchanged, so a null list reaches
        /// OnUpdateClicked as null.
        /// </summary>
        public List<Update> Updates { get; set; }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            CloseBalloon();
            if (OnUpdateClicked != null)
                OnUpdateClicked(Updates);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseBalloon();
            if (OnCancelClicked != null)
                OnCancelClicked();
        }
    }
}
