namespace SellaRio
{
	/// <summary>
	/// Summary description for ResponseMessage.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public class ResponseMessage : IResponseMessage
	{
		/// <summary>
		/// Stays empty, not null, when the parameterless constructor is used, so GetResponse never
		/// returns null in that case.
		/// </summary>
		string			_strMessage = "";
		/// <summary>
		/// Defaults to false, so an instance built by COM through the public constructor reports
		/// failure until set otherwise.
		/// </summary>
		bool			_blnIsOk = false;

		#region Public Constructor

		/// <summary>
		/// Public parameterless constructor lets COM clients create the object; only the internal
		/// constructor sets the fields.
		/// </summary>
		public ResponseMessage()
		{
		}

		#endregion Public Constructor

		/// <summary>
		/// Response Message.
		/// </summary>
		/// <param name="strMessage">Message containing to return.</param>
		/// <returns></returns>
		internal ResponseMessage(string strMessage, bool blnIsOk)
		{
			_strMessage = strMessage;
			_blnIsOk = blnIsOk;
		}

		#region Public Methods

		/// <summary>
		/// Returns whether the request was successful.
		/// </summary>
		/// <returns></returns>
		[System.Runtime.InteropServices.ComVisible(true)]
		public bool GetIsOk()
		{
			return _blnIsOk;
		}

		/// <summary>
		/// Returns the response message.
		/// </summary>
		/// <returns></returns>
		[System.Runtime.InteropServices.ComVisible(true)]
		public string GetResponse()
		{
			return _strMessage;
		}

		#endregion Public Methods

		/// <summary>
		/// Provides a seamless way to return error code responses with user supplied messages.
		/// </summary>
		/// <param name="strMessage">Message to return.</param>
		/// <returns></returns>
		public static ResponseMessage Error(string strMessage)
		{
			// The message is stored as given, so a null here makes GetResponse return null.
			return new ResponseMessage(strMessage, false);
		}

		/// <summary>
		/// Provides a seamless way to return OK responses.
		/// </summary>
		/// <returns></returns>
		public static ResponseMessage OK()
		{
			// On success from Connect, the text is the COM port number rather than "OK".
			return new ResponseMessage("OK", true);
		}
	}
}
