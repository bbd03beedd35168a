using System;
using System.IO;
using System.Security.Cryptography;

namespace Torritix.Updater.Core
{
    public static class EncryptionUtils
    {
        /// MD5 of the file as 32 lower-case hex characters.
        public static string ComputeHashString(string fileName)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(fileName))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool CompareHashValues(string hash1, string hash2)
        {
            return hash1 != null && hash2 != null && string.Equals(hash1.Trim(), hash2.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
