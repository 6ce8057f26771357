/*
 * Creates a fresh temporary folder for each instance, publishes it through the process-wide
 * VHD_HOST_DIR variable, builds fixed VHD images inside it and reads back the state files found
 * there. Because the variable belongs to the whole process, the most recently created Host decides
 * where it points. Dispose deletes the folder and everything in it.
 */
using System;
using System.IO;
using System.Text;

namespace Melretro.HyperVVhd.Tests
{
    /// <summary>
    /// A fresh host stand-in state folder and fixed VHD files made for a test.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public Host()
        {
            Folder = Path.Combine(Path.GetTempPath(), "vhd-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("VHD_HOST_DIR", Folder);
        }

        public string Folder { get; private set; }

        public string State(string name)
        {
            string file = Path.Combine(Folder, name);
            // A missing state file reads as empty, so tests can compare against string.Empty
            // before anything is written.
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        /// <summary>A 4 MB fixed VHD: MBR, one partition per file system given (1 MB each), footer.</summary>
        public string Vhd(string name, params string[] fileSystems)
        {
            const int size = 4 * 1024 * 1024;
            var data = new byte[size + 512];
            for (int i = 0; i < fileSystems.Length; i++)
            {
                // Partition i gets the MBR entry at 446 + 16 * i and starts at sector 2048 * (i +
                // 1), running for 2048 sectors, so the first starts at 1 MB and the second at 2
                // MB.
                int entry = 446 + 16 * i, lba = 2048 * (i + 1), boot = lba * 512;
                data[entry + 4] = 0x07;
                BitConverter.GetBytes(lba).CopyTo(data, entry + 8);
                BitConverter.GetBytes(2048).CopyTo(data, entry + 12);
                // An entry other than NTFS must carry a label after a colon, as in FAT16:DATA, or
                // parts[1] does not exist.
                string[] parts = fileSystems[i].Split(':');
                if (parts[0] == "NTFS")
                {
                    Put(data, boot + 3, "NTFS    ");
                }
                else
                {
                    Put(data, boot + 54, parts[0].PadRight(8));
                    Put(data, boot + 43, parts[1].PadRight(11));
                }
            }

            // The 512 bytes after the data form the footer: the cookie, then the 4 MB size written
            // big-endian at footer offset 48.
            Put(data, size, "conectix");
            for (int i = 0; i < 8; i++)
            {
                data[size + 48 + i] = (byte)((long)size >> (56 - 8 * i));
            }

            string file = Path.Combine(Folder, name);
            File.WriteAllBytes(file, data);
            return file;
        }

        private static void Put(byte[] data, int offset, string text)
        {
            Encoding.ASCII.GetBytes(text).CopyTo(data, offset);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
