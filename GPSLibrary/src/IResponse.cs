/*
 * Reports whether an operation succeeded, with an accompanying message.
 */
using System.Runtime.InteropServices;

namespace GPSLibrary
{
    [ComVisible(true)]
    public interface IResponse
    {
        bool IsResponseOk();
        string GetResponseMessage();
    }
}
