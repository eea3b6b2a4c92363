/*
 * Reports the running program's version, preferring the informational version of the entry
 * assembly over its numeric assembly version.
 */
using System.Reflection;

namespace BeldaRen.AirStream.Framework
{
    public static class Build
    {
        /// <summary>
        /// Gets the version of the program that is running.
        /// </summary>
        public static string Version
        {
            get
            {
                // Falls back to this library's assembly when the process has no managed entry
                // assembly.
                var assembly = Assembly.GetEntryAssembly() ?? typeof(Build).Assembly;
                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return informational != null ? informational.InformationalVersion : assembly.GetName().Version.ToString();
            }
        }
    }
}
