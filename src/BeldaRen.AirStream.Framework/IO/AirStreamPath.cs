using System;
using System.IO;
using System.Linq;

namespace BeldaRen.AirStream.Framework.IO
{
    /// <summary>
    /// Paths of the files of DeviceConnect: data under DEVICECONNECT_DATA_PATH, programs under DEVICECONNECT_BIN_PATH.
    /// </summary>
    public static class AirStreamPath
    {
        /// <summary>
        /// Null when the variable is unset; Path.Combine then throws for every path built on it.
        /// </summary>
        public static string DataPath => Environment.GetEnvironmentVariable("DEVICECONNECT_DATA_PATH");

        public static string BinaryPath => Environment.GetEnvironmentVariable("DEVICECONNECT_BIN_PATH");

        public static string Configuration => Path.Combine(DataPath, "DeviceConnect.config");

        public static string License => Path.Combine(DataPath, "DeviceConnect.license");

        public static string AuthenticationSecretKey => Path.Combine(DataPath, "AuthenticationSecretKey");

        public static string Logs => Path.Combine(DataPath, "Logs");

        /// <summary>
        /// Gets the connection settings of the command-line client, in the user's home.
        /// </summary>
        public static string CliClientConfig => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dccli");

        /// <summary>
        /// Replaces the characters that a file name cannot hold.
        /// </summary>
        public static string CleanFilename(this string name)
        {
            // The platform's invalid set can leave out these separators, since on Unix it holds
            // only '/' and the null character. For example, "a:b\c" becomes "a_b_c".
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '\\', '/' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
