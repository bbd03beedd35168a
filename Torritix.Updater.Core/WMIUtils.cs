using System;
using System.Management;

namespace Torritix.Updater.Core
{
    public static class WMIUtils
    {
        public static string GetPlatformId()
        {
            byte[] smbiosData = new byte[2];

            uint size = 0;
            short rawSystemID = 0;
            try
            {
                //  Do the WMI query
                ManagementClass mClass = new ManagementClass("\\root\\wmi:MSSMBios_RawSMBiosTables");
                EnumerationOptions opt = new EnumerationOptions();
                opt.EnumerateDeep = true;
                ManagementObjectCollection moc = mClass.GetInstances(opt);
                foreach (ManagementObject mObject in moc)
                {
                    smbiosData = (byte[])mObject.Properties["SMBiosData"].Value;
                    size = (uint)mObject.Properties["Size"].Value;
                }

                // Find the firmware information
                for (int i = 0; i < size; i += 2)
                {
                    if (smbiosData[i] == Convert.ToByte("0xD0", 16))
                    {
                        int lsb = smbiosData[i + 8];
                        int msb = smbiosData[i + 9];
                        rawSystemID = (short)((msb * 256) + lsb);
                        string systemID = rawSystemID.ToString("X");
                        return systemID;
                    }

                    // find the end of the structure
                    i += smbiosData[i + 1];
                    while (smbiosData[i] != 0 || smbiosData[i + 1] != 0) i++;
                }
            }
            catch
            {
            }
            return "0";
        }
    }
}
