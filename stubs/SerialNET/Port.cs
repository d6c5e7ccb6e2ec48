// Stand-in for the Port helper of SerialNET, a vendor virtual COM port library that no package
// registry serves.
namespace SerialNET
{
	public class Port
	{
		/// <summary>
		/// One byte per character of the text.
		/// </summary>
		public static byte[] StringToByteArray( string strData )
		{
			byte[] arrBytes = new byte[strData.Length];
			for ( int i = 0; i < strData.Length; i++ )
				arrBytes[i] = ( byte )strData[i];
			return arrBytes;
		}
	}
}
