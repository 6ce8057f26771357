using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Permissions;
using System.Management;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Security;

namespace Melretro.Shared.HyperVVhd
{
    /// <summary>
    /// Holds VhdDisk's in the system.
    /// </summary>
    public class VhdInfo
    {
        /// <summary>
        /// Collection of VhdDisks.
        /// </summary>
        private Dictionary<string, VhdDisk> _VhdDisks = new Dictionary<string, VhdDisk>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Creates a new instance of VhdInfo.
        /// </summary>
        public VhdInfo()
        {
            Initialize();
        }

        /// <summary>
        /// Attached VHD files in the system.
        /// </summary>
        public IEnumerable<VhdDisk> VhdDisks
        {
            get
            {
                return _VhdDisks.Values;
            }
        }

        /// <summary>
        /// Obtains device name of the corresponding volume.
        /// </summary>
        internal static Dictionary<string, string> VolumeDeviceNames
        {
            get
            {
                Dictionary<string, string> dosvols = new Dictionary<string, string>();
                // Rebuilt on every access by querying all volumes, so callers polling this in a
                // loop see newly mounted volumes.
                using (var volumes = Utility.ExecuteWql("select * from Win32_Volume"))
                {
                    foreach (ManagementObject volume in volumes)
                    {
                        // DeviceId for the volume will return a string similar to \\\\?\\Volume{cd4e20c8-0000-0000-0000-100000000000}\\
                        // we need to strip off the \\\\?\\ at the beginning and the tail end \ from the string to be able to 
                        // obtain the right device name, e.g. \\\\?\\Volume{cd4e20c8-0000-0000-0000-100000000000} => Volume{cd4e20c8-0000-0000-0000-100000000000}
                        // See MSDN for more information.
                        string deviceId = volume["DeviceId"].ToString();
                        // For example \\?\Volume{id}\ becomes Volume{id} before the DOS device
                        // lookup; Add throws if two volumes map to the same device name.
                        string dosDevice = VirtualDiskUtility.QueryDosDevice(deviceId.Remove(deviceId.Length - 1).Replace(@"\\?\", string.Empty));
                        dosvols.Add(dosDevice, deviceId);
                    }
                }
                return dosvols;
            }
        }

        /// <summary>
        /// Whether the current OS supports attaching virtual VHD files.
        /// </summary>
        public static bool IsOSSupported
        {
            get
            {
                OperatingSystem systemOS = Environment.OSVersion;
                bool isServer2008 = true;
                // On major version 6.0 support depends on the native virtual disk library loading;
                // only DllNotFoundException marks it unsupported, other failures are ignored.
                if(systemOS.Version.Major == 6 && systemOS.Version.Minor == 0)
                {
                    try
                    {
                        VirtualDiskUtility.GetAttachedPath(Assembly.GetExecutingAssembly().Location);
                    }
                    catch(DllNotFoundException)
                    {
                        isServer2008 = false;
                    }
                    catch(Exception)
                    {

                    }
                }
                if (systemOS.Version.Major < 6)
                {
                    return false;
                }
                // Version 6.0 uses the probe result; 6.1 and later are always supported.
                if (systemOS.Version.Major == 6 && systemOS.Version.Minor < 1)
                {
                    return isServer2008;
                } 
 
                return true;
            }
        }

        /// <summary>
        /// Get VhdDisk with the give fileName.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>VhdDisk with the give fileName.</returns>
        public VhdDisk VhdDisk(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Please specify a valid virtual VHD file name.", "fileName");
            }

            // Obtain this directly from our collection instead going through its structure to save time.
            return _VhdDisks[fileName];
        }

        /// <summary>
        /// Attach a virtual VHD file by its name.
        /// </summary>
        /// <param name="fileName">Virtual VHD file name.</param>
        /// <returns>
        /// Returns a VhdDisk if the attachment succeeds. 
        /// Note: Currently OS does not return any error, even if the attach fails. He we try to see if attach actually succeed by probing the OS with WQL.
        /// </returns>
        public VhdDisk AttachVhdFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Please specify a valid virtual VHD file name.", "fileName");
            }

            if (File.Exists(fileName) == false)
            {
                throw new FileNotFoundException();
            }

            // Check if the given file is already attached.
            foreach (var vhd in VhdDisks)
            {
                // An already attached file throws instead of being attached again, comparing names
                // without regard to case.
                if (string.Compare(vhd.FileName, fileName, true, System.Globalization.CultureInfo.CurrentCulture) == 0)
                {
                    //throw exception to display message about being attached
                    throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Virtual VHD file '{0}' is already attached to file system.", fileName));
                }
            }

            // Attach this virtual file.
            VirtualDiskUtility.Attach(fileName);

            VhdDisk vhdDisk = null;

            // Get information about the attached virtual VHD.
            if ((vhdDisk = GetAttachedVhdInformation(fileName)) != null)
            {
                // Intercept disk detach event for internal house keeping.
                vhdDisk.Detached += new EventHandler<EventArgs>(VhdDiskDetached);
                // Add this VhdDisk to our collection.
                _VhdDisks[fileName] = vhdDisk;
            }
            return vhdDisk;
        }

        /// <summary>
        /// Attach a virtual VHD file by its name.
        /// Note : Mounts the dirve but does not create mount points.
        /// </summary>
        /// <param name="fileName">Virtual VHD file name.</param>
        public static void AttachVhdFileOnly(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Please specify a valid virtual VHD file name.", "fileName");
            }

            if (File.Exists(fileName) == false)
            {
                throw new FileNotFoundException();
            }

            // Attach this virtual file.
            VirtualDiskUtility.Attach(fileName);

        }

        /// <summary>
        /// Detaches a virtual VHD file by its name.
        /// </summary>
        /// <param name="fileName">Virtual VHD file name.</param>
        public static void DetachVhdFileOnly(string fileName)
        {
            // Detach this virtual file.
            VirtualDiskUtility.Detach(fileName);
        }

        /// <summary>
        /// Get a collection of available drive letters
        /// </summary>
        /// <returns>
        /// Available drive letters.
        /// </returns>
        public static IEnumerable<string> GetAvailableDriveLetters()
        {
            return GetAvailableDriveLetters(null);
        }

        /// <summary>
        /// Get a collection of available drive letters
        /// </summary>
        /// <param name="driveLetterToBeIncluded">Drive letter already in use that should be available to be used.</param>
        /// <returns>
        /// Available drive letters.
        /// </returns>
        public static IEnumerable<string> GetAvailableDriveLetters(string driveLetterToBeIncluded)
        {
            List<string> driveLetters = new List<string>();

            foreach (char driveLetter in "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray())
            {
                // Builds "A:" to "Z:" in the same form that Win32_LogicalDisk reports as Name.
                driveLetters.Add(driveLetter.ToString() + ":");
            }

            string usedDriveLetter;

            // Query for used/in-use drive letters in the system.
            using (var logicalDrives = Utility.ExecuteWql("select Name from Win32_LogicalDisk"))
            {
                foreach (ManagementObject logicalDrive in logicalDrives)
                {
                    usedDriveLetter = logicalDrive["Name"].ToString();

                    // A letter in use is kept only when it appears inside driveLetterToBeIncluded;
                    // null or empty removes every used letter.
                    if (string.IsNullOrEmpty(driveLetterToBeIncluded) || driveLetterToBeIncluded.IndexOf(usedDriveLetter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    {
                        driveLetters.Remove(usedDriveLetter);
                    }
                }
            }
            return driveLetters;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
            if (IsOSSupported == false)
            {
                throw new InvalidOperationException("The functionality that this library provides is not supported on the current OS.");
            }

            // The diskpart script is copied from an embedded resource to a temporary file, which
            // is deleted when the collection is disposed.
            using (TempFileCollection tempFiles = new TempFileCollection())
            {
                string tempDiskpartFile = Path.GetRandomFileName();
                tempDiskpartFile = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    @"{0}\{1}",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Path.ChangeExtension(tempDiskpartFile, ".txt"));

                tempFiles.AddFile(tempDiskpartFile, false);

                using (StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Melretro.Shared.HyperVVhd.ListVHD.txt")))
                {
                    File.WriteAllText(tempDiskpartFile, streamReader.ReadToEnd(), System.Text.Encoding.ASCII);
                }

                string diskpartOutput = Utility.ExecuteLocalNtCommand(string.Format(System.Globalization.CultureInfo.CurrentCulture, "diskpart /s \"{0}\"", tempDiskpartFile));

                // Takes every line after the "----" header row whose path starts with a drive
                // letter or a UNC prefix as an attached file name.
                Regex regexGetFiles = new Regex(@"^(.*\n)*?.+?\s\-{4}\r\n(.*?(?<FileName>(\s.:\\.*?|\s\\\\.*?))\r\n)+$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                foreach (Capture captureFile in regexGetFiles.Match(diskpartOutput).Groups["FileName"].Captures)
                {
                    string fileName = captureFile.Value.Trim();

                    // An attached file whose details cannot be read is skipped rather than
                    // aborting the whole listing.
                    try
                    {
                        VhdDisk vhdDisk;
                        if ((vhdDisk = GetAttachedVhdInformation(fileName)) != null)
                        {
                            // Intercept disk detach event for internal house keeping.
                            vhdDisk.Detached += new EventHandler<EventArgs>(VhdDiskDetached);
                            _VhdDisks[fileName] = vhdDisk;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Get information about the attached virtual VHD file.
        /// </summary>
        /// <param name="fileName">The attached virtual VHD file.</param>
        /// <returns>An instance of VhdDisk or null if it cannot find it.</returns>
        private static VhdDisk GetAttachedVhdInformation(string fileName)
        {
            // Get the attached path of the virtual VHD file.
            string attachedPath = VirtualDiskUtility.GetAttachedPath(fileName);

            // Backslashes are doubled because WQL string literals treat the backslash as an escape
            // character.
            using (var diskDrives = Utility.ExecuteWql(string.Format(System.Globalization.CultureInfo.CurrentCulture, "select Size from Win32_DiskDrive where DeviceID = '{0}'", attachedPath.Replace("\\", "\\\\"))))
            {
                // Returns on the first matching drive; no match means the attach is not yet
                // visible and null is returned.
                foreach (ManagementObject diskDrive in diskDrives)
                {
                    return new VhdDisk()
                    {
                        AttachedPath = attachedPath,
                        FileName = fileName,
                        Size = double.Parse(diskDrive["Size"].ToString(), System.Globalization.CultureInfo.CurrentCulture)
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Performs housekeeping.
        /// </summary>
        /// <param name="sender">Ignored parameter.</param>
        /// <param name="e">Ignored parameter.</param>
        private void VhdDiskDetached(object sender, EventArgs e)
        {
            // Remove the virtual VHD file from the collection.
            _VhdDisks.Remove(((VhdDisk)sender).FileName);
        }
    }
}
