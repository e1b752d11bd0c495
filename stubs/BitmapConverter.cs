// Stand-in for BitmapConverter of OpenCvSharp4.Extensions, which is not served here. It holds
// only the two conversions that ImageFilters calls, copying pixels row by row through LockBits.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// Copies a bitmap into an 8-bit 4-channel Mat, bytes in the order GDI+ holds them (B, G, R, A).
        /// </summary>
        public static Mat ToMat(Bitmap src)
        {
            Mat dst = new Mat(src.Height, src.Width, MatType.CV_8UC4);
            BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                CopyRows(data.Scan0, data.Stride, dst.Data, (int)dst.Step(), src.Width * 4, src.Height);
            }
            finally
            {
                src.UnlockBits(data);
            }
            return dst;
        }

        /// <summary>
        /// Copies an 8-bit 3-channel BGR Mat into a 24-bit RGB bitmap, which GDI+ also holds as B, G, R.
        /// </summary>
        public static Bitmap ToBitmap(Mat src)
        {
            Bitmap dst = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            BitmapData data = dst.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                CopyRows(src.Data, (int)src.Step(), data.Scan0, data.Stride, src.Width * 3, src.Height);
            }
            finally
            {
                dst.UnlockBits(data);
            }
            return dst;
        }

        // The bitmap's stride and the Mat's step may differ, so each row is copied on its own.
        private static void CopyRows(IntPtr from, int fromStride, IntPtr to, int toStride, int rowBytes, int rows)
        {
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(from + y * fromStride, row, 0, rowBytes);
                Marshal.Copy(row, 0, to + y * toStride, rowBytes);
            }
        }
    }
}
