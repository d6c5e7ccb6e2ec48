using System.Runtime.InteropServices;

namespace GPSLibrary
{
    /// <summary>
    /// A standard response to return the result of an operation to be used across multiple platforms
    /// </summary>
    [ComVisible(true)]
    public class Response : IResponse
    {
        /// <summary>
        /// A default-constructed response reports failure with an empty message.
        /// </summary>
        private bool _blnIsOk = false;
        private string _strMessage = "";

        /// <summary>
        /// Default constructor
        /// </summary>
        public Response()
        {
        }

        /// <summary>
        /// Constructor using status and message
        /// </summary>
        public Response(bool blnIsOk, string strMessage)
        {
            _blnIsOk = blnIsOk;
            _strMessage = strMessage;
        }

        /// <summary>
        /// Returns true if the operation was performed ok, false otherwise
        /// </summary>
        [ComVisible(true)]
        public bool IsResponseOk()
        {
            return _blnIsOk;
        }

        /// <summary>
        /// Gets the response message
        /// </summary>
        [ComVisible(true)]
        public string GetResponseMessage()
        {
            return _strMessage;
        }

        /// <summary>
        /// Internal, quick response methods
        /// </summary>
        internal static Response Ok()
        {
            // Every success reports the same fixed text, so callers should branch on IsResponseOk
            // and not on the message.
            return new Response(true, "Ok");
        }

        internal static Response Error(string strMessage)
        {
            return new Response(false, strMessage);
        }
    }
}
