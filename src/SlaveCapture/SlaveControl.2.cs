/*
 * Runs a TCP server that lets a remote master drive this machine. Start resolves the host's first
 * IPv4 address and spawns a thread that accepts one master socket at a time. SendAndReceive then
 * reads '>Master...' commands from that socket and raises events for the host application to act
 * on. Replies are queued as '>Slave...' strings in commandQuery and sent one at a time; image-send
 * replies jump to the front and are followed by a raw file upload on the same socket. The flags
 * sending, waitingImage and canCapture are shared between the listening thread and callers of the
 * public methods, and they gate when the next reply may go out.
 */
using System; 
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;
using Canon.Eos.Framework;
using Canon.Eos.Framework.Internal.SDK;
using Canon.Eos.Framework.Eventing; 
using LogManage;
using System.Drawing;

namespace SlaveCapture
{
    public class SlaveControl
    {
        // network
        private System.Net.Sockets.Socket slaveSocket;
        /// <summary>
        /// Null until Listening starts it. ClearMasterAndWait replaces it with a fresh listener,
        /// and the accept loop in Listening runs while it is non-null.
        /// </summary>
        private System.Net.Sockets.TcpListener masterListen = null;
        /// <summary>
        /// Set by FindIP, so the IP getter needs Start to have run first.
        /// </summary>
        private System.Net.IPAddress hostIPAddress;

        // user interface
        public delegate void Cam_Capture(string path, EventArgs e);
        public delegate void Get_CameraInfo(object sender, EventArgs e);
        public delegate void Get_Status(bool connected, EventArgs e);
        public delegate void Get_CameraProp(object sender, EventArgs e);
        /// <summary>
        /// Carries a property identifier and value, both parsed as unsigned integers from a
        /// MasterSetCameraSet command.
        /// </summary>
        public delegate void Set_CameraProp(uint PropertyID, uint data, EventArgs e);
        public delegate void Get_PropData(object sender, EventArgs e);

        // Live view
        public delegate void Cam_EvfControl(object sender, EventArgs e);

        // camera interface
        public event Cam_Capture CamCapture;
        public event Get_CameraInfo GetCameraInfo;
        public event Get_Status GetStatus;
        public event Get_CameraProp GetCameraProp;
        public event Set_CameraProp SetCameraProp;
        public event Get_PropData GetCamDesc;
        public event Cam_EvfControl CamEvfControl;

        // status
        private int port = 8090;
        /// <summary>
        /// False from the moment a capture is requested until its image upload finishes or
        /// TIMEOUT_CAPTURE passes, so capture commands that arrive meanwhile are ignored.
        /// </summary>
        private bool canCapture = true;
        private bool canSendEVF = false;
        private bool evfStarting = false;
        private bool evfCompatible = false;
        /// <summary>
        /// Re-entrancy guard around SendRespondInQuery; while it is true, AddCommandQuery only
        /// enqueues.
        /// </summary>
        private bool sending = false;
        /// <summary>
        /// Set after a SlaveEvfReturn or SlaveFilePropReturn reply is sent. While it is true,
        /// queued replies are held back until an image-send reply is queued or TIMEOUT_EVFSEND has
        /// passed since timeoutStart.
        /// </summary>
        private bool waitingImage = false;

        // local settings
        private string defaultPath = "C:\\Program Files\\Bririrel\\Capture Slave\\Picture\\";
        /// <summary>
        /// Path of the last captured image, used both for the MasterGetFileProp reply and the
        /// SlaveImageSend upload, so it must be set before those commands arrive.
        /// </summary>
        private string filePath = "";
        private string fileEvf = "";
        private string status = "";

        /// <summary>
        /// Pending replies, each already prefixed with '&gt;'; index 0 is sent next.
        /// </summary>
        public List<string> commandQuery = new List<string>();
        /// <summary>
        /// In milliseconds: a capture pending for more than 20 s is released on the next capture
        /// command, and replies held by waitingImage are released after 5 s.
        /// </summary>
        private const double TIMEOUT_CAPTURE = 20 * 1000;
        private const double TIMEOUT_EVFSEND = 5 * 1000;
        /// <summary>
        /// Start of the current waitingImage period; it is not restarted while the slave is already
        /// waiting.
        /// </summary>
        private DateTime timeoutStart = DateTime.Now;
        private DateTime timeoutCanCapture = DateTime.Now;
         
        // thread
        private Thread listeningThread;

        public SlaveControl()
        {
        }

        public string IP
        {
            get { return hostIPAddress.ToString(); }
        }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public int Port
        {
            get { return port; }
            // Out-of-range values fall back to 8090 rather than throwing; for example, -1 or 70000
            // both give 8090. The value is used the next time a listener is created.
            set
            {
                if (value < 0 || value > 65535)
                {
                    port = 8090;
                }
                else
                {
                    port = value;
                }
            }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string FileEvf
        {
            get { return fileEvf; }
            set { fileEvf = value; }
        }

        public bool CanCapture
        {
            get { return canCapture; }
            set { canCapture = value; }
        }

        public bool CanSendEVF
        {
            get { return canSendEVF; }
            set { canSendEVF = value; }
        }

        public bool EvfStarting
        {
            get { return evfStarting; }
            set { evfStarting = value; }
        }

        public bool EvfCompatible
        {
            get { return evfCompatible; }
            set { evfCompatible = value; }
        }

        /// <summary>
        /// Resets the reply queue and all protocol flags to their idle values, then resolves the
        /// address and starts listening on a new thread. ResetNetwork also calls it to restart
        /// after a connection reset.
        /// </summary>
        public void Start()
        {
            commandQuery.Clear();

            sending = false;
            canCapture = true;
            canSendEVF = false;
            evfStarting = false;
            waitingImage = false;

            // check app startup path
            defaultPath = Application.StartupPath + @"\Picture\";

            // find client ip address
            FindIP();

            // start thread for network listening
            listeningThread = new Thread(new ThreadStart(Listening));
            listeningThread.Start();
        }
         
        /// <summary>
        /// Takes the first IPv4 entry the resolver returns for the local host name. If there is
        /// none, strIP stays empty and IPAddress.Parse throws a FormatException out of Start.
        /// </summary>
        private void FindIP()
        {
            // get host name
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            // find host ip
            string strIP = "";
            for (int i = 0; i < host.AddressList.Length; i++)
            {
                if (host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    strIP = host.AddressList[i].ToString(); break;
                }
            }
            hostIPAddress = IPAddress.Parse(strIP);
        }

        /// <summary>
        /// Body of the listening thread. It binds to the host address and port, then accepts
        /// masters one at a time; SendAndReceive blocks until that master leaves, and by then
        /// ClearMasterAndWait has put in the new listener that the next AcceptSocket uses. A
        /// connection reset triggers ResetNetwork. Any other exception ends the thread without a
        /// log entry.
        /// </summary>
        private void Listening()
        {
            try
            {
                IPEndPoint ip = new IPEndPoint(hostIPAddress, port);

                // open listen for client connection
                masterListen = new TcpListener(ip);
                masterListen.Start();

                while (masterListen != null)
                {
                    slaveSocket = masterListen.AcceptSocket();

                    // receive and send command  
                    if (slaveSocket.Connected) { SendAndReceive(); }
                }
            }
            catch (System.Net.Sockets.SocketException socketEx)
            {
                AddLog("Exception : " + socketEx.ErrorCode.ToString(), socketEx.Message);

                // Only a reset is recovered from; other socket errors are logged and end the
                // listening loop.
                if (socketEx.SocketErrorCode == SocketError.ConnectionReset)
                {
                    AddLog("Auto reset network");
                    ResetNetwork();
                }
            } 
            catch
            {
            }
        }

        /// <summary>
        /// Closes the socket and listener, then calls Start, which spawns a new listening thread.
        /// When this runs on the listening thread itself, that thread is not aborted; it returns
        /// out of Listening once this method finishes.
        /// </summary>
        private void ResetNetwork()
        {
            // shutdown socket; a reset socket is no longer connected
            if (slaveSocket != null)
            {
                if (slaveSocket.Connected)
                {
                    slaveSocket.Shutdown(SocketShutdown.Both);
                    slaveSocket.Disconnect(false);
                }
                slaveSocket.Close();
            }

            // shutdown listen
            if (masterListen != null) 
            { 
                masterListen.Stop(); 
            }

            // shutdown thread and then restart; the listening thread itself ends on its own
            if (listeningThread != Thread.CurrentThread) { listeningThread.Abort(); }
            slaveSocket = null;
            masterListen = null; 

            // Start overwrites listeningThread and creates a new listener on the current port.
            Start(); 
            GetStatus(false, null); 
        }

        /// <summary>
        /// Command loop for one connected master. A single read may carry several commands;
        /// SplitCommand separates them, and each one is dispatched by comparing its first comma
        /// field with the MasterCommand names. The loop ends when a read returns nothing or when
        /// MasterDisconnect arrives, and either way the socket is closed and a fresh listener is
        /// opened.
        /// </summary>
        private void SendAndReceive()
        {
            if (slaveSocket == null) { return; }

            // check if socket is ready
            GetStatus(true, null);
            if (slaveSocket.Connected)
            {
                AddLog("Connected");
                // Queues the handshake reply at once, before any command arrives.
                AddCommandQuery(Command.SlaveCommand.SlaveConnected.ToString());
            }

            while (slaveSocket != null)
            {
                string received = ReceiveCommand();
                // A zero-length read means the master closed its side.
                if (received.Length == 0) { break; } // master closed the connection
                string[] command = SplitCommand(received);

                if (command != null)
                {
                    for (int j = 0; j < command.Length; j++)
                    {
                        string commandSplit = command[j];

                        // Parameters follow the command name, separated by commas; for example,
                        // 'MasterCapture,img01' gives para = [MasterCapture, img01].
                        string[] para = commandSplit.Split(',');
                        string receive = para[0].Trim();

                        // debug message
                        if (receive.Length > 1 && receive.Length < 500)
                        {
                            string receiveMsg = receive.Replace("Master", "[M] ");
                            // Removes the name and the comma after it, leaving the raw parameter
                            // text for the log.
                            string receiveValue = commandSplit.Remove(0, receive.Length);
                            if (receiveValue.Length > 1) { receiveValue = receiveValue.Remove(0, 1); }
                            AddLog(receiveMsg, receiveValue);
                        }
                        else
                        {
                            AddLog("Message length : ", receive.Length.ToString());
                        }

                        if (receive == Command.MasterCommand.MasterConnect.ToString())
                        {
                            AddCommandQuery(Command.SlaveCommand.SlaveConnected.ToString());
                        }
                        else if (receive == Command.MasterCommand.MasterDisconnect.ToString())
                        {
                            // stop live view
                            evfStarting = false;
                            canSendEVF = false;
                            CamEvfControl(false, null); 

                            // Resetting the queue and flags here matches what Start sets up, so
                            // the next master starts from idle state.
                            commandQuery.Clear();
                            sending = false;
                            canCapture = true;
                            waitingImage = false;

                            SendRespondHighPriority(Command.SlaveCommand.SlaveDisconnected);
                            ClearMasterAndWait();

                            // Leaves only the for loop; the while loop then ends because
                            // ClearMasterAndWait has set slaveSocket to null.
                            break;
                        }
                        else if (receive == Command.MasterCommand.MasterGetCameraInfo.ToString())
                        {
                            GetCameraInfo(this, null);        
                        }
                        else if (receive == Command.MasterCommand.MasterGetCameraSet.ToString())
                        {
                            GetCameraProp(this, null);   
                        }
                        else if (receive == Command.MasterCommand.MasterSetCameraSet.ToString())
                        {
                            // Requires a name plus exactly two unsigned integers; anything else is
                            // ignored without a reply. For example, 'MasterSetCameraSet,1024,5'
                            // raises SetCameraProp(1024, 5).
                            if (para.Length == 3)
                            {
                                uint PropertyID, data;
                                if (uint.TryParse(para[1], out PropertyID) && uint.TryParse(para[2], out data))
                                {
                                    SetCameraProp(PropertyID, data, null);
                                }
                            }
                        }
                        else if (receive == Command.MasterCommand.MasterGetCameraDesc.ToString())
                        {
                            GetCamDesc(this, null);   
                        }
                        else if (receive == Command.MasterCommand.MasterCapture.ToString())
                        {
                            // check time out
                            if (canCapture == false && WaitImageTimeOut(timeoutCanCapture, TIMEOUT_CAPTURE))
                            {
                                AddLog("Capturing...", "time out");

                                canCapture = true;
                            }

                            // do capture
                            if (canCapture && para.Length == 2)
                            {
                                // Starts only for a command with exactly one parameter; canCapture
                                // returns to true after the image upload in SendRespondInQuery or
                                // through the timeout above.
                                canCapture = false;

                                // set time out
                                timeoutCanCapture = DateTime.Now;

                                string name = (para.Length > 1) ? para[1] : defaultPath + "noname00";
                                CamCapture(name, null);
                            }
                        }
                        else if (receive == Command.MasterCommand.MasterGetFileProp.ToString())
                        {
                            // Reply is 'SlaveFilePropReturn,<name>,<size>'; sending it puts the
                            // slave into waitingImage.
                            AddCommandQuery(Command.SlaveCommand.SlaveFilePropReturn.ToString() + "," + SetFileProperty(filePath));   
                        }
                        else if (receive == Command.MasterCommand.MasterGetImage.ToString())
                        {
                            // Queued at the front; when it is sent, the file at filePath follows
                            // on the same socket.
                            AddCommandQuery(Command.SlaveCommand.SlaveImageSend.ToString());
                        }
                        else if (receive == Command.MasterCommand.MasterGetCameraStatus.ToString())
                        {
                            AddCommandQuery(Command.SlaveCommand.SlaveCameraStatusReturn.ToString() + "," + status);   
                        }
                        else if (receive == Command.MasterCommand.MasterStartEvf.ToString())
                        {
                            evfStarting = true;
                            canSendEVF = true;
                            CamEvfControl(true, null);
                        }
                        else if (receive == Command.MasterCommand.MasterEndEvf.ToString())
                        {
                            evfStarting = false;
                            canSendEVF = false;
                            CamEvfControl(false, null);
                        }
                        else if (receive == Command.MasterCommand.MasterGetEvfCompatible.ToString())
                        {
                            // bool.ToString gives 'True' or 'False'.
                            AddCommandQuery(Command.SlaveCommand.SlaveEvfCompatible.ToString() + "," + evfCompatible.ToString());
                        }
                        else if (receive == Command.MasterCommand.MasterGetImageEvf.ToString())
                        {
                            AddCommandQuery(Command.SlaveCommand.SlaveEvfImageSend.ToString());
                        }
                        else if (receive == Command.MasterCommand.MasterGetEvfComplete.ToString())
                        {
                            // master has received evf image
                            AddLog("Get Evf complete...");
                            // Set back to true only after the master acknowledges a frame, so at
                            // most one live-view frame is outstanding.
                            canSendEVF = true;
                        }
                    }
                } 
            }

            ClearMasterAndWait();
            GetStatus(false, null); 
        }

        /// <summary>
        /// Splits one read into separate commands. Each command starts with '&gt;Master', and
        /// splitting on that token removes it, so 'Master' is added back to each piece. For
        /// example, '&gt;MasterConnect&gt;MasterGetCameraInfo' yields ['MasterConnect',
        /// 'MasterGetCameraInfo'].
        /// </summary>
        private string[] SplitCommand(string command)
        {
            string[] splitCommand = null;

            if (command != null)
            {
                splitCommand = command.Split(new string[] { ">Master" }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < splitCommand.Length; i++)
                {
                    splitCommand[i] = "Master" + splitCommand[i].Trim();
                }
            }

            return splitCommand; 
        }

        /// <summary>
        /// Blocks in Receive until data arrives, decodes the buffer as ASCII and keeps only the
        /// first recBytes characters. Returns an empty string when there is no connected socket or
        /// the master has closed the connection.
        /// </summary>
        private string ReceiveCommand()
        {
            string netStreamRead = "";
            if (slaveSocket != null && slaveSocket.Connected)
            {
                byte[] data = new byte[32767];
                int recBytes = slaveSocket.Receive(data, data.Length, 0);
                netStreamRead = Encoding.ASCII.GetString(data);
                netStreamRead = netStreamRead.Substring(0, recBytes);
            } 

            return netStreamRead;
        }

        /// <summary>
        /// Drops the reply when no master is connected. Image-send replies go to the front of the
        /// queue and clear waitingImage, because they are what a waiting slave holds for; all other
        /// replies go to the back. Sending starts at once unless a send is already in progress.
        /// </summary>
        public void AddCommandQuery(string param)
        {
            if (slaveSocket != null && slaveSocket.Connected)
            {
                string[] returnParam = param.Split(',');
                string returnCommand = returnParam[0];

                if (returnCommand == Command.SlaveCommand.SlaveEvfImageSend.ToString() ||
                    returnCommand == Command.SlaveCommand.SlaveImageSend.ToString())
                {
                    waitingImage = false;
                    commandQuery.Insert(0, ">" + param);
                }
                else
                {
                    commandQuery.Add(">" + param);
                }
                 
                if (!sending) { CheckCommandQuery(); }
            }
        }

        private void CheckCommandQuery()
        {
            if (slaveSocket != null && slaveSocket.Connected && commandQuery.Count > 0)
            {
                // send
                SendRespondInQuery();
            }
        }

        /// <summary>
        /// Sends the head of the queue, then calls CheckCommandQuery again, so the queue drains one
        /// reply per call until it is empty or waitingImage holds it. While the slave is waiting, a
        /// call only checks whether 5 s have passed since timeoutStart. Held replies therefore move
        /// on only when another call reaches this method, such as the next AddCommandQuery.
        /// </summary>
        private void SendRespondInQuery()
        {
            if (slaveSocket != null)
            {
                if (slaveSocket.Connected)
                {
                    if (!waitingImage)
                    {
                        if (!sending && commandQuery.Count > 0)
                        {
                            // Set before the send, so AddCommandQuery calls made meanwhile only
                            // enqueue.
                            sending = true;

                            // command string
                            string sCommand = commandQuery[0]; 
                            commandQuery.RemoveAt(0);

                            // command to byte
                            byte[] byteTime = null;  
                            byteTime = Encoding.ASCII.GetBytes(sCommand);

                            Thread.Sleep(100);

                            // send command/file size
                            slaveSocket.Send(byteTime, byteTime.Length, 0); 

                            // debug message
                            string[] commandSplit = sCommand.Split(',');
                            string send = commandSplit[0].Trim();

                            if (send.Length > 1 && send.Length < 500)
                            { 
                                // Log form turns '>SlaveX' into '[S] X'.
                                string sendMsg = send.Replace(">Slave", "[S] ");
                                string sendValue = sCommand.Remove(0, send.Length);
                                if (sendValue.Length > 1) { sendValue = sendValue.Remove(0, 1); }
                                AddLog(sendMsg, sendValue);
                            }
                            else
                            {
                                AddLog("Message length : ", send.Length.ToString()); 
                            }

                            // start sending image
                            if (send == ">" + Command.SlaveCommand.SlaveImageSend.ToString())
                            {
                                AddLog("Upload image file...");
                                // The file bytes follow the command on the same socket, with no
                                // separator or length prefix.
                                Thread.Sleep(500);
                                SlaveUploadFile(filePath, slaveSocket);
                                // The end of the upload, not the end of the capture, re-enables
                                // capture.
                                canCapture = true; // can capture next one image!
                            }

                            // start sending evf image
                            if (send == ">" + Command.SlaveCommand.SlaveEvfImageSend.ToString())
                            {
                                AddLog("Upload EVF image file...");
                                Thread.Sleep(300);
                                SlaveUploadFile(fileEvf, slaveSocket); 
                            }

                            // set time out
                            if (send == ">" + Command.SlaveCommand.SlaveEvfReturn.ToString() || send == ">" + Command.SlaveCommand.SlaveFilePropReturn.ToString())
                            {
                                // if waiting image start new timer
                                if (!waitingImage)
                                { 
                                    // Only the first return in a waiting period starts the clock,
                                    // so further returns do not extend the 5 s.
                                    timeoutStart = DateTime.Now;
                                }

                                // set waiting image 
                                waitingImage = true;
                            }
                             
                            // closing send command
                            sending = false;
                            CheckCommandQuery();
                        }
                    }
                    else
                    {
                        // Each check sleeps 20 ms inside WaitImageTimeOut.
                        if (WaitImageTimeOut(timeoutStart, TIMEOUT_EVFSEND))
                        {
                            waitingImage = false;
                            CheckCommandQuery();
                        }
                    }
                }
                else
                {
                    // Clearing the flag here keeps sending from staying true once the socket is
                    // gone.
                    sending = false;
                }
            }
            else
            {
                sending = false;
            }
        }

        /// <summary>
        /// Sleeps 20 ms, then reports whether more than timeout milliseconds have passed since
        /// timeStart. For example, with timeStart 5.1 s ago and a timeout of 5000, it returns true.
        /// </summary>
        private bool WaitImageTimeOut(DateTime timeStart, double timeout)
        {
            bool isTimeOut = false; 

            Thread.Sleep(20);
            DateTime timeEnd = DateTime.Now;
            // time out return
            if ((timeEnd - timeStart).TotalMilliseconds > timeout)
            {
                isTimeOut = true;
            }

            return isTimeOut;
        }

        /// <summary>
        /// Returns 'name,size' for an existing file; for a missing file, the string is built from a
        /// FileProp whose fields were never filled in.
        /// </summary>
        public string SetFileProperty(string path)
        {
            string actionString = "";

            Command.FileProp feedback = new Command.FileProp();
            if (File.Exists(path))
            {
                FileInfo FinfoSend = new FileInfo(path);
                feedback.Name = FinfoSend.Name;
                feedback.Size = FinfoSend.Length;
            }

            actionString = feedback.Name + "," + feedback.Size;

            return actionString;
        }

        /// <summary>
        /// Streams the file in 1024-byte chunks over a NetworkStream that wraps the master's
        /// socket. Errors are logged and not rethrown. The completion line is logged even after a
        /// failure or when the file does not exist.
        /// </summary>
        private void SlaveUploadFile(string path, Socket socket)
        {
            Socket remoteSocket = socket;
            try
            {
                FileInfo Finfo = new FileInfo(path);
                if (Finfo.Exists)
                {
                    // local file size
                    long fileSize = Finfo.Length;
                    long fileCount = 0;
                    int bufferSize = 1024, readSize = 0;
                    byte[] buffer = new byte[bufferSize];

                    // open file
                    using (FileStream FS = new FileStream(path, FileMode.Open, FileAccess.Read))
                    using (NetworkStream networkStream = new NetworkStream(remoteSocket))
                    {
                        while (fileCount < fileSize && networkStream.CanWrite)
                        {
                            readSize = FS.Read(buffer, 0, buffer.Length);

                            networkStream.Write(buffer, 0, readSize); // write to network
                            // Advanced by the bytes actually read; the loop stops once the file
                            // length measured before the upload is reached.
                            fileCount += readSize;
                        }

                        // close file
                        networkStream.Close();
                        networkStream.Dispose();
                        FS.Close();
                        FS.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("... Transfer file exception", ex.ToString());
            }

            AddLog("Send file complete", "----------------------");
        }

        /// <summary>
        /// Closes the current master connection and replaces the listener with a new one on the
        /// same address and port, which the Listening loop uses for its next AcceptSocket. It then
        /// reports disconnected status.
        /// </summary>
        private void ClearMasterAndWait()
        {
            if (slaveSocket != null)
            {
                slaveSocket.Shutdown(SocketShutdown.Both);
                slaveSocket.Disconnect(false);
                slaveSocket.Close();
            }

            if (masterListen != null) { masterListen.Stop(); }

            slaveSocket = null;
            masterListen = null;

            IPEndPoint ip = new IPEndPoint(hostIPAddress, port);

            // open listen for client connection
            masterListen = new TcpListener(ip);
            masterListen.Start();

            // report status
            GetStatus(false, null);   
        }

        /// <summary>
        /// Tells a connected master it is disconnecting before shutting the socket down, then
        /// aborts the listening thread. Needs Start to have run first, because listeningThread is
        /// null before then.
        /// </summary>
        public void Close()
        {
            // send disconnect command
            if (slaveSocket != null)
            {
                if (slaveSocket.Connected)
                {
                    SendRespondHighPriority(Command.SlaveCommand.SlaveDisconnected);
                }

                slaveSocket.Shutdown(SocketShutdown.Both);
                slaveSocket.Disconnect(false);
                slaveSocket.Close();
            } 
            listeningThread.Abort();

            if (masterListen != null) { masterListen.Stop(); }

            slaveSocket = null;
            masterListen = null;

            // report status
            GetStatus(false, null); 
        }

        /// <summary>
        /// Skips the queue and ignores the sending and waitingImage flags, writing '&gt;' plus the
        /// command name straight to the socket. This is how disconnect notices go out before
        /// teardown.
        /// </summary>
        public void SendRespondHighPriority(Command.SlaveCommand command)
        {
            if (slaveSocket != null && slaveSocket.Connected)
            {
                string sendMsg = command.ToString().Replace("Slave", "[S] ");
                AddLog(sendMsg);

                string commandNow = ">" + command.ToString();
                byte[] byteTime = null;  
                byteTime = Encoding.ASCII.GetBytes(commandNow);

                // send command
                slaveSocket.Send(byteTime, byteTime.Length, 0); 
            } 
        }

        public delegate void LogChange(string message, string value);
        public event LogChange Logger;
        /// <summary>
        /// Both overloads raise Logger directly, so a handler must be attached before any path that
        /// logs.
        /// </summary>
        private void AddLog(string message)
        {
            Logger(message, "");
        }

        private void AddLog(string message, string value)
        {
            Logger(message, value);
        }
    }
}
