/*
 * Holds seven integer return-code constants, from 0 for success through 6, covering failures and
 * reboot states.
 */
namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    public class DupReturnCode
    {
        public const int SUCCESSFUL = 0;
        public const int UNSUCCESSFUL = 1;
        public const int REBOOT_REQUIRED = 2;
        public const int DEP_SOFT_ERROR = 3;
        public const int DEP_HARD_ERROR = 4;
        public const int QUAL_HARD_ERROR = 5;
        public const int REBOOTING_SYSTEM = 6;
    }
}
