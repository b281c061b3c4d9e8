/*
 * Converts camera RAW files into System.Drawing bitmaps through the EDSDK native API. The
 * constructor initializes the SDK. Each LoadBitmap overload opens the file as an SDK file stream
 * and wraps it in an image reference. The two RGB overloads record the full RAW size in ImageSize
 * and render pixels into a memory stream that PointerToRGB turns into a Bitmap. The
 * single-argument overload instead saves a JPEG beside the executable and loads that. While the
 * SDK renders, it calls ProgressFunc, which forwards the percentage through loadProgressChanged.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace CanonSDK.RAW
{
    public class RAWtoBMP
    {
        /// <summary>
        /// Holds the last EDSDK status code. Each later step checks it against EDS_ERR_OK, so a
        /// failed step skips the steps after it.
        /// </summary>
        uint err;
        public event LoadProgressChanged loadProgressChanged;
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code may still call it; a
        /// delegate held only by a local could be garbage-collected mid-render.
        /// </summary>
        public EDSDK.EdsProgressCallback inProgressCallback;
        public delegate void LoadProgressChanged(object sender, ProgressChangedEventArgs e);
        Size imageSize;

        /// <summary>
        /// Gives the RAWFullView size of the last file an RGB overload opened. If a file cannot be
        /// opened, it keeps its previous value.
        /// </summary>
        public Size ImageSize
        {
            get { return imageSize; }
        }


        /// <summary>
        /// Any exception from EdsInitializeSDK, such as when the native library cannot be loaded,
        /// is swallowed and leaves err unchanged.
        /// </summary>
        public RAWtoBMP()
        {
            try
            {
                err = EDSDK.EdsInitializeSDK();
            }
            catch { }
        }

        /// <summary>
        /// Renders the embedded preview scaled to cover ViewSize. Returns null if the file cannot
        /// be opened, or a blank bitmap of the target size if rendering fails.
        /// </summary>
        public System.Drawing.Bitmap LoadBitmap(string Path, Size ViewSize)
        {
            System.Drawing.Bitmap RetVal = null;
            IntPtr fileStream = new IntPtr();
            IntPtr newImageRef = new IntPtr();

            inProgressCallback = new EDSDK.EdsProgressCallback(ProgressFunc);

            err = EDSDK.EdsCreateFileStream(Path, EDSDK.EdsFileCreateDisposition.OpenExisting, EDSDK.EdsAccess.Read, out fileStream);
            if (err == EDSDK.EDS_ERR_OK)
            {
                err = EDSDK.EdsCreateImageRef(fileStream, out newImageRef);
                EDSDK.EdsImageInfo imgInfo;

                EDSDK.EdsGetImageInfo(newImageRef, EDSDK.EdsImageSource.RAWFullView, out imgInfo);

                imageSize.Width = (int)imgInfo.Width;
                imageSize.Height = (int)imgInfo.Height;


                EDSDK.EdsGetImageInfo(newImageRef, EDSDK.EdsImageSource.Preview, out imgInfo);

                IntPtr stream = new IntPtr();
                EDSDK.EdsCreateMemoryStream(0, out stream);

                float w = (float)ViewSize.Width / imgInfo.EffectiveRect.width;
                float h = (float)ViewSize.Height / imgInfo.EffectiveRect.height;
                // Taking the larger ratio makes the result cover the view in both directions, with
                // one side overflowing. For example, ViewSize 800x600 and an effective rect of
                // 1600x1000 give w=0.5 and h=0.6, so r=0.6 and the target is 960x600.
                float r = w > h ? w : h;

                EDSDK.EdsSize vwsz = new EDSDK.EdsSize();
                vwsz.height = (int)(imgInfo.EffectiveRect.height * r);
                vwsz.width = (int)(imgInfo.EffectiveRect.width * r);


                GCHandle handlemyself = new GCHandle();
                if (err == EDSDK.EDS_ERR_OK)
                {
                    // Passes this object as the callback context through a GCHandle; the handle is
                    // freed after all native objects are released.
                    handlemyself = GCHandle.Alloc(this);
                    err = EDSDK.EdsSetProgressCallback(stream, inProgressCallback, EDSDK.EdsProgressOption.Periodically, (IntPtr)handlemyself);
                }

                // Placeholder that is returned unchanged if setting the callback or rendering
                // fails.
                RetVal = new Bitmap(vwsz.width, vwsz.height);

                if (err == EDSDK.EDS_ERR_OK)
                {
                    err = EDSDK.EdsGetImage(newImageRef, EDSDK.EdsImageSource.Preview, EDSDK.EdsTargetImageType.RGB, imgInfo.EffectiveRect, vwsz, stream);

                }
                if (err == EDSDK.EDS_ERR_OK)
                {
                    IntPtr data = new IntPtr();

                    EDSDK.EdsGetPointer(stream, out data);

                    PointerToRGB ptrtorgb = new PointerToRGB();
                    // Disposes the placeholder before it is replaced by the bitmap built from the
                    // rendered RGB data.
                    RetVal.Dispose();
                    RetVal = ptrtorgb.Apply(data, vwsz.width, vwsz.height);
                }

                //The Memory stream must always be released
                EDSDK.EdsRelease(stream);
                // Released after the memory stream, in reverse order of creation.
                EDSDK.EdsRelease(newImageRef);
                EDSDK.EdsRelease(fileStream);
                if (handlemyself.IsAllocated)
                    handlemyself.Free();

                stream = IntPtr.Zero;
            }

            return RetVal;
        }

        /// <summary>
        /// Renders the chosen image source at its own effective-rect size with no scaling. Apart
        /// from the source and the size, it follows the same steps as the ViewSize overload.
        /// </summary>
        public System.Drawing.Bitmap LoadBitmap(string Path, EDSDK.EdsImageSource ImageSource)
        {
            System.Drawing.Bitmap RetVal = null;

            IntPtr fileStream = new IntPtr();
            IntPtr newImageRef = new IntPtr();

            inProgressCallback = new EDSDK.EdsProgressCallback(ProgressFunc);


            err = EDSDK.EdsCreateFileStream(Path, EDSDK.EdsFileCreateDisposition.OpenExisting, EDSDK.EdsAccess.Read, out fileStream);
            if (err == EDSDK.EDS_ERR_OK)
            {
                err = EDSDK.EdsCreateImageRef(fileStream, out newImageRef);
                EDSDK.EdsImageInfo imgInfo;

                EDSDK.EdsGetImageInfo(newImageRef, EDSDK.EdsImageSource.RAWFullView, out imgInfo);

                imageSize.Width = (int)imgInfo.Width;
                imageSize.Height = (int)imgInfo.Height;


                // Reuses imgInfo, so the effective rect now describes the requested source rather
                // than the full RAW view.
                EDSDK.EdsGetImageInfo(newImageRef, ImageSource, out imgInfo);

                IntPtr stream = new IntPtr();
                EDSDK.EdsCreateMemoryStream(0, out stream);

                EDSDK.EdsSize vwsz = new EDSDK.EdsSize();
                vwsz.height = imgInfo.EffectiveRect.height;
                vwsz.width = imgInfo.EffectiveRect.width;

                GCHandle handlemyself = new GCHandle();
                if (err == EDSDK.EDS_ERR_OK)
                {
                    handlemyself = GCHandle.Alloc(this);
                    err = EDSDK.EdsSetProgressCallback(stream, inProgressCallback, EDSDK.EdsProgressOption.Periodically, (IntPtr)handlemyself);
                }

                RetVal = new Bitmap(vwsz.width, vwsz.height);
                if (err == EDSDK.EDS_ERR_OK)
                {

                    err = EDSDK.EdsGetImage(newImageRef, ImageSource, EDSDK.EdsTargetImageType.RGB, imgInfo.EffectiveRect, vwsz, stream);

                }
                if (err == EDSDK.EDS_ERR_OK)
                {
                    IntPtr data = new IntPtr();

                    EDSDK.EdsGetPointer(stream, out data);

                    PointerToRGB ptrtorgb = new PointerToRGB();
                    RetVal.Dispose();
                    RetVal = ptrtorgb.Apply(data, vwsz.width, vwsz.height);
                }

                //The Memory stream must always be released
                EDSDK.EdsRelease(stream);
                EDSDK.EdsRelease(newImageRef);
                EDSDK.EdsRelease(fileStream);
                if (handlemyself.IsAllocated)
                    handlemyself.Free();

                stream = IntPtr.Zero;
                newImageRef = IntPtr.Zero;
                fileStream = IntPtr.Zero;
            }
            return RetVal;
        }

        /// <summary>
        /// Converts the RAW file to a JPEG on disk and loads it. Unlike the RGB overloads, it
        /// neither updates ImageSize nor registers a progress callback.
        /// </summary>
        public System.Drawing.Bitmap LoadBitmap(string Path)
        {
            IntPtr fileStream = new IntPtr();
            IntPtr newImageRef = new IntPtr();
            IntPtr data = new IntPtr();



            // Every call uses this same fixed path, so any earlier output is deleted first.
            string JpegFile = Application.StartupPath + "\\newImage.jpg";

            if (File.Exists(JpegFile))
            {
                File.Delete(JpegFile);
            }


            err = EDSDK.EdsCreateFileStream(Path, EDSDK.EdsFileCreateDisposition.OpenExisting, EDSDK.EdsAccess.Read, out fileStream);
            if (err == EDSDK.EDS_ERR_OK)
            {
                err = EDSDK.EdsCreateImageRef(fileStream, out newImageRef);

                if (err == EDSDK.EDS_ERR_OK)
                {

                    err = EDSDK.EdsCreateFileStream(JpegFile, EDSDK.EdsFileCreateDisposition.CreateAlways, EDSDK.EdsAccess.Write, out data);

                    EDSDK.EdsSaveImageSetting saveSetting = new EDSDK.EdsSaveImageSetting();
                    saveSetting.JPEGQuality = 8;
                    // The err left by this call decides below whether the JPEG is loaded.
                    err = EDSDK.EdsSaveImage(newImageRef, EDSDK.EdsTargetImageType.Jpeg, saveSetting, data);

                    //Save the RAW image as Jpeg

                    EDSDK.EdsRelease(data);
                    EDSDK.EdsRelease(newImageRef);
                    EDSDK.EdsRelease(fileStream);

                    data = IntPtr.Zero;
                    newImageRef = IntPtr.Zero;
                    fileStream = IntPtr.Zero;
                }
                else
                    EDSDK.EdsRelease(fileStream);
            }

            // A Bitmap loaded from a file keeps that file open until it is disposed, so the caller
            // must dispose it before the next call can delete the file. A failed conversion returns
            // null.
            Bitmap outBitmap = err == EDSDK.EDS_ERR_OK ? new Bitmap(JpegFile) : null;
            return outBitmap;




        }




        /// <summary>
        /// Raises loadProgressChanged with the percentage, swallowing any exception, including the
        /// one thrown when no handler is subscribed. It returns 0 and leaves outCancel as passed
        /// in.
        /// </summary>
        public uint ProgressFunc(uint inPercent, IntPtr inContext, ref Boolean outCancel)
        {
            try
            {
                ProgressChangedEventArgs e = new ProgressChangedEventArgs((int)inPercent, null);
                loadProgressChanged(this, e);
            }
            catch { }

            return 0;
        }
    }
}
