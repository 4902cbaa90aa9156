using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SydeRel
{
    internal static class Helper
    {
        /// <summary>
        /// The UTC time at which this machine started (the high-resolution clock counts from boot)
        /// </summary>
        public static DateTime WindowsStartTime()
        {
            return DateTime.UtcNow.AddSeconds(-(double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
        }

        /// <summary>
        /// The folder of the agent's assembly
        /// </summary>
        public static string AssemblyDirectory()
        {
            return Path.GetDirectoryName(typeof(Helper).Assembly.Location);
        }
    }

    /// <summary>
    /// A WebClient whose Timeout (milliseconds) applies to its requests
    /// </summary>
    internal class WebClientV2 : WebClient
    {
        public int Timeout { get; set; } = 100000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = Timeout;
            }
            return request;
        }
    }

    /// <summary>
    /// Machine-scope Data Protection API to and from a Base64 string; null stays null
    /// </summary>
    internal static class DataProtectionApiWrapper
    {
        public static string Encrypt(string plainText)
        {
            if (plainText == null) return null;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine));
        }

        public static string Decrypt(string encryptedText)
        {
            if (encryptedText == null) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.LocalMachine));
        }
    }
}
