/*
 * Defines whether a volume mount point is a drive letter or a folder.
 */
namespace Melretro.Shared.HyperVVhd
{
	public enum MountPointType
	{
		Folder,
		Drive
	}
}
