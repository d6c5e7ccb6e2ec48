using System;
using System.Threading;
using SellaRio;
using SerialNET;

namespace SellaRioExample
{
	/// <summary>
	/// Plays the COM client of SellaRio, then the program on the virtual COM port that it opens:
	/// lines of standard input go into the port, and what comes out of the port is printed.
	/// </summary>
	class Program
	{
		static void Main( string[] args )
		{
			if ( args.Length < 2 )
			{
				Console.WriteLine( "Syntax: SellaRioExample <host> <port> [license key]" );
				return;
			}

			IPClient objClient = new IPClient( );
			objClient.SetLicense( args.Length > 2 ? args[2] : "" );
			IResponseMessage objResponse = objClient.Connect( args[0], int.Parse( args[1] ) );
			if ( !objResponse.GetIsOk( ) )
			{
				Console.WriteLine( objResponse.GetResponse( ) );
				return;
			}
			Console.WriteLine( "COM port " + objResponse.GetResponse( ) );

			VPort objPort = VPort.Find( int.Parse( objResponse.GetResponse( ) ) );
			objPort.Open( );
			bool blnDone = false;
			Thread objReader = new Thread( ( ) => { while ( !blnDone ) Console.Write( objPort.Read( 100 ) ); } );
			objReader.Start( );

			string strLine;
			while ( ( strLine = Console.ReadLine( ) ) != null )
				objPort.Write( strLine + "\r\n" );

			// Answers to the last lines still come out of the port.
			Thread.Sleep( 1000 );
			blnDone = true;
			objReader.Join( );
			objClient.Disconnect( );
		}
	}
}
