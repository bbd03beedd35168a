/*
 * Collects a hardware inventory in three steps: system details from WMI, a device list that pairs
 * each WMI signed-driver entry with the SetupAPI hardware-ID list of a matching present device,
 * and at most one firmware entry read through the CDCI native interface. Vendor, device and
 * subsystem IDs parsed from hardware-ID strings become PciInfo records on each PnpDevice. The
 * steps share only the DeviceDrivers object that GetDeviceDrivers returns. Most device-level
 * failures are caught and swallowed, so a device that cannot be read is left out of the result
 * rather than stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using System.Threading;

namespace Torritix.Updater.WindowsService.Scanning
{
    public class DeviceDriversScanner
    {
        private static readonly ILog Log = Core.Logging.GetWinServiceLogger();

        /// <summary>
        /// Entry point that builds and returns the whole inventory; the only public member, so all
        /// other methods are reached from here.
        /// </summary>
        public static Core.Drivers.Models.DeviceDrivers GetDeviceDrivers()
        {
            Core.Drivers.Models.DeviceDrivers pnpDevices = new Core.Drivers.Models.DeviceDrivers();
            pnpDevices.systemInformation = GetSystemInformation();
            // The PnP list is assigned before GetFirmwareDevices runs because that method appends
            // its firmware entry to this same list; swapping the two calls would attach the
            // firmware entry to a list this line then replaces.
            pnpDevices.pnpDevices = GetPnpDevices();
            GetFirmwareDevices(ref pnpDevices);            
            return pnpDevices;
        }

        private static Core.Drivers.Models.DeviceDrivers.SystemInformation GetSystemInformation()
        {
            Core.Drivers.Models.DeviceDrivers.SystemInformation systemInformation = new Core.Drivers.Models.DeviceDrivers.SystemInformation();
            systemInformation.osIdentification = new Core.Drivers.Models.DeviceDrivers.SystemInformation.OSIdentification();
            // Each query loop below overwrites the same fields, so if WMI returns several
            // instances the last one read wins.
            var s = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct");
            foreach (var x in s.Get())
            {
                systemInformation.productName = (x["Name"] != null) ? x["Name"].ToString().Trim() : String.Empty;
            }
            s = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
            foreach (var x in s.Get())
            {
                string version = (x["Version"] != null) ? x["Version"].ToString() : String.Empty;
                // Version is parsed to split out its parts, e.g. "10.0.19045" gives majorVersion
                // "10" and minorVersion "0".
                var auxVersion = new Version(version);
                systemInformation.osIdentification.majorVersion = auxVersion.Major.ToString();
                systemInformation.osIdentification.minorVersion = auxVersion.Minor.ToString();

                String caption = (x["Caption"] != null) ? x["Caption"].ToString() : System.String.Empty;
                String[] sysName = caption.Split(' ');
                // The second and third words of the caption are joined with no space, e.g.
                // "Microsoft Windows 10 Pro" yields "Windows10".
                systemInformation.osIdentification.name = sysName[1] + sysName[2];
                systemInformation.osIdentification.spMajorVersion = (x["ServicePackMajorVersion"] != null) ? x["ServicePackMajorVersion"].ToString() : String.Empty;
                systemInformation.osIdentification.spMinorversion = (x["ServicePackMinorVersion"] != null) ? x["ServicePackMinorVersion"].ToString() : String.Empty;
                systemInformation.osIdentification.vendor = (x["Manufacturer"] != null) ? x["Manufacturer"].ToString() : String.Empty;
            }

            s = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
            foreach (var x in s.Get())
            {
                String type = (x["SystemType"] != null) ? x["SystemType"].ToString() : System.String.Empty;
                // Only the text before the first hyphen is kept, e.g. "x64-based PC" yields "x64";
                // Split always returns at least one element, so the length check always passes.
                String[] sySte = type.Split('-');
                if (sySte.Length > 0)
                {
                    systemInformation.osIdentification.architecture = sySte[0];
                }
            }
            // Locale comes from the service process's current culture, not from WMI.
            systemInformation.osIdentification.locale = CultureInfo.CurrentCulture.ToString();


            return systemInformation;
        }

        /// <summary>
        /// For each WMI signed-driver entry, enumerates the device information set from SetupAPI
        /// until it finds a device whose hardware-ID list has an entry contained in the WMI
        /// HardWareID string, then records every ID in that list as PciInfo. Only entries that get
        /// at least one PciInfo are returned.
        /// </summary>
        private static List<Core.Drivers.Models.DeviceDrivers.PnpDevice> GetPnpDevices()
        {
            // Size of the byte array passed to the first, size-probing registry property call.
            UInt32 strBufferMaxSize = 16000;
            List<Core.Drivers.Models.DeviceDrivers.PnpDevice> listDevices = new List<Core.Drivers.Models.DeviceDrivers.PnpDevice>();

            //Get the List of Enumerated PnP Devices
            var s = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
            
            // A fresh SetupAPI device set is opened and walked for every WMI entry, so the cost
            // grows with the number of signed drivers times the number of devices.
            foreach (var pnpObject in s.Get())
            {
                Core.Drivers.Models.DeviceDrivers.PnpDevice device = new Core.Drivers.Models.DeviceDrivers.PnpDevice();
                try
                {
                    device.driverVersion = (pnpObject["DriverVersion"] != null) ? pnpObject["DriverVersion"].ToString() : String.Empty;
                    device.pnpIdString = (pnpObject["HardWareID"] != null) ? pnpObject["HardWareID"].ToString() : String.Empty;
                    device.display = (pnpObject["Description"] != null) ? pnpObject["Description"].ToString() : String.Empty;
                    device.releaseDate = (pnpObject["DriverDate"] != null) ? pnpObject["DriverDate"].ToString() : String.Empty;
                    String compatid = (pnpObject["CompatID"] != null) ? pnpObject["CompatID"].ToString() : String.Empty;
                    String deivceid = (pnpObject["DeviceID"] != null) ? pnpObject["DeviceID"].ToString() : String.Empty;

                    Log.DebugFormat("Found CompatID on System: {0} and DeviceID: {1}",compatid, deivceid);
                    // Missing fields get fixed defaults so later consumers never see an empty
                    // version, name or release date.
                    if (String.IsNullOrEmpty(device.driverVersion))
                        device.driverVersion = "0.0.0";
                    if (String.IsNullOrEmpty(device.display))
                        device.display = "Unknown Device";
                    if (String.IsNullOrEmpty(device.releaseDate))
                        device.releaseDate = "5/19/2011";
                    // Entries without a HardWareID skip matching entirely, and since listDevices
                    // is only added to on a match, they never appear in the result.
                    if (!String.IsNullOrEmpty(device.pnpIdString))
                    {

                        try
                        {
                            string[] pnpList = null;
                            UInt32 nBuffSize = 0;
                            uint regDataType;
                            byte[] pnpByte = new byte[strBufferMaxSize];
                            // A return of -1 is the Win32 invalid handle value; in that case no
                            // device is enumerated and this entry is not added.
                            IntPtr devices = Core.Win32Helper.SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x00000006);
                            if (devices.ToInt64() != -1)
                            {
                                Core.Win32Helper.SP_DEVINFO_DATA DevInfoData = new Core.Win32Helper.SP_DEVINFO_DATA();
                                DevInfoData.cbSize = (uint)Marshal.SizeOf(DevInfoData);
                                bool bSuccess = true;
                                UInt32 MyCounter = 0;
                                while (bSuccess)
                                {
                                    // SetupDiEnumDeviceInfo returns false once MyCounter passes
                                    // the last device index, which ends the loop.
                                    bSuccess = Core.Win32Helper.SetupDiEnumDeviceInfo(devices, MyCounter, ref DevInfoData);
                                    if (bSuccess)
                                    {
                                        uint nRegType = Core.Win32Helper.SPDRP_HARDWAREID;// SPDRP_HARDWAREID;
                                        // PciInfo is reset for every enumerated device, so only
                                        // IDs from the device that finally matches remain on the
                                        // entry.
                                        device.pciInfo = new List<Core.Drivers.Models.DeviceDrivers.PnpDevice.PciInfo>();
                                        // The first call passes a buffer size of 0 to learn the
                                        // required size in nBuffSize; any error other than
                                        // ERROR_INSUFFICIENT_BUFFER means this device has no
                                        // readable hardware ID, so the loop moves to the next
                                        // index.
                                        if (!Core.Win32Helper.SetupDiGetDeviceRegistryProperty(devices, ref DevInfoData, nRegType, out regDataType, pnpByte, 0, out nBuffSize))
                                        {
                                            int lastError = Core.Win32Helper.GetLastError();
                                            // expect to get Win32Helper.ERROR_INSUFFICIENT_BUFFER 
                                            if (lastError != Core.Win32Helper.ERROR_INSUFFICIENT_BUFFER)
                                            {
                                                MyCounter++;
                                                continue;
                                            }

                                        }
                                        // The buffer is sized exactly to the reported length
                                        // before the second call reads the property data.
                                        byte[] pnpVal = new byte[nBuffSize];
                                        if (Core.Win32Helper.SetupDiGetDeviceRegistryProperty(devices, ref DevInfoData, nRegType, out regDataType, pnpVal, nBuffSize, out nBuffSize))
                                        {
                                            Encoding encoding = System.Text.Encoding.Unicode;
                                            // The property is a multi-string in UTF-16, so it is
                                            // decoded as Unicode and split on NUL; the terminating
                                            // NULs produce trailing empty entries.
                                            String PnPHardwareID = encoding.GetString(pnpVal);
                                            pnpList = PnPHardwareID.Split('\0');
                                        }
                                        if (pnpList != null && pnpList.Length > 0)
                                        {
                                            foreach (var mId in pnpList)
                                            {
                                                if (!String.IsNullOrEmpty(mId))
                                                {
                                                    // A device matches when any of its hardware IDs
                                                    // appears as a substring of the WMI HardWareID; the
                                                    // first matching ID is enough.
                                                    if (mId != string.Empty && device.pnpIdString.Contains(mId))
                                                    {
                                                        
                                                        // On a match every ID in the list is parsed, not
                                                        // just the matching one, and the loop stops at the
                                                        // first empty entry, which marks the end of the
                                                        // multi-string.
                                                        foreach (var pnpId in pnpList)
                                                        {
                                                            Core.Drivers.Models.DeviceDrivers.PnpDevice.PciInfo pciInfo = new Core.Drivers.Models.DeviceDrivers.PnpDevice.PciInfo();
                                                            if (!String.IsNullOrEmpty(pnpId))
                                                            {
                                                                // IDs starting with '*' or "ACPI" are not parsed and
                                                                // are stored whole as vendorId.
                                                                if (pnpId[0] == '*' || pnpId.ToUpper().StartsWith("ACPI"))
                                                                {
                                                                    pciInfo.vendorId = pnpId;
                                                                }
                                                                else
                                                                {
                                                                    // For an ID such as
                                                                    // "PCI\VEN_AAAA&DEV_BBBB&SUBSYS_CCCCDDDD&REV_01",
                                                                    // the text after the first backslash is split on '&'
                                                                    // and each part keeps what follows its first
                                                                    // underscore, giving vendorId "AAAA", deviceId
                                                                    // "BBBB", subDeviceId "CCCC" and subVendorId "DDDD".
                                                                    string aux = pnpId.Contains("\\") ? pnpId.Split('\\')[1] : pnpId;
                                                                    String[] midParts = aux.Split('&');
                                                                    // IDs with fewer than two '&' parts are skipped
                                                                    // without adding a PciInfo.
                                                                    if (midParts.Length < 2 ) { continue; }
                                                                    if (midParts.Length > 0)
                                                                        pciInfo.vendorId = midParts[0].Contains("_") ? midParts[0].Split('_')[1] : midParts[0];
                                                                    if (midParts.Length > 1)
                                                                        pciInfo.deviceId = midParts[1].Contains("_") ? midParts[1].Split('_')[1] : midParts[1];
                                                                    if (midParts.Length > 2)
                                                                    {
                                                                        try
                                                                        {
                                                                            // Substring throws when the third part has fewer
                                                                            // than eight characters after the underscore; the
                                                                            // empty catch then leaves the subsystem fields unset
                                                                            // while the vendor and device IDs are still added.
                                                                            pciInfo.subDeviceId = midParts[2].Contains("_") ? midParts[2].Split('_')[1].Substring(0, 4) : midParts[2].Substring(0, 4);
                                                                            pciInfo.subVendorId = midParts[2].Contains("_") ? midParts[2].Split('_')[1].Substring(4, 4) : midParts[2].Substring(4, 4);
                                                                        }
                                                                        catch { }
                                                                    }

                                                                }
                                                                device.pciInfo.Add(pciInfo);
                                                                Log.DebugFormat("Found PnPID on System: {0} {1} {2} {3} with version: {4}",pciInfo.vendorId,pciInfo.deviceId,
                                                                    pciInfo.subVendorId,pciInfo.subDeviceId, device.driverVersion);
                                                            }
                                                            else {break;}
                                                        }
                                                        // Parsing stops after the first matching ID, since
                                                        // the inner loop already processed the whole list.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        // A device whose IDs all fail parsing leaves PciInfo
                                        // empty, so enumeration continues with the next device
                                        // index instead of stopping.
                                        if (device.pciInfo.Count > 0)
                                        {
                                            listDevices.Add(device);
                                            // Leaves the enumeration loop as soon as one device
                                            // matches, so each WMI entry is added at most once.
                                            break;
                                        }
                                    }
                                    MyCounter++;
                                }
                                Core.Win32Helper.SetupDiDestroyDeviceInfoList(devices);
                            }
                        }
                        catch {} 
                    }
                }
                catch { }
            }
            // Exceptions from any single entry are swallowed by the surrounding catches, so the
            // list holds only the entries processed without error.
            return listDevices;
        }

        /// <summary>
        /// Adds one PnpDevice for a HID controller when the CDCI query succeeds; on failure or
        /// exception nothing is added and pnpDevices is left unchanged.
        /// </summary>
        private static void GetFirmwareDevices(ref Core.Drivers.Models.DeviceDrivers pnpDevices)
        {
            //some default values
            try
            {
                ushort vendorID = 0;
                ushort productID = 0;
                ushort revisionID = 0;
                UInt32 packRatID = 0;
                // These defaults are overwritten by getCDCIFWInfo through the ref parameters; they
                // are only read after it returns true.
                string description = "";

                //Do CDCI scan for Current USB Hub like tabelt device
                if (getCDCIFWInfo(ref description, ref vendorID, ref productID, ref revisionID, ref packRatID))
                {
                    Core.Drivers.Models.DeviceDrivers.PnpDevice pnpDevice = new Core.Drivers.Models.DeviceDrivers.PnpDevice();

                    pnpDevice.pciInfo = new List<Core.Drivers.Models.DeviceDrivers.PnpDevice.PciInfo>();
                    pnpDevice.releaseDate = "5/19/2011";
                    pnpDevice.display = description;


                    Core.Drivers.Models.DeviceDrivers.PnpDevice.PciInfo inf2 = new Core.Drivers.Models.DeviceDrivers.PnpDevice.PciInfo();
                    // IDs are written as decimal strings, unlike the hexadecimal text parsed from
                    // hardware IDs, e.g. a vendorID of 0x1234 becomes "4660".
                    inf2.deviceId = Convert.ToString(productID);
                    inf2.vendorId = Convert.ToString(vendorID);
                    inf2.subDeviceId = Convert.ToString(revisionID);
                    // The package ID becomes a two-part version string, e.g. 5 becomes "5.0", and
                    // the same value is copied to the device-level driverVersion.
                    inf2.driverVersion = Convert.ToString(packRatID)+".0";
                    pnpDevice.driverVersion = inf2.driverVersion;
                    pnpDevice.pciInfo.Add(inf2);
                    Log.InfoFormat("Found firmware {0} scanning System - vendorId: {1} productID: {2} packRatID : {3} revisionID:  {4}",pnpDevice.display,inf2.vendorId,inf2.deviceId,inf2.driverVersion,inf2.subDeviceId);
                    pnpDevices.pnpDevices.Add(pnpDevice);



                }
            }
            catch { }
        }
        /*
         * CDCI API to scan HID controller
         */
        private static bool getCDCIFWInfo(ref string description, ref ushort vendorID, ref ushort productID, ref ushort revisionID, ref UInt32 packRatID)
        {
            // Holds the native handle for the whole method so the cleanup after the try can tell
            // whether anything needs releasing.
            IntPtr cdciDevicehandle = IntPtr.Zero;
            try
            {
                cdciDevicehandle = Core.Win32Helper.CDCI_Initialize();

                // A zero handle means initialization failed and there is nothing to release.
                if (cdciDevicehandle == IntPtr.Zero) { return false; }

                // Connect is attempted only when the create call returns 0; a nonzero result from
                // either call releases the handle and reports failure.
                int result = Core.Win32Helper.CDCI_CreateByCdciType(1, cdciDevicehandle);
                if (result == 0)
                    result = Core.Win32Helper.CDCI_Connect(cdciDevicehandle);
                if (result != 0)
                {
                    Core.Win32Helper.CDCI_Uninitialize(cdciDevicehandle);
                    return false;
                }

                // Return codes of this power and configuration sequence are not checked; only the
                // controller-info query and getPackRatID decide whether the method succeeds.
                Core.Win32Helper.CDCI_PowerOff(cdciDevicehandle, 0, 3000);
                System.Threading.Thread.Sleep(500);
                Core.Win32Helper.CDCI_ConfigHidOverI2C(cdciDevicehandle, 0, 2, 0, 0, 400, 3, 3000);
                Core.Win32Helper.CDCI_PowerOnVoltage(cdciDevicehandle, 0, 1800, 3300, 3300, 3000);
                System.Threading.Thread.Sleep(500);
                Core.Win32Helper.CDCI_SetTargetOptionAsUInteger32(cdciDevicehandle, 0, 1, 1, 3000);

                //enable HID RPT MODE as non-NCR complaint
                byte[] buffer = new byte[1] { 0 };
                UInt32 transferedLength = 0;
                // The same one-byte buffer is written and then read back at register 255, and both
                // results are ignored.
                Core.Win32Helper.CDCI_WriteRegister8DataAddressMode(cdciDevicehandle, 0, 0, 3, 255, buffer, 1, ref transferedLength, 3000);
                Core.Win32Helper.CDCI_ReadRegister8DataAddressMode(cdciDevicehandle, 0, 0, 3, 255, buffer, 1, ref transferedLength, 3000);

                //read HID controller info
                UInt16 controllerType = 0;
                UInt32 reserved1 = 0;
                UInt32 reserved2 = 0;
                UInt32 Flags = 0;
                UInt32 HidState = 0;
                // Output buffer for the native call to fill with the controller description, with
                // room for 256 characters.
                StringBuilder szDesc = new StringBuilder(256);
                UInt32 vendorId = 0;
                UInt32 productId = 0;
                UInt32 nvramSize = 0;
                UInt32 AvMemSize = 0;
                UInt32 appBootVersion = 0;

                // A return of 0 means success; any other value skips straight to cleanup and
                // returns false.
                if (Core.Win32Helper.CDCI_GetControllerInfoHid(cdciDevicehandle, ref controllerType, ref reserved1, ref reserved2, ref Flags, ref HidState, szDesc, ref vendorId, ref productId, ref nvramSize, ref AvMemSize, ref appBootVersion) == 0)
                {
                    // The casts keep only the low 16 bits, e.g. 0x00011234 becomes 0x1234. These
                    // ref values are set even if getPackRatID then fails, but the caller ignores
                    // them when false is returned.
                    vendorID = (ushort)vendorId;
                    productID = (ushort)productId;
                    revisionID = (ushort)appBootVersion;
                    description = szDesc.ToString();

                    //pack ratichet  id
                    if (getPackRatID(cdciDevicehandle, ref packRatID))
                    {
                        //Cleanup CDCI handle
                        try
                        {
                            // The same target option and uninitialize calls run on the failure
                            // path below, so the handle is released whether the method returns
                            // true or false.
                            if (cdciDevicehandle != IntPtr.Zero)
                            {
                                Core.Win32Helper.CDCI_SetTargetOptionAsUInteger32(cdciDevicehandle, 0, 2, 0, 3000);
                                Core.Win32Helper.CDCI_Uninitialize(cdciDevicehandle);
                            }
                        }
                        catch { }

                        // True is returned only when both the controller info and the package ID
                        // were read.
                        return true;
                    }

                }
            }
            catch { 
            }

            //Cleanup CDCI handle
            try
            {
                if (cdciDevicehandle != IntPtr.Zero)
                {
                    Core.Win32Helper.CDCI_SetTargetOptionAsUInteger32(cdciDevicehandle, 0, 2, 0, 3000);
                    Core.Win32Helper.CDCI_Uninitialize(cdciDevicehandle);
                }
            }
            catch { }
            // Reached on a failed controller query, a failed package-ID read or an exception,
            // after releasing the handle if one was opened.
            return false;
        }

        /// <summary>
        /// Finds a six-byte record marked by 0x01 in its last byte, uses its first byte as a base
        /// offset, and reads a three-byte ID at base + 18. Any nonzero native return code or
        /// exception yields false, and packRatID is then left unchanged.
        /// </summary>
        private static bool getPackRatID(IntPtr handle, ref UInt32 packRatID)
        {
            // Kept at 0 unless a marked record is found.
            UInt16 offset = 0;
            UInt32 length = 6;
            UInt32 transferedLength = 0;
            byte[] buffer = new byte[length];

            try
            {
                //Search package rat link region
                for (UInt16 x = 0xE9; x > 0xC0; x -= 6)
                {
                    // Addresses checked are 0xE9, 0xE3, 0xDD, 0xD7, 0xD1, 0xCB and 0xC5; the next
                    // step, 0xBF, is not above 0xC0, so at most seven records are read.
                    int ret = Core.Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, 0, 0, 3, x, buffer, length, ref transferedLength, 3000);
                    // A failed read stops the search at once instead of trying the remaining
                    // addresses.
                    if (ret != 0) { return false; }
                    if (buffer[5] == 0x01)
                    {
                        offset = buffer[0];
                        break;
                    }
                }

                // After the loop the buffer holds the last record read, so this check fails
                // exactly when no record carried the marker.
                if (buffer[5] != 0x01) { return false; }

                //Get the package rat id
                length = 3;
                buffer = new byte[length];
                // The base is a single byte, so the ID address ranges from 18 to 273, e.g. a base
                // of 0x20 gives 0x32.
                offset += 18;
                if (Core.Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, 0, 0, 3, offset, buffer, length, ref transferedLength, 3000) != 0)
                { return false; }
                // The three bytes are combined little-endian into a 24-bit value, e.g. {0x34,
                // 0x12, 0x00} gives 0x001234.
                packRatID = ((UInt32)(buffer[2] << 16)) + ((UInt32)(buffer[1] << 8)) + (UInt32)(buffer[0]);
                return true;


            }
            catch {

            }
            return false;
        }
    }
}
