/*
 * Starts and stops the EDSDK library for the whole process and counts the attached cameras;
 * isLoadSDK follows the results of the start and stop calls.
 */
using System;

namespace CanonSDK
{
    public class Canon
    {
        /// <summary>
        /// True only after a successful StartSDK and until a successful StopSDK; a failed call
        /// leaves it unchanged.
        /// </summary>
        public bool isLoadSDK = false;

        public uint StartSDK()
        {
            uint err = EDSDK.EdsInitializeSDK();
            if (err == EDSDK.EDS_ERR_OK)
            {
                isLoadSDK = true;
            }
            return err;
        }

        public int CameraCount()
        {
            uint err = 0;
            int cameraCount = 0;
            IntPtr cameraList = IntPtr.Zero;
            // Returns 0 both when no camera is attached and when the list cannot be obtained,
            // because the error code is not returned to the caller.
            err = EDSDK.EdsGetCameraList(out cameraList);
            if (err == EDSDK.EDS_ERR_OK)
            {
                err = EDSDK.EdsGetChildCount(cameraList, out cameraCount);
                if (cameraCount == 0)
                {
                    err = EDSDK.EDS_ERR_DEVICE_NOT_FOUND;
                }
                // The list handle is released only when it was obtained.
                EDSDK.EdsRelease(cameraList);
            }
            return cameraCount;
        }

        public uint StopSDK()
        {
            uint err = EDSDK.EdsTerminateSDK();
            if (err == EDSDK.EDS_ERR_OK)
            {
                isLoadSDK = false;
            }
            return err;
        }
    }
}
