/*
 * xUnit tests for DumpDelivery: one posts a report through a fake HTTP proxy on the loopback
 * interface and checks the raw request, one checks numbered copies in a temporary desktop folder,
 * and one checks that Shutdown deletes both files. The tests change shared state (a LocalMachine
 * registry key, an environment variable, open forms), which is why parallel runs are turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MiniDumpHandler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiniDumpHandlerTests
{
  public class DumpDeliveryTests
  {
    /// <summary>
    /// Path.GetTempFileName gives a unique file name, so the F1 and F2 filenames asserted later are
    /// taken from the returned path.
    /// </summary>
    static string WriteTemp(string strText)
    {
      string strFile = Path.GetTempFileName();
      File.WriteAllText(strFile, strText);
      return strFile;
    }

    /// <summary>
    /// Plays the proxy on 127.0.0.1: takes one request, notes whether the sending form is shown,
    /// and answers 200.
    /// </summary>
    class Proxy
    {
      /// <summary>
      /// Port 0 lets the system choose a free port, read back through Port once listening.
      /// </summary>
      public TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
      public string Request;
      public bool SendingFormShown;
      public Thread Server;

      public Proxy()
      {
        // Listening starts before the thread, so a connection made right after construction is
        // queued, not refused.
        Listener.Start();
        Server = new Thread(Serve);
        Server.Start();
      }

      public int Port { get { return ((IPEndPoint)Listener.LocalEndpoint).Port; } }

      void Serve()
      {
        using (TcpClient objClient = Listener.AcceptTcpClient())
        {
          NetworkStream objStream = objClient.GetStream();
          MemoryStream objRequest = new MemoryStream();
          byte[] arrBuffer = new byte[65536];
          int iHeaderEnd = -1, iLength = 0;
          // Reading stops once the whole header and Content-Length body bytes are held, or the
          // client closes; for a header ending at byte 180 and Content-Length 1000, that is at
          // 1180 bytes.
          while (iHeaderEnd < 0 || objRequest.Length < iHeaderEnd + iLength)
          {
            int iRead = objStream.Read(arrBuffer, 0, arrBuffer.Length);
            if (iRead == 0)
              break;
            objRequest.Write(arrBuffer, 0, iRead);
            string strText = Encoding.UTF8.GetString(objRequest.ToArray());
            if (iHeaderEnd < 0 && strText.Contains("\r\n\r\n"))
            {
              iHeaderEnd = strText.IndexOf("\r\n\r\n") + 4;
              string strLength = strText.Split(new[] { "\r\n" }, StringSplitOptions.None).First(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
              // Substring(15) skips the 15 characters of "Content-Length:"; First throws if the
              // request has no such header.
              iLength = int.Parse(strLength.Substring(15).Trim());
            }
          }
          Request = Encoding.UTF8.GetString(objRequest.ToArray());
          // Checked before the answer is written, so it tells whether SendingForm is open while
          // the post is still waiting.
          SendingFormShown = Application.OpenForms.OfType<SendingForm>().Any();
          // Content-Length 4 matches the body "Sent", and Connection: close ends the exchange with
          // the socket.
          byte[] arrAnswer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\nSent");
          objStream.Write(arrAnswer, 0, arrAnswer.Length);
        }
      }
    }

    static void SetProxy(int iPort)
    {
      // Creating this key under LocalMachine needs rights to write that hive; the first test
      // expects SendByEmail to route through the address and port stored here.
      RegistryKey objKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\oblazo\\ProxySettings");
      objKey.SetValue("Address", "127.0.0.1");
      objKey.SetValue("Port", iPort);
      objKey.Close();
    }

    [Fact]
    public void SendByEmailPostsTheReportThroughTheProxy()
    {
      string strDump = WriteTemp("MDMP crash dump");
      string strLog = WriteTemp("Unhandled exception: access violation");
      Proxy objProxy = new Proxy();
      SetProxy(objProxy.Port);

      using (Form objOwner = new Form())
      {
        objOwner.Show();
        Assert.True(DumpDelivery.SendByEmail(objOwner, strDump, strLog, "2.4.1", "Harbour"));
        // Join waits until the request is recorded and answered; Stop then frees the port, so the
        // later send finds nothing listening.
        objProxy.Server.Join();
        objProxy.Listener.Stop();

        string strRequest = objProxy.Request;
        // A request sent to a proxy carries the absolute URL in its request line, so this shows
        // the post went through the proxy.
        Assert.StartsWith("POST http://crashreports.example/web_mail/aspx/upload_email_5a.aspx HTTP/1.1\r\n", strRequest);
        Assert.Contains("name=\"T1\"\r\n\r\nminidumps@crashreports.example\r\n", strRequest);
        Assert.Contains("name=\"S1\"\r\n\r\nMinidump for 2.4.1\r\n", strRequest);
        Assert.Contains("Unhandled exception: access violation", strRequest.Substring(strRequest.IndexOf("name=\"M1\"")));
        Assert.Contains("name=\"__EVENTTARGET\"\r\n\r\nB1\r\n", strRequest);
        Assert.Contains("name=\"N1\"\r\n\r\noblazo.dmp\r\n", strRequest);
        Assert.Contains("name=\"N2\"\r\n\r\noblazo_error.txt\r\n", strRequest);
        Assert.Contains("name=\"F1\"; filename=\"" + Path.GetFileName(strDump) + "\"\r\nContent-Type: application/octet-stream\r\n\r\nMDMP crash dump\r\n", strRequest);
        Assert.Contains("name=\"F2\"; filename=\"" + Path.GetFileName(strLog) + "\"", strRequest);
        Assert.True(objProxy.SendingFormShown);
        // The sending form was open during the post and is closed again by the time SendByEmail
        // returns.
        Assert.False(Application.OpenForms.OfType<SendingForm>().Any());

        // Nothing listens on the proxy's port any more.
        Assert.False(DumpDelivery.SendByEmail(objOwner, strDump, strLog, "2.4.1", "Harbour"));
      }
      // Deletes the parent key and all below it, so later runs start without the proxy setting.
      Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\oblazo");
    }

    [Fact]
    public void SendLaterNumbersTheCopiesWhenThePlainNamesAreTaken()
    {
      string strDesktop = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
      // The assertions rely on SendLater taking the desktop folder from this variable.
      Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", strDesktop);
      // With the plain names taken, the new copies must get numbered names.
      File.WriteAllText(Path.Combine(strDesktop, "oblazo.dmp"), "earlier dump");
      File.WriteAllText(Path.Combine(strDesktop, "oblazo_error.txt"), "earlier log");
      bool blnBoxShown = false;
      // SendLater is expected to show a modal box titled like MainForm, which would block the
      // test; this Forms timer ticks every 50 ms inside that box's message loop on the same
      // thread, finds it and closes it.
      System.Windows.Forms.Timer objTimer = new System.Windows.Forms.Timer();
      objTimer.Interval = 50;
      objTimer.Tick += (s, e) =>
      {
        Form objBox = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "oblazo Error");
        if (objBox == null)
          return;
        blnBoxShown = true;
        objTimer.Stop();
        // Closing the box lets SendLater return, so the assertions below can run.
        objBox.Close();
      };
      objTimer.Start();

      DumpDelivery.SendLater(WriteTemp("dump"), WriteTemp("log"));

      Assert.True(blnBoxShown);
      // The number goes before the extension (oblazo_1.dmp, oblazo_error_1.txt), and the earlier
      // file keeps its old content.
      Assert.Equal("dump", File.ReadAllText(Path.Combine(strDesktop, "oblazo_1.dmp")));
      Assert.Equal("log", File.ReadAllText(Path.Combine(strDesktop, "oblazo_error_1.txt")));
      Assert.Equal("earlier dump", File.ReadAllText(Path.Combine(strDesktop, "oblazo.dmp")));
    }

    [Fact]
    public void ShutdownDeletesTheDumpAndTheLog()
    {
      string strDump = WriteTemp("dump"), strLog = WriteTemp("log");
      // Both temporary files exist before this call, so their absence afterward comes from
      // Shutdown.
      DumpDelivery.Shutdown(strDump, strLog);
      Assert.False(File.Exists(strDump));
      Assert.False(File.Exists(strLog));
    }
  }
}
