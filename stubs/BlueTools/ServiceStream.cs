// Stand-in for the service stream of Franson.BlueTools, a vendor Bluetooth stack that no package
// registry serves. A connection is a pair of ends: what one end writes, the other reads. Reads on a
// closed end throw ObjectDisposedException; once the other end is closed they give 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Franson.BlueTools
{
	public class ServiceStream : Stream
	{
		private Queue<byte> _objIn = new Queue<byte>( );
		private Queue<byte> _objOut = new Queue<byte>( );
		private ServiceStream _objPeer = null;
		private volatile bool _blnClosed = false;

		internal ServiceStream( )
		{
		}

		internal ServiceStream( ServiceStream objPeer )
		{
			_objIn = objPeer._objOut;
			_objOut = objPeer._objIn;
			_objPeer = objPeer;
			objPeer._objPeer = this;
		}

		internal bool IsClosed { get { return _blnClosed; } }

		public override int Read( byte[] arrBuffer, int iOffset, int iCount )
		{
			lock ( _objIn )
			{
				while ( _objIn.Count == 0 && !_blnClosed && !_objPeer._blnClosed )
					Monitor.Wait( _objIn );
				if ( _blnClosed )
					throw new ObjectDisposedException( "ServiceStream" );

				int iRead = 0;
				while ( iRead < iCount && _objIn.Count > 0 )
					arrBuffer[iOffset + iRead++] = _objIn.Dequeue( );
				return iRead;
			}
		}

		public override void Write( byte[] arrBuffer, int iOffset, int iCount )
		{
			if ( _blnClosed )
				throw new ObjectDisposedException( "ServiceStream" );
			lock ( _objOut )
			{
				for ( int i = 0; i < iCount; i++ )
					_objOut.Enqueue( arrBuffer[iOffset + i] );
				Monitor.PulseAll( _objOut );
			}
		}

		public override IAsyncResult BeginRead( byte[] arrBuffer, int iOffset, int iCount, AsyncCallback objCallback, object objState )
		{
			BlueToolsAsyncResult objResult = new BlueToolsAsyncResult( arrBuffer, objState );
			ThreadPool.QueueUserWorkItem( objUnused =>
			{
				try
				{
					objResult.BytesRead = Read( arrBuffer, iOffset, iCount );
				}
				catch ( Exception e )
				{
					objResult.Error = e;
				}
				objResult.Complete( );
				if ( null != objCallback )
					objCallback( objResult );
			} );
			return objResult;
		}

		public override int EndRead( IAsyncResult objAsyncResult )
		{
			BlueToolsAsyncResult objResult = ( BlueToolsAsyncResult )objAsyncResult;
			objResult.AsyncWaitHandle.WaitOne( );
			if ( null != objResult.Error )
				throw objResult.Error;
			return objResult.BytesRead;
		}

		protected override void Dispose( bool blnDisposing )
		{
			_blnClosed = true;
			lock ( _objIn )
				Monitor.PulseAll( _objIn );
			lock ( _objOut )
				Monitor.PulseAll( _objOut );
			base.Dispose( blnDisposing );
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException( ); } }
		public override long Position { get { throw new NotSupportedException( ); } set { throw new NotSupportedException( ); } }
		public override void Flush( ) { }
		public override long Seek( long lOffset, SeekOrigin objOrigin ) { throw new NotSupportedException( ); }
		public override void SetLength( long lLength ) { throw new NotSupportedException( ); }
	}

	public class BlueToolsAsyncResult : IAsyncResult
	{
		private ManualResetEvent _objDone = new ManualResetEvent( false );

		internal BlueToolsAsyncResult( byte[] arrBuffer, object objState )
		{
			Buffer = arrBuffer;
			AsyncState = objState;
		}

		public byte[] Buffer { get; private set; }
		public object AsyncState { get; private set; }
		public WaitHandle AsyncWaitHandle { get { return _objDone; } }
		public bool CompletedSynchronously { get { return false; } }
		public bool IsCompleted { get { return _objDone.WaitOne( 0 ); } }

		internal int BytesRead;
		internal Exception Error;

		internal void Complete( )
		{
			_objDone.Set( );
		}
	}
}
