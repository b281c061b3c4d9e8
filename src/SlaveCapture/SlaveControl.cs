/*
 * Runs the slave end of a text command protocol over TCP for a camera: Start picks the host's
 * first IPv4 address and starts a thread that accepts one master connection at a time. For each
 * connection, SendAndReceive reads incoming text, splits it into commands, logs them, and either
 * raises events for the host to drive the camera or queues a reply. Replies go through
 * commandQuery, which SendRespondInQuery drains one message at a time on whatever thread queued
 * it. Image sends jump to the front of the queue. After a file-property or EVF return is sent,
 * waitingImage holds the queue until an image send arrives or a timeout passes. The events are
 * invoked without null checks, so ipChange, Logger, GetStatus and any event a received command
 * raises need handlers before Start.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

namespace SlaveCapture
{
    public class SlaveControl
    {
        /// <summary>
        /// Milliseconds a capture may stay blocked: a MasterCapture arriving more than 20000 ms
        /// after the last capture began forces canCapture back to true.
        /// </summary>
        private const double TIMEOUT_CAPTURE = 20000;
        /// <summary>
        /// Milliseconds the queue stays blocked by waitingImage before SendRespondInQuery gives up
        /// waiting and resumes sending.
        /// </summary>
        private const double TIMEOUT_EVFSEND = 5000;

        private int port;
        /// <summary>
        /// True while SendRespondInQuery is handling a message; while it is set, AddCommandQuery
        /// only enqueues and does not start draining.
        /// </summary>
        private bool sending;
        /// <summary>
        /// Cleared when a capture starts. It is set again after the image file is uploaded, on
        /// MasterDisconnect, or by the capture timeout.
        /// </summary>
        private bool canCapture;//Capture
        /// <summary>
        /// Set by MasterStartEvf and MasterGetEvfComplete and cleared by MasterEndEvf or a
        /// disconnect. Nothing in this class reads it except the CanSendEVF property.
        /// </summary>
        private bool canSendEVF;
        private bool evfStarting;
        private bool evfCompatible;
        /// <summary>
        /// While true, SendRespondInQuery sends nothing from the queue and only checks
        /// TIMEOUT_EVFSEND against timeoutStart.
        /// </summary>
        private bool waitingImage;
        /// <summary>
        /// Guards ResetNetwork and the address-change handler so a restart already in progress is
        /// not entered again.
        /// </summary>
        private bool canAutoReset;//Capture
        /// <summary>
        /// Fallback folder for captures. The constructor uses the startup path, and Start switches
        /// it to its temp subfolder.
        /// </summary>
        private string defaultPath;
        /// <summary>
        /// File uploaded after SlaveImageSend and described by the SlaveFilePropReturn reply.
        /// </summary>
        private string filePath;
        /// <summary>
        /// File uploaded after SlaveEvfImageSend.
        /// </summary>
        private string fileEvf;
        private string status;//Capture
        /// <summary>
        /// The single accepted master connection, or null when none is open.
        /// </summary>
        private Socket slaveSocket;
        private TcpListener masterListen;
        private IPAddress hostIPAddress;

        /// <summary>
        /// Outgoing messages, each already prefixed with Command.SplitCommand. Index 0 is always
        /// the next one sent.
        /// </summary>
        public List<string> commandQuery;//Capture
        private DateTime timeoutStart;//EVF
        private DateTime timeoutCanCapture;
        private Thread listeningThread;

        #region Delegate raiseEvent
        public delegate void Cam_Capture(string path, EventArgs e);
        public delegate void Set_CameraProp(uint PropertyID, uint data, EventArgs e);
        public delegate void Get_CameraInfo(object sender, EventArgs e);
        public delegate void Get_CameraProp(object sender, EventArgs e);
        public delegate void Get_PropData(object sender, EventArgs e);
        public delegate void Cam_EvfControl(object sender, EventArgs e);
        public delegate void Get_Status(bool connected, EventArgs e);
        public delegate void LogChange(string message, string value);
        public delegate void IPChange(string ip);
        #endregion

        #region event
        public event Cam_Capture CamCapture;//Capture
        public event Get_CameraInfo GetCameraInfo;
        public event Get_Status GetStatus;
        public event Get_CameraProp GetCameraProp;
        public event Set_CameraProp SetCameraProp;
        public event Get_PropData GetCamDesc;
        public event Cam_EvfControl CamEvfControl;//EVF
        public event LogChange Logger;
        public event IPChange ipChange;
        #endregion

        #region Property
        /// <summary>
        /// hostIPAddress is only set by FindIP, so this getter has an address only after Start.
        /// </summary>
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
            // Out-of-range ports fall back to 8090; for example, 70000 becomes 8090. The value is
            // used the next time a listener is created.
            set { port = (value < 0 || value > 65535) ? 8090 : value; }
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

        public bool CanCapture//Capture中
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
        #endregion

        /// <summary>
        /// Sets the state before Start; Start resets most of it again.
        /// </summary>
        public SlaveControl()
        {
            port = 8090;
            canCapture = true;
            canAutoReset = true;//Capture

            defaultPath = Application.StartupPath;

            filePath = "";
            fileEvf = "";
            status = "";
            commandQuery = new List<string>();//Capture

            timeoutStart = DateTime.Now;
            timeoutCanCapture = DateTime.Now;
        }
        #region 程式開始運作
        /// <summary>
        /// Also called by ResetNetwork and the address-change handler to restart. It clears the
        /// queue and flags, rebinds to the current IPv4 address and starts a new listening thread
        /// each time.
        /// </summary>
        public void Start()
        {
            commandQuery.Clear();
            sending = false;
            canCapture = true;//Capture 中
            canSendEVF = false;
            evfStarting = false;
            waitingImage = false;

            defaultPath = Application.StartupPath + @"\temp";

            FindIP();
            // Only a started slave follows the network; ResetNetwork starts again without Close.
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);//網路
            // Reports the chosen address to the host right away; the handler must exist because it
            // is invoked directly.
            ipChange.Invoke(IP);
            // Listening blocks in AcceptSocket and in each connection's receive loop, so it runs
            // on its own thread.
            listeningThread = new Thread(new ThreadStart(Listening));
            listeningThread.Start();
        }

        //Find our IP address
        private void FindIP()
        {
            // Only IPv4 entries are considered, and the first one in the DNS list wins. On a
            // machine with several adapters, the listening address therefore depends on that
            // order.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            string SelectIP = "";

            for (int i = 0; i < host.AddressList.Length; i++)
            {
                if (host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    SelectIP = host.AddressList[i].ToString();
                    break;
                }
            }

            hostIPAddress = IPAddress.Parse(SelectIP);
        }

        /// <summary>
        /// Binds to the address and port from Start, then serves connections one after another.
        /// Each accepted socket is handled to completion inside SendAndReceive before the next
        /// accept, so only one master is served at a time.
        /// </summary>
        private void Listening()
        {
            try
            {
                IPEndPoint localEndPoint = new IPEndPoint(hostIPAddress, port);
                masterListen = new TcpListener(localEndPoint);
                masterListen.Start(); //開始監聽
                // masterListen is read again on every pass: ClearMasterAndWait replaces it with a
                // new listener on the same endpoint, so the next AcceptSocket waits on the new
                // one.
                while (masterListen != null)
                {
                    slaveSocket = masterListen.AcceptSocket();
                    if (slaveSocket.Connected)
                        SendAndReceive();
                }
            }
            catch (SocketException ex)//網路強制關閉
            {
                // Any SocketException ends this thread. Only ConnectionReset restarts through
                // ResetNetwork; other error codes are just logged, and the slave then stops
                // accepting.
                AddLog("Socket Close: " + ex.ErrorCode.ToString(), ex.Message);
                //Network Reset Restart
                if (ex.SocketErrorCode == SocketError.ConnectionReset)
                    ResetNetwork();
            }
        }
        /// <summary>
        /// Closes the connection and listener, reports disconnected, and calls Start, which begins
        /// a new listening thread. The thread running this method then returns and ends.
        /// </summary>
        private void ResetNetwork()
        {
            if (canAutoReset)
            {
                canAutoReset = false;
                AddLog("Network Restart");

                if (slaveSocket != null)
                {
                    if (slaveSocket.Connected)//a reset socket is no longer connected
                    {
                        slaveSocket.Shutdown(SocketShutdown.Both);
                        slaveSocket.Disconnect(false);
                    }
                    slaveSocket.Close();
                }
                if (masterListen != null)
                    masterListen.Stop();
                slaveSocket = null;
                masterListen = null;
                GetStatus(false, null);
                // Start runs here on the old listening thread; the fresh thread it creates takes
                // over accepting.
                Start();

                AddLog("Restart", "OK");
                canAutoReset = true;
            }
        }
        
        //後置接收資料
        private void SendAndReceive()
        {
            // Runs on the listening thread for one connection. It reports connected and queues the
            // SlaveConnected greeting, then reads until a zero-length read or MasterDisconnect,
            // and finally resets the listener for the next master.
            if (slaveSocket != null)
            {
                GetStatus(true, null);

                if (slaveSocket.Connected)
                {
                    AddLog("SlaveConnected");
                    AddCommandQuery(Command.SlaveCommand.SlaveConnected.ToString());
                }

                while (slaveSocket != null)
                {
                    // Each read is split on its own, and no bytes carry over to the next read. One
                    // read may hold several commands.
                    string received = ReceiveCommand();
                    if (received.Length == 0)
                        break;//Master closed the connection
                    // Each piece comes back with "Master" prepended, so a piece "Capture,x"
                    // becomes "MasterCapture,x" and matches the MasterCommand names below.
                    string[] commandarray = SplitCommand(received);
                    if (commandarray != null)
                        for (int i = 0; i < commandarray.Length; i++)
                        {
                            string message = commandarray[i];
                            string[] command = message.Split(',');
                            string cmd = command[0].Trim();

                            // Example: "MasterCapture,D:\a.jpg" gives cmd "MasterCapture" (13
                            // chars). The log name becomes "ReceiveCapture", and Remove(0, 13)
                            // leaves ",D:\a.jpg", whose leading comma is then dropped. Because of
                            // the "Master" prefix, cmd is always at least 6 characters, so only
                            // the 500 limit can fail.
                            if (cmd.Length > 1 && cmd.Length < 500)
                            {
                                string receiveMsg = cmd.Replace("Master", "Receive");
                                string receiveValue = message.Remove(0, cmd.Length);
                                if (receiveValue.Length > 1)
                                    receiveValue = receiveValue.Remove(0, 1);
                                AddLog(receiveMsg, receiveValue);
                            }
                            else
                                AddLog("Error CMD", cmd.Length.ToString());
                            #region Command Response
                            //Master→Slave Command to Answer
                            if (cmd == Command.MasterCommand.MasterConnect.ToString())//連線
                            {
                                AddCommandQuery(Command.SlaveCommand.SlaveConnected.ToString());
                            }
                            else if (cmd == Command.MasterCommand.MasterDisconnect.ToString())//連線-->中斷連線
                            {
                                // Resets the EVF and capture state and empties the queue.
                                // SlaveDisconnected is then sent directly so it skips the queue.
                                // The break leaves only the for loop; slaveSocket is null by then,
                                // so the while loop ends too, and the ClearMasterAndWait after it
                                // replaces the listener again.
                                evfStarting = false;
                                canSendEVF = false;
                                CamEvfControl(false, null);
                                commandQuery.Clear();
                                sending = false;
                                canCapture = true; waitingImage = false;
                                SendRespondHighPriority(Command.SlaveCommand.SlaveDisconnected);
                                ClearMasterAndWait();//中斷連線（不結束程式）
                                break;
                            }
                            else if (cmd == Command.MasterCommand.MasterGetCameraInfo.ToString())//取得相機支援度相關資訊
                            {
                                GetCameraInfo(this, null);
                            }
                            else if (cmd == Command.MasterCommand.MasterGetCameraSet.ToString())//取得相機參數設定
                            {
                                GetCameraProp(this, null);
                            }
                            else if (cmd == Command.MasterCommand.MasterSetCameraSet.ToString())//設定相機設定
                            {
                                uint propId;
                                uint argData;
                                // Needs exactly "MasterSetCameraSet,id,data" with both values
                                // parsing as unsigned integers. For example, "SetCameraSet,1,5"
                                // calls SetCameraProp(1, 5); anything else is ignored without a
                                // reply.
                                if (command.Length == 3 && uint.TryParse(command[1], out propId) && uint.TryParse(command[2], out argData))
                                    SetCameraProp(propId, argData, null);
                            }
                            else if (cmd == Command.MasterCommand.MasterGetCameraDesc.ToString())//取得參數說明
                            {
                                GetCamDesc(this, null);
                            }
                            else if (cmd == Command.MasterCommand.MasterCapture.ToString())//Capture
                            {
                                //逾時
                                if (!canCapture && WaitImageTimeOut(timeoutCanCapture, TIMEOUT_CAPTURE))
                                {
                                    AddLog("CanCapture Restart", "Time out");
                                    canCapture = true;//恢復強制執行
                                }
                                if (canCapture)
                                {
                                    // A capture starts only when exactly one argument, the path,
                                    // is given; other forms leave canCapture unchanged.
                                    if (command.Length == 2)
                                    {
                                        canCapture = false;
                                        timeoutCanCapture = DateTime.Now;
                                        string capturePath = (command.Length > 1) ? command[1] : defaultPath + @"\temp.jpg";
                                        CamCapture(capturePath, null);
                                    }
                                }
                            }
                            else if (cmd == Command.MasterCommand.MasterGetFileProp.ToString())//取得檔案資料
                            {
                                // The reply reads "SlaveFilePropReturn,name,size". Sending it sets
                                // waitingImage, which holds the queue until an image send is
                                // queued or TIMEOUT_EVFSEND passes.
                                AddCommandQuery(Command.SlaveCommand.SlaveFilePropReturn + "," + SetFileProperty(filePath));
                                                            //檔名，大小
                            }
                            else if (cmd == Command.MasterCommand.MasterGetImage.ToString())//取得圖檔
                            {
                                // AddCommandQuery puts this at the front of the queue and clears
                                // waitingImage, so the file upload goes out next.
                                AddCommandQuery(Command.SlaveCommand.SlaveImageSend.ToString());
                            }
                            else if (cmd == Command.MasterCommand.MasterGetCameraStatus.ToString())//取得拍攝狀態
                            {
                                // status is whatever the host last set through the Status
                                // property.
                                AddCommandQuery(Command.SlaveCommand.SlaveCameraStatusReturn.ToString() + "," + status);
                            }
                            else if (cmd == Command.MasterCommand.MasterStartEvf.ToString())//啟動EVF
                            {
                                // The on/off flag is passed to the host as the sender argument of
                                // CamEvfControl.
                                evfStarting = true;
                                canSendEVF = true;
                                CamEvfControl(true, null);
                            }
                            else if (cmd == Command.MasterCommand.MasterEndEvf.ToString())//結束EVF
                            {
                                evfStarting = false;
                                canSendEVF = false;//不再傳送
                                CamEvfControl(false, null);
                            }
                            else if (cmd == Command.MasterCommand.MasterGetEvfCompatible.ToString())//取得EVF支援度
                            {
                                AddCommandQuery(Command.SlaveCommand.SlaveEvfCompatible.ToString() + "," + evfCompatible.ToString());
                            }
                            else if (cmd == Command.MasterCommand.MasterGetImageEvf.ToString())//取得EVF影像
                            {
                                // Jumps to the front of the queue like SlaveImageSend, and the
                                // upload sends fileEvf.
                                AddCommandQuery(Command.SlaveCommand.SlaveEvfImageSend.ToString());
                            }
                            else if (cmd == Command.MasterCommand.MasterGetEvfComplete.ToString())//傳送完成（接收端）後解除封鎖
                            {
                                AddLog("Complete Receive EVF Image");//傳送完成
                                // The master confirms it received the EVF frame, so sending may be
                                // re-armed.
                                canSendEVF = true;
                            }
                            #endregion
                        }
                }
                // Reached when the master closes the connection or after MasterDisconnect;
                // Listening then accepts on the new listener.
                ClearMasterAndWait();
                GetStatus(false, null);
            }
        }
        /// <summary>
        /// Returns null only for null input. Empty pieces are dropped; for example, a string
        /// holding the two separated pieces "Capture,a" and "GetImage" yields "MasterCapture,a" and
        /// "MasterGetImage".
        /// </summary>
        private string[] SplitCommand(string command)
        {
            string[] messageSplit = null;
            if (command != null)
            {
                messageSplit = command.Split(new[] { Command.SplitCommandNumber }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < messageSplit.Length; i++)
                {
                    messageSplit[i] = "Master" + messageSplit[i].Trim();
                }
            }
            return messageSplit;
        }
        /// <summary>
        /// Blocks in Receive until data arrives. It returns "" when nothing was read or no socket
        /// is connected, and the caller treats "" as the end of the connection.
        /// </summary>
        private string ReceiveCommand()
        {
            string command = "";
            if (slaveSocket != null && slaveSocket.Connected)
            {
                byte[] array = new byte[32767];
                int length = slaveSocket.Receive(array, array.Length, SocketFlags.None);
                command = Encoding.ASCII.GetString(array);
                // GetString decodes the whole 32767-byte buffer; Substring then keeps only the
                // received part. ASCII maps one byte to one char, so the lengths match.
                command = command.Substring(0, length);
            }
            return command;
        }

        //前置傳送資料
        //傳送Command
        public void AddCommandQuery(string param)
        {
            // Used both by the host and by the receive loop. Messages are dropped without notice
            // when no master is connected. If the queue is idle, draining starts on the calling
            // thread, so that caller also runs any file upload the queue triggers.
            if (slaveSocket != null && slaveSocket.Connected)
            {
                //加入指令
                string[] command = param.Split(',');

                // Image sends are put at the front and clear waitingImage, which lifts the hold
                // set by a previous file-property or EVF return.
                if (command[0] == Command.SlaveCommand.SlaveEvfImageSend.ToString() ||
                    command[0] == Command.SlaveCommand.SlaveImageSend.ToString())
                {
                    //插入第一筆：圖檔傳送
                    waitingImage = false;
                    commandQuery.Insert(0, Command.SplitCommand + param);
                }
                else
                    commandQuery.Add(Command.SplitCommand + param);
                //傳送測試
                if (!sending)
                    CheckCommandQuery();
            }
        }
        /// <summary>
        /// SendRespondInQuery calls this again after each message, so the queue drains recursively,
        /// one message per call, until it is empty, blocked by waitingImage, or the socket is gone.
        /// </summary>
        private void CheckCommandQuery()
        {
            if (slaveSocket != null && slaveSocket.Connected)
            {
                if (commandQuery.Count > 0)
                    SendRespondInQuery();
            }
        }
        /// <summary>
        /// Sends the head of the queue. While waitingImage is set and TIMEOUT_EVFSEND has not
        /// passed, nothing is sent and nothing retries until the next AddCommandQuery call.
        /// </summary>
        private void SendRespondInQuery()
        {
            if (slaveSocket != null)
                if (slaveSocket.Connected)
                {
                    if (!waitingImage)
                    {
                        if (!sending && commandQuery.Count > 0)
                        {
                            // Set before sending so that AddCommandQuery calls made during this
                            // send only enqueue.
                            sending = true;

                            string message = commandQuery[0];
                            commandQuery.RemoveAt(0);

                            byte[] sendMessage = Encoding.ASCII.GetBytes(message);

                            // cmd still carries the Command.SplitCommand prefix, which is why the
                            // comparisons below prepend it.
                            string[] command = message.Split(',');
                            string cmd = command[0].Trim();

                            // Set before the send: the master's request for the file can reach the
                            // listening thread before this thread goes on.
                            if (cmd == Command.SplitCommand + Command.SlaveCommand.SlaveEvfReturn.ToString() ||
                                    cmd == Command.SplitCommand + Command.SlaveCommand.SlaveFilePropReturn.ToString())
                            {
                                //等候第一次（begin）時間
                                if (!waitingImage)
                                    timeoutStart = DateTime.Now;

                                waitingImage = true;
                            }

                            // Pauses 100 ms before every queued message.
                            Thread.Sleep(100);
                            slaveSocket.Send(sendMessage, sendMessage.Length, SocketFlags.None);

                            // Logged like received commands, with "Slave" swapped for "Return" in
                            // the name.
                            if (cmd.Length > 1 && cmd.Length < 500)
                            {
                                string sendMsg = cmd.Replace("Slave", "Return");
                                string sendValue = message.Remove(0, cmd.Length);
                                if (sendValue.Length > 1)
                                    sendValue = sendValue.Remove(0, 1);
                                AddLog(sendMsg, sendValue);
                            }
                            else
                                AddLog("Error Return CMD", cmd.Length.ToString());

                            //送出影像
                            if (cmd == Command.SplitCommand + Command.SlaveCommand.SlaveImageSend.ToString())
                            {
                                AddLog("Send Image File");
                                Thread.Sleep(500);
                                SlaveUploadFile(filePath, slaveSocket);
                                //解除封鎖→canCapture = true;
                                canCapture = true;
                            }
                            // Same upload for the EVF frame after 300 ms; capture state is not
                            // touched.
                            if (cmd == Command.SplitCommand + Command.SlaveCommand.SlaveEvfImageSend.ToString())
                            {
                                AddLog("Send Image File");
                                Thread.Sleep(300);
                                SlaveUploadFile(fileEvf, slaveSocket);
                            }
                            // Cleared before recursing so the next message can be sent by the same
                            // call chain.
                            sending = false;
                            CheckCommandQuery();
                        }
                    }
                    else
                    {
                        // Once more than 5000 ms have passed since the hold began, the hold is
                        // dropped and draining resumes.
                        if (WaitImageTimeOut(timeoutStart, TIMEOUT_EVFSEND))
                        {
                            waitingImage = false;
                            CheckCommandQuery();
                        }
                    }
                }
                else
                    sending = false;
            else
                sending = false;
        }
        /// <summary>
        /// Sleeps 20 ms, then reports true only when strictly more than timeout ms have passed. For
        /// example, a start 5001 ms ago with a timeout of 5000 gives true.
        /// </summary>
        private bool WaitImageTimeOut(DateTime timeStart, double timeout)
        {
            bool timedOut = false;
            Thread.Sleep(20);
            if ((DateTime.Now - timeStart).TotalMilliseconds > timeout)
            {
                timedOut = true;
            }
            return timedOut;
        }
        //Master讀取檔案資訊
        public string SetFileProperty(string path)
        {
            // Returns "name,size"; for example, a 2048-byte file "a.jpg" gives "a.jpg,2048". A
            // missing file leaves Name and Size at the values FileProp starts with.
            Command.FileProp prop = new Command.FileProp();
            if (File.Exists(path))
            {
                FileInfo fileInfo = new FileInfo(path);
                prop.Name = fileInfo.Name;
                prop.Size = fileInfo.Length;
            }
            string propertyString = prop.Name + ","
                + prop.Size.ToString();

            return propertyString;
        }
        #region File Upload

        /// <summary>
        /// Writes the file's raw contents to the socket in 1024-byte chunks with no framing.
        /// NetworkStream built from a Socket does not own it, so disposing the stream leaves the
        /// connection open. The completion log at the end runs after both success and failure.
        /// </summary>
        private void SlaveUploadFile(string path, Socket socket)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                if (file.Exists)
                {
                    long fileSize = file.Length;
                    long currentReadSize = 0;
                    int readCount = 0;
                    byte[] data = new byte[1024];
                    using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    using (NetworkStream networkStream = new NetworkStream(socket))
                    {
                        while (currentReadSize < fileSize && networkStream.CanWrite)
                        {
                            readCount = fileStream.Read(data, 0, data.Length);
                            networkStream.Write(data, 0, readCount);
                            currentReadSize = currentReadSize + readCount;
                        }
                        networkStream.Close();
                        networkStream.Dispose();
                        fileStream.Close();
                        fileStream.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                AddLog("Upload Fail", e.ToString());
            }
            AddLog("Complete Upload File", "OK");
        }
        #endregion
        /// <summary>
        /// Closes the current connection and listener, then starts a new listener on the same
        /// address and port. The Listening loop picks up the new listener on its next pass.
        /// </summary>
        private void ClearMasterAndWait()
        {
            if (slaveSocket != null)
            {
                slaveSocket.Shutdown(SocketShutdown.Both);
                slaveSocket.Disconnect(false);
                slaveSocket.Close();
            }
            if (masterListen != null)
                masterListen.Stop();
            slaveSocket = null;
            masterListen = null;

            IPEndPoint localEndPoint = new IPEndPoint(hostIPAddress,port);
            masterListen = new TcpListener(localEndPoint);
            masterListen.Start(); //開始監聽
            GetStatus(false, null);
        }
        /// <summary>
        /// Unsubscribes from address changes, tells a connected master SlaveDisconnected, closes
        /// the socket, aborts the listening thread and stops the listener. The address-change
        /// handler calls this before Start to rebind.
        /// </summary>
        public void Close()
        {
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            if (slaveSocket != null)
            {
                if (slaveSocket.Connected)
                    SendRespondHighPriority(Command.SlaveCommand.SlaveDisconnected);//結束，程式關閉
                slaveSocket.Shutdown(SocketShutdown.Both);
                slaveSocket.Disconnect(false);
                slaveSocket.Close();
            }
            listeningThread.Abort();
            if (masterListen != null)
                masterListen.Stop();
            slaveSocket = null;
            masterListen = null;
            GetStatus(false, null);
        }
        /// <summary>
        /// Writes straight to the socket, bypassing commandQuery, sending and the waitingImage
        /// hold. Nothing is sent when no master is connected.
        /// </summary>
        public void SendRespondHighPriority(Command.SlaveCommand command)
        {
            if (slaveSocket != null && slaveSocket.Connected)
            {
                string responder = command.ToString().Replace("Slave", "Return");
                AddLog(responder);

                string message = Command.SplitCommand + command.ToString();
                byte[] sendMessage = Encoding.ASCII.GetBytes(message);
                slaveSocket.Send(sendMessage, sendMessage.Length, SocketFlags.None);
            }
        }
        #endregion
        #region 紀錄
        /// <summary>
        /// Logger is invoked directly, so a handler must be attached.
        /// </summary>
        private void AddLog(string message)
        {
            Logger(message, "");
        }
        private void AddLog(string message, string value)
        {
            Logger(message, value);
        }
        #endregion
        #region 網路變更
        /// <summary>
        /// Looks up the first IPv4 address again; only when it differs from the one in use does it
        /// restart the listener on the new address.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            AddLog("Network Change");
            //檢查IP是否改變，重新啟動Listen
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            // Starting from the current address means that when no IPv4 address is found, nothing
            // is restarted.
            string newIP = IP;
            for (int i = 0; i < host.AddressList.Length; i++)
                if (host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    newIP = host.AddressList[i].ToString();
                    break;
                }
            if (newIP != IP && canAutoReset)
            {
                canAutoReset = false;
                // Close removes this handler and Start adds it back, then binds a new listening
                // thread to the new address.
                Close();//原連線關閉
                Start();//新程序重設
                AddLog("Network Restart", "OK");
                canAutoReset = true;
            }
        }
        #endregion
    }
}
