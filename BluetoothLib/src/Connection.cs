/*
 * Wraps a Bluetooth stack for COM callers. Start picks the first local network and hooks its
 * discovery events. After that, devices and their serial-port services are discovered and looked
 * up by name. Connecting to a service yields a stream, which is either handed out as a GCHandle
 * pointer or bridged to a virtual COM port on the first free number. The bridge moves data both
 * ways: chained asynchronous reads go through a shared buffer, and the port's data event writes
 * back, with _blnPortOpened gating forwarding. Start must run before anything that touches
 * _objNetwork, and redirection or pointer export connect first themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using Franson.BlueTools;
using SerialNET;

namespace BluetoothLib
{
	[ComVisibleAttribute(true)]
	public class Connection : IConnection
	{
		#region Variable Declaration
		/// <summary>
		/// Holds the handle made by GetPtrToStream; ReleaseStream frees whatever handle this field
		/// holds, and a second GetPtrToStream call overwrites it.
		/// </summary>
		private GCHandle _objHandleToStream;

		public event LogHandler Log = null;
		public event DevicesDiscoveredHandler DevicesDiscovered = null;

		private Franson.BlueTools.Manager _objManager = null;
		private Franson.BlueTools.Network _objNetwork = null;
		private Stream _objStream = null;
		private SerialNET.VPort _objPort = null;
		/// <summary>
		/// Receive buffer for every BeginRead on the connected stream; a new read is queued only
		/// after the previous EndRead, so one read uses it at a time.
		/// </summary>
		private byte[] _objBuffer = null;
		/// <summary>
		/// Set by the virtual port's open event; while false, incoming Bluetooth data is still read
		/// but discarded instead of forwarded.
		/// </summary>
		private bool _blnPortOpened = false;
		/// <summary>
		/// Native discovery callback wrapped as a delegate; it runs after the managed
		/// DevicesDiscovered event when discovery completes.
		/// </summary>
		private Delegate _objDiscoveryDelegate = null;

		/// <summary>
		/// Text form of the last connected service address; empty until a connect succeeds.
		/// </summary>
		private string _strConnectedAddress = "";

		#endregion

		#region Constructor
		public Connection( )
		{
		}
		#endregion

		#region IConnection Members
		/// <summary>
		/// Sets a key on a fresh license object for each library and keeps neither object.
		/// </summary>
		public void SetLicenses(string strBluetoothLicense, string strSerialLicense)
		{
			Franson.BlueTools.License objLicense = new Franson.BlueTools.License();
			objLicense.LicenseKey =
                strBluetoothLicense;

			SerialNET.License objSerialLicense = new SerialNET.License();
			objSerialLicense.LicenseKey = strSerialLicense;
		}

		public bool Start( )
		{
			// With no networks, this returns false before hooking events and leaves _objNetwork
			// null, so the methods that use it must not be called.
			_objManager = Franson.BlueTools.Manager.GetManager( );

			
			//select first network
			if ( _objManager.Networks.Length <= 0 )
				return false;

			_objNetwork = _objManager.Networks[0];

			_objNetwork.DeviceDiscovered += new BlueToolsEventHandler( HandleDeviceDiscovered );
			_objNetwork.DeviceLost += new BlueToolsEventHandler( HandleDeviceLost );
			_objNetwork.DeviceDiscoveryCompleted += new BlueToolsEventHandler( HandleDiscoveryCompleted );

			return true;
		}
		[ComVisible(true)]
		public bool IsHardwareAvailable()
		{
			return _objNetwork.IsHardwareAvailable;
		}
		[ComVisible(true)]
		public void RegisterDiscoveryCallback(IntPtr objCallback){

			// The native pointer becomes a DevicesDiscoveredHandler, so the callback must take no
			// arguments and return nothing; a later call replaces the earlier one.
			_objDiscoveryDelegate = Marshal.GetDelegateForFunctionPointer(objCallback,typeof(DevicesDiscoveredHandler));
		}

		[ComVisible(true)]
		public void Discover( )
		{
			// Returns at once; completion arrives through HandleDiscoveryCompleted, and
			// IsDiscoveringDevices can be polled meanwhile.
			_objNetwork.DiscoverDevicesAsync( );
		}

		[ComVisible(true)]
		public bool IsDiscoveringDevices( )
		{
			return _objNetwork.DiscoveryPending;
		}

		[ComVisible(true)]
		public int GetDeviceCount( )
		{
			return _objNetwork.Devices.Length;
		}

		public string GetDeviceName( int iDevice )
		{
			int iCount = GetDeviceCount( );

			// Out-of-range indexes give an empty string rather than an exception, e.g. index 3
			// with 3 devices returns "".
			if ( iDevice < 0 || iDevice >= iCount )
				return "";

			return _objNetwork.Devices[iDevice].Name;
		}

		public void DiscoverServices( string strDeviceName )
		{
			RemoteDevice objDevice = GetDevice( strDeviceName );
			if ( null == objDevice )
				throw new Exception( "Could not find device!" );

			// Only serial-port services are searched for; results are read later through
			// GetServiceCount and GetServiceName.
			objDevice.DiscoverServicesAsync( ServiceType.SerialPort );
		}

		public bool IsDiscoveringServices( string strDeviceName )
		{
			RemoteDevice objDevice = GetDevice( strDeviceName );
			if ( null == objDevice )
				throw new Exception( "Could not find device!" );

			return objDevice.DiscoveryPending;
		}

		public int GetServiceCount( string strDeviceName )
		{
			RemoteDevice objDevice = GetDevice( strDeviceName );
			if ( null == objDevice )
				throw new Exception( "Could not find device!" );

			return objDevice.Services.Length;
		}

		public string GetServiceName( string strDeviceName, int iService )
		{
			RemoteDevice objDevice = GetDevice( strDeviceName );
			if ( null == objDevice )
				throw new Exception( "Could not find device!" );

			int iCount = objDevice.Services.Length;

			if ( iService < 0 || iService >= iCount )
				return "";

			return objDevice.Services[iService].Name;
		}

		/// <summary>
		/// Linear search by exact, case-sensitive name over the discovered devices, skipping any
		/// that are not remote; the first match wins when names repeat, and null means none
		/// matched.
		/// </summary>
		public RemoteDevice GetDevice( string strDeviceName )
		{
			foreach ( Device objDevice in _objNetwork.Devices )
			{
				RemoteDevice objRemote = objDevice as RemoteDevice;

				if ( null == objRemote )
					continue;

				if ( objDevice.Name == strDeviceName )
					return objRemote;
			}

			return null;
		}

		/// <summary>
		/// Same search over one device's services: exact name, non-remote entries skipped, first
		/// match returned, null if none.
		/// </summary>
		public RemoteService GetService( RemoteDevice objDevice, string strService )
		{
			foreach ( Service objDeviceService in objDevice.Services )
			{
				RemoteService objRemoteService = objDeviceService as RemoteService;

				if ( null == objRemoteService )
					continue;
				
				if ( objRemoteService.Name == strService )
					return objRemoteService;
			}

			return null;
		}

		/// <summary>
		/// Connects from a parsed address without searching the discovered device list, taking the
		/// channel from that address.
		/// </summary>
		public bool ConnectToService( string strAddress, string strDevice, string strServiceName )
		{

			Address objAddress = new Address( strAddress );

			RemoteDevice objRemoteDevice = _objNetwork.ConnectDevice( objAddress, strDevice );
			int iChannel = objAddress.ServiceChannelNumber;

			if ( null == objRemoteDevice )
				throw new Exception( "Unable to find device named " + strDevice );

			//get service
			RemoteService objService = objRemoteDevice.ConnectService( iChannel, strServiceName );

			if ( null == objService )
				throw new Exception( "Could not find service named " + strServiceName + " on device " + strDevice );

			// This stream becomes the current connection used by redirection, pointer export and
			// Disconnect.
			_objStream = objService.Stream;
			_strConnectedAddress = objAddress.ToString( );

			return true;
		}

		public bool ConnectToService( string strDeviceName, string strServiceName )
		{
			RemoteDevice objDevice = GetDevice( strDeviceName );

			if ( null == objDevice )
				throw new Exception( "Unable to find device named " + strDeviceName );

			RemoteService objService = GetService( objDevice, strServiceName );

			if ( null == objService )
				throw new Exception( "Could not find service named " + strServiceName + " on device " + strDeviceName );

			_objStream = objService.Stream;

			_strConnectedAddress = objService.Address.ToString( );

			return true;
		}

		[ComVisible(true)]
		public void Shutdown( )
		{
			// Both references are cleared, so Start must be called again before any further use.
			_objManager.Dispose( );

			_objNetwork = null;
			_objManager = null;
		}

		[ComVisible(true)]
		public void CancelDiscovery( )
		{
			if ( IsDiscoveringDevices( ) )
				_objNetwork.CancelDeviceDiscovery( );
		}

		[ComVisible(true)]
		public void ReleaseStream( IntPtr objStream )
		{
			_objHandleToStream.Free( );
		}

		private string ConvertToLowerCase( string strVal )
		{
			return strVal.ToLower( );
		}

		/// <summary>
		/// Returns the lowest COM number from 1 to 25 missing from the system port list, compared
		/// after lowercasing; e.g. with COM1 and COM3 present it returns 2, and with all 25 taken
		/// it returns -1.
		/// </summary>
		private int GetAvailablePort( )
		{
			List<string> objPorts = new List<string>( SerialPort.GetPortNames( ) );
			int iMaxPort = 25;

			//convert all to comXX
			objPorts = objPorts.ConvertAll( new Converter<string, string>( ConvertToLowerCase ) );

			for ( int i = 1; i <= iMaxPort; i++ )
			{
				string strPort = "com" + i;
				if ( !objPorts.Contains( strPort ) )
					return i;
			}

			return -1;
		}

		public int RedirectStreamToPortViaAddress( string strAddress, string strDeviceName, string strServiceName )
		{
			// The free port is found before connecting, so no connection is opened when none is
			// free.
			int iPort = GetAvailablePort( );
			if ( iPort <= 0 )
				return -1;

			if ( false == ConnectToService( strAddress, strDeviceName, strServiceName ) )
				return -1;

			_objPort = new VPort( );
			_objPort.ComPort = iPort;
			_objPort.OnOpened += new OnOpened( HandlePortOpened );
			_objPort.OnClosed += new OnClosed( HandleVPortClosed );
			_objPort.OnDataFromPort += new OnDataFromPort( HandlePortData );
			
			_objPort.Timeout = 5000;
			_objPort.Created = true;

			_objBuffer = new byte[1024];
			// Starts the read loop, passing the stream as state so HandleStreamData can finish the
			// read and queue the next; the caller gets the COM number to open.
			_objStream.BeginRead( _objBuffer, 0, _objBuffer.Length, new AsyncCallback( HandleStreamData ), _objStream );

			return iPort;
		}
		/// <summary>
		/// Same as the address variant, but the device and service are found by name among
		/// discovered ones.
		/// </summary>
		[ComVisible(true)]
		public int RedirectStreamToPort( string strDeviceName, string strServiceName )
		{
			int iPort = GetAvailablePort( );
			if ( iPort <= 0 )
				return -1;

			if ( false == ConnectToService( strDeviceName, strServiceName ) )
				return -1;

			_objPort = new VPort( );
			_objPort.ComPort = iPort;
			_objPort.OnOpened += new OnOpened( HandlePortOpened );
			_objPort.OnClosed += new OnClosed( HandleVPortClosed );
			_objPort.OnDataFromPort += new OnDataFromPort( HandlePortData );
			
			_objPort.Timeout = 5000;
			_objPort.Created = true;

			_objBuffer = new byte[1024];
			_objStream.BeginRead( _objBuffer, 0, _objBuffer.Length, new AsyncCallback( HandleStreamData ), _objStream );

			return iPort;
		}

		private void HandlePortOpened( )
		{
			_blnPortOpened = true;
		}

		private void HandleStreamData( IAsyncResult objState )
		{
			// The library's async result carries the buffer and, in AsyncState, the stream given
			// to BeginRead; any other state ends the loop.
			Franson.BlueTools.BlueToolsAsyncResult objResult = objState as Franson.BlueTools.BlueToolsAsyncResult;
			Franson.BlueTools.ServiceStream objStreamPassed = objResult.AsyncState as Franson.BlueTools.ServiceStream;
			
			if ( null == objStreamPassed )
				return;

			byte[] arrBuffer = objResult.Buffer;

			try
			{
				//complete
				int iRead = objStreamPassed.EndRead( objState );
				if ( _blnPortOpened )
				{
					// Bytes are decoded as ASCII, so values above 127 do not pass through
					// unchanged.
					string strData = System.Text.Encoding.ASCII.GetString( arrBuffer, 0, iRead );
					_objPort.DataToPort( strData );
				}

				//read again
				objStreamPassed.BeginRead( _objBuffer, 0, _objBuffer.Length, new AsyncCallback( HandleStreamData ), objStreamPassed );
			}
			catch ( ObjectDisposedException )
			{
				//port closed
				_blnPortOpened = false;
				// A disposed stream ends the loop: no further read is queued and the virtual port
				// is taken down.
				_objStream = null;
				_objPort.Created = false;
			}
		}

		private void HandlePortData( string strData )
		{
			if ( null == strData )
				return;

			// Converted back to bytes with the serial library's helper and written synchronously;
			// null data is ignored.
			byte[] arrBuffer = SerialNET.Port.StringToByteArray( strData );
			_objStream.Write( arrBuffer, 0, arrBuffer.Length );
		}

		private void HandleVPortClosed( )
		{
			// Closing the client side of the virtual port also closes the Bluetooth stream.
			_blnPortOpened = false;

			_objStream.Close( );
		}
		[ComVisible(true)]
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
		public IntPtr GetPtrToStream( string strDeviceName, string strServiceName )
		{
			if ( false == ConnectToService( strDeviceName, strServiceName ) )
				return IntPtr.Zero;

			// A normal handle keeps the stream alive until ReleaseStream frees it; the pointer
			// turns back into the stream with GCHandle.FromIntPtr.
			_objHandleToStream = GCHandle.Alloc(_objStream);
			return GCHandle.ToIntPtr(_objHandleToStream);
		}

		[ComVisible(true)]
		public void Disconnect( )
		{
			// Takes down the virtual port first, then closes the stream; each step is skipped if
			// it was never set up.
			if ( null != _objPort )
			{
				_blnPortOpened = false;
				_objPort.Created = false;
			}

			if ( null != _objStream )
			{
				_objStream.Close( );
			}
		}
		#endregion

		#region Event Handlers
		private void HandleDiscoveryCompleted( object sender, BlueToolsEventArgs eventArgs )
		{
			// Managed subscribers are notified before the native callback; DynamicInvoke with null
			// passes no arguments.
			if ( null != DevicesDiscovered )	{
				DevicesDiscovered( );
			}

			if ( null != _objDiscoveryDelegate )
				_objDiscoveryDelegate.DynamicInvoke(null);
		}

		private void HandleDeviceLost( object sender, BlueToolsEventArgs eventArgs )
		{
			throw new Exception( "The method or operation is not implemented." );
		}

		private void HandleDeviceDiscovered( object sender, BlueToolsEventArgs e )
		{
			// Ignores events that are not discovery events or not remote devices; otherwise it
			// only logs the name.
			Franson.BlueTools.DiscoveryEventArgs objEvent = e as Franson.BlueTools.DiscoveryEventArgs;

			if ( null == objEvent )
				return;

			Franson.BlueTools.RemoteDevice objDiscovered = objEvent.Discovery as Franson.BlueTools.RemoteDevice;

			if ( null == objDiscovered )
				return;

			if ( null != Log )
				Log( "Discovered " + objDiscovered.Name );
		}
		#endregion
		[ComVisible(true)]
		public string GetConnectedDeviceAddress( )
		{
			// Empty until a connect succeeds; Disconnect does not clear it.
			return _strConnectedAddress;
		}
	}
}
