// Stand-in for the devices, services and addresses of Franson.BlueTools, a vendor Bluetooth stack
// that no package registry serves. An address string is "<device address>#<service channel>", for
// example "00:10:60:3A:4C:2F#1"; the channel part may be left out.
using System.Collections.Generic;
using System.Threading;

namespace Franson.BlueTools
{
	public enum ServiceType
	{
		SerialPort
	}

	public class Address
	{
		private string _strAddress;

		public Address( string strAddress )
		{
			_strAddress = strAddress;
			string[] arrParts = strAddress.Split( '#' );
			DeviceAddress = arrParts[0];
			if ( arrParts.Length > 1 )
				ServiceChannelNumber = int.Parse( arrParts[1] );
		}

		internal string DeviceAddress { get; private set; }

		public int ServiceChannelNumber { get; private set; }

		public override string ToString( )
		{
			return _strAddress;
		}
	}

	public class Device
	{
		public string Name { get; protected set; }
	}

	public class RemoteDevice : Device
	{
		private List<RemoteService> _lstOwnServices = new List<RemoteService>( );
		private RemoteService[] _arrServices = new RemoteService[0];
		private volatile bool _blnPending = false;

		/// <summary>
		/// The outside world: a device with this name and address, for Network.AddDeviceInRange.
		/// </summary>
		public RemoteDevice( string strName, string strAddress )
		{
			Name = strName;
			DeviceAddress = strAddress;
		}

		internal string DeviceAddress { get; private set; }

		/// <summary>
		/// The outside world: a serial-port service that the device offers on the channel.
		/// </summary>
		public RemoteService AddSerialPortService( string strName, int iChannel )
		{
			RemoteService objService = new RemoteService( strName, new Address( DeviceAddress + "#" + iChannel ) );
			lock ( _lstOwnServices )
				_lstOwnServices.Add( objService );
			return objService;
		}

		public bool DiscoveryPending { get { return _blnPending; } }

		/// <summary>
		/// The services found by the last service discovery.
		/// </summary>
		public Service[] Services { get { return _arrServices; } }

		public void DiscoverServicesAsync( ServiceType objType )
		{
			_blnPending = true;
			new Thread( ( ) =>
			{
				Thread.Sleep( Network.INQUIRY_TIME );
				lock ( _lstOwnServices )
					_arrServices = _lstOwnServices.ToArray( );
				_blnPending = false;
			} ).Start( );
		}

		/// <summary>
		/// The device's service on the channel, or null.
		/// </summary>
		public RemoteService ConnectService( int iChannel, string strName )
		{
			lock ( _lstOwnServices )
				return _lstOwnServices.Find( objService => objService.Address.ServiceChannelNumber == iChannel );
		}
	}

	public class Service
	{
		public string Name { get; protected set; }
	}

	public class RemoteService : Service
	{
		private ServiceStream _objStream = null;
		private ServiceStream _objDeviceStream = null;

		internal RemoteService( string strName, Address objAddress )
		{
			Name = strName;
			Address = objAddress;
		}

		public Address Address { get; private set; }

		/// <summary>
		/// The connection to the service; a new one once the last is closed.
		/// </summary>
		public ServiceStream Stream
		{
			get
			{
				lock ( this )
				{
					if ( null == _objStream || _objStream.IsClosed )
					{
						_objStream = new ServiceStream( );
						_objDeviceStream = new ServiceStream( _objStream );
					}
					return _objStream;
				}
			}
		}

		/// <summary>
		/// The outside world: the remote device's end of the current connection, null before one.
		/// </summary>
		public ServiceStream DeviceStream { get { lock ( this ) return _objDeviceStream; } }
	}
}
