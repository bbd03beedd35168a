using System;
using System.Linq;
using Torritix.Updater.Core;

namespace Torritix.Updater.TrayApp
{
    public static class Program
    {
        /// The service starts the tray at each boot with the switch that hides the intro balloon;
        /// a user's own start shows it.
        [STAThread]
        public static void Main(string[] args)
        {
            bool hideIntroBalloon = args.Contains(ImpersonationHelper.HideIntroBalloonSwitch, StringComparer.OrdinalIgnoreCase);
            new App(hideIntroBalloon).Run();
        }
    }
}
