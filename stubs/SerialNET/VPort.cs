// Stand-in for VPort of SerialNET, a vendor virtual COM port library that no package registry
// serves. A port lives inside this process only: Created makes port number ComPort exist. The
// program that would open COMn on the other side is played through Find, Open, Write, Read and
// Close, which are this stand-in's own members.
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SerialNET
{
	public delegate void OnOpened( );
	public delegate void OnClosed( );
	public delegate void OnDataFromPort( string strData );

	public class VPort
	{
		private static Dictionary<int, VPort> s_objPorts = new Dictionary<int, VPort>( );

		public event OnOpened OnOpened;
		public event OnClosed OnClosed;
		public event OnDataFromPort OnDataFromPort;

		private StringBuilder _objToPort = new StringBuilder( );

		public int ComPort { get; set; }
		public int Timeout { get; set; }

		public bool Created
		{
			get { lock ( s_objPorts ) return Find( ComPort ) == this; }
			set
			{
				lock ( s_objPorts )
				{
					if ( value )
						s_objPorts[ComPort] = this;
					else if ( Created )
						s_objPorts.Remove( ComPort );
				}
			}
		}

		/// <summary>
		/// Text for the program on the other side of the port, which it gets through Read.
		/// </summary>
		public void DataToPort( string strData )
		{
			lock ( _objToPort )
			{
				_objToPort.Append( strData );
				Monitor.PulseAll( _objToPort );
			}
		}

		#region The other side of the port
		public static VPort Find( int iComPort )
		{
			lock ( s_objPorts )
			{
				VPort objPort;
				return s_objPorts.TryGetValue( iComPort, out objPort ) ? objPort : null;
			}
		}

		public void Open( )
		{
			if ( null != OnOpened )
				OnOpened( );
		}

		public void Write( string strData )
		{
			if ( null != OnDataFromPort )
				OnDataFromPort( strData );
		}

		/// <summary>
		/// What DataToPort has sent since the last read, waiting up to iTimeout milliseconds for
		/// some; "" when nothing came.
		/// </summary>
		public string Read( int iTimeout )
		{
			lock ( _objToPort )
			{
				if ( _objToPort.Length == 0 )
					Monitor.Wait( _objToPort, iTimeout );
				string strData = _objToPort.ToString( );
				_objToPort.Clear( );
				return strData;
			}
		}

		public void Close( )
		{
			if ( null != OnClosed )
				OnClosed( );
		}
		#endregion
	}
}
