/*
 * Drives the Bluetooth connection class against simulated devices and checks discovery, service
 * lookup, stream handover and relaying to a virtual serial port. The static constructor puts two
 * devices in range once for the whole class and keeps their serial services, so tests can write
 * and read at the device end. Discovered and ServicesDiscovered bring a new Connection to the
 * usual starting point: started, devices found, then the GPS device's services listed.
 * AssertRelayed checks traffic both ways between a device stream and the virtual port the
 * connection opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BluetoothLib;
using Franson.BlueTools;
using SerialNET;
using Xunit;

namespace UnitTests
{
	public class BluetoothLibTests
	{
		static RemoteService s_objGpsPort, s_objLoggerPort;

		static BluetoothLibTests( )
		{
			// The GPS offers serial services on channels 1 and 2 and the logger offers one on
			// channel 3. GetConnectedDeviceAddress reports that channel after the #.
			RemoteDevice objGps = new RemoteDevice( "Test GPS", "00:10:60:00:00:01" );
			s_objGpsPort = objGps.AddSerialPortService( "Serial Port", 1 );
			objGps.AddSerialPortService( "NMEA Out", 2 );
			Network.AddDeviceInRange( objGps );
			RemoteDevice objLogger = new RemoteDevice( "Test Logger", "00:10:60:00:00:02" );
			s_objLoggerPort = objLogger.AddSerialPortService( "Serial Port", 3 );
			Network.AddDeviceInRange( objLogger );
		}

		static Connection Discovered( )
		{
			Connection objConnection = new Connection( );
			Assert.True( objConnection.Start( ) );
			ManualResetEvent objDone = new ManualResetEvent( false );
			// The handler is attached before Discover so that a quick finish still sets the event.
			// The wait is capped at 5 seconds.
			objConnection.DevicesDiscovered += ( ) => objDone.Set( );
			objConnection.Discover( );
			Assert.True( objDone.WaitOne( 5000 ) );
			return objConnection;
		}

		static Connection ServicesDiscovered( )
		{
			Connection objConnection = Discovered( );
			objConnection.DiscoverServices( "Test GPS" );
			// This is polled every 20 ms with no cap, so a service discovery that never ends hangs
			// the test.
			while ( objConnection.IsDiscoveringServices( "Test GPS" ) )
				Thread.Sleep( 20 );
			return objConnection;
		}

		/// <summary>
		/// Plays the program that opens the virtual port: a line from the device comes out of the
		/// port, and a line written into the port reaches the device.
		/// </summary>
		static void AssertRelayed( int iPort, RemoteService objService )
		{
			VPort objPort = VPort.Find( iPort );
			objPort.Open( );
			Send( objService.DeviceStream, "$GPGGA\r\n" );
			Assert.Equal( "$GPGGA\r\n", objPort.Read( 5000 ) );
			objPort.Write( "$PMTK\r\n" );
			Assert.Equal( "$PMTK\r\n", Receive( objService.DeviceStream ) );
		}

		static void Send( Stream objStream, string strText )
		{
			byte[] arrText = Encoding.ASCII.GetBytes( strText );
			objStream.Write( arrText, 0, arrText.Length );
		}

		static string Receive( Stream objStream )
		{
			byte[] arrBuffer = new byte[256];
			// Returns what a single Read yields, up to 256 bytes. The short lines used here are
			// expected to arrive whole in one read.
			return Encoding.ASCII.GetString( arrBuffer, 0, objStream.Read( arrBuffer, 0, arrBuffer.Length ) );
		}

		[Fact]
		public void StartsAndShutsDownTheStack( )
		{
			Connection objConnection = new Connection( );
			objConnection.SetLicenses( "", "" );
			Assert.True( objConnection.Start( ) );
			Assert.True( objConnection.IsHardwareAvailable( ) );
			objConnection.Shutdown( );
			// After Shutdown the hardware query throws NullReferenceException instead of returning
			// false. Start must then succeed again on the same object.
			Assert.Throws<NullReferenceException>( ( ) => objConnection.IsHardwareAvailable( ) );
			Assert.True( objConnection.Start( ) );
		}

		delegate void Discovery_Callback( );

		/// <summary>
		/// It is never reset, so it only proves the first completed discovery in the process.
		/// </summary>
		static ManualResetEvent s_objCalledBack = new ManualResetEvent( false );
		// Static, so the native callback stays valid after the test, when a cancelled discovery ends.
		static Discovery_Callback s_objCallback = ( ) => s_objCalledBack.Set( );

		[Fact]
		public void DiscoversDevicesInRange( )
		{
			Connection objConnection = new Connection( );
			objConnection.Start( );
			List<string> lstLog = new List<string>( );
			objConnection.Log += strMessage => lstLog.Add( strMessage );
			objConnection.RegisterDiscoveryCallback( Marshal.GetFunctionPointerForDelegate( s_objCallback ) );

			objConnection.Discover( );
			// Still true right after Discover, so discovery runs on asynchronously and ends with
			// the native callback.
			Assert.True( objConnection.IsDiscoveringDevices( ) );
			Assert.True( s_objCalledBack.WaitOne( 5000 ) );
			Assert.False( objConnection.IsDiscoveringDevices( ) );

			List<string> lstNames = new List<string>( );
			for ( int i = 0; i < objConnection.GetDeviceCount( ); i++ )
				lstNames.Add( objConnection.GetDeviceName( i ) );
			Assert.Contains( "Test GPS", lstNames );
			Assert.Contains( "Test Logger", lstNames );
			// One log line per device, in the same order as the device indexes. Indexes outside
			// that range give an empty name rather than an exception.
			Assert.Equal( lstNames.ConvertAll( strName => "Discovered " + strName ), lstLog );
			Assert.Equal( "", objConnection.GetDeviceName( -1 ) );
			Assert.Equal( "", objConnection.GetDeviceName( lstNames.Count ) );

			objConnection.Discover( );
			objConnection.CancelDiscovery( );
			Assert.False( objConnection.IsDiscoveringDevices( ) );
		}

		[Fact]
		public void DiscoversTheServicesOfADevice( )
		{
			Connection objConnection = Discovered( );
			objConnection.DiscoverServices( "Test GPS" );
			Assert.True( objConnection.IsDiscoveringServices( "Test GPS" ) );
			while ( objConnection.IsDiscoveringServices( "Test GPS" ) )
				Thread.Sleep( 20 );

			Assert.Equal( 2, objConnection.GetServiceCount( "Test GPS" ) );
			Assert.Equal( "Serial Port", objConnection.GetServiceName( "Test GPS", 0 ) );
			Assert.Equal( "NMEA Out", objConnection.GetServiceName( "Test GPS", 1 ) );
			// Service names keep the order the device added them in, and index 2, past the end,
			// gives an empty name. An unknown device throws a plain Exception with the message
			// below.
			Assert.Equal( "", objConnection.GetServiceName( "Test GPS", 2 ) );
			Exception objError = Assert.Throws<Exception>( ( ) => objConnection.DiscoverServices( "No Such Device" ) );
			Assert.Equal( "Could not find device!", objError.Message );
		}

		[Fact]
		public void HandsTheServiceStreamOver( )
		{
			Connection objConnection = ServicesDiscovered( );

			IntPtr objPointer = objConnection.GetPtrToStream( "Test GPS", "Serial Port" );
			// The pointer is a GCHandle, so resolving it gives back the connection's own Stream
			// object.
			Stream objStream = ( Stream )GCHandle.FromIntPtr( objPointer ).Target;
			Assert.Equal( "00:10:60:00:00:01#1", objConnection.GetConnectedDeviceAddress( ) );
			Send( objStream, "$PMTK220,1000*1F\r\n" );
			Assert.Equal( "$PMTK220,1000*1F\r\n", Receive( s_objGpsPort.DeviceStream ) );
			Send( s_objGpsPort.DeviceStream, "$GPGGA\r\n" );
			Assert.Equal( "$GPGGA\r\n", Receive( objStream ) );
			// ReleaseStream frees that handle. Disconnect is then expected to leave the stream
			// disposed.
			objConnection.ReleaseStream( objPointer );

			objConnection.Disconnect( );
			Assert.Throws<ObjectDisposedException>( ( ) => Receive( objStream ) );
		}

		[Fact]
		public void RedirectsTheServiceToAVirtualPort( )
		{
			Connection objConnection = ServicesDiscovered( );
			int iPort = objConnection.RedirectStreamToPort( "Test GPS", "Serial Port" );
			AssertRelayed( iPort, s_objGpsPort );
			objConnection.Disconnect( );
			Assert.Null( VPort.Find( iPort ) );

			// By address: the channel in the address picks the service, without service discovery.
			objConnection = new Connection( );
			objConnection.Start( );
			// Channel 3 in the address matches the logger's only service, so the relay reaches
			// s_objLoggerPort.
			iPort = objConnection.RedirectStreamToPortViaAddress( "00:10:60:00:00:02#3", "Test Logger", "Serial Port" );
			Assert.Equal( "00:10:60:00:00:02#3", objConnection.GetConnectedDeviceAddress( ) );
			AssertRelayed( iPort, s_objLoggerPort );
			objConnection.Disconnect( );
			Assert.Null( VPort.Find( iPort ) );
		}
	}
}
