/*
 * Holds a fixed-size byte buffer for one asynchronous read, passed along as that read's state.
 */
namespace GPSLibrary.NMEAReaders
{
    internal class BufferState
    {
        public byte[] buffer = null;

        public BufferState(int buffer_size)
        {
            buffer = new byte[buffer_size];
        }

        public int BufferSize { get { return buffer.Length; } }
    }
}
