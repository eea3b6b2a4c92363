/*
 * Drives the CLI against the farm through StandInFarm.Run and checks its printed text. The tests
 * cover device details, app upload, listing, download and deletion, install and version matching,
 * device lookup, logs, retention and device administration. Upload writes files of random bytes
 * into the CLI home folder and uploads them all in one run. A per-instance id is built into app
 * names, so tests that share the farm do not see each other's apps.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DeviceConnect.Tests
{
    [Collection("farm")]
    public class DeviceTests
    {
        private readonly string _id = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static string Upload(params string[] fileNames)
        {
            foreach (var name in fileNames)
            {
                // A new Guid's 16 bytes give each file distinct content, so a download can be
                // compared byte for byte with its upload.
                File.WriteAllBytes(Path.Combine(Cli.Home, name), Guid.NewGuid().ToByteArray());
            }

            return StandInFarm.Run(string.Join(" ", fileNames.Select(n => "-upload " + n)));
        }

        [Fact]
        public void DetailShowsTheDeviceByItsNameOrPattern()
        {
            Assert.Contains("Availability: Available", StandInFarm.Run("-detail"));
            Assert.Contains("Serial: 013ffc499c3f6f1e\nManufacturer: Google", StandInFarm.Run("-d Pixel -detail"));
            Assert.Contains("Name: Pixel 4", StandInFarm.Run("-d 'Pix*' -bulk -detail"));
        }

        [Fact]
        public void AppsAreUploadedListedDownloadedAndDeleted()
        {
            var apk = $"com.test.{_id}-2.1.apk";
            Upload(apk);
            // The .ipa has not been written to the home folder yet, so this run reports the
            // missing path.
            var list = StandInFarm.Run($"-upload {_id}.ipa -name Other{_id} -al", null);
            Assert.Contains($"Application path '{_id}.ipa' does not exist.", list);
            Upload($"{_id}.ipa");
            // Uploading the same file again with -name stores a second app under that name, and
            // the listing shows both.
            StandInFarm.Run($"-upload {_id}.ipa -name Other{_id}");

            list = StandInFarm.Run("-al");
            Assert.Contains($" com.test.{_id} 2.1/1 (min 5.0", list);
            Assert.Contains($" Other{_id} 1.0/1 ", list);
            Assert.Contains($" {_id} 1.0/1 ", list);
            Assert.DoesNotContain("Other" + _id, StandInFarm.Run("-al android"));
            // other<id> matches Other<id>, so the filter word after -al ignores case.
            Assert.Contains("Other" + _id, StandInFarm.Run("-al other" + _id));

            var download = Directory.CreateDirectory(Path.Combine(Cli.Home, _id)).FullName;
            // The download goes into its own folder, passed as the working directory, with the
            // login options taken from StandInFarm.AdminLogin.
            Assert.Equal(0, Cli.RunIn(download, StandInFarm.Split(StandInFarm.AdminLogin + $" -download com.test.{_id}")).ExitCode);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Cli.Home, apk)), File.ReadAllBytes(Path.Combine(download, apk)));

            StandInFarm.Run($"-deleteapp Other{_id}");
            Assert.DoesNotContain("Other" + _id, StandInFarm.Run("-al"));
            Upload(apk);
            // The second upload of the same apk makes two copies, and -deleteallapps removes both
            // of them.
            Assert.Contains($"{apk} 2 app(s) deleted.", StandInFarm.Run("-deleteallapps " + apk));

            File.WriteAllText(Path.Combine(Cli.Home, "notes.txt"), "notes");
            Assert.Contains("File type '.txt' not allowed.", StandInFarm.Run("-upload notes.txt", null));
        }

        [Fact]
        public void AppsAreInstalledOverAnotherVersionOnlyWithRetry()
        {
            Upload($"{_id}-1.0.apk", $"{_id}-2.0.apk");

            StandInFarm.Run($"-d Pixel -version 1.0 -install {_id}");
            // With 1.0 installed, installing without a version is refused; the next line's -retry
            // installs over it and then launches.
            Assert.Contains("Another version of " + _id, StandInFarm.Run($"-d Pixel -install {_id}", null));
            StandInFarm.Run($"-d Pixel -retry -install {_id} -launch {_id}");
            Assert.Contains($"The device Android Tablet does not support native automation.", StandInFarm.Run($"-d 'Android Tablet' -nativeautomation -install {_id}", null));
            StandInFarm.Run($"-d Pixel -preserve -uninstall {_id}");
            Assert.Contains($"{_id} is not installed on Pixel 4.", StandInFarm.Run($"-d Pixel -uninstall {_id}", null));

            var log = StandInFarm.Run("-d Pixel -log " + _id);
            Assert.Contains($"Installed: {_id} 1.0 installed.", log);
            Assert.Contains($"Installed: {_id} 2.0 installed.", log);
            Assert.Contains($"Launched: {_id} launched.", log);
            Assert.Contains($"Uninstalled: {_id} uninstalled, data preserved.", log);

            StandInFarm.Run($"-install {_id}");
            Assert.Contains($"{_id} 2.0 installed", StandInFarm.Run($"-d 'Android Emulator' -log {_id}"));
        }

        [Fact]
        public void AppNamesMatchExactlyThenByPrefixThenAfterTheLastDot()
        {
            Upload($"com.zz{_id}.alpha-1.0.apk", $"com.zz{_id}.alphabet-1.0.apk");

            // -continue keeps going after a failed step. com.zz<id>.alph is a prefix of both apps,
            // alph matches both after the last dot and nothing<id> matches none, so three messages
            // print in order. The exact name and the after-dot name alphabet then install one app
            // each.
            var output = StandInFarm.Run($"-d Pixel -continue -install com.zz{_id}.alph -install alph -install nothing{_id} -install com.zz{_id}.alpha -install alphabet");

            Assert.Contains("2 apps start with that name.\n2 apps start with that name after a dot separator.\nNo apps match that name.", output);
            var log = StandInFarm.Run($"-d Pixel -log zz{_id}");
            Assert.Contains($"Installed: com.zz{_id}.alpha 1.0 installed.", log);
            Assert.Contains($"Installed: com.zz{_id}.alphabet 1.0 installed.", log);
        }

        [Fact]
        public void VersionsMatchExactlyByCounterOrByPrefix()
        {
            Upload($"v{_id}-1.0.apk", $"v{_id}-1.5.apk", $"v{_id}-1.5.apk");

            // The uploads are 1.0 and two copies of 1.5. Version 9 matches none and 1.5 alone
            // matches both copies, so those two steps fail. The three steps that do install leave
            // the three log lines checked below.
            var output = StandInFarm.Run($"-d 'Android Emulator' -continue -version 1.5/1#2 -install v{_id} -version 9 -install v{_id} -version 1.5 -install v{_id} -retry -version #1 -install v{_id} -version 1.0 -install v{_id}");

            Assert.Contains($"No versions of v{_id} match version 9\n2 v{_id} apps start with that version.", output);
            var log = StandInFarm.Run($"-d 'Android Emulator' -log v{_id}").Trim().Split('\n');
            // "1.5 installed." is 14 characters long, so the last 14 characters of each line are
            // the version and the word installed.
            Assert.Equal(new[] { "1.5 installed.", "1.5 installed.", "1.0 installed." }, log.Select(l => l.Substring(l.Length - 14)));
        }

        [Fact]
        public void DevicesAreFoundByIdSerialNameOrPrefixAndRefusedOfflineOrDisabled()
        {
            var output = StandInFarm.Run("-continue -d 2f0910e5-a8b1-4728-8006-32fe7bfcf239 -detail -d 013FFC499C3F6F1E -detail -d 'pixel 4' -detail -d Pix -detail " +
                "-d 'iPhone 6' -detail -d 'Moto G' -detail -d Nope -detail -d 'Android*' -bulk -detail");

            // The same device is found by its id, by its serial in upper case, by its full name in
            // lower case and by a name prefix, so its name line appears four times.
            Assert.Equal(4, output.Split('\n').Count(l => l == "Name: Pixel 4"));
            Assert.Contains("Device 'iPhone 6' is offline.\nDevice 'Moto G' is disabled.\nDevice 'Nope' not found.", output);
            Assert.Contains("Name: Android Emulator", output);
            Assert.Contains("Name: Android Tablet", output);
            Assert.DoesNotContain("Name: Moto G", output);

            Assert.Contains("The -device (or -d) option is required for bulk operations.", StandInFarm.Run("-bulk -detail", null));
            // Without -continue, the unknown device stops the run, and the later step prints no
            // details.
            Assert.DoesNotContain("Name:", StandInFarm.Run("-d Nope -detail -d Pixel -detail", null));
        }

        [Fact]
        public void TheLogIsPrintedWholeOrFiltered()
        {
            StandInFarm.Run("-d 'Android Tablet' -reboot");
            Assert.Contains("Connected: Device connected to Gateway 1.", StandInFarm.Run("-d 'Android Tablet' -log"));
            var filtered = StandInFarm.Run("-d 'Android Tablet' -log rebooted");
            Assert.Contains("Rebooted: Device rebooted.", filtered);
            // Every line of the filtered log contains the filter word when compared without regard
            // to case.
            Assert.All(filtered.Trim().Split('\n'), l => Assert.Contains("rebooted", l, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void DevicesAreRetainedAndReleasedButNotTakenFromAnotherUser()
        {
            // -retain shows the retaining user in brackets in the -dl listing, and -release
            // removes that mark.
            Assert.Contains("Android Tablet (Nexus 7 Android 4.4.4 07a4b3c2 Enabled) [Administrator]", StandInFarm.Run("-d 'Android Tablet' -retain -dl android"));
            Assert.DoesNotContain("Tablet (Nexus 7 Android 4.4.4 07a4b3c2 Enabled) [", StandInFarm.Run("-d 'Android Tablet' -release -dl android"));

            var bulk = StandInFarm.Run("-d 'Android*' -bulk -retain -dl android");
            Assert.Contains("Android Emulator (Android SDK built for x86 Android 10 emulator-5554 Enabled) [Administrator]", bulk);
            Assert.Contains("Android Tablet (Nexus 7 Android 4.4.4 07a4b3c2 Enabled) [Administrator]", bulk);
            StandInFarm.Run("-d 'Android*' -bulk -release");

            Assert.Contains("Galaxy S9 is retained by User One.", StandInFarm.Run("-d Galaxy -retain", null));
        }

        [Fact]
        public void DevicesAreRebootedRenamedDisabledEnabledAndReset()
        {
            // The words after -renamedevice up to the next option form the new name, so the name
            // needs no quotes. The next line renames the device back for the other tests.
            Assert.Contains("Android Tablet renamed to Tab Renamed\nAvailable:\n Tab Renamed (", StandInFarm.Run("-d 'Android Tablet' -renamedevice Tab Renamed -dl renamed"));
            StandInFarm.Run("-d 'Tab Renamed' -renamedevice Android Tablet");

            Assert.Contains(" Android Tablet (Nexus 7 Android 4.4.4 07a4b3c2 Disabled)", StandInFarm.Run("-disable 'Android Tablet' -dl disable"));
            Assert.Contains(" Android Tablet (Nexus 7 Android 4.4.4 07a4b3c2 Enabled)", StandInFarm.Run("-enable 'Android Tablet' -dl enabled"));

            Assert.Contains("Device Android Tablet reset.", StandInFarm.Run("-d 'Android Tablet' -reset -uninstallall -reboot"));
            Assert.Contains("Reset: Device reset, apps uninstalled, rebooted.", StandInFarm.Run("-d 'Android Tablet' -log reset"));
        }

        [Fact]
        public void SmallOptionsDoWhatTheySay()
        {
            var touched = Path.Combine(Cli.Home, _id + ".touch");
            var output = StandInFarm.Run($"-debug -apitoken -touch {touched} -pause -timezones");

            // -apitoken prints the key first and -pause prints its prompt, both ahead of the time
            // zone list.
            Assert.StartsWith(StandInFarm.AdminApiKey + "\nPress enter to continue...\n", output);
            Assert.Contains("\nEurope/Paris\n", output);
            Assert.True(File.Exists(touched));
        }

        [Theory]
        [InlineData("-stresstest", "Done")]
        [InlineData("-concurrencytest1", "Complete")]
        public void LoadChecksRunToTheirLastLine(string option, string lastLine)
        {
            // Trimming drops trailing newlines, so EndsWith compares against the last printed
            // line.
            var output = StandInFarm.Run(option).Trim();
            Assert.EndsWith(lastLine, output);
            Assert.DoesNotContain("exception", output);
        }
    }
}
