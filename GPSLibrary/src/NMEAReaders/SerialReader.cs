using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace GPSLibrary.NMEAReaders
{
    internal class SerialReader : NMEAReader
    {
        private SerialPort _serial_port = null;
        private System.IO.Stream _base_stream = null;
        private StringBuilder _string_builder = null;

        /// <summary>
        /// The port is only configured here; it is not opened until Start.
        /// </summary>
        public SerialReader(GPSDevice device, string com_port, int baud)
            : base(device)
        {
            _serial_port = new SerialPort(com_port, baud);
            // RTS and DTR are raised before opening because some receivers do not transmit until
            // those lines are asserted.
            _serial_port.RtsEnable = true;
            _serial_port.DtrEnable = true;
        }

        public override bool IsConnected()
        {
            // IsOpen is tested first, because BaseStream throws on a closed port.
            return _serial_port.IsOpen && _serial_port.BaseStream.CanRead;
        }
        
        /// <summary>
        /// Stops the provider reading from the serial port
        /// </summary>
        public override IResponse Stop()
        {
            _is_running = false;
            _base_stream = null;
            // Closing the port stops DataReceived; the handlers stay attached, and Start attaches
            // them only once.
            _serial_port.Close();  
            return Response.Ok();
        }


        /// <summary>
        /// Starts the serial reader
        /// </summary>
        public override IResponse Start()
        {
            try
            {
                _string_builder = new StringBuilder();
                // Null bytes are dropped before they reach the buffer, so they never end up inside
                // a sentence.
                _serial_port.DiscardNull = true;
                // Any subscriptions from an earlier Start are removed first, so each chunk is
                // handled once.
                _serial_port.DataReceived -= new SerialDataReceivedEventHandler(HandleSerialData);
                _serial_port.ErrorReceived -= new SerialErrorReceivedEventHandler(HandleSerialError);
                _serial_port.DataReceived += new SerialDataReceivedEventHandler(HandleSerialData);
                _serial_port.ErrorReceived += new SerialErrorReceivedEventHandler(HandleSerialError);
                _serial_port.Open();
                
                // Open normally throws on failure, so this check is a second guard, and both paths
                // end in the catch below.
                if (!_serial_port.IsOpen)
                    throw new Exception("Port could not be opened!");                

                _is_running = true;
            }
            catch (Exception e)
            {
                return Response.Error("Unable to open connection to serial reader! Error :- " + e.Message);
            }

            return Response.Ok();
        }

        void HandleSerialError(object sender, SerialErrorReceivedEventArgs e)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override IResponse SendString(string data_to_send)
        {
            try
            {
                if (!_is_running) 
                    return Response.Error("Device is not running!");

                // The port's own encoding is used, with CRLF appended by Environment.NewLine on
                // Windows, since receivers expect lines ended that way.
                byte [] to_send = _serial_port.Encoding.GetBytes(data_to_send + Environment.NewLine);
                
                _serial_port.Write(to_send, 0, to_send.Length);
            }
            catch (Exception e)
            {
                return Response.Error("Unable to send string via Serial Port, Error :- " + e.Message);
            }
            return Response.Ok();
        }


        /// <summary>
        /// Handles data from the serial port
        /// </summary>
        private void HandleSerialData(object sender, SerialDataReceivedEventArgs e)
        {
            if (e.EventType == SerialData.Chars)
            {        
                // The event can report characters that an earlier event already read, so zero
                // available bytes is a normal case.
                int bytes_to_read = _serial_port.BytesToRead;
                if (bytes_to_read == 0) return;
                
                byte[] data_buffer = new byte[bytes_to_read];
                _serial_port.Read(data_buffer, 0, bytes_to_read);

                // Decoding as ASCII turns any byte above 127 into '?', which later fails the
                // checksum.
                string raw_data = Encoding.ASCII.GetString(data_buffer);

                // We may have one or more NMEA sentences
                // We need to extract them from our buffer, and call HandleData for each one 
                int index = raw_data.IndexOf("\r\n");
                while (index >= 0)
                {
                    // A CRLF at index zero means the text since the last delimiter is already in
                    // the builder, so only the two delimiter characters are skipped.
                    if (index > 0)
                    {
                        string sub = raw_data.Substring(0, index);
                        _string_builder.Append(sub);
                        // Example: for "ABC\r\n", index is 3 and next_index is 5, which equals the
                        // length, so nothing is left to carry over.
                        int next_index = index + 2;
                        if (next_index < raw_data.Length)
                            raw_data = raw_data.Substring(index + 2);
                        else
                            raw_data = ""; 
                    }
                    else
                        raw_data = raw_data.Substring(2);

                    // An empty builder, as with two CRLFs in a row, still raises an event;
                    // HandleSentence rejects it.
                    HandleSentenceReceived(_string_builder.ToString());
                    index = raw_data.IndexOf("\r\n");
                    // The builder is replaced only after the event, so the handler always sees the
                    // finished line.
                    _string_builder = new StringBuilder();
                }
                // Text after the last CRLF is kept so it can be joined with the next chunk.
                _string_builder.Append(raw_data);                
            }
        }


        /// <summary>
        /// Handles data from the serial port
        /// </summary>
        private void HandleSerialData(IAsyncResult result)
        {
            if (_base_stream == null) return;
            if (!_serial_port.IsOpen) return;

            try
            {
                // EndRead is called before any other check so the finished asynchronous read is
                // always completed.
                int bytes_read = _base_stream.EndRead(result);

                BufferState state = result.AsyncState as BufferState;
                if (state == null) return;

                if (!IsRunning) return;

                // We should have some data, so handle it
                if (bytes_read > 0)
                {
                    string nmea_data = Encoding.ASCII.GetString(state.buffer, 0, bytes_read);
                }

                // Set the stream up to read some more data
                if (_base_stream != null && _serial_port.IsOpen)
                {
                    // A new buffer is made for every read, sized from the port's read buffer, so
                    // no pending read shares memory with another.
                    BufferState new_state = new BufferState(_serial_port.ReadBufferSize);
                    _base_stream.BeginRead(new_state.buffer, 0, new_state.BufferSize, new AsyncCallback(HandleSerialData), new_state);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                // Reading is queued again after an error as well, so one failed read does not end
                // the loop.
                if (_base_stream != null && _serial_port.IsOpen)
                {
                    BufferState new_state = new BufferState(_serial_port.ReadBufferSize);
                    _base_stream.BeginRead(new_state.buffer, 0, new_state.BufferSize, new AsyncCallback(HandleSerialData), new_state);
                }
            }
        }
    }
}
