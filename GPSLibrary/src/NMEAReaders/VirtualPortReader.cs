using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using SerialNET;

namespace GPSLibrary.NMEAReaders
{
    /// <summary>
    /// Acts as a virtual COM port that another program writes NMEA lines into.
    /// </summary>
    internal class VirtualPortReader : NMEAReader
    {
        private VPort _virtual_port = null;
        private bool _is_connected = false;
        /// <summary>
        /// Holds a partial line between data events, since one line can arrive over several events.
        /// </summary>
        private StringBuilder _string_builder = new StringBuilder();

        public VirtualPortReader(GPSDevice device)
            : base(device)
        {            
        }

         /// <summary>
        /// Starts the provider reading from the virtual port
        /// </summary>
        public override IResponse Start()
        {
            // OpenPort must be called first; Start only sets the running flag.
            if (_virtual_port == null)
                return Response.Error("You must open the virtual port first!");
            
            _is_running = true;
            return Response.Ok();
        }

        /// <summary>
        /// Stops the provider reading from the virtual port
        /// Closes the virtual port if one is open
        /// </summary>
        public override IResponse Stop()
        {
            _is_running = false;
            if (_virtual_port == null)
                return Response.Ok();
            
            // Setting Created to false removes the virtual port; the next OpenPort makes a new
            // one, possibly on a different number.
            _virtual_port.Created = false;
            _virtual_port = null;
            return Response.Ok();
        }

        /// <summary>
        /// Opens the virtual port, returning its number or -1 if none is available
        /// </summary>
        public int OpenPort()
        {
            // Calling this again is harmless and returns the port that is already open.
            if (_virtual_port != null)
                return _virtual_port.ComPort; 

            int port = GetAvailablePort();
            if (port == -1) return -1;
            _virtual_port = new VPort();
            _virtual_port.ComPort = port;
            _virtual_port.OnDataFromPort += new OnDataFromPort(HandleVirtualPortData);
            _virtual_port.OnClosed += new OnClosed(HandlePortClosed);
            // The port exists only after Created is set, so the handlers are attached before any
            // data can arrive.
            _virtual_port.Created = true;
            _is_connected = true;
            return port;
        }

        public override bool IsConnected()
        {
            return _is_connected;
        }

        private void HandlePortClosed()
        {
            _is_connected = false;
        }


        /// <summary>
        /// Handles data from the virtual port
        /// </summary>
        private void HandleVirtualPortData(string data)
        {
            // We may have more than one sentence at once, and sentences may span across virtual port data 
            // transmissions. To handle this, we cache data up to a delimiter, e.g. CRLF, then push this as a sentence
            int index = data.IndexOf("\r\n");
            while (index >= 0)
            {
                // Example: for "\r\nABC", index is 0, so two characters are skipped and the
                // current builder is emitted as the end of the previous line.
                if (index > 0)
                {
                    string sub = data.Substring(0, index);
                    _string_builder.Append(sub);
                    int next_index = index + 2;
                    if (next_index < data.Length)
                        data = data.Substring(index + 2);
                    else
                        data = "";
                }
                else
                    data = data.Substring(2);

                // The event is raised even when IsRunning is false, so data arrives before Start
                // as well.
                HandleSentenceReceived(_string_builder.ToString());
                index = data.IndexOf("\r\n");
                _string_builder = new StringBuilder();
            }
            // Keeps any trailing partial line for the next event.
            _string_builder.Append(data);                
        }


        /// <summary>
        /// Converts the input string to lower case
        /// </summary>
        private string ConvertToLowerCase(string val)
        {
            return val.ToLower();
        }

        /// <summary>
        /// Gets the next available port to use
        /// </summary>
        private int GetAvailablePort()
        {
            // Port names from the system can differ in case, so they are converted to lower case
            // before comparison.
            List<string> ports = new List<string>(SerialPort.GetPortNames());
            int max = 100;

            ports = ports.ConvertAll<string>(ConvertToLowerCase);

            // The search starts at 3, so ports 1 and 2 are never chosen; -1 means ports 3 to 100
            // are all taken.
            for (int i = 3; i <= max; i++)
            {
                string port = "com" + i;
                if (!ports.Contains(port))
                    return i;
            }

            return -1;
        }
    }
}
