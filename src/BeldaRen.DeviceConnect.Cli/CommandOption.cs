/*
 * Groups command-line arguments into options. Each argument starting with '-' opens a new option,
 * named by that argument in lower case, and the plain arguments after it are joined into its
 * Parameter with spaces. Plain arguments that come before any option each become an option with no
 * Command.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldaRen.DeviceConnect.Cli
{
    public class CommandOption
    {
        public string Command { get; private set; }
        public string Parameter { get; private set; }
        public int StartOrdinal { get; private set; }

        public static CommandOption[] Parse(string[] args)
        {
            var list = new List<CommandOption>();
            CommandOption command = null;

            for (int i = 0; i < args.Length; i++)
            {
                var s = args[i];
                // Null or empty arguments are skipped, but the index still advances, so
                // StartOrdinal keeps the position in the original array.
                if (string.IsNullOrEmpty(s))
                    continue;

                if (s[0] == '-')
                {
                    command = new CommandOption();
                    command.StartOrdinal = i;
                    command.Command = s.ToLower();
                    list.Add(command);
                    continue;
                }

                if (command == null)
                {
                    var commandless = new CommandOption();
                    commandless.StartOrdinal = i;
                    commandless.Parameter = s;
                    list.Add(commandless);
                    continue;
                }

                // For "-Port 80 90" this gives Command "-port" and Parameter "80 90". The null
                // filter stops the first word from getting a leading space.
                command.Parameter = string.Join(" ", new[] { command.Parameter, s }.Where(p => p != null));
            }

            return list.ToArray();
        }

        public override string ToString()
        {
            return string.Join(" ", new[] { Command, Parameter }.Where(p => p != null));
        }
    }
}
