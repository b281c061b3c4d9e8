/*
 * Copies raw 24-bit pixel data from an EDSDK image pointer into a new System.Drawing bitmap. Both
 * Apply overloads lock the bitmap and walk the source three bytes per pixel with no row padding.
 * They swap the first and third byte of each pixel into the bitmap's in-memory blue-green-red
 * order and skip the destination's row padding. The first overload takes the size from the caller;
 * the second uses a fixed 848 by 560.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace CanonSDK
{
    namespace RAW
    {
        class PointerToRGB
        {
            public PointerToRGB()
            {

            }

            /// <summary>
            /// Applies the specified image.    
            /// </summary>
            /// <param name="image">The image.</param>
            /// <param name="width">The width.</param>
            /// <param name="height">The height.</param>
            /// <returns>Bitmap Object</returns>
            public unsafe Bitmap Apply(IntPtr image, int width, int height)
            {
                // The pointer is read directly as pixel bytes, so it must address at least
                // width*height*3 tightly packed bytes.
                EDSDK.EdsImageInfo imageInfo;
                EDSDK.EdsGetImageInfo(image, EDSDK.EdsImageSource.Thumbnail, out imageInfo);

                PixelFormat format = PixelFormat.Format24bppRgb;
                Bitmap lBitmap = new Bitmap(width, height, format);
                BitmapData data = lBitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, format);

                //RGB per pixel
                int size = 3;
                // GDI+ pads each row to a multiple of 4 bytes. For width 5, the pixels take 5*3=15
                // bytes and the stride is 16, so offset 1 is skipped after each row.
                int offset = data.Stride - size * width;

                byte* src = (byte*)(image.ToPointer());
                byte* scan0 = (byte*)data.Scan0.ToPointer();

                for (int row = 0; row < height; ++row)
                {
                    // Destination byte 2 (red in Format24bppRgb's B,G,R memory order) gets source
                    // byte 0, byte 1 stays green, and byte 0 gets source byte 2, so the source is
                    // read as R,G,B.
                    for (int column = 0; column < width; ++column)
                    {
                        (scan0 + 2)[0] = (src)[0];
                        (scan0 + 1)[0] = (src + 1)[0];
                        (scan0 + 0)[0] = (src + 2)[0];

                        src += size;
                        scan0 += size;
                    }
                    // Only the destination skips padding; src runs straight on because the source
                    // rows are taken as contiguous.
                    scan0 += offset;
                }
                // Unlocking commits the written bytes before the bitmap is handed back.
                lBitmap.UnlockBits(data);

                return lBitmap;
            }


            /// <summary>
            /// Applies the specified image.    
            /// </summary>
            /// <param name="image">The image.</param>
            /// <returns>Bitmap Object</returns>
            public unsafe Bitmap Apply(IntPtr image)
            {
                uint length;
                EDSDK.EdsGetLength(image, out length);
                EDSDK.EdsImageInfo imageInfo;
                EDSDK.EdsGetImageInfo(image, EDSDK.EdsImageSource.Thumbnail, out imageInfo);

                // At 848 pixels a row is 2544 bytes, already a multiple of 4, so offset works out
                // to 0. The source must hold 848*560*3 = 1,424,640 bytes.
                int width = 848;
                int height = 560;
                PixelFormat format = PixelFormat.Format24bppRgb;
                Bitmap lBitmap = new Bitmap(width, height, format);
                BitmapData data = lBitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, format);

                //RGB per pixel
                int size = 3;
                int offset = data.Stride - size * width;

                byte* src = (byte*)(image.ToPointer());
                byte* scan0 = (byte*)data.Scan0.ToPointer();

                for (int row = 0; row < height; ++row)
                {
                    for (int column = 0; column < width; ++column)
                    {
                        (scan0 + 2)[0] = (src)[0];
                        (scan0 + 1)[0] = (src + 1)[0];
                        (scan0 + 0)[0] = (src + 2)[0];
                        // This is the same per-pixel swap and advance as in the sized overload.
                        src += size;
                        scan0 += size;
                    }
                    scan0 += offset;
                }
                lBitmap.UnlockBits(data);
                
                return lBitmap;
            }


        }
    }

}
