/*
 * Runs the slave side of a master–slave capture link. On load it starts the SDK, opens the first
 * camera if one is counted, attaches a handler to every SlaveControl event, starts the listener
 * and the live-view timer, and checks for updates in the background. Each master request arrives
 * as a SlaveControl event; its handler reads or sets camera properties and queues a reply string
 * such as "SlaveCameraInfoReturn,name" through AddCommandQuery. A capture stores its target in
 * capturePath, and camera_ObjectEvent later downloads the picture there and queues the file's
 * properties. Closing stops the timer and the listener before it ends the camera session and the
 * SDK.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CanonSDK;
using CanonSDK.Camera;
using CanonSDK.Command.EVF;

namespace SlaveCapture
{
    /// <summary>
    /// The main window: joins SlaveControl, Logger and the camera, and answers the master's
    /// requests. SlaveControl raises its events on its listening thread, so what touches a
    /// control goes through BeginInvoke.
    /// </summary>
    public partial class FormMain : Form, Observer
    {
        // The camera settings the master reads, sets and asks the allowed values of.
        private static readonly uint[] cameraProps = { EDSDK.PropID_Tv, EDSDK.PropID_Av, EDSDK.PropID_ISOSpeed };

        private Logger logger;
        private Canon canon;
        private SlaveControl slaveControl;
        private CheckUpdate checkUpdate;
        private CameraModel model;
        /// <summary>
        /// Stays IntPtr.Zero when no camera is found. Every property read then fails, so the
        /// replies go out carrying only their message name.
        /// </summary>
        private IntPtr camera = IntPtr.Zero;
        // Kept in a field so the SDK's handler stays reachable.
        private EDSDK.EdsObjectEventHandler objectEventHandler;
        /// <summary>
        /// CamCapture and camera_ObjectEvent share this path. A second capture started before the
        /// first download overwrites it, and both pictures then go to the second path.
        /// </summary>
        private string capturePath;

        public FormMain()
        {
            InitializeComponent();
            checkUpdate = new CheckUpdate();
            this.Text = checkUpdate.AssemblyTitle + " " + checkUpdate.AssemblyVersion;
        }

        #region Start and close
        private void FormMain_Load(object sender, EventArgs e)
        {
            logger = new Logger();
            slaveControl = new SlaveControl();
            slaveControl.Logger += new SlaveControl.LogChange(AddLog);
            slaveControl.ipChange += new SlaveControl.IPChange(slaveControl_ipChange);
            slaveControl.GetStatus += new SlaveControl.Get_Status(slaveControl_GetStatus);
            slaveControl.GetCameraInfo += new SlaveControl.Get_CameraInfo(slaveControl_GetCameraInfo);
            slaveControl.GetCameraProp += new SlaveControl.Get_CameraProp(slaveControl_GetCameraProp);
            slaveControl.SetCameraProp += new SlaveControl.Set_CameraProp(slaveControl_SetCameraProp);
            slaveControl.GetCamDesc += new SlaveControl.Get_PropData(slaveControl_GetCamDesc);
            slaveControl.CamCapture += new SlaveControl.Cam_Capture(slaveControl_CamCapture);
            slaveControl.CamEvfControl += new SlaveControl.Cam_EvfControl(slaveControl_CamEvfControl);
            // Each live-view frame is written to evf.jpg in the program's folder, and the master
            // is told the properties of that file.
            slaveControl.FileEvf = Path.Combine(Application.StartupPath, "evf.jpg");

            canon = new Canon();
            // The SDK result is logged as a number only. Loading carries on even if the SDK failed
            // to start.
            AddLog("Start SDK", canon.StartSDK().ToString());
            // With no camera counted, model stays null. The live-view handler and the timer both
            // check for that before they use it.
            if (canon.CameraCount() > 0)
                OpenCamera();
            string name;
            // When no camera was opened, the read on IntPtr.Zero fails and the label shows "none".
            lblCamera.Text = "Camera: " + (EDSDK.EdsGetPropertyData(camera, EDSDK.PropID_ProductName, 0, out name) == EDSDK.EDS_ERR_OK ? name : "none");

            // The listener starts only after every handler is attached and the camera is opened,
            // so the first request already finds them in place.
            slaveControl.Start();
            evfTimer.Start();
            // The version check runs on its own thread so a slow connection does not hold up the
            // window. IsBackground lets the process exit even while the check is still running.
            new System.Threading.Thread(CheckVersion) { IsBackground = true }.Start();
        }

        private void OpenCamera()
        {
            IntPtr cameraList;
            // Each step runs only if every step before it succeeded. err therefore keeps the first
            // failure, and that is the value logged below.
            uint err = EDSDK.EdsGetCameraList(out cameraList);
            if (err == EDSDK.EDS_ERR_OK)
                err = EDSDK.EdsGetChildAtIndex(cameraList, 0, out camera);
            // The list is released once the first camera is taken from it; the camera keeps its
            // own ref. This release runs even when getting the list failed.
            EDSDK.EdsRelease(cameraList);
            if (err == EDSDK.EDS_ERR_OK)
                err = EDSDK.EdsOpenSession(camera);
            // The delegate is created before the error check, so the field is always set before
            // any registration attempt.
            objectEventHandler = new EDSDK.EdsObjectEventHandler(camera_ObjectEvent);
            if (err == EDSDK.EDS_ERR_OK)
                err = EDSDK.EdsSetObjectEventHandler(camera, EDSDK.ObjectEvent_All, objectEventHandler, IntPtr.Zero);
            if (err == EDSDK.EDS_ERR_OK)
                err = EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_SaveTo, 0, sizeof(uint), (uint)EDSDK.EdsSaveTo.Host);
            AddLog("Open camera", err.ToString());

            // The model is created even when a step above failed, so capture and live-view
            // requests still reach the SDK calls.
            model = new CameraModel(camera);
            model.addObserver(this);
            uint evfMode;
            // Live view counts as available when the Evf_Mode property can be read at all; the
            // value read is not used.
            slaveControl.EvfCompatible = EDSDK.EdsGetPropertyData(camera, EDSDK.PropID_Evf_Mode, 0, out evfMode) == EDSDK.EDS_ERR_OK;
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer stops first so that no tick downloads a frame after the camera is
            // released. The listener closes before the session ends, so no request reaches a
            // closed camera.
            evfTimer.Stop();
            slaveControl.Close();
            if (camera != IntPtr.Zero)
            {
                EDSDK.EdsCloseSession(camera);
                EDSDK.EdsRelease(camera);
                camera = IntPtr.Zero;
            }
            canon.StopSDK();
        }

        private void CheckVersion()
        {
            CheckUpdate.VersionChecked result = checkUpdate.VersionIsLatest();
            string text = result == CheckUpdate.VersionChecked.IsLatest ? "latest version"
                : result == CheckUpdate.VersionChecked.NotLatest ? "a newer version exists" : "no connection";
            // The result is computed on the worker thread; only the label and logger updates are
            // marshalled to the UI thread.
            this.BeginInvoke(new Action(() =>
            {
                lblUpdate.Text = "Update: " + text;
                logger.AddLog("Update check", text);
            }));
        }

        private void btnLog_Click(object sender, EventArgs e)
        {
            logger.ShowLog();
        }
        #endregion

        #region SlaveControl events
        /// <summary>
        /// Handlers call this from SlaveControl's listening thread, so the write is queued onto the
        /// UI thread rather than touching the logger directly.
        /// </summary>
        private void AddLog(string message, string value)
        {
            this.BeginInvoke(new Action(() => logger.AddLog(message, value)));
        }

        private void slaveControl_ipChange(string ip)
        {
            this.BeginInvoke(new Action(() => lblIP.Text = "IP: " + ip + ":" + slaveControl.Port));
        }

        private void slaveControl_GetStatus(bool connected, EventArgs e)
        {
            this.BeginInvoke(new Action(() => lblStatus.Text = connected ? "Master: connected" : "Master: not connected"));
        }

        private void slaveControl_GetCameraInfo(object sender, EventArgs e)
        {
            string reply = Command.SlaveCommand.SlaveCameraInfoReturn.ToString();
            string name;
            // If the product name cannot be read, the reply is the bare message name with no
            // fields.
            if (EDSDK.EdsGetPropertyData(camera, EDSDK.PropID_ProductName, 0, out name) == EDSDK.EDS_ERR_OK)
                reply += "," + name;
            slaveControl.AddCommandQuery(reply);
        }

        private void slaveControl_GetCameraProp(object sender, EventArgs e)
        {
            string reply = Command.SlaveCommand.SlaveCameraSetReturn.ToString();
            // Appends one "id,value" pair, in decimal, for Tv, Av and ISO in that order. A
            // property that fails to read is skipped, so the reply can hold fewer than three
            // pairs.
            foreach (uint id in cameraProps)
            {
                uint value;
                if (EDSDK.EdsGetPropertyData(camera, id, 0, out value) == EDSDK.EDS_ERR_OK)
                    reply += "," + id + "," + value;
            }
            slaveControl.AddCommandQuery(reply);
        }

        private void slaveControl_SetCameraProp(uint PropertyID, uint data, EventArgs e)
        {
            // The result is only logged; no reply is sent to the master for a set.
            uint err = EDSDK.EdsSetPropertyData(camera, PropertyID, 0, sizeof(uint), data);
            AddLog("Set camera property " + PropertyID + "," + data, err.ToString());
        }

        private void slaveControl_GetCamDesc(object sender, EventArgs e)
        {
            string reply = Command.SlaveCommand.SlaveCameraDescReturn.ToString();
            foreach (uint id in cameraProps)
            {
                EDSDK.EdsPropertyDesc desc;
                if (EDSDK.EdsGetPropertyDesc(camera, id, out desc) == EDSDK.EDS_ERR_OK)
                {
                    // Each readable property adds "id,count" followed by its allowed codes. For
                    // example, a property with 5 codes adds 7 fields.
                    reply += "," + id + "," + desc.NumElements;
                    for (int i = 0; i < desc.NumElements; i++)
                        reply += "," + desc.PropDesc[i];
                }
            }
            slaveControl.AddCommandQuery(reply);
        }

        // The picture comes back through camera_ObjectEvent, which saves it at the path.
        private void slaveControl_CamCapture(string path, EventArgs e)
        {
            // Status reads "Capturing" until camera_ObjectEvent sets "Complete" or CaptureFailed
            // sets "Fail".
            slaveControl.Status = "Capturing";
            capturePath = path;
            uint err = EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_TakePicture, 0);
            // A rejected command never raises a transfer event, so the failure path runs here
            // instead.
            if (err != EDSDK.EDS_ERR_OK)
                CaptureFailed(err);
        }

        private uint camera_ObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            // Only transfer requests are acted on. Every other event falls through to the release
            // below.
            if (inEvent == EDSDK.ObjectEvent_DirItemRequestTransfer)
            {
                EDSDK.EdsDirectoryItemInfo info;
                IntPtr stream = IntPtr.Zero;
                uint err = EDSDK.EdsGetDirectoryItemInfo(inRef, out info);
                // CreateAlways replaces any existing file at capturePath. The download then reads
                // the whole item, using the size taken from its info.
                if (err == EDSDK.EDS_ERR_OK)
                    err = EDSDK.EdsCreateFileStream(capturePath, EDSDK.EdsFileCreateDisposition.CreateAlways, EDSDK.EdsAccess.ReadWrite, out stream);
                if (err == EDSDK.EDS_ERR_OK)
                    err = EDSDK.EdsDownload(inRef, info.Size, stream);
                if (err == EDSDK.EDS_ERR_OK)
                    err = EDSDK.EdsDownloadComplete(inRef);
                // The stream is released on success and on failure alike, so the file is closed
                // before its properties are read.
                EDSDK.EdsRelease(stream);
                if (err == EDSDK.EDS_ERR_OK)
                {
                    // FilePath and Status are set before the reply is queued, so both are already
                    // current when the master receives SlaveFilePropReturn.
                    slaveControl.FilePath = capturePath;
                    slaveControl.Status = "Complete";
                    slaveControl.AddCommandQuery(Command.SlaveCommand.SlaveFilePropReturn + "," + slaveControl.SetFileProperty(capturePath));
                }
                else
                    CaptureFailed(err);
            }
            // inRef is released for every event, handled or not, so no directory-item ref is left
            // behind.
            EDSDK.EdsRelease(inRef);
            // Always answers OK; download failures are reported through CaptureFailed, not through
            // the return value.
            return EDSDK.EDS_ERR_OK;
        }

        private void CaptureFailed(uint err)
        {
            slaveControl.Status = "Fail";
            // Setting CanCapture back to true lets the master start another capture after a
            // failure.
            slaveControl.CanCapture = true;
            AddLog("Capture Fail", err.ToString());
        }

        // sender is true to send live view to the PC, false to stop it.
        private void slaveControl_CamEvfControl(object sender, EventArgs e)
        {
            if (model == null)
                return;
            uint device = model.getEvfOutputDevice();
            // Only the PC bit changes, and other bits are kept. With PC equal to 2 and device
            // equal to 1, starting gives 3 and stopping gives 1 again.
            device = (bool)sender ? device | EDSDK.EvfOutputDevice_PC : device & ~EDSDK.EvfOutputDevice_PC;
            uint err = EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_OutputDevice, 0, sizeof(uint), device);
            // The model records the new value whether or not the camera accepted it.
            model.setEvfOutputDevice(device);
            AddLog("Live view " + sender, err.ToString());
        }

        private void evfTimer_Tick(object sender, EventArgs e)
        {
            // Every 200 ms a frame is fetched, but only when a camera model exists, the master has
            // started live view, and the previous frame has been acknowledged.
            if (model != null && slaveControl.EvfStarting && slaveControl.CanSendEVF)
                new DownloadEvfCommand(model, slaveControl.FileEvf).execute();
        }
        #endregion

        // Message 8: a live-view frame is saved in FileEvf; the next waits for MasterGetEvfComplete.
        public void UpdateWindow(Observable from, int msg, int data)
        {
            if (msg == 8)
            {
                // CanSendEVF is cleared before the reply is queued, so the timer fetches no
                // further frame until the master acknowledges this one.
                slaveControl.CanSendEVF = false;
                slaveControl.AddCommandQuery(Command.SlaveCommand.SlaveEvfReturn + "," + slaveControl.SetFileProperty(slaveControl.FileEvf));
            }
            else
                AddLog("Camera message " + msg, data.ToString());
        }
    }
}
