/*
 * A small dialog whose single centered label says the report is being sent; with ControlBox off it
 * has no close button, and with a Manual start position it appears at whatever Location the code
 * showing it sets.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MiniDumpHandler
{
  /// <summary>
  /// Shown while the crash report is being sent.
  /// </summary>
  internal class SendingForm : Form
  {
    public SendingForm()
    {
      Text = "oblazo";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      ControlBox = false;
      StartPosition = FormStartPosition.Manual;
      ClientSize = new Size(320, 60);

      Label objLabel = new Label();
      objLabel.Text = "Sending the crash report, please wait...";
      objLabel.Dock = DockStyle.Fill;
      objLabel.TextAlign = ContentAlignment.MiddleCenter;
      Controls.Add(objLabel);
    }
  }
}
