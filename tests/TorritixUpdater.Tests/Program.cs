using System.IO;
using System.Linq;
using System.Reflection;

namespace Torritix.Updater.Tests
{
    /// Run as an installer (a copy named e.g. dup_2.exe): exits with the number in its file name.
    public static class Program
    {
        public static int Main()
        {
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            return int.Parse(new string(name.Where(char.IsDigit).ToArray()));
        }
    }
}
