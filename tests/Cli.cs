/*
 * Starts the built CLI under mono with quoted arguments, redirected streams and HOME pointed at a
 * temporary folder named after the test process, then collects its exit code and output. Run and
 * RunIn both go through Start, and OutputPath reads a folder name back from self-test output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DeviceConnect.Tests
{
    /// <summary>
    /// Runs the built CLI under Mono as its users do, in a home folder of its own.
    /// </summary>
    public static class Cli
    {
        /// <summary>
        /// One folder per test process id, created when the class is first used, serves as both
        /// HOME and the default working directory.
        /// </summary>
        public static readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dccli-home-" + Process.GetCurrentProcess().Id)).FullName;

        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BeldaRen.DeviceConnect.Cli.exe");

        public static Process Start(IEnumerable<string> args, string workingDirectory = null)
        {
            var start = new ProcessStartInfo("mono", Quote(new[] { Exe }.Concat(args)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = workingDirectory ?? Home
            };
            start.EnvironmentVariables["HOME"] = Home;
            return Process.Start(start);
        }

        public static (int ExitCode, string Output) Run(params string[] args)
        {
            return RunIn(null, args);
        }

        public static (int ExitCode, string Output) RunIn(string workingDirectory, params string[] args)
        {
            using (var process = Start(args, workingDirectory))
            {
                // Closing input first means that a CLI waiting for input sees end of input instead
                // of blocking.
                process.StandardInput.Close();
                // Standard error is drained on a separate task while standard output is read, so
                // neither pipe can fill and stall the process. The error text is appended after
                // the output.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>
        /// Gets the folder that a self-test printed as its output path.
        /// </summary>
        public static string OutputPath(string output)
        {
            var line = output.Split('\n').First(l => l.Contains("Output path: "));
            // 13 is the length of "Output path: ", so the rest of the line is the folder name,
            // resolved against Home.
            return Path.Combine(Home, line.Substring(line.IndexOf("Output path: ") + 13).Trim());
        }

        private static string Quote(IEnumerable<string> args)
        {
            // Each argument is wrapped in double quotes, with backslashes and quotes escaped by a
            // backslash; for example, a"b becomes "a\"b".
            return string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        }
    }
}
