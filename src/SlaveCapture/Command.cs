namespace SlaveCapture
{
    /// <summary>
    /// The wire protocol between master and slave: message names, separators and file properties.
    /// </summary>
    public class Command
    {
        // Put before each message sent.
        public const string SplitCommand = ">";
        // What a received read is split on.
        public const string SplitCommandNumber = ">Master";

        public enum MasterCommand
        {
            MasterConnect,
            MasterDisconnect,
            MasterGetCameraInfo,
            MasterGetCameraSet,
            MasterSetCameraSet,
            MasterGetCameraDesc,
            MasterCapture,
            MasterGetFileProp,
            MasterGetImage,
            MasterGetCameraStatus,
            MasterStartEvf,
            MasterEndEvf,
            MasterGetEvfCompatible,
            MasterGetImageEvf,
            MasterGetEvfComplete
        }

        public enum SlaveCommand
        {
            SlaveConnected,
            SlaveDisconnected,
            SlaveCameraInfoReturn,
            SlaveCameraSetReturn,
            SlaveCameraDescReturn,
            SlaveFilePropReturn,
            SlaveImageSend,
            SlaveCameraStatusReturn,
            SlaveEvfCompatible,
            SlaveEvfReturn,
            SlaveEvfImageSend
        }

        public class FileProp
        {
            public string Name = "";
            public long Size;
        }
    }
}
