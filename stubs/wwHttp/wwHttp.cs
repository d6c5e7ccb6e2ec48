// Stand-in for wwHttp, a third-party HTTP helper that no registry serves. Only what DumpDelivery
// uses: a multipart form built from keys and files, posted with the framework's HttpWebRequest,
// optionally through a proxy.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace MiniDumpHandler
{
  internal class wwHttp
  {
    public enum PostModes { Multipart_Forms }

    public PostModes PostMode { get; set; }
    public string ProxyAddress { get; set; }
    public string ProxyUsername { get; set; }
    public string ProxyPassword { get; set; }
    /// <summary>
    /// True when the last request failed or the server answered with an error status.
    /// </summary>
    public bool Error { get; private set; }

    private string _strBoundary = "----wwHttp" + Guid.NewGuid().ToString("N");
    private MemoryStream _objPostData = new MemoryStream();

    public void AddPostKey(string strKey, string strValue)
    {
      WritePostText("--" + _strBoundary + "\r\nContent-Disposition: form-data; name=\"" + strKey + "\"\r\n\r\n" + strValue + "\r\n");
    }

    public void AddPostFile(string strKey, string strFile)
    {
      WritePostText("--" + _strBoundary + "\r\nContent-Disposition: form-data; name=\"" + strKey + "\"; filename=\"" + Path.GetFileName(strFile) +
                    "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
      byte[] arrFile = File.ReadAllBytes(strFile);
      _objPostData.Write(arrFile, 0, arrFile.Length);
      WritePostText("\r\n");
    }

    /// <summary>
    /// Posts the form to the address and gives back the answer's text ("" on failure).
    /// </summary>
    public string GetUrl(string strUrl)
    {
      try
      {
        HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(strUrl);
        objRequest.Method = "POST";
        objRequest.ContentType = "multipart/form-data; boundary=" + _strBoundary;
        objRequest.ServicePoint.Expect100Continue = false;
        if (!string.IsNullOrEmpty(ProxyAddress))
        {
          WebProxy objProxy = new WebProxy(ProxyAddress);
          if (!string.IsNullOrEmpty(ProxyUsername))
            objProxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
          objRequest.Proxy = objProxy;
        }

        byte[] arrBody = _objPostData.ToArray();
        byte[] arrEnd = Encoding.UTF8.GetBytes("--" + _strBoundary + "--\r\n");
        objRequest.ContentLength = arrBody.Length + arrEnd.Length;
        using (Stream objStream = objRequest.GetRequestStream())
        {
          objStream.Write(arrBody, 0, arrBody.Length);
          objStream.Write(arrEnd, 0, arrEnd.Length);
        }
        using (WebResponse objResponse = objRequest.GetResponse())
        using (StreamReader objReader = new StreamReader(objResponse.GetResponseStream()))
        {
          Error = false;
          return objReader.ReadToEnd();
        }
      }
      catch (Exception)
      {
        // HttpWebRequest throws on an error status as well as on a failed connection.
        Error = true;
        return "";
      }
    }

    private void WritePostText(string strText)
    {
      byte[] arrText = Encoding.UTF8.GetBytes(strText);
      _objPostData.Write(arrText, 0, arrText.Length);
    }
  }
}
