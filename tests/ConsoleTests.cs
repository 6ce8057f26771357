using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Melretro.HyperVVhd.Tests
{
    /// <summary>
    /// The console program, run through its Main as a user runs it.
    /// </summary>
    [Collection("Host")]
    public class ConsoleTests : IDisposable
    {
        private readonly Host _Host = new Host();

        public void Dispose()
        {
            _Host.Dispose();
        }

        /// <summary>
        /// Console.Out is restored in finally even when Main throws, so later output is not
        /// swallowed by this StringWriter.
        /// </summary>
        private static string Run(params string[] args)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main takes a string[], so the arguments are passed as the single element of the
                // invoke array; exceptions from Main arrive wrapped in TargetInvocationException.
                Assembly.Load("BelvoFen Hyper-V VHD Console").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void AttachAttachesOnceAndRefusesAFileThatIsNoVhd()
        {
            string vhd = _Host.Vhd("a.vhd", "NTFS");
            string text = Path.Combine(_Host.Folder, "text.vhd");
            File.WriteAllText(text, "not a disk");

            Assert.Contains("VHD file '" + vhd + "' attached successfully.", Run("-a", "-f", vhd));
            // A state line is "number\tpath", and the first attached disk gets number 1.
            Assert.Contains("1\t" + vhd, _Host.State("disks"));
            Assert.Contains("Virtual VHD file '" + vhd + "' is already attached to file system.", Run("-a", "-f", vhd));
            // A file that is not a VHD must yield no "attached" message and must leave the disks
            // file without its path.
            Assert.DoesNotContain("attached", Run("-a", "-f", text));
            Assert.DoesNotContain(text, _Host.State("disks"));
        }

        [Fact]
        public void DetachDetachesAndSaysWhenNotAttached()
        {
            string vhd = _Host.Vhd("a.vhd", "NTFS");
            Run("-a", "-f", vhd);

            Assert.Contains("Virtual VHD file '" + vhd + "' detached successfully.", Run("-d", "-f", vhd));
            Assert.Equal(string.Empty, _Host.State("disks"));
            Assert.Contains("Virtual VHD file '" + vhd + "' is not attached to file system.", Run("-d", "-f", vhd));
        }

        [Fact]
        public void ExploreAttachesAndGivesTheVolumeTheFirstFreeDriveLetter()
        {
            string vhd = _Host.Vhd("a.vhd", "NTFS");

            Run("-e", "-f", vhd);

            Assert.Contains("1\t" + vhd, _Host.State("disks"));
            Assert.Equal("D:\\\t\\\\?\\Volume{00000001-0000-0000-0000-000000000000}\\\n", _Host.State("mounts"));
        }

        [Fact]
        public void ListShowsEachFileWithItsVolumesAndMountPoints()
        {
            Assert.Contains("File system has no attached VHD files.", Run("-l"));

            string first = _Host.Vhd("a.vhd", "FAT16:DATA");
            string second = _Host.Vhd("b.vhd", "NTFS");
            Run("-e", "-f", first);
            Run("-a", "-f", second);

            string list = Run("-l");
            // The listing shows each path with a leading backslash and '/' turned into '\'; the
            // FAT16 image's label DATA appears, while the NTFS volume's label is empty.
            Assert.Contains("File: \\" + first.Replace('/', '\\') + "\t4 MB\n\tVolume: DATA\tDisk #1, Partition #0\t1024 KB\n\t\tMount Point: D:\\\n", list);
            Assert.Contains("File: \\" + second.Replace('/', '\\') + "\t4 MB\n\tVolume: \tDisk #2, Partition #0\t1024 KB\n", list);

            // Also requires ExecuteLocalNtCommand to return the whole output of a 20000-line
            // command within 30 seconds.
            var longOutput = System.Threading.Tasks.Task.Run(() => Melretro.Shared.HyperVVhd.Utility.ExecuteLocalNtCommand("seq 20000"));
            Assert.True(longOutput.Wait(30000));
            Assert.EndsWith("\n20000\n", longOutput.Result);
        }

        /// <summary>
        /// Each row gives the expected message followed by the command line; the row with no
        /// arguments expects the at-least-one group rule to fail.
        /// </summary>
        [Theory]
        [InlineData("At least one of these arguments must be used")]
        [InlineData("-f must be specified when attaching, detaching or browsing a VHD file.", "-a")]
        [InlineData("Value for argument -f is missing.", "-d", "-f")]
        [InlineData("does not exist.", "-a", "-f", "/nonexistent/disk.vhd")]
        [InlineData("Unknown argument: -x", "-x")]
        [InlineData("cannot be used together.", "-a", "-l")]
        public void AWrongCommandLineGivesAMessageThenTheUsage(string message, params string[] args)
        {
            string output = Run(args);

            Assert.Contains(message, output);
            // The message must come before the usage text, and "Object reference" must be absent,
            // ruling out a NullReferenceException message.
            Assert.True(output.IndexOf(message) < output.IndexOf("Usage:"));
            Assert.Contains("-f, --file", output);
            Assert.DoesNotContain("Object reference", output);
        }

        [Fact]
        public void RegisterWritesTheShellCommandsFromTheInstallLocation()
        {
            const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Belvofen-VHD-Explorer";
            // With no uninstall key yet, the program's message box is opened on the shared UI
            // thread, where Dialogs records its text and answers OK.
            Dialogs.OnUiThread(() =>
            {
                using (var dialogs = new Dialogs())
                {
                    Run("-r");
                    Assert.Equal(new[] { "Could not open the registry for adding shell extensions" }, dialogs.Texts);
                }
            });

            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(Uninstall))
                {
                    key.SetValue("InstallLocation", _Host.Folder);
                }

                Run("-r");

                // Each entry is "verb switches": the part before the space names the key ("VHD
                // Attach"), and the rest (" -s -a") goes into the expected command before -f "%1".
                foreach (string verb in new[] { "Attach -s -a", "Detach -s -d", "Explore -s -e" })
                {
                    using (var command = Registry.ClassesRoot.OpenSubKey(@".vhd\shell\VHD " + verb.Substring(0, verb.IndexOf(' ')) + @"\Command"))
                    {
                        Assert.Equal(@"""" + _Host.Folder + @"\BelvoFen Hyper-V VHD Console""" + verb.Substring(verb.IndexOf(' ')) + @" -f ""%1""", command.GetValue(""));
                    }
                }
            }
            finally
            {
                // Passing false means a missing key does not throw, so cleanup works however far
                // the test got.
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
                Registry.ClassesRoot.DeleteSubKeyTree(".vhd", false);
            }
        }

        [Fact]
        public void ShellSwitchWaitsForAKeyWhenItsOutputStartsTheTerminal()
        {
            string vhd = _Host.Vhd("a.vhd", "NTFS");
            string exe = Assembly.Load("BelvoFen Hyper-V VHD Console").Location;
            // The tmux socket is named after the host folder, so each run has its own server,
            // which the finally block kills.
            string socket = Path.GetFileName(_Host.Folder);
            Func<string, string> tmux = arguments =>
            {
                var process = Process.Start(new ProcessStartInfo("tmux", "-L " + socket + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            };
            // Polls up to 100 times, 200 ms apart (about 20 s), then checks once more for the
            // result.
            Func<string, bool> screenShows = text =>
            {
                for (int i = 0; i < 100 && !tmux("capture-pane -p -t t").Contains(text); i++)
                {
                    Thread.Sleep(200);
                }
                return tmux("capture-pane -p -t t").Contains(text);
            };

            try
            {
                // EXITED is echoed only after the program returns, and sleep 60 keeps the pane
                // alive so it can still be captured.
                tmux("new-session -d -s t -x 120 -y 20 \"mono '" + exe + "' -s -a -f '" + vhd + "'; echo EXITED; sleep 60\"");
                Assert.True(screenShows("hit key to exit..."));
                // Once the prompt is visible, the absence of EXITED shows the program is still
                // waiting for a key.
                Assert.DoesNotContain("EXITED", tmux("capture-pane -p -t t"));

                tmux("send-keys -t t Enter");
                Assert.True(screenShows("EXITED"));
            }
            finally
            {
                tmux("kill-server");
            }
        }

        [Fact]
        public void HelpShowsTheUsageAndVersionTheVersion()
        {
            Assert.Contains("-a, --attach\tAttach the VHD file.", Run("-h"));
            // The -v output must begin with "Version: " followed by four dot-separated numbers.
            Assert.Matches(@"^Version: \d+\.\d+\.\d+\.\d+", Run("-v"));
        }
    }
}
