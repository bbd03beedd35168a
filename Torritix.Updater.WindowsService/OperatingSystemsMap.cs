/*
 * Holds a fixed table of OperatingSystem entries, each built from a code, an architecture label
 * and two numeric strings. The static constructor fills the list once, before the class is first
 * used. The OperatingSystems property then hands every caller that same list.
 */
using System;
using System.Collections.Generic;

namespace Torritix.Updater.WindowsService
{
    public class OperatingSystemsMap
    {
        /// <summary>
        /// The getter returns this list object itself, so any change made through it is seen by
        /// every later reader.
        /// </summary>
        private static readonly List<OperatingSystem> _operatingSystems;

        static OperatingSystemsMap()
        {
            // Entries stay in this order for anyone scanning the list. Each pair of numeric
            // strings appears with "x86" and "x64", and the first pair also appears with "IA64".
            _operatingSystems = new List<OperatingSystem>()
            {
                new OperatingSystem("WXPH", "x86", "5", "1"),
                new OperatingSystem("WXPX", "x64", "5", "1"),
                new OperatingSystem("WW1P6", "IA64", "5", "1"),
                new OperatingSystem("WNET", "x86", "5", "2"),
                new OperatingSystem("Wx64", "x64", "5", "2"),
                new OperatingSystem("WLH", "x86", "6", "0"),
                new OperatingSystem("WV64", "x64", "6", "0"),
                new OperatingSystem("W732", "x86", "6", "1"),
                new OperatingSystem("W764", "x64", "6", "1"),
                new OperatingSystem("W832", "x86", "6", "2"),
                new OperatingSystem("W864", "x64", "6", "2"),
                new OperatingSystem("WB32", "x86", "6", "3"),
                new OperatingSystem("WB64", "x64", "6", "3")

            };
        }

        public static List<OperatingSystem> OperatingSystems
        {
            get
            {
                return _operatingSystems;
            }
        }
    }
}
