/*
 * Connects the IP client to a local TCP listener and checks that it relays bytes between the
 * socket and a virtual COM port. Connect returns that port's number as its response text. One
 * listener serves the connects in turn, and the relay is ended from the port side, the client side
 * and the server side before a stopped listener is tried.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SellaRio;
using SerialNET;
using Xunit;

namespace UnitTests
{
	public class SellaRioTests
	{
		static string Receive( Socket objSocket )
		{
			byte[] arrBuffer = new byte[1024];
			objSocket.ReceiveTimeout = 5000;
			// A single Receive with a 5 second timeout. An empty string means the peer closed its
			// side.
			return Encoding.ASCII.GetString( arrBuffer, 0, objSocket.Receive( arrBuffer ) );
		}

		[Fact]
		public void RelaysTcpConnectionToVirtualPort( )
		{
			TcpListener objListener = new TcpListener( IPAddress.Loopback, 0 );
			objListener.Start( );
			// Port 0 lets the system pick a free port, read back here.
			int iPort = ( ( IPEndPoint )objListener.LocalEndpoint ).Port;
			IPClient objClient = new IPClient( );
			objClient.SetLicense( "" );

			IResponseMessage objResponse = objClient.Connect( "127.0.0.1", iPort );
			Assert.True( objResponse.GetIsOk( ) );
			using Socket objServer = objListener.AcceptSocket( );
			VPort objPort = VPort.Find( int.Parse( objResponse.GetResponse( ) ) );
			objPort.Open( );
			Assert.True( objClient.IsConnected( ) );

			objServer.Send( Encoding.ASCII.GetBytes( "$PING\r\n" ) );
			Assert.Equal( "$PING\r\n", objPort.Read( 5000 ) );
			objPort.Write( "$PONG\r\n" );
			Assert.Equal( "$PONG\r\n", Receive( objServer ) );

			// The program on the port closing it ends the TCP connection.
			objPort.Close( );
			Assert.Equal( "", Receive( objServer ) );
			Assert.False( objClient.IsConnected( ) );

			// Disconnect ends the relay from the client's side.
			objResponse = objClient.Connect( "127.0.0.1", iPort );
			using Socket objSecond = objListener.AcceptSocket( );
			int iComPort = int.Parse( objResponse.GetResponse( ) );
			objClient.Disconnect( );
			Assert.Equal( "", Receive( objSecond ) );
			Assert.False( objClient.IsConnected( ) );
			Assert.Null( VPort.Find( iComPort ) );

			// The server closing its side ends the relay as well.
			objClient.Connect( "127.0.0.1", iPort );
			objListener.AcceptSocket( ).Close( );
			// An ending from the server side is noticed asynchronously, so this polls for up to 5
			// seconds.
			Assert.True( SpinWait.SpinUntil( ( ) => !objClient.IsConnected( ), 5000 ) );
			objListener.Stop( );

			objResponse = objClient.Connect( "127.0.0.1", iPort );
			Assert.False( objResponse.GetIsOk( ) );
			// The failure text starts with the host and port tried, and the socket error follows
			// it.
			Assert.StartsWith( "Could not connect to 127.0.0.1:" + iPort + ", Error :- ", objResponse.GetResponse( ) );
		}
	}
}
