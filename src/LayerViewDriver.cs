using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace RLA
{
	/// <summary>
	/// Represents a listenable device
	/// </summary>
	public class LayerViewDevice
	{
		private ulong m_lMACAddress;
		private string m_deviceName;

		public LayerViewDevice( ulong lMACAddress, string deviceName )
		{
			m_lMACAddress = lMACAddress;
			m_deviceName = deviceName;
		}

		public ulong MACAddress
		{
			get { return m_lMACAddress; }
			set { m_lMACAddress = value; }
		}

		public string DeviceName
		{
			get { return m_deviceName; }
			set { m_deviceName = value; }
		}
	}

	/// <summary>
	/// Provides access to the packet capture driver.
	/// </summary>
	public class LayerViewDriver
	{
		//
		// DLL IMPORT Definitions
		//

		#region File Io Definitions

		// Return codes
		private const int ERROR_SUCCESS = 0;
		/// <summary>
		/// This is the Win32 error returned by ReadFile when the buffer is too small. ReadPackets
		/// retries once with the larger size when it sees it.
		/// </summary>
		private const int ERROR_INSUFFICIENT_BUFFER = 122;  // dderror

		// File sharing
		private const uint FILE_SHARE_READ = 0x00000001;
		private const uint FILE_SHARE_WRITE = 0x00000002;
		private const uint FILE_SHARE_DELETE = 0x00000004;

		// Access/sharing privileges
		private const uint OPEN_EXISTING = 3;
		private const uint GENERIC_READ = (0x80000000);
		private const uint GENERIC_WRITE = (0x40000000);

		private const uint FILE_ATTRIBUTE_NORMAL = (0x00000080);

		#endregion

		#region Ndis Definitions
		public const uint NDIS_PACKET_TYPE_DIRECTED = 0x00000001;
		public const uint NDIS_PACKET_TYPE_MULTICAST = 0x00000002;
		public const uint NDIS_PACKET_TYPE_ALL_MULTICAST = 0x00000004;
		public const uint NDIS_PACKET_TYPE_BROADCAST = 0x00000008;
		public const uint NDIS_PACKET_TYPE_SOURCE_ROUTING = 0x00000010;
		public const uint NDIS_PACKET_TYPE_PROMISCUOUS = 0x00000020;
		public const uint NDIS_PACKET_TYPE_SMT = 0x00000040;
		public const uint NDIS_PACKET_TYPE_ALL_LOCAL = 0x00000080;
		public const uint NDIS_PACKET_TYPE_GROUP = 0x00001000;
		public const uint NDIS_PACKET_TYPE_ALL_FUNCTIONAL = 0x00002000;
		public const uint NDIS_PACKET_TYPE_FUNCTIONAL = 0x00004000;
		public const uint NDIS_PACKET_TYPE_MAC_FRAME = 0x00008000;
		public const uint NDIS_PACKET_TYPE_NO_LOCAL = 0x00010000;

		/// <summary>
		/// This is the set of filter bits that leaves out NDIS_PACKET_TYPE_PROMISCUOUS, so only
		/// traffic for this host, multicast and broadcast is received.
		/// </summary>
		public const uint LAYERVIEW_PACKET_TYPE_NOT_PROMISCUOUS = NDIS_PACKET_TYPE_DIRECTED |
															NDIS_PACKET_TYPE_MULTICAST |
															NDIS_PACKET_TYPE_BROADCAST |
															NDIS_PACKET_TYPE_ALL_LOCAL;
		#endregion

		#region Driver Io Definitions

		// Special 'CTL_CODE' constants that helps map the method of use within this call.
		// Input and output size will depend on what is expected for each type of action.
		//
		private const uint IOCTL_LAYERVW_BIND_WAIT = 0x120000;
		private const uint IOCTL_LAYERVW_QUERY_BINDING = 0x120004;
		private const uint IOCTL_LAYERVW_OPEN_DEVICE = 0x120008;
		private const uint IOCTL_LAYERVW_QUERY_OID_VALUE = 0x12000C;
		private const uint IOCTL_LAYERVW_SET_OID_VALUE = 0x120010;
		private const uint IOCTL_LAYERVW_INDICATE_STATUS = 0x120014;
		private const uint IOCTL_LAYERVW_TEST = 0x120018;
		private const uint IOCTL_LAYERVW_TEST_READPACKET = 0x12001C;
		private const uint IOCTL_LAYERVW_TEST_READDEBUGTEXT = 0x120020;
		private const uint IOCTL_LAYERVW_TEST_ADDDEBUGTEXT = 0x120024;

		#endregion

		#region Win32 Imports

		[DllImport( "kernel32.dll", SetLastError = true )]
		private static extern System.IntPtr CreateFile
			( string lpFileName,		// name of the file
			uint dwDesiredAccess,		// access mode
			uint dwShareMode,			// share mode
			System.IntPtr lpSecurityAttributes,	// SD, use IntPtr.Zero for default security
			uint dwCreationDisposition,	// how to create
			uint dwFlagsAndAttributes,	// file attributes
			System.IntPtr hTemplateFile );		// handle to template file


		[DllImport( "kernel32.dll", SetLastError = true )]
		private static extern int CloseHandle( System.IntPtr hObject );

		[DllImport( "kernel32.dll", SetLastError = true )]
		private static extern int DeviceIoControl
		  ( System.IntPtr hDevice,
			uint dwIoControlCode,
			System.IntPtr lpInBuffer,
			uint nInBufferSize,
			[Out] System.IntPtr lpOutBuffer,
			uint nOutBufferSize,
			ref uint lpBytesReturned,
			System.IntPtr lpOverlapped );

		[DllImport( "kernel32.dll", SetLastError = true )]
		private static extern int ReadFile
		  ( System.IntPtr hFile,
			System.IntPtr lpBuffer,
			uint nNumberOfBytesToRead,
			ref uint lpNumberOfBytesRead,
			System.IntPtr lpOverlapped );

		#endregion

		//
		// Supporting Structs
		//
		#region Supporting Structs

		static ulong ToMacAddress( byte[] macAddress )
		{
			if ( macAddress == null )
				return 0;

			// Fewer than six bytes give 0 rather than a partial address.
			if ( macAddress.Length < 6 )
				return 0;

			ulong macVal = 0;
			for ( int i = 0; i < 6; ++i )
			{
				// The first byte ends up most significant: 00-11-22-33-44-55 gives 0x001122334455.
				macVal <<= 8;
				macVal |= macAddress[i];
			}

			return macVal;
		}

		// Struct for opening the device
		struct LayerViewOpenDevice
		{
			public uint nBindContext;
			public uint nPacketFilter;
		}

		#endregion

		#region Layer View Driver

		private System.IntPtr m_hDriver = System.IntPtr.Zero;
		/// <summary>
		/// -1 means no interface has been opened. ReadPackets reads nothing until StartListening
		/// succeeds.
		/// </summary>
		int m_nOpenedInterface = -1;
		private LayerViewDevice[] m_devices;

		/// <summary>
		/// Destructor.
		/// </summary>
		~LayerViewDriver()
		{
			// The finalizer releases the native handle if CloseDriver was never called.
			CloseDriver();
		}

		/// <summary>
		/// Opens a handle to the layer view driver.
		/// </summary>
		public bool OpenDriver()
		{
			// Try to get a hold of the driver
			IntPtr hDriver = CreateFile( @"\\.\\LayerVw",
										GENERIC_READ,
										0,
										IntPtr.Zero,
										OPEN_EXISTING,
										FILE_ATTRIBUTE_NORMAL,
										IntPtr.Zero );
			// CreateFile returns INVALID_HANDLE_VALUE (-1) on failure. A positive value is taken
			// as a valid handle.
			if ( (int)hDriver > 0 )
			{
				m_hDriver = hDriver;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Closes an opened driver handle.
		/// </summary>
		public void CloseDriver()
		{
			// This is reset even when no handle is open, so later reads stop until StartListening
			// is called again.
			m_nOpenedInterface = -1;
			if ( m_hDriver != IntPtr.Zero )
			{
				CloseHandle( m_hDriver );
				Console.WriteLine( "Closed driver handle: " + m_hDriver );
				m_hDriver = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Starts listening to a particular interface.
		/// </summary>
		/// <param name="nInterface">The bound interface on which to listen</param>
		/// <param name="nPacketFilter">The packet filter to use on that interface</param>
		/// <returns>True if the interface listening started, false otherwise</returns>
		public bool StartListening( uint nInterface, uint nPacketFilter )
		{
			bool ret = false;

			LayerViewOpenDevice devOpen = new LayerViewOpenDevice();
			devOpen.nBindContext = nInterface;
			devOpen.nPacketFilter = nPacketFilter;

			uint nIgnore = 0;
			uint nRetSize = 0;
			// The input struct and the output buffer are pinned so that the driver sees fixed
			// addresses during the call. Both handles are freed on every path below.
			GCHandle hIgnore = GCHandle.Alloc( nIgnore, GCHandleType.Pinned );
			GCHandle hOpen = GCHandle.Alloc( devOpen, GCHandleType.Pinned );

			// DeviceIoControl returns nonzero on success. Only then is the interface recorded as
			// open.
			if ( DeviceIoControl( m_hDriver, IOCTL_LAYERVW_OPEN_DEVICE, hOpen.AddrOfPinnedObject(), (uint)Marshal.SizeOf( devOpen ), hIgnore.AddrOfPinnedObject(), (uint)Marshal.SizeOf(nIgnore), ref nRetSize, IntPtr.Zero ) != 0 )
			{
				m_nOpenedInterface = (int)nInterface;
				ret = true;
			}

			hIgnore.Free();
			hOpen.Free();

			return ret;
		}
		
		/// <summary>
		/// Reads packets from the driver.
		/// </summary>
		/// <param name="nInitialSize">The inital requested packet read size.</param>
		/// <param name="nMaxSize">The requested packet read size if the initial was insufficient</param>
		/// <param name="by">The array of packets returned in this packet read call</param>
		/// <returns>True if a packet read was successful, or false if otherwise</returns>
		public bool ReadPackets( uint nInitialSize, uint nMaxSize, out byte[][] by )
		{
			// First try the initial size, and only on ERROR_INSUFFICIENT_BUFFER retry once with
			// nMaxSize. Any other error, or a second failure, returns false.
			int result = ReadPackets( nInitialSize, out by );
			if ( result == ERROR_INSUFFICIENT_BUFFER )
			{
				Console.WriteLine( "Larger buffer required" );
				result = ReadPackets( nMaxSize, out by );
			}

			if ( result != ERROR_SUCCESS )
			{
				Console.WriteLine( "Error reading packet: " + result );
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads packets from the driver.
		/// </summary>
		/// <param name="nSize">The next requested buffer size.</param>
		/// <param name="by">The array of byte packets read in non-error conditions.</param>
		private int ReadPackets( uint nSize, out byte[][] by )
		{
			by = null;

			// Read the packet
			int nError = ERROR_SUCCESS;
			// The list stays null when no interface is open, so by comes back null while the
			// result is ERROR_SUCCESS.
			List<byte[]> list = null;
			if ( m_nOpenedInterface >= 0 && m_hDriver != IntPtr.Zero )
			{
				list = new List<byte[]>();

				byte[] temp = new byte[nSize];
				uint nReadBytes = 12345678;
				GCHandle ghTemp = GCHandle.Alloc( temp, GCHandleType.Pinned );

				bool b = ReadFile( m_hDriver,
							ghTemp.AddrOfPinnedObject(),
							nSize,
							ref nReadBytes,
							IntPtr.Zero ) != 0;
				if ( !b )
					nError = Marshal.GetLastWin32Error();

				int nPos = 0;
				// Each record in the buffer is a 4 byte little endian length followed by that many
				// bytes of frame. A trailing record with 4 or fewer bytes left is not parsed.
				while ( b && nPos + 4 < nReadBytes )
				{
					int nPacketLen = temp[nPos+0] | ( temp[nPos+1] << 8 ) | ( temp[nPos+2] << 16 ) | ( temp[nPos+3] << 24 );

					// The copy is clamped to the bytes left in the whole buffer, not to
					// nReadBytes, so a length larger than what was read still copies from the rest
					// of temp.
					byte[] tempPacket = new byte[Math.Min( nPacketLen, temp.Length - nPos - 4 )];
					Array.Copy( temp, nPos + 4, tempPacket, 0, tempPacket.Length );
					list.Add( tempPacket );
					// The cursor moves past the length prefix and the bytes actually copied. A
					// length of 0 still advances by 4.
					nPos += tempPacket.Length + 4;
				}
				ghTemp.Free();
			}

			by = ( list == null ) ? null : list.ToArray();
			return nError;
		}


		/// <summary>
		/// Returns the list of bound interfaces by description and mac address.
		/// </summary>
		public LayerViewDevice[] Devices
		{
			get { return GetDevices(); }
		}


		// Retrieves the binding devices that are bound.
		private LayerViewDevice[] GetDevices()
		{
			// If there is no handle open for this driver, return null
			if ( m_hDriver == IntPtr.Zero )
				return null;

			// If there are no devices that have been requested from the driver, collect all that are available
			// from the driver now.
			if ( m_devices == null )
			{
				// Create an empty list for constructing the list of bound interfaces from the layer view driver
				List<LayerViewDevice> lst = new List<LayerViewDevice>();

				// Request that the driver provide strings describing the first 64 possible different interfaces.
				//
				// NOTE: This is a hack. Without kernel-mode programming, there doesn't seem to be a neat way 
				//        to ask how many devices are available without miracuously breaking on different machines.
				for ( int i = 0; i < 64; ++i )
				{
					ulong lAddr;
					string deviceName;

					// If it failed, presume there are no more interfaces.
					bool bSuccess = GetDeviceInfo( i, out lAddr, out deviceName );
					if ( !bSuccess )
						break;

					// Create a new interface
					LayerViewDevice device = new LayerViewDevice( lAddr, deviceName );

					// Add it to the vector
					lst.Add( device );
				}

				// Sets up the lookup list
				m_devices = lst.ToArray();
			}

			// Finally, we have a device list
			return m_devices;
		}

		// Reads the info of the device at the given index returning the address and device name string.
		private bool GetDeviceInfo( int nDevice, out ulong lAddr, out string deviceName )
		{
			// Set up ioctl to return device onceunder a WCHAR * string
			uint nRetLen = 0;
			// The index and the 1024 byte output buffer are pinned for the ioctl and freed right
			// after it, before the buffer is parsed.
			GCHandle ghDevice = GCHandle.Alloc( nDevice, GCHandleType.Pinned );
			SByte[] szBuffer = new SByte[1024];
			GCHandle ghBuffer = GCHandle.Alloc( szBuffer, GCHandleType.Pinned );

			// Request the query at the given device
			int bResult = DeviceIoControl( m_hDriver,
									IOCTL_LAYERVW_QUERY_BINDING,
									ghDevice.AddrOfPinnedObject(),
									(uint)Marshal.SizeOf( nDevice ),
									ghBuffer.AddrOfPinnedObject(),
									1024,
									ref nRetLen,
									IntPtr.Zero );

			// This is read right after the call, before other calls can overwrite the last error.
			int error = Marshal.GetLastWin32Error();

			// Free data buffers
			ghDevice.Free();
			ghBuffer.Free();

			// Success if ioctl completed and buffer read successfully
			if ( bResult == 0 || nRetLen < 8 )
			{
				lAddr = 0;
				deviceName = null;
				return false;
			}

			// Turn the sbyte buffer into a byte buffer
			byte[] bySrc = Array.ConvertAll( szBuffer, SByteToByte );

			// Read the unicode string, giving resulting string params
			byte[] byStrRaw = new byte[nRetLen - 8];
			// The buffer layout is a 6 byte MAC at offset 0 followed by a UTF-16LE name. The name
			// length is taken as nRetLen minus 8.
			Array.Copy( bySrc, 6, byStrRaw, 0, byStrRaw.Length );

			// Read out the mac bytes being 6 bytes apart
			byte[] byMacAddress = new byte[6];
			Array.Copy( bySrc, byMacAddress, 6 );

			lAddr = ToMacAddress( byMacAddress );
			UnicodeEncoding unicodeEncoding = new UnicodeEncoding( false, false );
			// The name is cut at its first NUL character, since the driver buffer may hold padding
			// after the string.
			deviceName = unicodeEncoding.GetString( byStrRaw, 0, byStrRaw.Length ).Trim();
			for ( int i = 0; i < deviceName.Length; ++i )
			{
				if ( deviceName[i] == 0 )
				{
					deviceName = deviceName.Substring( 0, i );
					break;
				}
			}

			return true;
		}

		private byte SByteToByte( SByte by )
		{
			return (byte)by;
		}

		#endregion
	}
}
