/*
 * Writes lines to standard output or standard error under one shared lock, so lines from several
 * threads are never mixed, even across the two streams.
 */
using System;

namespace BeldaRen.AirStream.Framework
{
    public static class StandardConsole
    {
        private static readonly object _lock = new object();

        public static void WriteLine(string format, params object[] args)
        {
            lock (_lock)
            {
                // With no arguments, the text is written unformatted, so braces in a plain message
                // are not read as placeholders.
                Console.Out.WriteLine(args.Length == 0 ? format : string.Format(format, args));
            }
        }

        public static void ErrorWriteLine(string format, params object[] args)
        {
            lock (_lock)
            {
                Console.Error.WriteLine(args.Length == 0 ? format : string.Format(format, args));
            }
        }
    }
}
