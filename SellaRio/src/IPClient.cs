using System;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;
using System.Timers;
using SerialNET;
using System.Collections.Generic;


namespace SellaRio
{
    /// <summary>
    /// Holds the buffer for an asynchronous socket receive.
    /// </summary>
    internal class SocketState
    {
        public const int MAX_BYTES = 1024;

        #region Member Variables

        public byte[] _objBytes = new byte[MAX_BYTES];
        public Socket _objSocket = null;

        #endregion Member Variables
    }

	/// <summary>
	/// Relays data between a TCP connection and a virtual serial port.
	/// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class IPClient : IIPClient
	{
        #region Member Variables

        VPort       _objPort = null;


        Socket      _objSocket = null;
        TcpClient   _objClient = null;

        #endregion Member Variables

        #region Public Constructor

        public IPClient()
		{
		}

        #endregion Public Constructor

        #region Public Methods
        #region License

        /// <summary>
        /// Sets the Serial.Net license into the control.
        /// </summary>
        /// <param name="strSerialLicense">Serial.Net license key.</param>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void SetLicense(string strSerialLicense)
        {
            License objLicense = new License();

            objLicense.LicenseKey = strSerialLicense;
        }

        #endregion License

        #region Connect/Disconnect

        /// <summary>
        /// Connects to a specified URL and Port.
        /// </summary>
        /// <param name="strIP">URL to connect to.</param>
        /// <param name="iPort">Port to connect at.</param>
        /// <returns></returns>
        [System.Runtime.InteropServices.ComVisible(true)]
        public IResponseMessage Connect(String strIP, Int32 iPort)
        {
            // A new client is made on every call; an earlier client and port are closed first.
            Disconnect();
            _objClient = new TcpClient();

            try
            {
                _objClient.Connect(strIP, iPort);
            }
            catch (System.Exception e)
            {
                _objClient.Close();
                return ResponseMessage.Error(
                    "Could not connect to " + strIP + ":" + iPort + ", Error :- " + e.Message);
            }

            // The socket is taken only after a successful connect, so it is never assigned on a
            // failed attempt.
            _objSocket = _objClient.Client;

            int serialPort = GetAvailablePort();

            // GetAvailablePort returns -1 when COM1 to COM25 are all taken; the TCP connection
            // is closed in that case.
            if (serialPort <= 0)
            {
                _objClient.Close();
                return ResponseMessage.Error(
                    "Could not find a valid port number to use!");
            }

            _objPort = new VPort();
            _objPort.ComPort = serialPort;
            _objPort.OnClosed += new OnClosed(HandlePortClosed);
            _objPort.OnOpened += new OnOpened(HandlePortOpened);
            _objPort.OnDataFromPort += new OnDataFromPort(HandlePortData);
            _objPort.Timeout = 5000;
            // Setting Created last means the handlers and timeout are in place before the port
            // exists.
            _objPort.Created = true;

            SocketState objState = new SocketState();
            // Only one receive is outstanding at a time; HandleSocketData starts the next one
            // after handling each block.
            _objSocket.BeginReceive(objState._objBytes, 0, SocketState.MAX_BYTES, SocketFlags.None, new AsyncCallback(HandleSocketData), objState);

            // The port number goes back as text, so a caller parses GetResponse to find which COM
            // port to open.
            return new ResponseMessage(serialPort.ToString(), true);
        }

        /// <summary>
        /// Checks whether the object is connected to a remote host.
        /// </summary>
        /// <returns>True if connected.</returns>
        [System.Runtime.InteropServices.ComVisible(true)]
        public bool IsConnected()
        {
            if (_objPort == null || _objSocket == null)
                return false;

            return _objSocket.Connected;
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public void Disconnect()
        {
            if (_objPort != null)
                _objPort.Created = false;

            if (_objClient != null)
                _objClient.Close();
        }

        #endregion Connect/Disconnect

        #endregion Public Methods

        #region Event Handlers

        private void HandleSocketData(IAsyncResult objResult)
        {
            try
            {
                SocketState objState = objResult.AsyncState as SocketState;
                // The socket is checked before EndReceive, which is needed to complete the pending
                // receive.
                if (_objSocket == null)
                    return;

                int iBytesRecd = _objSocket.EndReceive(objResult);
                if (_objPort == null)
                    return;

                if (!_objPort.Created)
                    return;

                if (iBytesRecd > 0)
                {
                    // ASCII maps bytes above 127 to '?', so binary data is not relayed unchanged.
                    string data = Encoding.ASCII.GetString(objState._objBytes, 0, iBytesRecd);

                    _objPort.DataToPort(data);
                }
                // A 0-byte receive means the host closed the connection, so the client is closed.
                else
                    _objClient.Close();

                // No new receive is posted once the socket reports disconnected, which ends the
                // receive loop.
                if (!_objSocket.Connected)
                    return;

                SocketState objNewState = new SocketState();
                _objSocket.BeginReceive(objNewState._objBytes, 0, SocketState.MAX_BYTES, SocketFlags.None, new AsyncCallback(HandleSocketData), objNewState);
            }
            catch
            {
            }
        }

        private void HandlePortData(string strData)
        {
            if (_objSocket == null)
                return;

            if (strData == null)
                return;

            // Same ASCII conversion as the socket side, so only 7-bit data survives the trip.
            Byte[] bData = Encoding.ASCII.GetBytes(strData);

            if (_objSocket.Connected)
                _objSocket.Send(bData);
        }

        private void HandlePortOpened()
        {
        }

        private void HandlePortClosed()
        {
            if (_objClient.Connected)
                _objClient.Close();

            // Clearing the port makes HandleSocketData and IsConnected treat the relay as stopped.
            _objPort = null;
        }

        #endregion Event Handlers

        #region Helper Methods

        private string ConvertToLowerCase(string strVal)
        {
            return strVal.ToLower();
        }

        /// <summary>
        /// Returns a free port to use for the virtual communications.
        /// </summary>
        /// <returns></returns>
        private int GetAvailablePort()
        {
            List<string> lstPorts = new List<string>(SerialPort.GetPortNames());
            int iMaxPorts = 25;

            // Names are lowercased so "COM3" and "com3" compare equal in the search below.
            lstPorts = lstPorts.ConvertAll<string>(ConvertToLowerCase);

            // Ports are tried in order from 1, so the lowest free number is chosen; for example,
            // with COM1 and COM2 in use, 3 is returned.
            for (int iCount = 1; iCount <= iMaxPorts; iCount++)
            {
                string strPort = "com" + iCount;

                if (!lstPorts.Contains(strPort))
                    return iCount;
            }

            return -1;
        }        

        #endregion Helper Methods
    }
}
