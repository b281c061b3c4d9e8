/*
 * Downloads one live-view frame from the camera into a file (Image.jpg unless another name is
 * given) and tells the model's observers how it went. execute first checks the model's
 * output-device flags. It then creates a file stream, binds an evf image reference to it and
 * downloads the frame into it. Each step runs only if the previous one returned EDS_ERR_OK, and
 * both handles are released afterwards.
 */
using System;

namespace CanonSDK
{
    namespace Command.EVF
    {
        public class DownloadEvfCommand : Command
        {
            private string evfFilename;

            public DownloadEvfCommand(Camera.CameraModel model)
                : base(model)
            {
                // A relative name, so it resolves against the process's current directory.
                evfFilename = "Image.jpg";
            }

            public DownloadEvfCommand(Camera.CameraModel model, string Filename)
                : base(model)
            {
                evfFilename = Filename;
            }

            public override bool execute()
            {
                uint err = 0;
                IntPtr stream = IntPtr.Zero;
                IntPtr evfImage = IntPtr.Zero;
                EDSDK.EdsAccess lAccess = EDSDK.EdsAccess.ReadWrite;
                uint lProp = 0;

                //EVF_OUTPUTDEVICE_PC
                if ((model.getEvfOutputDevice() & EDSDK.EvfOutputDevice_PC) == 0)
                {
                    return true;
                }

                //get LiveView Image
                err = EDSDK.EdsCreateMemoryStream(lProp, out stream);
                // CreateAlways creates or truncates the file, so each call overwrites the previous
                // frame.
                err = EDSDK.EdsCreateFileStream(evfFilename, EDSDK.EdsFileCreateDisposition.CreateAlways, lAccess, out stream);

                if (err == EDSDK.EDS_ERR_OK)
                {
                    err = EDSDK.EdsCreateEvfImageRef(stream, out evfImage);
                }
                if (err == EDSDK.EDS_ERR_OK)
                {
                    err = EDSDK.EdsDownloadEvfImage(model.getCameraObject(), evfImage);
                }

                if (err == EDSDK.EDS_ERR_OK)
                {
                    model.notifyObservers(8, 0);
                }

                // Both handles are released whether or not the download succeeded.
                EDSDK.EdsRelease(stream);
                stream = IntPtr.Zero;
                EDSDK.EdsRelease(evfImage);
                evfImage = IntPtr.Zero;
                // Returns false only for not-ready and busy. A not-ready frame is dropped without
                // notice, busy is reported with code 5, and any other error is reported with code
                // 0 and still returns true.
                if (err != 0)
                {
                    if (err == EDSDK.EDS_ERR_OBJECT_NOTREADY)
                    {
                        return false;
                    }
                    else if (err == EDSDK.EDS_ERR_DEVICE_BUSY)
                    {
                        model.notifyObservers(5, (int)err);
                        return false;
                    }

                    else
                    {
                        model.notifyObservers(0, (int)err);
                    }
                }
                return true;
            }
        }
    }
}
