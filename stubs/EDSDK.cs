// STAND-IN: the camera SDK and the camera.
// The real class EDSDK wraps the camera maker's native library, which drives a camera over USB;
// neither the library nor a camera can be had here. This managed replacement holds only the
// members that src/ and examples/ call, named as they spell them, and does their work on pictures
// in memory. Refs are handles into its own table; an unknown handle answers EDS_ERR_INVALID_HANDLE.
// EDSDK_CAMERAS sets how many cameras are connected (default 1); EDSDK_SCENE names the image file
// that the camera sees (any format System.Drawing reads), else it sees a plain grey 1200x800
// picture. RAW decoding is not rebuilt: an "image" is any picture System.Drawing reads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace CanonSDK
{
    public class EDSDK
    {
        #region Error codes
        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_INVALID_PARAMETER = 0x00000060;
        public const uint EDS_ERR_INVALID_HANDLE = 0x00000061;
        public const uint EDS_ERR_DEVICE_NOT_FOUND = 0x00000080;
        public const uint EDS_ERR_DEVICE_BUSY = 0x00000081;
        public const uint EDS_ERR_OBJECT_NOTREADY = 0x0000A102;
        #endregion

        #region Property ids, commands and events
        public const uint PropID_ProductName = 0x00000002;
        public const uint PropID_SaveTo = 0x0000000b;
        public const uint PropID_ISOSpeed = 0x00000402;
        public const uint PropID_Av = 0x00000405;
        public const uint PropID_Tv = 0x00000406;
        public const uint PropID_Evf_OutputDevice = 0x00000500;
        public const uint PropID_Evf_Mode = 0x00000501;

        public const uint EvfOutputDevice_PC = 2;
        public const uint CameraCommand_TakePicture = 0x00000000;
        public const uint ObjectEvent_All = 0x00000200;
        public const uint ObjectEvent_DirItemRequestTransfer = 0x00000208;
        #endregion

        #region Types
        public enum EdsAccess : uint { Read = 0, Write = 1, ReadWrite = 2 }
        public enum EdsFileCreateDisposition : uint { CreateAlways = 1, OpenExisting = 2 }
        public enum EdsImageSource : uint { Thumbnail = 1, Preview = 2, RAWFullView = 4 }
        public enum EdsTargetImageType : uint { Jpeg = 1, RGB = 9 }
        public enum EdsProgressOption : uint { Periodically = 2 }
        public enum EdsSaveTo : uint { Host = 2 }

        public delegate uint EdsProgressCallback(uint inPercent, IntPtr inContext, ref bool outCancel);
        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);

        public struct EdsPoint { public int x; public int y; }
        public struct EdsRect { public int x; public int y; public int width; public int height; }
        public struct EdsSize { public int width; public int height; }
        public struct EdsImageInfo { public uint Width; public uint Height; public EdsRect EffectiveRect; }
        public struct EdsSaveImageSetting { public uint JPEGQuality; }
        public struct EdsDirectoryItemInfo { public uint Size; public string szFileName; }
        public struct EdsPropertyDesc { public int NumElements; public int[] PropDesc; }
        #endregion

        #region The stand-in's own objects
        private class Camera
        {
            public Dictionary<uint, object> Properties = new Dictionary<uint, object>
            {
                { PropID_ProductName, "Stand-in Camera" },
                { PropID_Tv, 0x58u },
                { PropID_Av, 0x30u },
                { PropID_ISOSpeed, 0x48u },
                { PropID_Evf_OutputDevice, 0u },
                { PropID_Evf_Mode, 1u },
                { PropID_SaveTo, 1u },
            };
            public EdsObjectEventHandler Handler;
            public IntPtr Context;
            public int Pictures;
        }

        private class DirItem
        {
            public byte[] Data;
            public string Name;
        }

        private class EvfImage
        {
            public IntPtr Stream;
        }

        private abstract class StreamRef
        {
            public EdsProgressCallback Progress;
            public IntPtr Context;
            public abstract void Write(byte[] data, int count);
            public abstract long Length { get; }
            public abstract void Release();
        }

        private class FileRef : StreamRef
        {
            public FileStream File;
            public override void Write(byte[] data, int count) { File.Write(data, 0, count); }
            public override long Length { get { return File.Length; } }
            public override void Release() { File.Dispose(); }
        }

        private class MemoryRef : StreamRef
        {
            public IntPtr Buffer;
            public int Used;
            public int Capacity;
            public override void Write(byte[] data, int count)
            {
                if (Used + count > Capacity)
                {
                    Capacity = Math.Max(Used + count, Capacity * 2);
                    Buffer = Buffer == IntPtr.Zero ? Marshal.AllocHGlobal(Capacity) : Marshal.ReAllocHGlobal(Buffer, (IntPtr)Capacity);
                }
                Marshal.Copy(data, 0, Buffer + Used, count);
                Used += count;
            }
            public override long Length { get { return Used; } }
            public override void Release() { if (Buffer != IntPtr.Zero) Marshal.FreeHGlobal(Buffer); Buffer = IntPtr.Zero; }
        }

        // Tv, Av and ISO codes from the SDK's tables that this camera allows.
        private static readonly Dictionary<uint, int[]> allowed = new Dictionary<uint, int[]>
        {
            { PropID_Tv, new[] { 0x50, 0x58, 0x60, 0x68, 0x70 } },
            { PropID_Av, new[] { 0x28, 0x30, 0x38, 0x40, 0x48 } },
            { PropID_ISOSpeed, new[] { 0x48, 0x50, 0x58, 0x60, 0x68 } },
        };

        private static readonly object sync = new object();
        private static readonly Dictionary<IntPtr, object> refs = new Dictionary<IntPtr, object>();
        private static readonly List<Camera> cameras = new List<Camera>();
        private static int nextRef = 0x100;

        private static IntPtr Add(object item)
        {
            lock (sync)
            {
                IntPtr handle = new IntPtr(nextRef++);
                refs[handle] = item;
                return handle;
            }
        }

        private static T Get<T>(IntPtr handle) where T : class
        {
            lock (sync)
            {
                object item;
                refs.TryGetValue(handle, out item);
                return item as T;
            }
        }

        private static Bitmap Scene()
        {
            string path = Environment.GetEnvironmentVariable("EDSDK_SCENE");
            if (!string.IsNullOrEmpty(path))
                using (Image image = Image.FromFile(path))
                    return new Bitmap(image);
            Bitmap grey = new Bitmap(1200, 800);
            using (Graphics g = Graphics.FromImage(grey))
                g.Clear(Color.Gray);
            return grey;
        }

        private static byte[] Jpeg(Image image, long quality)
        {
            ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, codec, parameters);
                return stream.ToArray();
            }
        }

        // A thumbnail is a 160-pixel-wide reduction; the other sources are the full picture.
        private static Size SourceSize(Bitmap image, EdsImageSource source)
        {
            if (source == EdsImageSource.Thumbnail)
                return new Size(160, Math.Max(1, image.Height * 160 / image.Width));
            return image.Size;
        }
        #endregion

        #region SDK and cameras
        /// <summary>
        /// In this stub initialization does nothing and always returns EDS_ERR_OK. The real
        /// EdsInitializeSDK loads and starts the SDK and can fail; EdsTerminateSDK below likewise
        /// does nothing here.
        /// </summary>
        public static uint EdsInitializeSDK() { return EDS_ERR_OK; }

        public static uint EdsTerminateSDK() { return EDS_ERR_OK; }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            int count;
            if (!int.TryParse(Environment.GetEnvironmentVariable("EDSDK_CAMERAS"), out count))
                count = 1;
            lock (sync)
            {
                while (cameras.Count < count)
                    cameras.Add(new Camera());
                outCameraListRef = Add(cameras.GetRange(0, Math.Max(0, count)));
            }
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            List<Camera> list = Get<List<Camera>>(inRef);
            outCount = list == null ? 0 : list.Count;
            return list == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            outRef = IntPtr.Zero;
            List<Camera> list = Get<List<Camera>>(inRef);
            if (list == null)
                return EDS_ERR_INVALID_HANDLE;
            if (inIndex < 0 || inIndex >= list.Count)
                return EDS_ERR_INVALID_PARAMETER;
            outRef = Add(list[inIndex]);
            return EDS_ERR_OK;
        }

        /// <summary>
        /// In this stub opening a session only checks the handle and keeps no session state, so
        /// property and command calls work without an open session. The real SDK refuses those
        /// calls on a camera whose session is not open.
        /// </summary>
        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            return Get<Camera>(inCameraRef) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsCloseSession(IntPtr inCameraRef)
        {
            return EdsOpenSession(inCameraRef);
        }

        /// <summary>
        /// In this stub release frees the object at once and returns EDS_ERR_OK or
        /// EDS_ERR_INVALID_HANDLE. The real EdsRelease decrements a reference count, frees the
        /// object only at zero, and returns the remaining count rather than an error code.
        /// </summary>
        public static uint EdsRelease(IntPtr inRef)
        {
            object item;
            lock (sync)
            {
                if (!refs.TryGetValue(inRef, out item))
                    return EDS_ERR_INVALID_HANDLE;
                refs.Remove(inRef);
            }
            if (item is StreamRef)
                ((StreamRef)item).Release();
            else if (item is Bitmap)
                ((Bitmap)item).Dispose();
            return EDS_ERR_OK;
        }
        #endregion

        #region Properties
        private static uint GetProperty(IntPtr inRef, uint inPropertyID, out object value)
        {
            value = null;
            Camera camera = Get<Camera>(inRef);
            if (camera == null)
                return EDS_ERR_INVALID_HANDLE;
            lock (sync)
                return camera.Properties.TryGetValue(inPropertyID, out value) ? EDS_ERR_OK : EDS_ERR_INVALID_PARAMETER;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out uint outPropertyData)
        {
            object value;
            uint err = GetProperty(inRef, inPropertyID, out value);
            outPropertyData = value is uint ? (uint)value : 0;
            return err == EDS_ERR_OK && !(value is uint) ? EDS_ERR_INVALID_PARAMETER : err;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out string outPropertyData)
        {
            object value;
            uint err = GetProperty(inRef, inPropertyID, out value);
            outPropertyData = value as string;
            return err == EDS_ERR_OK && outPropertyData == null ? EDS_ERR_INVALID_PARAMETER : err;
        }

        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            object old;
            uint err = GetProperty(inRef, inPropertyID, out old);
            if (err != EDS_ERR_OK)
                return err;
            if (!(old is uint) || inPropertyData == null)
                return EDS_ERR_INVALID_PARAMETER;
            uint value = Convert.ToUInt32(inPropertyData);
            int[] codes;
            if (allowed.TryGetValue(inPropertyID, out codes) && Array.IndexOf(codes, (int)value) < 0)
                return EDS_ERR_INVALID_PARAMETER;
            lock (sync)
                Get<Camera>(inRef).Properties[inPropertyID] = value;
            return EDS_ERR_OK;
        }

        public static uint EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc)
        {
            outPropertyDesc = new EdsPropertyDesc { PropDesc = new int[0] };
            if (Get<Camera>(inRef) == null)
                return EDS_ERR_INVALID_HANDLE;
            int[] codes;
            if (!allowed.TryGetValue(inPropertyID, out codes))
                return EDS_ERR_INVALID_PARAMETER;
            outPropertyDesc.NumElements = codes.Length;
            outPropertyDesc.PropDesc = (int[])codes.Clone();
            return EDS_ERR_OK;
        }
        #endregion

        #region Capture and download
        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            Camera camera = Get<Camera>(inCameraRef);
            if (camera == null)
                return EDS_ERR_INVALID_HANDLE;
            camera.Handler = inObjectEventHandler;
            camera.Context = inContext;
            return EDS_ERR_OK;
        }

        // TakePicture hands the new picture to the object-event handler when it is saved to the host.
        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            Camera camera = Get<Camera>(inCameraRef);
            if (camera == null)
                return EDS_ERR_INVALID_HANDLE;
            if (inCommand != CameraCommand_TakePicture)
                return EDS_ERR_INVALID_PARAMETER;
            DirItem item = new DirItem();
            using (Bitmap scene = Scene())
                item.Data = Jpeg(scene, 90);
            object saveTo;
            lock (sync)
            {
                item.Name = string.Format("IMG_{0:0000}.JPG", ++camera.Pictures);
                saveTo = camera.Properties[PropID_SaveTo];
            }
            if (((uint)saveTo & (uint)EdsSaveTo.Host) != 0 && camera.Handler != null)
                camera.Handler(ObjectEvent_DirItemRequestTransfer, Add(item), camera.Context);
            return EDS_ERR_OK;
        }

        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
        {
            outDirItemInfo = new EdsDirectoryItemInfo();
            DirItem item = Get<DirItem>(inDirItemRef);
            if (item == null)
                return EDS_ERR_INVALID_HANDLE;
            outDirItemInfo.Size = (uint)item.Data.Length;
            outDirItemInfo.szFileName = item.Name;
            return EDS_ERR_OK;
        }

        public static uint EdsDownload(IntPtr inDirItemRef, uint inReadSize, IntPtr outStream)
        {
            DirItem item = Get<DirItem>(inDirItemRef);
            StreamRef stream = Get<StreamRef>(outStream);
            if (item == null || stream == null)
                return EDS_ERR_INVALID_HANDLE;
            stream.Write(item.Data, (int)Math.Min(inReadSize, (uint)item.Data.Length));
            return EDS_ERR_OK;
        }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef)
        {
            return Get<DirItem>(inDirItemRef) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }
        #endregion

        #region Live view
        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
        {
            outEvfImageRef = IntPtr.Zero;
            if (Get<StreamRef>(inStreamRef) == null)
                return EDS_ERR_INVALID_HANDLE;
            outEvfImageRef = Add(new EvfImage { Stream = inStreamRef });
            return EDS_ERR_OK;
        }

        // Writes a JPEG of the scene reduced to fit 848x560, once live view goes to the PC.
        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
        {
            Camera camera = Get<Camera>(inCameraRef);
            EvfImage evf = Get<EvfImage>(inEvfImageRef);
            StreamRef stream = evf == null ? null : Get<StreamRef>(evf.Stream);
            if (camera == null || stream == null)
                return EDS_ERR_INVALID_HANDLE;
            uint device;
            EdsGetPropertyData(inCameraRef, PropID_Evf_OutputDevice, 0, out device);
            if ((device & EvfOutputDevice_PC) == 0)
                return EDS_ERR_OBJECT_NOTREADY;
            byte[] data;
            using (Bitmap scene = Scene())
            {
                double scale = Math.Min(848.0 / scene.Width, 560.0 / scene.Height);
                using (Bitmap frame = new Bitmap(scene, new Size((int)(scene.Width * scale), (int)(scene.Height * scale))))
                    data = Jpeg(frame, 75);
            }
            stream.Write(data, data.Length);
            return EDS_ERR_OK;
        }
        #endregion

        #region Streams
        public static uint EdsCreateFileStream(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out IntPtr outStream)
        {
            outStream = IntPtr.Zero;
            FileMode mode = inCreateDisposition == EdsFileCreateDisposition.CreateAlways ? FileMode.Create : FileMode.Open;
            FileAccess access = inDesiredAccess == EdsAccess.Read ? FileAccess.Read : inDesiredAccess == EdsAccess.Write ? FileAccess.Write : FileAccess.ReadWrite;
            try
            {
                outStream = Add(new FileRef { File = new FileStream(inFileName, mode, access) });
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return EDS_ERR_INVALID_PARAMETER;
            }
            return EDS_ERR_OK;
        }

        public static uint EdsCreateMemoryStream(uint inBufferSize, out IntPtr outStream)
        {
            MemoryRef stream = new MemoryRef();
            if (inBufferSize > 0)
            {
                stream.Capacity = (int)inBufferSize;
                stream.Buffer = Marshal.AllocHGlobal(stream.Capacity);
            }
            outStream = Add(stream);
            return EDS_ERR_OK;
        }

        public static uint EdsGetPointer(IntPtr inStream, out IntPtr outPointer)
        {
            MemoryRef stream = Get<MemoryRef>(inStream);
            outPointer = stream == null ? IntPtr.Zero : stream.Buffer;
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetLength(IntPtr inStream, out uint outLength)
        {
            StreamRef stream = Get<StreamRef>(inStream);
            outLength = stream == null ? 0 : (uint)stream.Length;
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsSetProgressCallback(IntPtr inRef, EdsProgressCallback inProgressFunc, EdsProgressOption inProgressOption, IntPtr inContext)
        {
            StreamRef stream = Get<StreamRef>(inRef);
            if (stream == null)
                return EDS_ERR_INVALID_HANDLE;
            stream.Progress = inProgressFunc;
            stream.Context = inContext;
            return EDS_ERR_OK;
        }
        #endregion

        #region Images
        public static uint EdsCreateImageRef(IntPtr inStreamRef, out IntPtr outImageRef)
        {
            outImageRef = IntPtr.Zero;
            FileRef stream = Get<FileRef>(inStreamRef);
            if (stream == null)
                return EDS_ERR_INVALID_HANDLE;
            try
            {
                stream.File.Position = 0;
                using (Image image = Image.FromStream(stream.File))
                    outImageRef = Add(new Bitmap(image));
            }
            catch (ArgumentException)
            {
                return EDS_ERR_INVALID_PARAMETER;
            }
            return EDS_ERR_OK;
        }

        public static uint EdsGetImageInfo(IntPtr inImageRef, EdsImageSource inImageSource, out EdsImageInfo outImageInfo)
        {
            outImageInfo = new EdsImageInfo();
            Bitmap image = Get<Bitmap>(inImageRef);
            if (image == null)
                return EDS_ERR_INVALID_HANDLE;
            Size size = SourceSize(image, inImageSource);
            outImageInfo.Width = (uint)size.Width;
            outImageInfo.Height = (uint)size.Height;
            outImageInfo.EffectiveRect = new EdsRect { width = size.Width, height = size.Height };
            return EDS_ERR_OK;
        }

        // Scales inSrcRect of the source to inDstSize and writes width*height*3 bytes R,G,B, rows
        // unpadded, into the stream.
        public static uint EdsGetImage(IntPtr inImageRef, EdsImageSource inImageSource, EdsTargetImageType inImageType, EdsRect inSrcRect, EdsSize inDstSize, IntPtr outStreamRef)
        {
            Bitmap image = Get<Bitmap>(inImageRef);
            StreamRef stream = Get<StreamRef>(outStreamRef);
            if (image == null || stream == null)
                return EDS_ERR_INVALID_HANDLE;
            if (inImageType != EdsTargetImageType.RGB || inDstSize.width <= 0 || inDstSize.height <= 0)
                return EDS_ERR_INVALID_PARAMETER;
            float scale = (float)image.Width / SourceSize(image, inImageSource).Width;
            int width = inDstSize.width, height = inDstSize.height;
            using (Bitmap target = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(target))
                    g.DrawImage(image, new Rectangle(0, 0, width, height),
                        new RectangleF(inSrcRect.x * scale, inSrcRect.y * scale, inSrcRect.width * scale, inSrcRect.height * scale), GraphicsUnit.Pixel);
                BitmapData data = target.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                byte[] row = new byte[width * 3];
                bool cancel = false;
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < row.Length; x += 3)
                    {
                        byte blue = row[x];
                        row[x] = row[x + 2];
                        row[x + 2] = blue;
                    }
                    stream.Write(row, row.Length);
                    if (stream.Progress != null && (y + 1) * 4 / height != y * 4 / height)
                        stream.Progress((uint)((y + 1) * 100 / height), stream.Context, ref cancel);
                }
                target.UnlockBits(data);
            }
            return EDS_ERR_OK;
        }

        public static uint EdsSaveImage(IntPtr inImageRef, EdsTargetImageType inImageType, EdsSaveImageSetting inSaveSetting, IntPtr outStreamRef)
        {
            Bitmap image = Get<Bitmap>(inImageRef);
            StreamRef stream = Get<StreamRef>(outStreamRef);
            if (image == null || stream == null)
                return EDS_ERR_INVALID_HANDLE;
            if (inImageType != EdsTargetImageType.Jpeg || inSaveSetting.JPEGQuality < 1 || inSaveSetting.JPEGQuality > 10)
                return EDS_ERR_INVALID_PARAMETER;
            byte[] data = Jpeg(image, inSaveSetting.JPEGQuality * 10);
            stream.Write(data, data.Length);
            return EDS_ERR_OK;
        }
        #endregion
    }
}
