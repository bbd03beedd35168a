/*
 * Creates the main window with the intro-balloon choice, sets it as the application's main window,
 * then calls ShowHidden.
 */
using System.Windows;

namespace Torritix.Updater.TrayApp
{
    public partial class App
    {
        public App()
        {
        }

        public App(bool hideIntroBalloon)
        {
            InitializeComponent();

            var mWindow = new MainWindow(hideIntroBalloon);
            MainWindow = mWindow;

            mWindow.ShowHidden();
        }
    }
}
