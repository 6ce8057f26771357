// Stand-in for the WMI classes of System.Management that the shared library calls. It answers
// the library's WQL from the host stand-in's state folder ($VHD_HOST_DIR, default /tmp/vhd-host:
// the files "disks" and "mounts") and from the attached fixed VHD files themselves.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path and options are ignored here, while System.Management's ManagementScope keeps
        /// them to connect to that WMI namespace.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(params object[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                _Properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
        }

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here, where System.Management
            // throws ManagementException.
            get { return _Properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _Objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _Objects = objects.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _Objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _Query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _Query = query;
        }

        public ManagementObjectCollection Get()
        {
            // No WMI query is made: the answer comes from the host state files through
            // Host.Answer.
            return new ManagementObjectCollection(Host.Answer(_Query.QueryString));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The host stand-in's disks, volumes and mount points.</summary>
    internal static class Host
    {
        private const string Volume = @"\\?\Volume{{{0:x8}-{1:x4}-0000-0000-000000000000}}\";

        /// <summary>
        /// Only five WQL forms are recognised, matched as whole strings ignoring case, and the
        /// quoted ID is unescaped in all but the partition query; any other query throws
        /// NotSupportedException, where WMI accepts any valid WQL.
        /// </summary>
        internal static IEnumerable<ManagementObject> Answer(string wql)
        {
            Match m;
            if ((m = Regex.Match(wql, @"^select Size from Win32_DiskDrive where DeviceID = '(.*)'$", RegexOptions.IgnoreCase)).Success)
            {
                return Disks().Where(d => Same(d.Key, Unescape(m.Groups[1].Value)))
                    .Select(d => new ManagementObject("Size", ReadBigEndian(Footer(d.Value), 48)));
            }

            if ((m = Regex.Match(wql, @"^ASSOCIATORS OF \{Win32_DiskDrive.DeviceID='(.*)'\} WHERE AssocClass = Win32_DiskDriveToDiskPartition$", RegexOptions.IgnoreCase)).Success)
            {
                return Partitions().Where(p => Same(p.Disk, m.Groups[1].Value)).Select(p => new ManagementObject(
                    "DeviceId", p.Name, "Name", p.Name, "Size", p.Sectors * 512)).ToList();
            }

            if ((m = Regex.Match(wql, @"^select \* from Win32_Volume( where DeviceId = '(.*)')?$", RegexOptions.IgnoreCase)).Success)
            {
                return Partitions().Where(p => !m.Groups[1].Success || Same(p.Volume, Unescape(m.Groups[2].Value))).Select(p => new ManagementObject(
                    "DeviceId", p.Volume, "Label", p.Label, "FileSystem", p.FileSystem)).ToList();
            }

            if ((m = Regex.Match(wql, "^ASSOCIATORS OF \\{Win32_Volume.DeviceID=\"(.*)\"\\} WHERE AssocClass = Win32_MountPoint$", RegexOptions.IgnoreCase)).Success)
            {
                return Mounts().Where(p => Same(p.Value, Unescape(m.Groups[1].Value))).Select(p => IsDriveLetter(p.Key)
                    ? new ManagementObject("Name", p.Key, "FileType", "Local Disk")
                    : new ManagementObject("Name", p.Key.TrimEnd('\\'), "FileType", "File Folder")).ToList();
            }

            if (Regex.IsMatch(wql, "^select Name from Win32_LogicalDisk$", RegexOptions.IgnoreCase))
            {
                // The logical disks always start with C: followed by the drive-letter mount points
                // only, so a machine's other drives never appear.
                return new[] { "C:" }.Concat(Mounts().Select(p => p.Key).Where(IsDriveLetter).Select(n => n.Substring(0, 2)))
                    .Select(n => new ManagementObject("Name", n)).ToList();
            }

            throw new NotSupportedException("The host stand-in does not answer this query: " + wql);
        }

        private class Partition
        {
            public string Disk, Name, Volume, Label, FileSystem;
            public long Sectors;
        }

        private static string StateFile(string name)
        {
            string folder = Environment.GetEnvironmentVariable("VHD_HOST_DIR");
            folder = string.IsNullOrEmpty(folder) ? "/tmp/vhd-host" : folder;
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        private static IEnumerable<string[]> Lines(string name)
        {
            string file = StateFile(name);
            return File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split('\t')).Where(l => l.Length == 2).ToList() : new List<string[]>();
        }

        /// <summary>Physical drive path and file of each attached disk.</summary>
        private static IEnumerable<KeyValuePair<string, string>> Disks()
        {
            return Lines("disks").Select(l => new KeyValuePair<string, string>(@"\\.\PHYSICALDRIVE" + l[0], l[1]));
        }

        /// <summary>Mount point name and volume of each mount point.</summary>
        private static IEnumerable<KeyValuePair<string, string>> Mounts()
        {
            return Lines("mounts").Select(l => new KeyValuePair<string, string>(l[0], l[1]));
        }

        private static IEnumerable<Partition> Partitions()
        {
            foreach (var disk in Disks())
            {
                int number = int.Parse(disk.Key.Substring(17));
                byte[] mbr = Read(disk.Value, 0, 512);
                int index = 0;
                for (int entry = 446; entry < 510; entry += 16)
                {
                    if (mbr[entry + 4] == 0)
                    {
                        continue;
                    }

                    long first = BitConverter.ToUInt32(mbr, entry + 8);
                    byte[] boot = Read(disk.Value, first * 512, 512);
                    string fileSystem = "RAW", label = null;
                    if (Text(boot, 3, 8) == "NTFS    ")
                    {
                        fileSystem = "NTFS";
                    }
                    else if (Text(boot, 82, 8) == "FAT32   ")
                    {
                        fileSystem = "FAT32";
                        label = Text(boot, 71, 11).Trim();
                    }
                    else if (Text(boot, 54, 8) == "FAT12   " || Text(boot, 54, 8) == "FAT16   ")
                    {
                        fileSystem = "FAT";
                        label = Text(boot, 43, 11).Trim();
                    }

                    yield return new Partition
                    {
                        Disk = disk.Key,
                        Name = string.Format("Disk #{0}, Partition #{1}", number, index),
                        Volume = string.Format(Volume, number, index),
                        Label = string.IsNullOrEmpty(label) || label == "NO NAME" ? null : label,
                        FileSystem = fileSystem,
                        Sectors = BitConverter.ToUInt32(mbr, entry + 12)
                    };
                    index++;
                }
            }
        }

        private static byte[] Footer(string file)
        {
            return Read(file, new FileInfo(file).Length - 512, 512);
        }

        private static byte[] Read(string file, long offset, int count)
        {
            var buffer = new byte[count];
            using (var stream = File.OpenRead(file))
            {
                stream.Position = offset;
                stream.Read(buffer, 0, count);
            }
            return buffer;
        }

        private static ulong ReadBigEndian(byte[] bytes, int offset)
        {
            return bytes.Skip(offset).Take(8).Aggregate(0UL, (value, b) => (value << 8) | b);
        }

        private static string Text(byte[] bytes, int offset, int count)
        {
            return Encoding.ASCII.GetString(bytes, offset, count);
        }

        private static string Unescape(string key)
        {
            return key.Replace(@"\\", @"\");
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDriveLetter(string name)
        {
            return Regex.IsMatch(name, @"^[A-Za-z]:\\$");
        }
    }
}
