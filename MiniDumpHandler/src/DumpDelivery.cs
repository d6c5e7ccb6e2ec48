using System;
using System.IO;
using System.Web;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

namespace MiniDumpHandler
{
  internal class DumpDelivery
  {
    public static string strWebAddress = "http://crashreports.example/web_mail/aspx/upload_email_5a.aspx";
    public static string strEmailAddress = "minidumps@crashreports.example";

    /// <summary>
    /// This deletes the source files and exits, so call it only after they have been sent or
    /// copied.
    /// </summary>
    public static void Shutdown(string strDumpFile, string strLogFile)
    {
      if (File.Exists(strDumpFile))
        File.Delete(strDumpFile);

      if (File.Exists(strLogFile))
        File.Delete(strLogFile);

      Application.Exit();
    }

    // save files in case of emergency
    public static void SendLater(string strDumpFile, string strLogFile)
    {
      // set up save location
      string strPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      string strNameDmp = strPath + "\\oblazo.dmp";

      // see if dmp is already there
      string strDmpNameStored = "";
      string strLogNameStored = "";
      int iCounter = 0;
      // The counter picks the first free dump name, so earlier saves are kept: if oblazo.dmp and
      // oblazo_1.dmp exist, this gives oblazo_2.dmp.
      while (File.Exists(strNameDmp))
      {
        iCounter++;
        strNameDmp = strPath + "\\oblazo_"+Convert.ToString(iCounter)+".dmp";
      }

      // make copy
      File.Copy(strDumpFile, strNameDmp);

      strDmpNameStored = Path.GetFileName(strNameDmp);

      // copy log file over
      if( iCounter == 0 )
        strNameDmp = strPath + "\\oblazo_error.txt";
      else
        strNameDmp = strPath + "\\oblazo_error_"+Convert.ToString(iCounter)+".txt";

      strLogNameStored = Path.GetFileName(strNameDmp);

      // The log name reuses the dump's counter so each pair shares a suffix (oblazo_2.dmp goes
      // with oblazo_error_2.txt); its existence is never checked, so overwrite is allowed.
      File.Copy(strLogFile, strNameDmp, true);

      // tell user files were saved
      string strMessage = "The following files have been saved to your desktop:";
      strMessage += "\r\n" + strDmpNameStored;
      strMessage += "\r\n" + strLogNameStored;
      strMessage += "\r\n\r\n" + "Please email these to " + strEmailAddress + " for processing!";

      MessageBox.Show(strMessage, "oblazo Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
      
    }

    public static bool SendByEmail(Form objOwner, 
                                   string strDumpFile, string strLogFile, 
                                   string strVersion, string strVersionName)
    {
      // With no proxy given, the other overload falls back to the registry settings.
      return SendByEmail(objOwner, 
                         strDumpFile, strLogFile, 
                         strVersion, strVersionName, 
                         null);
    }

    // actually do the submission
    public static bool SendByEmail(Form objOwner, 
                                   string strDumpFile, string strLogFile, 
                                   string strVersion, string strVersionName, 
                                   ProxyDetails objProxy)
    {
      //
      // Show the SENDING FORM
      //
      SendingForm objSend=new SendingForm();
      objSend.Show(objOwner);

      // set position
      int iTop, iLeft;
      Point objStart = objOwner.Location;
      // This centers the form on its owner: owner X=100, width 400, form width 200 gives
      // 100+200-100=200.
      iLeft = objStart.X + (objOwner.Width/2);
      iLeft -= (objSend.Width/2);
      iTop = objOwner.Location.Y + (objOwner.Height/2);
      iTop -= (objSend.Height/2);

      objSend.Location = new Point(iLeft, iTop);

      //
      // Build the text for the report
      //

      // start with subject
      string strSubject = "Minidump for " + strVersion;

      // build body text - add details of error and log file
      string strBody = "A minidump was generated with the following details: " + Environment.NewLine;
      // The whole log is placed in the body as well as attached as F2.
      strBody += File.ReadAllText(strLogFile);
      strBody += Environment.NewLine + Environment.NewLine;

      //
      // Build the HTTP post
      //
      wwHttp objHTTP = new wwHttp();

      objHTTP.PostMode = wwHttp.PostModes.Multipart_Forms;

      // load the form fields expected by the web page
      objHTTP.AddPostKey("T1", strEmailAddress);   
      objHTTP.AddPostKey("S1", strSubject);       
      objHTTP.AddPostKey("M1", strBody);          
      objHTTP.AddPostKey("__EVENTTARGET", "B1");  

      // attach the files and their names
      objHTTP.AddPostFile("F1", strDumpFile);                  
      objHTTP.AddPostFile("F2", strLogFile);
      // File names are sent as separate fields so the server sees fixed names whatever the local
      // paths are.
      objHTTP.AddPostKey("N1", "oblazo.dmp"); 
      objHTTP.AddPostKey("N2", "oblazo_error.txt");

      //
      // Proxy Resolution
      //

      // check for proxy if not already set
      if (objProxy == null)
      {
        // check for registry settings for proxy
        RegistryKey objKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\oblazo");

        if (objKey != null)
        {
          objKey = objKey.OpenSubKey("ProxySettings");

          if (objKey != null)
          {
            // there are settings, load them
            string strAddress = objKey.GetValue("Address").ToString();
            // Port must hold an integer value, or int.Parse throws here.
            int iPort = int.Parse(objKey.GetValue("Port").ToString());

            // if not "noproxy" use these settings
            if (!strAddress.StartsWith("NOPROXY"))
              objProxy = new ProxyDetails(strAddress, iPort);
          
          }
        }

      }

      // do proxy stuff
      if (objProxy != null)
      {
        // Only a real proxy is written back, so later calls without a proxy argument pick it up
        // from the registry.
        if (!objProxy.Address.StartsWith("NOPROXY"))
        {
          // save proxy details to registry for use by other apps; a user who may not write the
          // machine's settings still sends through the proxy
          try
          {
            RegistryKey objLM = Registry.LocalMachine.CreateSubKey("SOFTWARE\\oblazo");
            RegistryKey objKey = objLM.CreateSubKey("ProxySettings");
            objKey.SetValue("Address", objProxy.Address);
            objKey.SetValue("Port", objProxy.Port);
            objKey.Close();
            objLM.Close();
          }
          catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException)
          {
          }
        }


        // set proxy details, unless the caller's marker says there is none
        if (!objProxy.Address.StartsWith("NOPROXY"))
          objHTTP.ProxyAddress = objProxy.Address + ":" + objProxy.Port.ToString();

        // only set proxy user if set
        if (objProxy.UseCredentials)
        {
          objHTTP.ProxyUsername = objProxy.UserName;
          objHTTP.ProxyPassword = objProxy.Password;
        }
        else
        {
          // clear any proxy user details
          objHTTP.ProxyUsername = "";
          objHTTP.ProxyPassword = "";
        }
      }


      // send the file
      HttpWrapper httpWrap = new HttpWrapper(strWebAddress, objHTTP);

      // thread stuff
      ThreadStart httpThread = new ThreadStart(httpWrap.Run);
      Thread sendThread = new Thread(httpThread);
      sendThread.Start();

      // keep alive while sending files
      while (sendThread.IsAlive)
      {
        Thread.Sleep(10);
        Application.DoEvents();
      }

      objSend.Close();

      // send back results of send
      return !objHTTP.Error;
    }


    // keeps app alive while web request is being resolved.  use for thread stuff
    public static void ShowProgress()
    {
      Application.DoEvents();
      while(true)
        Application.DoEvents();
    }

    // object for thread creation
    private class HttpWrapper
    {

      /// <summary>
      /// This holds the address and request because ThreadStart passes no arguments to Run.
      /// </summary>
      private string _strAddress = "";
      private wwHttp _objHTTP;

      public HttpWrapper(string strAddress, wwHttp objHTTP)
      {
        _strAddress = strAddress;
        _objHTTP = objHTTP;
      }

      public void Run()
      {
        _objHTTP.GetUrl(_strAddress);
      }
    }
  }
}
