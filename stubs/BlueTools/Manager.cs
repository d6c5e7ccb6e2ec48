// Stand-in for Franson.BlueTools, a vendor Bluetooth stack that no package registry serves: one
// local radio (one network, hardware available). The remote devices in range are put there by the
// code that plays the outside world, through Network.AddDeviceInRange; they outlast Dispose.
using System.Collections.Generic;
using System.Threading;

namespace Franson.BlueTools
{
	public delegate void BlueToolsEventHandler( object sender, BlueToolsEventArgs eventArgs );

	public class BlueToolsEventArgs : System.EventArgs
	{
	}

	public class DiscoveryEventArgs : BlueToolsEventArgs
	{
		public DiscoveryEventArgs( object objDiscovery )
		{
			Discovery = objDiscovery;
		}

		public object Discovery { get; private set; }
	}

	/// <summary>
	/// Keeps the key it is given and checks nothing.
	/// </summary>
	public class License
	{
		public string LicenseKey { get; set; }
	}

	public class Manager
	{
		private Network[] _arrNetworks = new Network[] { new Network( ) };

		public static Manager GetManager( )
		{
			return new Manager( );
		}

		public Network[] Networks { get { return _arrNetworks; } }

		public void Dispose( )
		{
			foreach ( Network objNetwork in _arrNetworks )
				objNetwork.CancelDeviceDiscovery( );
		}
	}

	public class Network
	{
		/// <summary>
		/// How long the radio takes to find one device or to read a device's services.
		/// </summary>
		internal const int INQUIRY_TIME = 200;

		private static List<RemoteDevice> s_lstInRange = new List<RemoteDevice>( );

		public event BlueToolsEventHandler DeviceDiscovered;
		public event BlueToolsEventHandler DeviceLost;
		public event BlueToolsEventHandler DeviceDiscoveryCompleted;

		private List<Device> _lstDevices = new List<Device>( );
		private volatile bool _blnPending = false;

		/// <summary>
		/// The outside world: brings a remote device into range of the radio.
		/// </summary>
		public static void AddDeviceInRange( RemoteDevice objDevice )
		{
			lock ( s_lstInRange )
				s_lstInRange.Add( objDevice );
		}

		public bool IsHardwareAvailable { get { return true; } }

		public bool DiscoveryPending { get { return _blnPending; } }

		public Device[] Devices { get { lock ( _lstDevices ) return _lstDevices.ToArray( ); } }

		public void DiscoverDevicesAsync( )
		{
			RemoteDevice[] arrInRange;
			lock ( s_lstInRange )
				arrInRange = s_lstInRange.ToArray( );
			lock ( _lstDevices )
				_lstDevices.Clear( );
			_blnPending = true;

			new Thread( ( ) =>
			{
				foreach ( RemoteDevice objDevice in arrInRange )
				{
					Thread.Sleep( INQUIRY_TIME );
					if ( !_blnPending )
						break;
					lock ( _lstDevices )
						_lstDevices.Add( objDevice );
					if ( null != DeviceDiscovered )
						DeviceDiscovered( this, new DiscoveryEventArgs( objDevice ) );
				}
				_blnPending = false;
				if ( null != DeviceDiscoveryCompleted )
					DeviceDiscoveryCompleted( this, new BlueToolsEventArgs( ) );
			} ).Start( );
		}

		public void CancelDeviceDiscovery( )
		{
			_blnPending = false;
		}

		/// <summary>
		/// The device in range at the address, or null.
		/// </summary>
		public RemoteDevice ConnectDevice( Address objAddress, string strName )
		{
			lock ( s_lstInRange )
				return s_lstInRange.Find( objDevice => objDevice.DeviceAddress == objAddress.DeviceAddress );
		}
	}
}
