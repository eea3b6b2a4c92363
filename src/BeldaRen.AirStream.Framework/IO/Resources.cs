using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BeldaRen.AirStream.Framework.IO
{
    public static class Resources
    {
        /// <summary>
        /// Opens the resource of the assembly whose name is the given name, or ends with it after a dot.
        /// </summary>
        public static Stream GetResource(Assembly assembly, string name)
        {
            // Matching after a dot lets a caller pass just "PublicKey.xml" for the full resource
            // name; with several matches the first listed wins.
            var resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == name || n.EndsWith("." + name, StringComparison.Ordinal));

            if (resource == null)
            {
                throw new FileNotFoundException($"Unable to find resource '{name}'");
            }

            return assembly.GetManifestResourceStream(resource);
        }
    }
}
