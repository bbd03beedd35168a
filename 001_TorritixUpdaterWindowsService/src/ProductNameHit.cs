using System.Management;
using System.Xml;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ServiceModel;
using Torritix.Updater.WindowsService.Drivers.RemoteServices;
using Torritix.Updater.WindowsService.Drivers.RemoteServices.Updater;
using Torritix.Updater.WindowsService.BITS;
using Torritix.Updater.Core;
using Torritix.Updater.WindowsService.Scanning;
using Torritix.Updater.Core.Drivers.Models.DeviceDrivers;
using Torritix.Updater.Core.Drivers.Models.Scheduler;
using Torritix.Updater.Core.DarkProxy;
using Torritix.Updater.Core.Drivers.Models.Debug;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace Torritix.Updater.WindowsService
{
    public class ProductNameHit
    {
        public XmlNode hitNode { get; set; }
        public int weight { get; set; }
    }

}
