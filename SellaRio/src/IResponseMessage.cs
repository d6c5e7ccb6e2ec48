/*
 * COM-visible call result: a success flag and its message text.
 */
namespace SellaRio
{
	/// <summary>
	/// IResponseMessage
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
    public interface IResponseMessage
	{
		bool GetIsOk();
		string GetResponse();
    }
}
