/*
 * Writes each event both to a FormLog list and to a text file, one timestamped line per call. The
 * constructor first removes an old file, then writes a dated header through AddLog. When the form
 * closes, a new FormLog replaces it so later AddLog and ShowLog calls still have a form.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SlaveCapture
{
  public class Logger
  {
    private FormLog frmLog;
    private string logFileName;

    public Logger()
    {
      this.frmLog = new FormLog();
      this.logFileName = "C:\\event.log";
      // Any error from reading or deleting the file is swallowed, so construction always goes on.
      try
      {
        FileInfo fileInfo = new FileInfo(this.LogFileName);
        // Keeps a file created today or yesterday: a file created on the 5th is kept on the 6th
        // and deleted on the 7th.
        if (Math.Abs((DateTime.Now.Date - fileInfo.CreationTime.Date).TotalDays) > 1)
          fileInfo.Delete();
      }
      catch
      {
      }
      DateTime now = DateTime.Now;
      // Parts are not zero-padded: day 6 of month 3 gives "6/3/" followed by the year.
      string date = now.Day.ToString() + "/";
      date = date + now.Month.ToString() + "/";
      date += now.Year.ToString();
      // These header lines go to the list and the log file after the old-file check above.
      this.AddLog("==============================================================================");
      this.AddLog("=                    LOG event from capture slave v1.3                       =" + date);
      this.AddLog("==============================================================================");
      this.frmLog.LogClosing += new FormLog.Log_Closing(this.frmLog_LogClosing);
    }

    public string LogFileName
    {
      get => this.logFileName;
      set => this.logFileName = value;
    }

    public void AddLog(string message)
    {
      if (message == null)
        return;
      string time = this.timeString();
      this.frmLog.AddList(time, message, "");
      this.AppendLogFile("[" + time + "] " + message);
    }

    public void AddLog(string message, string value)
    {
      if (message == null)
        return;
      string time = this.timeString();
      this.frmLog.AddList(time, message, value);
      string line = "[" + time + "] " + message;
      // " : value" is added only for a non-empty value, so a null or empty value leaves just the
      // timestamped message.
      if (value != null && value.Length > 0)
        line = line + " : " + value;
      this.AppendLogFile(line);
    }

    public void ShowLog()
    {
      this.frmLog.Show();
      this.frmLog.Focus();
    }

    private string timeString()
    {
      DateTime now = DateTime.Now;
      // Zero-padded, e.g. 9 h 5 min 3 s 7 ms gives 09:05:03.007, with no date part.
      return now.Hour.ToString("00") + ":" + now.Minute.ToString("00") + ":" + now.Second.ToString("00") + "." + now.Millisecond.ToString("000");
    }

    private void AppendLogFile(string message)
    {
      try
      {
        if (this.logFileName.Length <= 0)
          return;
        // A new file is written from its start, while an existing one is appended to at its end.
        FileMode mode = FileMode.OpenOrCreate;
        if (File.Exists(this.logFileName))
          mode = FileMode.Append;
        FileStream fileStream = new FileStream(this.logFileName, mode);
        // ASCII encoding turns any non-ASCII character into '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(message + "\r\n");
        fileStream.Write(bytes, 0, bytes.Length);
        fileStream.Close();
        fileStream.Dispose();
      }
      catch
      {
      }
    }

    private void frmLog_LogClosing(bool closing, EventArgs e)
    {
      if (!closing)
        return;
      // The closed form is disposed, so a fresh one with the same handler takes its place, without
      // the earlier rows.
      this.frmLog = new FormLog();
      this.frmLog.LogClosing += new FormLog.Log_Closing(this.frmLog_LogClosing);
    }
  }
}
