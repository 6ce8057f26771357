using System;
using System.IO;
using System.Reflection;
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

        private static string Run(params string[] args)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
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
            Assert.Contains("1\t" + vhd, _Host.State("disks"));
            Assert.Contains("Virtual VHD file '" + vhd + "' is already attached to file system.", Run("-a", "-f", vhd));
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
            Assert.Contains("File: \\" + first.Replace('/', '\\') + "\t4 MB\n\tVolume: DATA\tDisk #1, Partition #0\t1024 KB\n\t\tMount Point: D:\\\n", list);
            Assert.Contains("File: \\" + second.Replace('/', '\\') + "\t4 MB\n\tVolume: \tDisk #2, Partition #0\t1024 KB\n", list);
        }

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
            Assert.True(output.IndexOf(message) < output.IndexOf("Usage:"));
            Assert.Contains("-f, --file", output);
            Assert.DoesNotContain("Object reference", output);
        }

        [Fact]
        public void HelpShowsTheUsageAndVersionTheVersion()
        {
            Assert.Contains("-a, --attach\tAttach the VHD file.", Run("-h"));
            Assert.Matches(@"^Version: \d+\.\d+\.\d+\.\d+", Run("-v"));
        }
    }
}
