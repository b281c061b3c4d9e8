// Example: converts a picture with CanonSDK's RAWtoBMP and saves the result as BMP.
// Usage: mono RawToBmp.exe FILE OUT.bmp [WIDTH HEIGHT | full]
using System;
using System.Drawing;
using System.Drawing.Imaging;
using CanonSDK;
using CanonSDK.RAW;

namespace RawToBmp
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 3 && args.Length != 4)
            {
                Console.WriteLine("usage: RawToBmp.exe FILE OUT.bmp [WIDTH HEIGHT | full]");
                // Exit code 2 means wrong arguments, 1 means the picture could not be opened, and
                // 0 means success.
                return 2;
            }
            RAWtoBMP converter = new RAWtoBMP();
            converter.loadProgressChanged += (sender, e) => Console.WriteLine("progress " + e.ProgressPercentage + "%");

            Bitmap bitmap;
            // Four arguments request an explicit output size, and int.Parse throws if either
            // number is not numeric. Three arguments with "full" request the full RAW view. Any
            // other third argument, for example "half", falls through to the default overload and
            // is ignored.
            if (args.Length == 4)
                bitmap = converter.LoadBitmap(args[0], new Size(int.Parse(args[2]), int.Parse(args[3])));
            else if (args.Length == 3 && args[2] == "full")
                bitmap = converter.LoadBitmap(args[0], EDSDK.EdsImageSource.RAWFullView);
            else
                bitmap = converter.LoadBitmap(args[0]);
            if (bitmap == null)
            {
                Console.WriteLine("cannot open " + args[0]);
                return 1;
            }
            // The converter's ImageSize is printed next to the bitmap's own size, so a requested
            // size can be compared with what the converter reports.
            Console.WriteLine("ImageSize " + converter.ImageSize.Width + "x" + converter.ImageSize.Height);
            Console.WriteLine("result " + bitmap.Width + "x" + bitmap.Height);
            bitmap.Save(args[1], ImageFormat.Bmp);
            bitmap.Dispose();
            return 0;
        }
    }
}
