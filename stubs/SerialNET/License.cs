// Stand-in for the license class of SerialNET, a vendor virtual COM port library that no package
// registry serves. It keeps the key it is given and checks nothing.
namespace SerialNET
{
	public class License
	{
		public string LicenseKey { get; set; }
	}
}
