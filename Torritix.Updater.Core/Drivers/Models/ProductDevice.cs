namespace Torritix.Updater.Core.Drivers.Models
{
    /// A catalog driver matched to a scanned device, with how many PnP id parts matched.
    public class ProductDevice
    {
        public int numPnpIdPartMatches;
        public DeviceDrivers.PnpDevice PnpDevice;
        public string scannedVersion;
        public DeviceDrivers.PnpDevice ScannedPnpDevice;
    }
}
