using System;

namespace CanonSDK.Camera
{
    /// <summary>
    /// The opened camera and the live-view output device last set on it.
    /// </summary>
    public class CameraModel : Observable
    {
        private IntPtr camera;
        private uint evfOutputDevice;

        public CameraModel(IntPtr camera)
        {
            this.camera = camera;
        }

        public IntPtr getCameraObject()
        {
            return camera;
        }

        public uint getEvfOutputDevice()
        {
            return evfOutputDevice;
        }

        public void setEvfOutputDevice(uint evfOutputDevice)
        {
            this.evfOutputDevice = evfOutputDevice;
        }
    }
}
