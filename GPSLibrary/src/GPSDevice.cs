using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using GPSLibrary.NMEAReaders;

namespace GPSLibrary
{
    /// <summary>
    /// COM-facing contract: choose one source with a From method, then Start, then poll
    /// HasSentenceBundle and GetSentenceBundle or register a callback.
    /// </summary>
    [ComVisible(true)]
    public interface IGPSDevice
    {
        /// <summary>
        /// Using a serial device as the source
        /// </summary>
        /// <param name="strComPort">The port</param>
        /// <param name="iBaud">The speed by which serial data occurs across</param>
        /// <returns>Success, optionally with fail message</returns>
        IResponse FromSerialDevice(string strComPort, int iBaud);

        /// <summary>
        /// Setting up the gps device to provider from a basic text file
        /// </summary>
        /// <param name="strText">The file containing nmea data</param>
        /// <param name="iInterval">The amount of time between pumping of each line from the file</param>
        /// <returns>Success</returns>
        IResponse FromTextFile(string strText, int iInterval);

        /// <summary>
        /// use a virtual port to obtain NMEA data (listen on proopses end of a VSP
        /// </summary>
        /// <returns>Success/Fail</returns>
        IResponse FromVirtualPort();

        /// <summary>
        /// Indicates whether the gps is still sending sentences thus providing indications of its continue connection
        /// </summary>
        bool IsConnectionOk();

        /// <summary>
        /// Opens a virtual port for a client to connect to the GPS Library, returns the port opened, -1 if 
        /// could not be opened
        /// </summary>
        int OpenVirtualPort();

        /// <summary>
        /// Start the GPS read cycle - will only work if FromXXX was called first
        /// </summary>
        /// <returns>Success</returns>
        IResponse Start();

        /// <summary>
        /// Restarts the GPS (Stop and Start included)
        /// </summary>
        IResponse Restart();

        /// <summary>
        /// Stops the reading of sentences
        /// </summary>
        void Stop();

        /// <summary>
        /// Optional function that will send an arbitrary sentence down the stream. For the serial based provider, this means anything that
        /// is transmin the specified baud rate to any location you wish within the given NMEA specification. 
        /// If you use the VPSComm protocol, this means that the gps library, after receiving the string via the virtual port, will in turn send the passed string 
        /// on down the  serial stream
        /// This is important because some devices (e.g. Zeus) require specific commands to be sent before they will begin outputting NMEA sentences
        /// </summary>
        /// <param name="strCommand">Arbitrary string</param>
        /// <returns>Success/Fail</returns>
        IResponse SendCommand(string strCommand);

        /// <summary>
        /// Gets whether there is a set of sentences available or not (as timed groups)
        /// </summary>
        /// <returns>True if sentences are available</returns>
        bool HasSentenceBundle();

        /// <summary>
        /// Gets the latest set of sentences as a bundle
        /// </summary>
        /// <returns>The latest sentence bundle</returns>
        ISentenceBundle GetSentenceBundle();

        void AddSerialLicenseKey(string key);

        void RegisterSentenceCallback(IntPtr function_pointer);
    }

    [ComVisible(true)]
    public class GPSDevice : IGPSDevice
    {
        /// <summary>
        /// Signature of the native callback: no arguments and no return value. It only signals that
        /// a new bundle can be fetched.
        /// </summary>
        private delegate void NMEADataCallBackHandler();        
        private NMEAReader _nmea_reader = null;
        /// <summary>
        /// Holds the group being collected, which is locked during updates because readers call in
        /// on their own threads.
        /// </summary>
        private List<ISentence> _accumulating_sentences = new List<ISentence>();
        private DateTime _accumulation_time = DateTime.MinValue;
        private ISentenceBundle _consumed_bundle = null;
        private ISentenceBundle _published_bundle = null;
        /// <summary>
        /// Starts at construction time, so IsConnectionOk is true for the first five seconds even
        /// with no data.
        /// </summary>
        private DateTime last_received = DateTime.Now;
        private Delegate callback_delegate = null;

        public GPSDevice()
        {
        }

        [ComVisible(true)]
        public IResponse FromSerialDevice(string com_port, int baud)
        {
            // The earlier reader is stopped, so its port or file no longer delivers sentences.
            Stop();
            _nmea_reader = new SerialReader(this, com_port, baud);
            _nmea_reader.SentenceReceived += new SentenceReceivedHandler(HandleSentence);
            return Response.Ok();
        }

        [ComVisible(true)]
        public IResponse FromTextFile(string file, int interval)
        {
            Stop();
            _nmea_reader = new FileReader(this, file, interval);
            _nmea_reader.SentenceReceived += new SentenceReceivedHandler(HandleSentence);
            return Response.Ok();
        }

        [ComVisible(true)]
        public IResponse FromVirtualPort()
        {            
            // An existing virtual port reader is reused, and its handler is attached only once.
            VirtualPortReader reader = _nmea_reader as VirtualPortReader;
            if (reader == null)
            {
                Stop();
                _nmea_reader = new VirtualPortReader(this);                
            }
            _nmea_reader.SentenceReceived -= new SentenceReceivedHandler(HandleSentence);
            _nmea_reader.SentenceReceived += new SentenceReceivedHandler(HandleSentence);
            return Response.Ok();
        }


        [ComVisible(true)]
        public void AddSerialLicenseKey(string strKey)
        {
            SerialNET.License lic = new SerialNET.License();
            lic.LicenseKey = strKey;
        }

        [ComVisible(true)]
        public int OpenVirtualPort()
        {
            VirtualPortReader reader = _nmea_reader as VirtualPortReader;
            if (reader == null)
            {
                Stop();
                reader = new VirtualPortReader(this);
                _nmea_reader = reader;                
            }
            return reader.OpenPort();
        }

        [ComVisible(true)]
        public bool IsConnectionOk()
        {
            // the GPS should be sending at least once per second, so if it has not been received for more than 5 seconds, 
            // then we can assume it is not still connected
            return (DateTime.Now - last_received).TotalSeconds <= 5;
        }

        [ComVisible(true)]
        public IResponse Start()
        {
            if (_nmea_reader == null)
                return Response.Error("No NMEA reader set!");
            return _nmea_reader.Start();
        }

        [ComVisible(true)]
        public IResponse SendCommand(string command)
        {
            // Throws if no From method has been called, because the reader is null.
            return _nmea_reader.SendString(command);
        }

        [ComVisible(true)]
        public IResponse Restart()
        {
            Stop();
            return Start();
        }

        [ComVisible(true)]
        public void Stop()
        {
            if (_nmea_reader == null) return;
            _nmea_reader.Stop();
        }

        [ComVisible(true)]
        public bool HasSentenceBundle()
        {
            // True only once per published bundle; GetSentenceBundle marks it as read.
            return (_published_bundle != null && _consumed_bundle != _published_bundle);
        }

        [ComVisible(true)]
        public ISentenceBundle GetSentenceBundle()
        {
            // The bundle marked as read is the one returned, even if a newer one is published
            // meanwhile.
            _consumed_bundle = _published_bundle;
            return _consumed_bundle;
        }

        /// <summary>
        /// The latest published bundle, without marking it as read.
        /// </summary>
        internal ISentenceBundle PublishedBundle { get { return _published_bundle; } }


        [ComVisible(true)]
        public void RegisterSentenceCallback(IntPtr function_pointer)
        {
            // The delegate must stay referenced in this field; the native side calls it from
            // reader threads.
            callback_delegate = Marshal.GetDelegateForFunctionPointer(function_pointer, typeof(NMEADataCallBackHandler));
        }

        private void HandleSentence(string sentence)
        {
            // Lines that fail the checksum, or are empty, are dropped before they affect the
            // connection time.
            if (!ValidateChecksum(sentence)) 
                return;

            last_received = DateTime.Now;
            lock (_accumulating_sentences)
            {
                Sentence new_sentence = new Sentence(sentence);
                DateTime utc_time = new_sentence.SentenceTime;
                // A bundle is published only when the time changes, so the newest group stays
                // unpublished until the next timestamp arrives. Sentences with no time always
                // start a new group.
                if (utc_time != _accumulation_time || utc_time == DateTime.MinValue)
                {                    
                    // Push current collection to bundle
                    _published_bundle = new SentenceBundle(_accumulating_sentences, _accumulation_time);

                    // Set up new accumulation
                    _accumulating_sentences = new List<ISentence>();
                    _accumulating_sentences.Add(new_sentence);
                    _accumulation_time = new_sentence.SentenceTime;

                    // Notify the managing client that they can now ask for this new bundle via calling Get
                    if (callback_delegate != null)
                        callback_delegate.DynamicInvoke(null);
                }
                else
                    _accumulating_sentences.Add(new_sentence);                
            }
            
            Console.WriteLine(sentence);
        }
        private bool ValidateChecksum(string sentence)
        {
            // Exactly one '*' is required; example: "$GPGGA,...*47" splits into the body and "47".
            string[] split = sentence.Split('*');

            // A line that starts with '*' has no sentence to check.
            if (split.Length != 2 || split[0].Length == 0)
                return false; 
            
            string sub = split[0];
            string check_sum = split[1];
            // Readers have usually removed the line ending already; this only covers a line that
            // still has it.
            check_sum = check_sum.Replace(Environment.NewLine,"");

            // The comparison is exact and case-sensitive, so a lowercase hex checksum such as "4f"
            // fails.
            return CalculateChecksum(sub) == check_sum;
        }

        private string CalculateChecksum(string sentence)
        {
            // Removes dollar sign
            string raw_sentence = sentence.Substring(1);            
            byte[] sentence_bytes = Encoding.ASCII.GetBytes(raw_sentence);            
            if (sentence_bytes.Length == 0)
                return "00";

            // NMEA checksum: XOR of every byte between '$' and '*'. Example: "AB" gives 0x41 ^
            // 0x42 = 0x03, written "03".
            byte checksum = 0;
            for (int i = 0; i < sentence_bytes.Length; i++)
                checksum ^= sentence_bytes[i];                   
            // Padded to two uppercase hex digits to match how the checksum is written in NMEA
            // lines.
            return checksum.ToString("X", System.Globalization.CultureInfo.InvariantCulture).PadLeft(2, '0');            
        }
    }
}
