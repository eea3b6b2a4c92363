using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BeldaRen.AirStream.Framework.OSX
{
    public static class LibPThread
    {
        /// <summary>
        /// The prctl option that names the calling thread.
        /// </summary>
        private const int PR_SET_NAME = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int prctl(int option, string name, IntPtr arg3, IntPtr arg4, IntPtr arg5);

        [DllImport("libc", EntryPoint = "pthread_setname_np")]
        private static extern int pthread_setname_np_osx(string name);

        /// <summary>
        /// Gives the native thread the name of the current managed thread, so system tools show it.
        /// </summary>
        public static void SetNativeThreadName()
        {
            // Both native calls name the calling thread, so this must run on the thread being
            // named.
            var name = Thread.CurrentThread.Name;

            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Mono reports Unix on macOS too; the /System/Library check sends macOS to
            // pthread_setname_np.
            try
            {
                // Linux keeps 15 characters of a thread name.
                if (Environment.OSVersion.Platform == PlatformID.Unix && !System.IO.Directory.Exists("/System/Library"))
                {
                    prctl(PR_SET_NAME, name.Length > 15 ? name.Substring(0, 15) : name, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
                else
                {
                    pthread_setname_np_osx(name);
                }
            }
            catch (Exception)
            {
                // Not available on this platform.
            }
        }
    }
}
