/*
 * Process-wide helpers: whether the runtime is Mono, the process id read once at type
 * initialization, an exit that writes pending NLog events before ending, and a wrapper over the C
 * library's readlink.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BeldaRen.AirStream.Framework
{
    public static class Platform
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        public static bool IsMono { get; } = Type.GetType("Mono.Runtime") != null;

        public static int Pid { get; } = Process.GetCurrentProcess().Id;

        public static void Exit(int exitCode)
        {
            NLog.LogManager.Flush();
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Gets the target of a symbolic link, or null when the path is not a link.
        /// </summary>
        public static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            // readlink writes the target without a trailing NUL and returns its byte count, or -1
            // on failure, so that count bounds the UTF-8 decoding.
            var length = readlink(path, buffer, buffer.Length);

            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }
    }
}
