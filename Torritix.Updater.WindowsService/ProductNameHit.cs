/*
 * Pairs a catalog XML node with an integer score as two settable properties; nothing else is held
 * or computed here.
 */
using System.Management;
using System.Xml;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ServiceModel;
using Torritix.Updater.Core;
using Torritix.Updater.WindowsService.Scanning;
using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;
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
