using System;

namespace BeldaRen.AirStream.Framework.Serialization
{
    /// <summary>
    /// A server's address and port, or a user's name and password, as written in the configuration.
    /// </summary>
    public class ConnectionInformation
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Parses "host" or "host:port"; the default port stands when none is written.
        /// </summary>
        public static ConnectionInformation ParseServerInformation(string hostPort, int defaultPort)
        {
            // The last colon splits off the port, so "a:b:8080" gives host "a:b" and port 8080.
            var colon = hostPort.LastIndexOf(':');

            if (colon < 0)
            {
                return new ConnectionInformation { Host = hostPort, Port = defaultPort };
            }

            // A port that is not a number, as in "host:", makes int.Parse throw a FormatException.
            return new ConnectionInformation { Host = hostPort.Remove(colon), Port = int.Parse(hostPort.Substring(colon + 1)) };
        }

        /// <summary>
        /// Parses "user:password"; the password may itself hold colons.
        /// </summary>
        public static ConnectionInformation ParseUserInformation(string userPassword)
        {
            // The first colon splits, so "bob:p:w" gives user "bob" and password "p:w".
            var colon = userPassword.IndexOf(':');

            if (colon < 0)
            {
                throw new FormatException($"'{userPassword}' is not in the user:password format.");
            }

            return new ConnectionInformation { User = userPassword.Remove(colon), Password = userPassword.Substring(colon + 1) };
        }
    }
}
