/*
 * Runs the farm server once as an xunit collection fixture for the test classes in the "farm"
 * collection, and gives those tests helpers to run the CLI as the admin. The constructor starts
 * the server under mono with the farm.json from the solution's stubs folder, then blocks until a
 * line starting with Ready appears. Dispose stops the server's child processes first and then the
 * server. The assembly attribute turns off test parallelization, so tests run one at a time
 * against the farm.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceConnect.Tests
{
    /// <summary>
    /// Starts the stand-in farm (stubs/DeviceConnectServer) once for the tests that use it; the CLI reaches its Hub
    /// on the fixed port 10160.
    /// </summary>
    public class StandInFarm : IDisposable
    {
        public const string AdminLogin = "127.0.0.1 admin farm-admin-1";
        public const string AdminApiKey = "f49515be-cae6-4010-b043-62d751472a66";

        public static readonly string Root = FindRoot();

        private readonly Process _server;

        public StandInFarm()
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceConnectServer.exe")}\" \"{Path.Combine(Root, "stubs", "DeviceConnectServer", "farm.json")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            _server = Process.Start(start);

            string line;
            // Startup lines are read and dropped until Ready. If the server exits first, ReadLine
            // returns null and the assertion below fails.
            while ((line = _server.StandardOutput.ReadLine()) != null && !line.StartsWith("Ready"))
            {
            }

            Assert.True(line != null, "The stand-in farm did not start.");
            // The rest of the output is drained in the background so that a full pipe cannot block
            // the server.
            _server.StandardOutput.ReadToEndAsync();
        }

        public void Dispose()
        {
            // pkill -P ends the server's child processes, which killing the server alone would
            // leave running.
            Process.Start("pkill", "-P " + _server.Id).WaitForExit();
            _server.Kill();
            _server.WaitForExit();
        }

        /// <summary>
        /// Runs the CLI as the admin with the options, written as on a command line (quotes group words).
        /// </summary>
        public static string Run(string options, int? exitCode = 0)
        {
            var result = Cli.Run(Split(AdminLogin + " " + options));

            // Null skips the exit-code check for runs that are expected to fail.
            if (exitCode != null)
            {
                Assert.True(exitCode == result.ExitCode, $"Exit code {result.ExitCode}:\n{result.Output}");
            }

            return result.Output;
        }

        public static string[] Split(string commandLine)
        {
            var parts = new System.Collections.Generic.List<string>();
            var current = new System.Text.StringBuilder();
            var quoted = false;

            // The appended space flushes the last word. Single quotes toggle quoting and are
            // dropped, so "-d 'Android Emulator'" gives the two parts -d and Android Emulator, and
            // repeated spaces give no empty parts.
            foreach (var c in commandLine + " ")
            {
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                else if (c == ' ' && !quoted)
                {
                    if (current.Length > 0)
                    {
                        parts.Add(current.ToString());
                    }

                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            return parts.ToArray();
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

            // Walks up from the test binaries until it finds the folder that holds
            // DeviceConnect.sln.
            while (!File.Exists(Path.Combine(dir.FullName, "DeviceConnect.sln")))
            {
                dir = dir.Parent;
            }

            return dir.FullName;
        }
    }

    [CollectionDefinition("farm")]
    public class FarmCollection : ICollectionFixture<StandInFarm>
    {
    }
}
