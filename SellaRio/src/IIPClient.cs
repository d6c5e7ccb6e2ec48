/*
 * Declares the COM-visible connection contract that IPClient implements.
 */
using System;

namespace SellaRio
{
	/// <summary>
	/// IIPClient
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
    public interface IIPClient
	{
        void SetLicense(string strLicense);

        bool IsConnected();
        /// <summary>
        /// IPClient puts the virtual COM port number in the response text on success.
        /// </summary>
        IResponseMessage Connect(String strIP, Int32 iPort);
        void Disconnect();
    }
}
