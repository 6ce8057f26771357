/*
 * Static wrappers around native virtual disk and volume calls, each demanding unmanaged code
 * permission. Attach, Detach and GetAttachedPath check that the file exists, then open it as a
 * VirtualDisk that is disposed right after the single call. QueryDosDevice resolves a device name,
 * retrying while the device is not yet found and doubling its buffer when it is too small.
 * AddMountPoint and DeleteMountPoint append a missing trailing backslash and turn a failed native
 * call into a Win32Exception carrying the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
namespace Melretro.Shared.HyperVVhd
{
	static class VirtualDiskUtility
	{
		/// <summary>
		/// Values of the Win32 error codes checked by QueryDosDevice.
		/// </summary>
		private const int ERROR_FILE_NOT_FOUND = 2;
		private const int ERROR_INSUFFICIENT_BUFFER = 122;

		[SecurityPermission( SecurityAction.Demand, UnmanagedCode = true )]
		public static string GetAttachedPath(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("Please provide a valid file name.", "fileName");
			}

			if( !File.Exists(fileName) )
			{
				throw new FileNotFoundException( string.Format( CultureInfo.CurrentCulture, "{0} does not exist. Please ensure file exists and try again.", fileName ) );
			}
			
			// The VirtualDisk is disposed when the call returns or throws.
			using (VirtualDisk virtualDisk = new VirtualDisk(fileName))
			{
				return virtualDisk.GetAttachedPath();
			}
		}

		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true )]
		public static string QueryDosDevice( string device )
		{
			if (string.IsNullOrEmpty(device))
			{
				throw new ArgumentException("Please provide a valid device name.", "device");
			}

			uint result = 0;

			// Buffer length in characters; each ERROR_INSUFFICIENT_BUFFER doubles it and retries,
			// e.g. 1024, then 2048, then 4096.
			int size = 1024;
			while( 0 == result )
			{
				char[] dosDevice = new char[size];

				result = NativeMethods.QueryDosDeviceW(device, dosDevice, ( uint )dosDevice.Length);

				int lastError = Marshal.GetLastWin32Error();
				int retries = 0;
				// On ERROR_FILE_NOT_FOUND the call is repeated with one-second pauses, at most five
				// times, until the device is found.
				while( 0 == result && ERROR_FILE_NOT_FOUND == lastError && retries++ < 5 )
				{
					Thread.Sleep( 1000 );
					result = NativeMethods.QueryDosDeviceW(device, dosDevice, ( uint )dosDevice.Length);
					lastError = Marshal.GetLastWin32Error();
				}

				if (result > 0)
				{
					// We got a buffer eventually so return that buffer to the caller
					StringBuilder sb = new StringBuilder( (int) result );
					// The returned count covers every written character including NUL terminators;
					// skipping all NULs joins multiple targets into one string with no separator.
					for (int i = 0; i < result; i++ )
					{
						if( dosDevice[i] != 0 )
						{
							sb.Append( dosDevice[i] );
						}
					}

					return sb.ToString();
				}

				// Any error other than a short buffer, including a device still not found after
				// the five retries, ends the loop with a Win32Exception.
				if (ERROR_INSUFFICIENT_BUFFER == lastError)
				{
					size *= 2;
				}
				else
				{
					// For all other errors throw the Win32Exception to report failure.
					throw new Win32Exception(lastError);
				}
			}

			return string.Empty;
		}

		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true )]
		public static void Detach(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("Please provide a valid file name.", "fileName");
			}

			if( !File.Exists(fileName) )
			{
				throw new FileNotFoundException( string.Format( CultureInfo.CurrentCulture, "{0} does not exist. Please ensure file exists and try again.", fileName ) );
			}

			using (VirtualDisk virtualDisk = new VirtualDisk(fileName))
			{
				// Now trigger the request
				virtualDisk.Detach();
			}
		}

		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true )]
		public static void Attach(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("Please provide a valid file name.", "fileName");
			}

			if( !File.Exists(fileName) )
			{
				throw new FileNotFoundException( string.Format( CultureInfo.CurrentCulture, "{0} does not exist. Please ensure file exists and try again.", fileName ) );
			}

			using (VirtualDisk virtualDisk = new VirtualDisk(fileName))
			{
				// Now trigger the request
				virtualDisk.Attach();
			}
		}

		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
		public static void DeleteMountPoint(string mountPointName)
		{
			if( string.IsNullOrEmpty( mountPointName ) )
			{
				throw new ArgumentException( "Please provide a valid drive letter or mounted folder name.", "mountPointName" );
			}

			// The native call expects a trailing backslash, so E: becomes E:\ before it is passed
			// on.
			if( !mountPointName.EndsWith( "\\", StringComparison.CurrentCultureIgnoreCase ) )
			{
				mountPointName = mountPointName + "\\";
			}

			if( !NativeMethods.DeleteVolumeMountPoint( mountPointName ) )
			{
				// Read right after the failed call so that no other call overwrites the last
				// error.
				int lastError = Marshal.GetLastWin32Error();
				throw new Win32Exception( lastError );
			}
		}

		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
		public static void AddMountPoint(string mountPointName, string volumeName)
		{
			if(  string.IsNullOrEmpty( mountPointName ) )
			{
				throw new ArgumentException( "Please provide a valid drive letter or folder name.", "mountPointName" );
			}

			if( string.IsNullOrEmpty( volumeName ) )
			{
				throw new ArgumentException( "Please provide a valid volume name.", "volumeName" );
			}

			if( !mountPointName.EndsWith( "\\", StringComparison.CurrentCultureIgnoreCase ) )
			{
				mountPointName = mountPointName + "\\";
			}

			// Volume names get the same trailing backslash, since the native call requires it for
			// both arguments.
			if( !volumeName.EndsWith( "\\", StringComparison.CurrentCultureIgnoreCase ) )
			{
				volumeName = volumeName + "\\";
			}

			if( !NativeMethods.SetVolumeMountPoint( mountPointName, volumeName ) )
			{
				int lastError = Marshal.GetLastWin32Error();
				throw new Win32Exception( lastError );
			}
		}
	}
}
