/*
 * Wraps a handle to one VHD file: the constructor opens it with full access, Attach, Detach and
 * GetAttachedPath act on that handle, and Dispose closes it. Every native result goes through
 * Check, so any nonzero code becomes a Win32Exception carrying that code.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace Melretro.Shared.HyperVVhd
{
	/// <summary>
	/// An opened VHD file. Native failures are reported as Win32Exception, except detaching a disk
	/// that is not attached, which is a NotSupportedException.
	/// </summary>
	class VirtualDisk : IDisposable
	{
		private const int ERROR_NOT_READY = 21;

		private IntPtr _Handle;

		public VirtualDisk( string fileName )
		{
			var storageType = new NativeMethods.VIRTUAL_STORAGE_TYPE
				{
					DeviceId = NativeMethods.VIRTUAL_STORAGE_TYPE_DEVICE_VHD,
					VendorId = NativeMethods.VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT
				};
			var parameters = new NativeMethods.OPEN_VIRTUAL_DISK_PARAMETERS { Version = 1, RWDepth = NativeMethods.OPEN_VIRTUAL_DISK_RW_DEPTH_DEFAULT };

			// If opening fails, Check throws from the constructor and the caller never gets an
			// object to dispose.
			Check( NativeMethods.OpenVirtualDisk( ref storageType, fileName, NativeMethods.VIRTUAL_DISK_ACCESS_ALL, 0, ref parameters, out _Handle ) );
		}

		public void Attach()
		{
			var parameters = new NativeMethods.ATTACH_VIRTUAL_DISK_PARAMETERS { Version = 1 };

			// The disk stays attached after Dispose because of the permanent-lifetime flag, and
			// its volumes get no drive letter automatically.
			Check( NativeMethods.AttachVirtualDisk( _Handle, IntPtr.Zero, NativeMethods.ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME | NativeMethods.ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER, 0, ref parameters, IntPtr.Zero ) );
		}

		public void Detach()
		{
			int result = NativeMethods.DetachVirtualDisk( _Handle, 0, 0 );
			// Code 21 from detaching is reported as "not attached" rather than as a
			// Win32Exception.
			if( ERROR_NOT_READY == result )
			{
				throw new NotSupportedException( "The virtual disk is not attached." );
			}

			Check( result );
		}

		public string GetAttachedPath()
		{
			int size = 1024;
			// 1024 bytes hold 512 UTF-16 characters, hence the capacity of size / 2.
			var path = new StringBuilder( size / 2 );

			Check( NativeMethods.GetVirtualDiskPhysicalPath( _Handle, ref size, path ) );
			return path.ToString();
		}

		public void Dispose()
		{
			if( _Handle != IntPtr.Zero )
			{
				NativeMethods.CloseHandle( _Handle );
				_Handle = IntPtr.Zero;
			}
		}

		private static void Check( int result )
		{
			if( result != 0 )
			{
				throw new Win32Exception( result );
			}
		}
	}
}
