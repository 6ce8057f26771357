/*
 * Describes one volume of a virtual disk and manages its mount points. The mount points are read
 * lazily through a WMI query on the volume's device ID and kept in a dictionary. VhdMountPoints,
 * IsDriveLetterMounted and the VhdMountPoint lookup all fill that cache on first use.
 * AddMountPoint checks the request, hands it to VirtualDiskUtility with VolumeDeviceId, then drops
 * the cache so the next read queries WMI again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace Melretro.Shared.HyperVVhd
{
	public class VhdVolume
	{
		/// <summary>
		/// Null means not loaded yet; keys are upper-cased mount point names compared
		/// case-insensitively.
		/// </summary>
		private Dictionary<string, VhdMountPoint> _VhdMountPoints;

		public string VolumeLabel { get; internal set; }
		public string VolumeDeviceId { get; internal set; }
		public string DeviceName { get; internal set; }
		public string PartitionName { get; internal set; }
		public string PartitionDeviceId { get; internal set; }
		public double Size { get; internal set; }
		public string SizeFormatted { get { return Utility.FormatBytes( Size ); } }
		public string FileSystem { get; internal set; }

		public IEnumerable<VhdMountPoint> VhdMountPoints
		{
			get 
			{
				if( _VhdMountPoints == null )
				{
					PopulateMountPoints();
				}

				return _VhdMountPoints.Values; 
			}
		}

		/// <summary>
		/// Reading this fills the mount point cache if needed; it is true as soon as one point has
		/// type Drive and false for a volume with no mount points.
		/// </summary>
		public Boolean IsDriveLetterMounted
		{
			get 
			{
				foreach (VhdMountPoint point in VhdMountPoints)
				{
					if (point.MountPointType == MountPointType.Drive)
					{
						return true;
					}
				}

				return false;
			}
		}

		public VhdMountPoint VhdMountPoint( string mountPointDeviceId )
		{
			if (string.IsNullOrEmpty(mountPointDeviceId))
			{
				throw new ArgumentException("Please specify a valid mount point device ID.", "mountPointDeviceId");
			}

			if (_VhdMountPoints == null)
			{
				PopulateMountPoints();
			}

			// An ID not in the cache makes the dictionary indexer throw KeyNotFoundException; the
			// lookup ignores case.
			return _VhdMountPoints[mountPointDeviceId];
		}

		public void AddMountPoint( VhdMountPoint mountPoint )
		{
			if( mountPoint == null )
			{
				throw new ArgumentNullException( "mountPoint" );
			}

			if (mountPoint.MountPointType == MountPointType.Drive && string.IsNullOrEmpty(mountPoint.MountPointName))
			{
				throw new ArgumentException("You must provide a valid drive letter.", "MountPointName");
			}

			if (mountPoint.MountPointType == MountPointType.Folder)
			{
				if (string.IsNullOrEmpty(mountPoint.MountPointName))
				{
					throw new ArgumentException("You must provide a path as your drive path.", "MountPointName");
				}

				// The provided mount point name must exist
				if (!System.IO.Directory.Exists(mountPoint.MountPointName))
				{
					throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "The system cannot find the path ({0}) specified.", mountPoint.MountPointName), "MountPointName");
				}

				// The provided mount point name must be empty
				string[] files = System.IO.Directory.GetFileSystemEntries(mountPoint.MountPointName);
				if (0 != files.Length)
				{
					throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "The directory ({0}) is not empty.", mountPoint.MountPointName), "MountPointName");
				}
			}

			// For a Drive only a non-empty name was checked; a native failure surfaces as a
			// Win32Exception before the cache is cleared, so the old cache stays in place.
			VirtualDiskUtility.AddMountPoint( mountPoint.MountPointName, this.VolumeDeviceId );

			// Refresh the cache
			_VhdMountPoints = null;
		}

		private void PopulateMountPoints()
		{
			_VhdMountPoints = new Dictionary<string, VhdMountPoint>(StringComparer.CurrentCultureIgnoreCase);

			// Backslashes in the device ID are doubled because WQL string literals treat a
			// backslash as an escape character.
			using (ManagementObjectCollection managementObjects = Utility.ExecuteWql( string.Format(CultureInfo.CurrentCulture, "ASSOCIATORS OF {{Win32_Volume.DeviceID=\"{0}\"}} WHERE AssocClass = Win32_MountPoint", this.VolumeDeviceId.Replace("\\", "\\\\"))))
			{
				foreach (ManagementObject managementObject in managementObjects)
				{
					string mountPointDeviceId = managementObject["Name"].ToString().ToUpper(CultureInfo.CurrentCulture);
					// Name serves as both key and display name; a FileType of Local Disk, in any
					// case, marks a drive letter and anything else a folder.
					VhdMountPoint volumeMountPoint = new VhdMountPoint
						{
							MountPointDeviceId = mountPointDeviceId,
							MountPointName = mountPointDeviceId,
							MountPointType = (string.Compare(managementObject["FileType"].ToString(), "Local Disk", true, CultureInfo.CurrentCulture) == 0) ? MountPointType.Drive : MountPointType.Folder
						};

					// A deleted mount point removes itself from this cache, so later reads no
					// longer list it. A cache that AddMountPoint has cleared is read afresh anyway.
					volumeMountPoint.Deleted += (sender, e ) =>
						{
							_VhdMountPoints?.Remove(((VhdMountPoint) sender).MountPointDeviceId);
						};

					_VhdMountPoints.Add(mountPointDeviceId, volumeMountPoint);
				}
			}
		}
	}
}
