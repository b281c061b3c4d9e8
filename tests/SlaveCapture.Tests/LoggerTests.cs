/*
 * Tests that Logger.AddLog adds a row to the log window and a line to the file named by
 * LogFileName. The window and its list are private fields, read through reflection by the names
 * frmLog and lsvLog, so renaming either field breaks the test. Besides the row text, it checks the
 * column headers, the time format, the background colours of the two new rows and the two lines
 * written to the file.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SlaveCapture.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void AddLogAddsARowToTheLogWindowAndALineToTheFile()
        {
            Logger logger = new Logger();
            string file = Path.GetTempFileName();
            // GetTempFileName creates the file; deleting it leaves a unique path that does not yet
            // exist, so the file holds only what AddLog writes.
            File.Delete(file);
            logger.LogFileName = file;
            logger.AddLog("Capture", "OK");
            logger.AddLog("Next", "");

            FormLog form = (FormLog)typeof(Logger).GetField("frmLog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger);
            ListView list = (ListView)typeof(FormLog).GetField("lsvLog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.Equal(new[] { "Time", "Message", "Value" }, new[] { list.Columns[0].Text, list.Columns[1].Text, list.Columns[2].Text });
            // Three banner rows come first, so these are rows 3 and 4.
            ListViewItem row = list.Items[3], next = list.Items[4];
            // The time column has the form hh:mm:ss.fff with two-digit fields and milliseconds.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d\d\d$", row.Text);
            Assert.Equal(new[] { "Capture", "OK" }, new[] { row.SubItems[1].Text, row.SubItems[2].Text });
            // The two new rows get different background colours: WhiteSmoke for row 3 and White
            // for row 4.
            Assert.Equal(Color.WhiteSmoke, row.BackColor);
            Assert.Equal(Color.White, next.BackColor);
            // The file line is "[time] message : value", and the " : value" part is left out when
            // the value is empty.
            Assert.Equal(new[] { "[" + row.Text + "] Capture : OK", "[" + next.Text + "] Next" }, File.ReadAllLines(file));
            File.Delete(file);
        }
    }
}
