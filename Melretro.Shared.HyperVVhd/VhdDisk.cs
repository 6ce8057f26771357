using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace Melretro.Shared.HyperVVhd
{
    /// <summary>
    /// Represents a Virtual VHD file.
    /// </summary>
    public class VhdDisk
    {
        /// <summary>
        /// Virtual VHD file name.
        /// </summary>
        public string FileName
        {
            get;
            internal set;
        }

        /// <summary>
        /// Size of the Virtual VHD file in bytes.
        /// </summary>
        public double Size
        {
            get;
            internal set;
        }

        /// <summary>
        /// A more user friendly size representation of Size property.
        /// </summary>
        public string SizeFormatted
        {
            get
            {
                return Utility.FormatBytes(Size);
            }
        }

        /// <summary>
        /// OS mounted path of this Virtual VHD file.
        /// </summary>
        public string AttachedPath
        {
            get;
            internal set;
        }

        /// <summary>
        /// Collection of VhdVolumes.
        /// </summary>
        private Dictionary<string, VhdVolume> _VhdVolumes = null;
        /// <summary>
        /// Get volumes on this VHD file.
        /// </summary>
        public IEnumerable<VhdVolume> VhdVolumes
        {
            get
            {
                if (_VhdVolumes == null)
                {
                    _VhdVolumes = new Dictionary<string, VhdVolume>(StringComparer.CurrentCultureIgnoreCase);

                    // Get partitions related to the DiskDrive.
                    using (var partitions = Utility.ExecuteWql(string.Format(System.Globalization.CultureInfo.CurrentCulture, "ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", this.AttachedPath)))
                    {
                        // Pulls the first two digit runs out of a partition id of the form "Disk
                        // #0, Partition #1".
                        Regex regex = new Regex(@"^\D*(?<Disk>\d*)\D*(?<Partition>\d*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                        foreach (ManagementObject partition in partitions)
                        {
                            //Disk  #0, Partition #1
                            // Match the 'Disk  #(number)' part of the string
                            // Match the 'Partition #(number)' part of the string
                            string deviceId = partition["DeviceId"].ToString();

                            var match = regex.Match(deviceId);

                            int diskIndex = int.Parse(match.Groups["Disk"].Value, System.Globalization.CultureInfo.CurrentCulture);
                            // WMI partition numbers start at 0 while the Harddisk{n}Partition{m}
                            // device name starts at 1, so WMI partition 0 maps to Partition1.
                            int partitionIndex = int.Parse(match.Groups["Partition"].Value, System.Globalization.CultureInfo.CurrentCulture) + 1;

                            // The DOS device target is used as the key joining this partition to
                            // its Win32_Volume entry.
                            string dosVolumeDeviceName = VirtualDiskUtility.QueryDosDevice(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Harddisk{0}Partition{1}", diskIndex, partitionIndex));

                            // Reason that we are doing a while wait here is because a few milliseconds(min) can take for the system to get ready for
                            // the mounted volume.
                            bool hasVolume;
                            DateTime deadline = DateTime.Now.AddSeconds(5);
                            while ((hasVolume = VhdInfo.VolumeDeviceNames.ContainsKey(dosVolumeDeviceName)) == false && DateTime.Now < deadline)
                            {
                                Thread.Sleep(0);
                            }

                            // A partition that never gets a volume, such as an unformatted one, is
                            // given up after five seconds and is not listed.
                            if (!hasVolume)
                            {
                                continue;
                            }

                            using (var volumes = Utility.ExecuteWql(string.Format(System.Globalization.CultureInfo.CurrentCulture, "select * from Win32_Volume where DeviceId = '{0}'", VhdInfo.VolumeDeviceNames[dosVolumeDeviceName].Replace("\\", "\\\\"))))
                            {
                                foreach (ManagementObject volume in volumes)
                                {
                                    // Only the first matching volume is kept; Add throws if the
                                    // same volume device id is seen twice.
                                    _VhdVolumes.Add(VhdInfo.VolumeDeviceNames[dosVolumeDeviceName], new VhdVolume()
                                    {
                                        DeviceName = dosVolumeDeviceName,
                                        PartitionName = partition["Name"].ToString(),
                                        PartitionDeviceId = deviceId,

                                        Size = double.Parse(partition["Size"].ToString(), System.Globalization.CultureInfo.CurrentCulture),
                                        VolumeDeviceId = VhdInfo.VolumeDeviceNames[dosVolumeDeviceName],
                                        VolumeLabel = (volume["Label"] ?? string.Empty).ToString(),
                                        FileSystem = volume["FileSystem"].ToString()
                                    }
                                       );
                                    break;
                                }
                            }
                        }
                    }
                }
                // The volumes are queried once and cached; later changes on the disk are not seen
                // by this instance.
                return _VhdVolumes.Values;
            }
        }

        /// <summary>
        /// Get VhdVolume with the given volumeDeviceId.
        /// </summary>
        /// <param name="volumeDeviceId">Device id of the volume relative to OS.</param>
        /// <returns>VhdVolume with the given volumeDeviceId.</returns>
        public VhdVolume VhdVolume(string volumeDeviceId)
        {
            // Throws KeyNotFoundException for an unknown id, and NullReferenceException if
            // VhdVolumes has never been read.
            return _VhdVolumes[volumeDeviceId];
        }

        /// <summary>
        /// Detach event with respect to a instance of VhdDisk.
        /// </summary>
        internal event EventHandler<EventArgs> Detached;
        /// <summary>
        /// Detach current instance of VhdDisk.
        /// </summary>
        public void Detach()
        {
            // Detached is raised only after the detach has succeeded; a failure goes to the caller.
            VirtualDiskUtility.Detach(this.FileName);
            if (Detached != null)
            {
                Detached(this, new EventArgs());
            }
        }
    }
}
