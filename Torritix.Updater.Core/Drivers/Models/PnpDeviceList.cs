using System.Collections.Generic;

namespace Torritix.Updater.Core.Drivers.Models
{
    public class PnpDeviceList
    {
        public List<DeviceDrivers.PnpDevice> PnPDeviceList;
    }
}
