using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SlaveCapture.Properties;
using Xunit;

// The protocol tests listen on one port and the camera is shared: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlaveCapture.Tests
{
    /// <summary>
    /// The slave as Program starts it: FormMain in its own message loop.
    /// </summary>
    public class SlaveFixture : IDisposable
    {
        /// <summary>
        /// Created on the fixture's thread; the test thread reaches it only through Invoke.
        /// </summary>
        private FormMain form;
        private Thread thread;

        public SlaveFixture()
        {
            // Nothing listens there: the update check stays on this machine.
            Settings.Default["UpdateURL"] = "http://127.0.0.1:9/Download/bookslave.txt";
            // The constructor blocks for up to 30 seconds until the form is shown, so tests start
            // only after that.
            ManualResetEvent shown = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                form = new FormMain();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.WaitOne(30000));
        }

        public void Dispose()
        {
            // Close has to run on the form's own thread; closing the main form ends
            // Application.Run, and Join waits up to 10 seconds for the thread to end.
            form.Invoke(new Action(form.Close));
            thread.Join(10000);
        }
    }

    /// <summary>
    /// A master on 127.0.0.1:8090.
    /// </summary>
    public class Master : IDisposable
    {
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// Bytes received but not yet consumed; Expect and ReadBytes remove them from the front.
        /// </summary>
        private List<byte> pending = new List<byte>();
        /// <summary>
        /// Set once a farewell has been sent or the connection has been dropped, so Dispose does
        /// not send MasterDisconnect again.
        /// </summary>
        private bool disconnected;

        // Connects until the slave greets with SlaveConnected: while it replaces its listener after
        // a disconnect, a connection can be reset.
        public Master()
        {
            // Retries for up to 20 seconds; after the deadline the filter no longer matches, so
            // the last IO or socket error propagates.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    client = new TcpClient("127.0.0.1", 8090);
                    stream = client.GetStream();
                    Expect("SlaveConnected");
                    return;
                }
                catch (Exception e) when ((e is IOException || e is SocketException) && DateTime.Now < deadline)
                {
                    // Clearing pending stops bytes from a failed attempt from satisfying the next
                    // greeting.
                    client?.Close();
                    pending.Clear();
                    Thread.Sleep(100);
                }
            }
        }

        public int Available
        {
            // Zero means the slave has sent nothing that has not been read yet.
            get { return pending.Count + client.Available; }
        }

        public void Send(string command)
        {
            // No terminator is sent; the next '>' marks where one message ends.
            byte[] data = Encoding.ASCII.GetBytes(">" + command);
            stream.Write(data, 0, data.Length);
        }

        // Waits for the message `name` and returns it with its values; what came before is skipped.
        public string Expect(string name)
        {
            while (true)
            {
                // For example, with pending ">SlaveFilePropReturn,,0>SlaveImageSend" and name
                // SlaveFilePropReturn, start is 0 and end is 20, which holds a comma. end then
                // moves to the '>' at 23, so 23 bytes are removed and "SlaveFilePropReturn,,0" is
                // returned.
                string text = Encoding.ASCII.GetString(pending.ToArray());
                int start = text.IndexOf(">" + name);
                if (start >= 0)
                {
                    int end = start + 1 + name.Length;
                    // A message without values ends right after its name, so the raw bytes that
                    // follow SlaveImageSend stay in pending for ReadBytes.
                    if (end < text.Length && text[end] == ',')
                        end = text.IndexOf('>', end) < 0 ? text.Length : text.IndexOf('>', end);
                    pending.RemoveRange(0, end);
                    return text.Substring(start + 1, end - start - 1);
                }
                Fill();
            }
        }

        public byte[] ReadBytes(int count)
        {
            // Bytes past count stay in pending for the next call.
            while (pending.Count < count)
                Fill();
            byte[] data = pending.GetRange(0, count).ToArray();
            pending.RemoveRange(0, count);
            return data;
        }

        // Closes without MasterDisconnect, as a master that quits does, or with a reset, as one that
        // is killed with data unread.
        public void Drop(bool reset)
        {
            disconnected = true;
            if (reset)
            {
                // A zero linger time makes the close send a reset instead of a normal shutdown.
                client.LingerState = new LingerOption(true, 0);
                client.Client.Close();
            }
        }

        public void Disconnect()
        {
            disconnected = true;
            Send("MasterDisconnect");
            Expect("SlaveDisconnected");
        }

        // Waits on the task, not on a socket timeout: Mono restarts a timed receive when a
        // garbage collection interrupts it.
        private void Fill()
        {
            // Each read takes up to 64 KiB, and only the bytes that arrived are added.
            byte[] data = new byte[65536];
            Task<int> read = stream.ReadAsync(data, 0, data.Length);
            // WaitAny returns -1 when the 10 seconds pass without the read finishing.
            if (Task.WaitAny(new Task[] { read }, 10000) < 0)
                throw new IOException("The slave sent nothing for 10 seconds.");
            int length = read.GetAwaiter().GetResult();
            // Zero bytes means the slave closed the connection. EndOfStreamException is an
            // IOException, so the constructor's retry and Dispose's catch both handle it.
            if (length == 0)
                throw new EndOfStreamException();
            pending.AddRange(new ArraySegment<byte>(data, 0, length));
        }

        public void Dispose()
        {
            // A failed farewell must not hide the test's own failure.
            try
            {
                if (!disconnected)
                    Disconnect();
            }
            catch (IOException)
            {
            }
            // Runs even when the farewell failed.
            client.Close();
        }
    }

    public class ProtocolTests : IClassFixture<SlaveFixture>
    {
        [Fact]
        public void ConnectAndDisconnectHandshake()
        {
            using (Master master = new Master())
            {
                master.Send("MasterConnect");
                master.Expect("SlaveConnected");
                master.Disconnect();
                // After the farewell the slave ends the connection, so waiting for another message
                // fails.
                Assert.ThrowsAny<IOException>(() => master.Expect("SlaveConnected"));
            }
            // One master leaves with a normal close and one with a reset, neither saying
            // MasterDisconnect; the slave must survive both.
            using (Master gone = new Master())
                gone.Drop(false);
            using (Master reset = new Master())
                reset.Drop(true);
            // The slave listens again and greets the next master.
            using (Master again = new Master())
                again.Send("MasterConnect");
        }

        [Fact]
        public void CaptureSendsTheSavedFileAndAFailedCaptureAllowsTheNext()
        {
            string path = Path.Combine(Path.GetTempPath(), "capture_" + Guid.NewGuid().ToString("N") + ".jpg");
            using (Master master = new Master())
            {
                // Before the first capture there is no file.
                master.Send("MasterGetFileProp");
                // Fields are the message name, the file name and the byte count; both are empty or
                // zero before any capture.
                Assert.Equal("SlaveFilePropReturn,,0", master.Expect("SlaveFilePropReturn"));
                master.Send("MasterGetImage");
                master.Expect("SlaveImageSend");

                // The target's folder is the not-yet-existing .jpg path, so saving cannot succeed
                // and the status reads Fail.
                master.Send("MasterCapture," + Path.Combine(path, "missing-folder", "p.jpg"));
                master.Send("MasterGetCameraStatus");
                Assert.Equal("SlaveCameraStatusReturn,Fail", master.Expect("SlaveCameraStatusReturn"));

                master.Send("MasterCapture," + path);
                string[] prop = master.Expect("SlaveFilePropReturn").Split(',');
                // The file name comes back without its folder, and prop[2] gives the number of
                // image bytes that follow SlaveImageSend.
                Assert.Equal(Path.GetFileName(path), prop[1]);
                master.Send("MasterGetImage");
                master.Expect("SlaveImageSend");
                // The bytes sent are exactly those of the saved file.
                Assert.Equal(File.ReadAllBytes(path), master.ReadBytes(int.Parse(prop[2])));
                master.Send("MasterGetCameraStatus");
                Assert.Equal("SlaveCameraStatusReturn,Complete", master.Expect("SlaveCameraStatusReturn"));
            }
            File.Delete(path);
        }

        [Fact]
        public void CameraSettingsAreSetReadBackAndDescribed()
        {
            using (Master master = new Master())
            {
                master.Send("MasterGetCameraInfo");
                Assert.Equal("SlaveCameraInfoReturn,Stand-in Camera", master.Expect("SlaveCameraInfoReturn"));
                master.Send("MasterSetCameraSet,1030,96");
                // Av 7 is not in the camera's list: refused, Av stays 48.
                master.Send("MasterSetCameraSet,1029,7");
                master.Send("MasterGetCameraSet");
                // The reply lists id,value pairs: 1030 now holds 96, and 1026 is unchanged at 72.
                Assert.Equal("SlaveCameraSetReturn,1030,96,1029,48,1026,72", master.Expect("SlaveCameraSetReturn"));
                master.Send("MasterGetCameraDesc");
                // Each id is followed by a count and then that many allowed values, here five for
                // each of the three ids.
                Assert.Equal("SlaveCameraDescReturn,1030,5,80,88,96,104,112,1029,5,40,48,56,64,72,1026,5,72,80,88,96,104",
                    master.Expect("SlaveCameraDescReturn"));
            }
        }

        [Fact]
        public void LiveViewSendsTheNextFrameOnlyAfterGetEvfComplete()
        {
            using (Master master = new Master())
            {
                master.Send("MasterGetEvfCompatible");
                Assert.Equal("SlaveEvfCompatible,True", master.Expect("SlaveEvfCompatible"));
                master.Send("MasterStartEvf");
                // Two rounds show that the cycle repeats after MasterGetEvfComplete.
                for (int frame = 0; frame < 2; frame++)
                {
                    string[] prop = master.Expect("SlaveEvfReturn").Split(',');
                    master.Send("MasterGetImageEvf");
                    master.Expect("SlaveEvfImageSend");
                    // prop[2] is the frame's byte count; the bytes must decode as an image.
                    using (Image image = Image.FromStream(new MemoryStream(master.ReadBytes(int.Parse(prop[2])))))
                        Assert.True(image.Width > 0);
                    // Nothing arriving for 700 ms shows that the slave holds back the next frame
                    // until MasterGetEvfComplete.
                    Thread.Sleep(700);
                    Assert.Equal(0, master.Available);
                    master.Send("MasterGetEvfComplete");
                }
                // The frame announced after the last Complete is taken from the buffer before live
                // view is ended; Dispose then says farewell.
                master.Expect("SlaveEvfReturn");
                master.Send("MasterEndEvf");
            }
        }
    }
}
