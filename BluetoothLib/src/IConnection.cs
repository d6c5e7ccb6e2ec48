/*
 * Defines the COM-visible contract for a Bluetooth connection: discovering devices and serial
 * services, connecting by name or address, and exposing the stream as a pointer or a virtual COM
 * port.
 */
using System;
using Franson.BlueTools;
using System.Runtime.InteropServices;

namespace BluetoothLib
{
	/// <summary>
	/// Receives text messages, such as the name of each discovered device.
	/// </summary>
	public delegate void LogHandler( string strMessage );
	/// <summary>
	/// Takes no arguments, matching the native callback registered through
	/// RegisterDiscoveryCallback.
	/// </summary>
	public delegate void DevicesDiscoveredHandler( );

	[ComVisibleAttribute(true)]
	public interface IConnection
	{
		void SetLicenses(string strBluetoothLicense, string strSerialLicense);
		bool Start( );
		void Shutdown( );
		void ReleaseStream( IntPtr objStreamPtr );
		bool IsDiscoveringDevices( );
		int GetDeviceCount( );
		string GetDeviceName( int iDevice );
		void Discover( );
		void CancelDiscovery( );
		void DiscoverServices( string strDevice );
		int GetServiceCount( string strDevice );
		string GetServiceName( string strDevice, int iService );
		bool IsDiscoveringServices( string strDevice );
		IntPtr GetPtrToStream( string strDevice, string strService );
		int RedirectStreamToPort( string strDevice, string strService );
		int RedirectStreamToPortViaAddress( string strAddress, string strDevice, string strService );
		void Disconnect( );
		string GetConnectedDeviceAddress( );
		bool IsHardwareAvailable( );
	}
}
