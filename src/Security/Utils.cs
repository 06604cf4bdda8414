using System;
using System.Security.Cryptography;
using System.Text;

namespace Belveza.Security
{
    /// <summary>
    /// Passwords given as "enc:" followed by Base64 of a 16-byte IV and the AES-256-CBC (PKCS7)
    /// cipher text of the UTF-8 password, under the key below.
    /// </summary>
    public static class Utils
    {
        private const string PREFIX = "enc:";
        private static readonly byte[] KEY = Convert.FromHexString("cd3e7d7352a3a0a30553846602671652f2ba7549ec314b08da36fef64386a9b8");

        public static bool IsEncrypted(string password)
        {
            return password != null && password.StartsWith(PREFIX);
        }

        public static string DecryptPassword(string password)
        {
            byte[] data = Convert.FromBase64String(password.Substring(PREFIX.Length));
            using (Aes aes = Aes.Create())
            {
                aes.Key = KEY;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
        }
    }
}
