/*
 * Declares the managed signatures of the virtdisk.dll functions that open, attach, detach and
 * locate VHD files, and of the kernel32 calls that close handles, resolve DOS device names and add
 * or remove volume mount points. The virtdisk functions report failure through their integer
 * return value, which VirtualDisk turns into exceptions. The kernel32 ones return a flag and set
 * the thread's last error instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Melretro.Shared.HyperVVhd
{
	/// <summary>
	/// P/Invoke declarations of the virtual disk API (virtdisk.dll) and the kernel32 calls.
	/// </summary>
	static class NativeMethods
	{
		public const int VIRTUAL_STORAGE_TYPE_DEVICE_VHD = 2;
		public static readonly Guid VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT = new Guid( "EC984AEC-A0F9-47e9-901F-71415A66345B" );
		/// <summary>
		/// Access mask asking for every virtual-disk right; VirtualDisk passes it when opening a
		/// file so that attach and detach are both allowed on the same handle.
		/// </summary>
		public const int VIRTUAL_DISK_ACCESS_ALL = 0x003f0000;
		public const int OPEN_VIRTUAL_DISK_RW_DEPTH_DEFAULT = 1;
		/// <summary>
		/// These attach flags are single bits and are combined with OR; permanent lifetime keeps
		/// the disk attached after its handle is closed, which is what lets Dispose close the
		/// handle without detaching.
		/// </summary>
		public const int ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER = 0x00000002;
		public const int ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME = 0x00000004;

		/// <summary>
		/// Sequential layout keeps the fields in declared order so they line up with the native
		/// structure when passed by ref.
		/// </summary>
		[StructLayout( LayoutKind.Sequential )]
		public struct VIRTUAL_STORAGE_TYPE
		{
			public int DeviceId;
			public Guid VendorId;
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct OPEN_VIRTUAL_DISK_PARAMETERS
		{
			public int Version;
			public int RWDepth;
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct ATTACH_VIRTUAL_DISK_PARAMETERS
		{
			public int Version;
			public int Reserved;
		}

		/// <summary>
		/// The virtdisk functions return the error code itself (0 on success), so SetLastError is
		/// not needed here and callers test the returned int.
		/// </summary>
		[DllImport( "virtdisk.dll", CharSet = CharSet.Unicode )]
		public static extern int OpenVirtualDisk( ref VIRTUAL_STORAGE_TYPE virtualStorageType, string path, int virtualDiskAccessMask, int flags, ref OPEN_VIRTUAL_DISK_PARAMETERS parameters, out IntPtr handle );

		[DllImport( "virtdisk.dll", CharSet = CharSet.Unicode )]
		public static extern int AttachVirtualDisk( IntPtr virtualDiskHandle, IntPtr securityDescriptor, int flags, int providerSpecificFlags, ref ATTACH_VIRTUAL_DISK_PARAMETERS parameters, IntPtr overlapped );

		[DllImport( "virtdisk.dll", CharSet = CharSet.Unicode )]
		public static extern int DetachVirtualDisk( IntPtr virtualDiskHandle, int flags, int providerSpecificFlags );

		/// <summary>
		/// The size is in bytes and is updated by the call, while the StringBuilder capacity counts
		/// UTF-16 characters, two bytes each.
		/// </summary>
		[DllImport( "virtdisk.dll", CharSet = CharSet.Unicode )]
		public static extern int GetVirtualDiskPhysicalPath( IntPtr virtualDiskHandle, ref int diskPathSizeInBytes, StringBuilder diskPath );

		/// <summary>
		/// On false, the reason is available through Marshal.GetLastWin32Error because SetLastError
		/// is set.
		/// </summary>
		[DllImport( "kernel32.dll", SetLastError = true )]
		[return: MarshalAs( UnmanagedType.Bool )]
		public static extern bool CloseHandle( IntPtr handle );

		[DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
		public static extern uint QueryDosDeviceW( string deviceName, [Out] char[] targetPath, uint max );

		[DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
		[return: MarshalAs( UnmanagedType.Bool )]
		public static extern bool SetVolumeMountPoint( string volumeMountPoint, string volumeName );

		[DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
		[return: MarshalAs( UnmanagedType.Bool )]
		public static extern bool DeleteVolumeMountPoint( string volumeMountPoint );
	}
}
