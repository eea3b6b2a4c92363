/*
 * Guards against a second running instance by writing the current process id to a pid file. The
 * file is removed again when the process exits or hits an unhandled exception. If the file already
 * exists, Load throws PidFileExistsException without checking whether the recorded process is
 * still running.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BeldaRen.AirStream.Configuration
{
    public class StandardPidFileModule
    {
        private readonly string _pidFilePath;

        /// <summary>
        /// A null path is rejected at construction.
        /// </summary>
        public StandardPidFileModule(string pidFilePath)
        {
            if (pidFilePath == null)
                throw new ArgumentNullException(nameof(pidFilePath));
            _pidFilePath = pidFilePath;
        }

        public void Load()
        {
            var dirName = Path.GetDirectoryName(_pidFilePath);
            // A bare file name has no directory part and is resolved against the working
            // directory.
            if (!string.IsNullOrEmpty(dirName) && !Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
            if (File.Exists(_pidFilePath))
            {
                // stale process file?
                throw new PidFileExistsException();
            }
            // CreateNew also fails with an IOException if the file appears between the existence
            // check and this call.
            using (var fs = new FileStream(_pidFilePath, FileMode.CreateNew))
            using (var sr = new StreamWriter(fs))
            {
                // The id is written as decimal text with no newline.
                sr.Write(Process.GetCurrentProcess().Id);
                AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
                {
                    File.Delete(_pidFilePath);
                };
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    File.Delete(_pidFilePath);
                };
            }
        }
    }

    public class PidFileExistsException : Exception
    {
        public PidFileExistsException()
        {
        }

        public PidFileExistsException(string message) : base(message)
        {
        }

        public PidFileExistsException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
