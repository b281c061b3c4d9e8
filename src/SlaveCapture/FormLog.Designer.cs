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

  private void InitializeComponent()
  {
    this.tableLayoutPanel1 = new TableLayoutPanel();
    this.lsvLog = new ListView();
    this.columnHeader1 = new ColumnHeader();
    this.columnHeader2 = new ColumnHeader();
    this.columnHeader3 = new ColumnHeader();
    this.panel1 = new Panel();
    this.btnOK = new Button();
    this.tableLayoutPanel1.SuspendLayout();
    this.panel1.SuspendLayout();
    this.SuspendLayout();
    this.tableLayoutPanel1.ColumnCount = 1;
    this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    this.tableLayoutPanel1.Controls.Add((Control) this.lsvLog, 0, 0);
    this.tableLayoutPanel1.Controls.Add((Control) this.panel1, 0, 1);
    this.tableLayoutPanel1.Dock = DockStyle.Fill;
    this.tableLayoutPanel1.Name = "tableLayoutPanel1";
    this.tableLayoutPanel1.RowCount = 2;
    this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
    this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
    this.lsvLog.Columns.AddRange(new ColumnHeader[3]
    {
      this.columnHeader1,
      this.columnHeader2,
      this.columnHeader3
    });
    this.lsvLog.Dock = DockStyle.Fill;
    this.lsvLog.FullRowSelect = true;
    this.lsvLog.Name = "lsvLog";
    this.lsvLog.UseCompatibleStateImageBehavior = false;
    this.lsvLog.View = View.Details;
    this.columnHeader1.Text = "Time";
    this.columnHeader1.Width = 90;
    this.columnHeader2.Text = "Message";
    this.columnHeader2.Width = 300;
    this.columnHeader3.Text = "Value";
    this.columnHeader3.Width = 200;
    this.panel1.Controls.Add((Control) this.btnOK);
    this.panel1.Dock = DockStyle.Fill;
    this.panel1.Name = "panel1";
    this.btnOK.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    this.btnOK.Location = new System.Drawing.Point(510, 6);
    this.btnOK.Name = "btnOK";
    this.btnOK.Size = new System.Drawing.Size(75, 25);
    this.btnOK.Text = "OK";
    this.btnOK.UseVisualStyleBackColor = true;
    this.btnOK.Click += new System.EventHandler(this.btnClose_Click);
    this.ClientSize = new System.Drawing.Size(600, 400);
    this.Controls.Add((Control) this.tableLayoutPanel1);
    this.Name = nameof (FormLog);
    this.Text = "Log";
    this.FormClosing += new FormClosingEventHandler(this.FormLog_FormClosing);
    this.tableLayoutPanel1.ResumeLayout(false);
    this.panel1.ResumeLayout(false);
    this.ResumeLayout(false);
  }

  public delegate void Log_Closing(bool closing, System.EventArgs e);
}
