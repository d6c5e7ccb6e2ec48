namespace MiniDumpHandler
{
  /// <summary>
  /// The proxy through which the report is posted; credentials are used only when UseCredentials is set.
  /// </summary>
  internal class ProxyDetails
  {
    public ProxyDetails(string strAddress, int iPort)
    {
      Address = strAddress;
      Port = iPort;
    }

    public string Address { get; set; }
    public int Port { get; set; }
    public bool UseCredentials { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
  }
}
