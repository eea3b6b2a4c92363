/*
 * Dumps the process's memory map to standard error when handed an OutOfMemoryException, and does
 * nothing for any other object.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BeldaRen.AirStream.Framework.Data
{
    public static class LibC
    {
        /// <summary>
        /// When the exception is an OutOfMemoryException, writes the memory map of the process to the standard error.
        /// </summary>
        public static void VMMapIfOutOfMemoryException(object exception)
        {
            if (!(exception is OutOfMemoryException))
            {
                return;
            }

            try
            {
                // Where /proc/self/maps exists, as on Linux, its text is the map; otherwise the
                // vmmap tool is run on this process's id and waited for.
                if (File.Exists("/proc/self/maps"))
                {
                    Console.Error.Write(File.ReadAllText("/proc/self/maps"));
                    return;
                }

                using (var vmmap = Process.Start(new ProcessStartInfo("vmmap", Process.GetCurrentProcess().Id.ToString()) { UseShellExecute = false }))
                {
                    vmmap.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // Any failure is written to standard error and not thrown.
                Console.Error.WriteLine("Unable to write the memory map: " + ex.Message);
            }
        }
    }
}
