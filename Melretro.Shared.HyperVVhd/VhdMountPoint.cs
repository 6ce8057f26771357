using System;

namespace Melretro.Shared.HyperVVhd
{
    /// <summary>
    /// Represents a mount point.
    /// </summary>
    public class VhdMountPoint
    {
        public MountPointType MountPointType
        {
            get;
            set;
        }

        public string MountPointDeviceId
        {
            get;
            set;
        }

        /// <summary>
        /// Name of the mount point.
        /// </summary>
        public string MountPointName
        {
            get;
            set;
        }

        /// <summary>
        /// Delete event with respect to a instance of VhdMountPoint.
        /// </summary>
        internal event EventHandler<EventArgs> Deleted;
        /// <summary>
        /// Delete current instance of VhdMountPoint.
        /// </summary>
        public void Delete()
        {
            // The Deleted event is raised only if DeleteMountPoint returns without throwing.
            VirtualDiskUtility.DeleteMountPoint(this.MountPointName);
            if (Deleted != null)
            {
                Deleted(this, new EventArgs());
            }
        }
    }
}
