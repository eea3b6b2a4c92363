/*
 * Exception that carries a string error code with its message, built plain, formatted, wrapped, or
 * from an option.
 */
using System;

using McMaster.Extensions.CommandLineUtils;

namespace BeldaRen.DeviceConnect.Cli
{
    public class CliException : Exception
    {
        public string Code { get; set; }

        public CliException(string code, string message)
            : base(message)
        {
            Code = code;
        }

        public CliException(string code, string format, params object[] args)
            : this(code, string.Format(format, args)) { }

        public CliException(string code, string message, Exception inner)
            : base(message, inner)
        {
            Code = code;
        }

        /// <summary>
        /// Sets the code to InvalidOption and builds a message naming the option's given parameter
        /// and its command, then the expectation.
        /// </summary>
        public CliException(CommandOption option, string expectation)
            : this("InvalidOption", "Invalid value '{0}' given to {1}. Expected {2}.", option.Parameter, option.Command, expectation) { }
    }
}
