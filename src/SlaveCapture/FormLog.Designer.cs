using System.ComponentModel;
using System.Windows.Forms;

#nullable disable
namespace SlaveCapture;

public partial class FormLog : Form
{
  private IContainer components;
  private TableLayoutPanel tableLayoutPanel1;
  private Panel panel1;
  private Button btnOK;
  private ListView lsvLog;
  private ColumnHeader columnHeader1;
  private ColumnHeader columnHeader2;
  private ColumnHeader columnHeader3;

  public event FormLog.Log_Closing LogClosing;

  protected override void Dispose(bool disposing)
  {
    if (disposing && this.components != null)
      this.components.Dispose();
    base.Dispose(disposing);
  }

  public delegate void Log_Closing(bool sender, System.EventArgs e);
}
