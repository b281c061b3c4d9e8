/*
 * Shows log rows of time, message and value in a details list, colouring alternate rows and
 * scrolling to the newest. OK only hides the form, while closing it raises LogClosing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SlaveCapture
{
  public partial class FormLog : Form
  {
    public FormLog()
    {
      this.InitializeComponent();
      this.StartPosition = FormStartPosition.Manual;
      this.Location = new Point(0, 0);
    }

    public void AddList(string time, string message, string value)
    {
      if (time == null)
        time = "";
      if (message == null)
        message = "";
      if (value == null)
        value = "";
      ListViewItem listViewItem = new ListViewItem(time);
      listViewItem.SubItems.Add(message);
      listViewItem.SubItems.Add(value);
      Color backColor = Color.WhiteSmoke;
      // Count is read before the add, so the first row (count 0) is White, the second WhiteSmoke,
      // and so on.
      if (this.lsvLog.Items.Count % 2 == 0)
        backColor = Color.White;
      this.lsvLog.Items.Add(listViewItem);
      if (this.lsvLog.Items.Count <= 0)
        return;
      this.lsvLog.Items[this.lsvLog.Items.Count - 1].EnsureVisible();
      this.lsvLog.Items[this.lsvLog.Items.Count - 1].BackColor = backColor;
    }

    /// <summary>
    /// Hiding keeps the form and its rows for a later Show.
    /// </summary>
    private void btnClose_Click(object sender, EventArgs e) => this.Hide();

    private void FormLog_FormClosing(object sender, FormClosingEventArgs e) => this.LogClosing(true, null);
  }
}
