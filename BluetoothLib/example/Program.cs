using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BluetoothLib;
using Franson.BlueTools;
using SerialNET;

namespace BluetoothExample
{
	/// <summary>
	/// Puts a remote device in range, then plays the COM client of BluetoothLib: discovers it and its
	/// services, redirects its service to a virtual COM port and passes a line each way.
	/// </summary>
	class Program
	{
		static ManualResetEvent s_objDiscovered = new ManualResetEvent( false );
		// Kept in a field so the function pointer handed to the library stays valid.
		static DevicesDiscoveredHandler s_objCallback = ( ) => s_objDiscovered.Set( );

		static void Main( string[] args )
		{
			// The outside world: a GPS receiver in range, with one serial-port service.
			RemoteDevice objGps = new RemoteDevice( "GPS Receiver", "00:10:60:3A:4C:2F" );
			RemoteService objService = objGps.AddSerialPortService( "Serial Port", 1 );
			Network.AddDeviceInRange( objGps );

			Connection objConnection = new Connection( );
			objConnection.SetLicenses( args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : "" );
			objConnection.Log += new LogHandler( Console.WriteLine );
			if ( !objConnection.Start( ) )
				return;
			objConnection.RegisterDiscoveryCallback( Marshal.GetFunctionPointerForDelegate( s_objCallback ) );
			objConnection.Discover( );
			s_objDiscovered.WaitOne( );

			for ( int iDevice = 0; iDevice < objConnection.GetDeviceCount( ); iDevice++ )
			{
				string strDevice = objConnection.GetDeviceName( iDevice );
				objConnection.DiscoverServices( strDevice );
				while ( objConnection.IsDiscoveringServices( strDevice ) )
					Thread.Sleep( 50 );
				for ( int iService = 0; iService < objConnection.GetServiceCount( strDevice ); iService++ )
					Console.WriteLine( strDevice + ": " + objConnection.GetServiceName( strDevice, iService ) );
			}

			int iPort = objConnection.RedirectStreamToPort( "GPS Receiver", "Serial Port" );
			Console.WriteLine( "Redirected " + objConnection.GetConnectedDeviceAddress( ) + " to COM" + iPort );

			// The program on the other side of the virtual COM port.
			VPort objPort = VPort.Find( iPort );
			objPort.Open( );
			byte[] arrLine = Encoding.ASCII.GetBytes( "$GPGGA,092750.00 from the device\r\n" );
			objService.DeviceStream.Write( arrLine, 0, arrLine.Length );
			Console.Write( "Port got: " + objPort.Read( 2000 ) );
			objPort.Write( "$PMTK220,1000*1F from the port\r\n" );
			byte[] arrBuffer = new byte[256];
			int iRead = objService.DeviceStream.Read( arrBuffer, 0, arrBuffer.Length );
			Console.Write( "Device got: " + Encoding.ASCII.GetString( arrBuffer, 0, iRead ) );

			objConnection.Disconnect( );
			objConnection.Shutdown( );
		}
	}
}
