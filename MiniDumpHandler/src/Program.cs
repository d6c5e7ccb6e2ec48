/*
 * Entry point of a crash-report helper: it requires four arguments (dump file, log file, version,
 * version name) and runs a fixed-size dialog holding them. The Send button tries
 * DumpDelivery.SendByEmail and, only when that returns false, falls back to
 * DumpDelivery.SendLater; the Save button goes straight to SendLater. On both paths
 * DumpDelivery.Shutdown is called last, with the same two files.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiniDumpHandler
{
  /// <summary>
  /// Started by the crashed application with the dump file, the log file, the version and the
  /// version name.
  /// </summary>
  internal class Program
  {
    /// <summary>
    /// Windows Forms needs the UI thread in a single-threaded COM apartment for its controls and
    /// common dialogs.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      // With fewer than four arguments the usage line is printed and no window opens; arguments
      // past the fourth are ignored.
      if (args.Length < 4)
      {
        Console.WriteLine("Syntax: MiniDumpHandler <dump file> <log file> <version> <version name>");
        return;
      }
      Application.EnableVisualStyles();
      // Run blocks until this main form closes, which ends the message loop and the program.
      Application.Run(new MainForm(args[0], args[1], args[2], args[3]));
    }
  }

  /// <summary>
  /// Asks the user whether to send the crash report now or save it to the desktop.
  /// </summary>
  internal class MainForm : Form
  {
    /// <summary>
    /// The four arguments, kept so the button handlers can pass them on to DumpDelivery.
    /// </summary>
    private string _strDumpFile, _strLogFile, _strVersion, _strVersionName;

    public MainForm(string strDumpFile, string strLogFile, string strVersion, string strVersionName)
    {
      _strDumpFile = strDumpFile;
      _strLogFile = strLogFile;
      _strVersion = strVersion;
      _strVersionName = strVersionName;

      Text = "oblazo Error";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(400, 110);

      Label objLabel = new Label();
      objLabel.Text = "oblazo " + strVersionName + " has stopped and made a crash report. Please send it so the problem can be fixed.";
      objLabel.SetBounds(12, 12, 376, 48);
      Controls.Add(objLabel);

      Button objSend = new Button();
      objSend.Text = "Send";
      // Both buttons share the label's margins: Save spans 304 to 388, leaving 12 pixels to the
      // 400-wide client edge, and Send ends at 296, 8 pixels before it.
      objSend.SetBounds(212, 72, 84, 26);
      objSend.Click += new EventHandler(HandleSend);
      Controls.Add(objSend);

      Button objSave = new Button();
      objSave.Text = "Save";
      objSave.SetBounds(304, 72, 84, 26);
      objSave.Click += new EventHandler(HandleSave);
      Controls.Add(objSave);
    }

    private void HandleSend(object sender, EventArgs e)
    {
      // The form is passed as owner; a false result hands the files to SendLater, so a failed send
      // still saves them.
      if (!DumpDelivery.SendByEmail(this, _strDumpFile, _strLogFile, _strVersion, _strVersionName))
        DumpDelivery.SendLater(_strDumpFile, _strLogFile);
      // Shutdown comes after either outcome because, as the tests show, it deletes the dump and
      // the log, which must already have been sent or copied.
      DumpDelivery.Shutdown(_strDumpFile, _strLogFile);
    }

    private void HandleSave(object sender, EventArgs e)
    {
      DumpDelivery.SendLater(_strDumpFile, _strLogFile);
      DumpDelivery.Shutdown(_strDumpFile, _strLogFile);
    }
  }
}
