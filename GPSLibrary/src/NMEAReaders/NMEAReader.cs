using Microsoft.Win32;

namespace GPSLibrary.NMEAReaders
{
    /// <summary>
    /// Handlers receive one line with its CRLF already removed; the checksum and the timestamp
    /// grouping downstream both depend on that.
    /// </summary>
    public delegate void SentenceReceivedHandler(string strSentence);

    /// <summary>
    /// Abstract base to represent a source of NMEA sentences
    /// </summary>
    abstract public class NMEAReader
    {
        /// <summary>
        /// Raised on whatever thread the concrete reader delivers on, which is a serial, timer or
        /// virtual port thread and not the caller's thread.
        /// </summary>
        public event SentenceReceivedHandler SentenceReceived;
        
        protected bool _is_running = false;
        protected GPSDevice _gps_device = null;

        public NMEAReader(GPSDevice gps_device)
        {
            _gps_device = gps_device;
        }

        /// <summary>
        /// Start
        /// </summary>
        /// <returns>Whether the reader was started or not</returns>
        abstract public IResponse Start();     
        
        /// <summary>
        /// Stop
        /// </summary>
        /// <returns>The success status, and any accompanying message</returns>
        abstract public IResponse Stop();

        /// <summary>
        /// Checks whether the device is still in a connected state and sending sentences
        /// </summary>
        abstract public bool IsConnected();
        
        
        /// <summary>
        /// Optional implementation to allow sending string data to the provider
        /// </summary>
        public virtual IResponse SendString(string data_to_send)
        {
            return Response.Error("This device does not support sending strings");
        }

        /// <summary>
        /// Gets whether the reader is running or not
        /// </summary>
        public bool IsRunning { get { return _is_running; } }

        /// <summary>
        /// Raises the event
        /// </summary>
        protected void HandleSentenceReceived(string sentence)
        {
            // Reading the event once and testing it is not atomic, so a handler removed on another
            // thread between the two steps can still be called.
            if (SentenceReceived != null) SentenceReceived(sentence);
        }
    }
}
