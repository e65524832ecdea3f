namespace Allevik.Client.Windows.Update {
  using System.Drawing;
  using System.Windows.Forms;

  /// <summary>
  /// The wait window shown while an update is applied; its status line tells what is happening.
  /// </summary>
  internal class PleaseWaitDialog : Form {
    private readonly Label StatusLabel;

    public PleaseWaitDialog() {
      this.Text = "Please Wait";
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.StartPosition = FormStartPosition.CenterScreen;
      this.ControlBox = false;
      this.ClientSize = new Size(320, 80);
      this.StatusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Waiting for the program to exit..." };
      this.Controls.Add(this.StatusLabel);
    }

    /// <summary>
    /// May be called from any thread: the text is handed to the form's own thread.
    /// </summary>
    public void SetStatus(string status) {
      if (this.InvokeRequired) {
        this.BeginInvoke((MethodInvoker)(() => this.StatusLabel.Text = status));
      }
      else {
        this.StatusLabel.Text = status;
      }
    }
  }
}
