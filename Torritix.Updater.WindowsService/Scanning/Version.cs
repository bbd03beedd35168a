/*
 * Turns a driver version into one integer per dot-separated piece, with each piece's non-digits
 * stripped, and orders versions piece by piece. A missing piece counts as zero, so "1.2" equals
 * "1.2.0" and "1.10" ranks above "1.9".
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torritix.Updater.WindowsService.Scanning
{
    /// A driver version: dot-separated numeric parts compared in order; what is not a digit is left out.
    public class Version : IComparable<Version>
    {
        private readonly int[] _parts;

        public Version(string version)
        {
            _parts = (version ?? string.Empty).Split('.').Select(p =>
            {
                int part;
                // A piece with no digits, or one too large for an int, becomes 0. For example,
                // "A05" gives 5 and "beta" gives 0, while null input yields the single part 0.
                return int.TryParse(Regex.Replace(p, @"\D", string.Empty), out part) ? part : 0;
            }).ToArray();
        }

        public int Major
        {
            get { return Part(0); }
        }

        public int Minor
        {
            get { return Part(1); }
        }

        public int CompareTo(Version other)
        {
            for (int i = 0; i < Math.Max(_parts.Length, other._parts.Length); i++)
            {
                int compare = Part(i).CompareTo(other.Part(i));
                if (compare != 0)
                    return compare;
            }
            return 0;
        }

        private int Part(int index)
        {
            return index < _parts.Length ? _parts[index] : 0;
        }

        public override string ToString()
        {
            return string.Join(".", _parts);
        }
    }
}
