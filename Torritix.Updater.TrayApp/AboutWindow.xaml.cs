/*
 * Shows an about dialog for the app. The constructor mirrors the layout when the UI culture reads
 * right to left. On load, the window fills in the localized close-button caption, about text, the
 * running assembly's version and the banner title. The close button dismisses the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Torritix.Updater.Core.Localization;
using Torritix.Updater.Core;
using k = Torritix.Updater.Core.AppConstants;

namespace Torritix.Updater.TrayApp
{
	/// <summary>
	/// Interaction logic for AboutWindow.xaml
	/// </summary>
	public partial class AboutWindow : Window
	{
		public AboutWindow()
		{
			InitializeComponent();
			// The culture is read once, at construction, so a later change to the thread's UI
			// culture does not flip an open window.
			if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
			{
				this.FlowDirection = FlowDirection.RightToLeft;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			LocalizeStrings();
			BannerText.Text = k.AppDisplayName;
		}

		void LocalizeStrings()
		{
			this.CloseButton.Content = Strings.ButtonTextClose;
			// The version comes from the assembly that contains this window, not from whichever
			// program started it.
			this.VersionTextBox.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			this.AboutTextBlock.Text = Strings.TextAbout + Environment.NewLine + Environment.NewLine + "(c) 2005-2013 Sample Vendor Inc.";
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
