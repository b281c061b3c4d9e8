using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SlaveCapture.Properties;
using Xunit;

namespace SlaveCapture.Tests
{
    public class CheckUpdateTests
    {
        private static CheckUpdate.VersionChecked Check(HttpListener listener, string served)
        {
            // Not awaited: when the check asks elsewhere, no request ever comes.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                // The served version is ASCII and ends with CRLF.
                byte[] data = Encoding.ASCII.GetBytes(served + "\r\n");
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            });
            return new CheckUpdate().VersionIsLatest();
        }

        [Fact]
        public void VersionIsLatestComparesTheServedVersionWithTheProgramsOwn()
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so HttpListener can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            Settings.Default["UpdateURL"] = prefix + "Download/bookslave.txt";

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Assert.Equal(CheckUpdate.VersionChecked.IsLatest, Check(listener, "1.3.0.0"));
                Assert.Equal(CheckUpdate.VersionChecked.NotLatest, Check(listener, "1.4.0.0"));
            }
            // The listener has been disposed, so nothing answers at that URL.
            Assert.Equal(CheckUpdate.VersionChecked.NotConnect, new CheckUpdate().VersionIsLatest());
        }
    }
}
