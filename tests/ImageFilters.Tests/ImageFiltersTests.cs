/*
 * xUnit tests for Garsario.ImageFilters. They build synthetic bitmaps and save them as temporary
 * PNGs with unique names. They check that Enhance writes a contrast-stretched, sharpened file and
 * rejects unreadable input without writing one. They also check that EnhanceImage keeps or resizes
 * dimensions and that EnhanceImageFile keeps them. The file-based tests delete their temporary
 * files in finally blocks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OpenCvSharp;
using Xunit;

namespace ImageFilters.Tests
{
    public class ImageFiltersTests
    {
        private readonly Garsario.ImageFilters filters = new Garsario.ImageFilters();

        // A dim, low-contrast picture: a grey ramp from 100 to 139 with a darker block in it.
        private static Bitmap LowContrast(int width, int height, PixelFormat format = PixelFormat.Format32bppArgb)
        {
            Bitmap bitmap = new Bitmap(width, height, format);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // With width 40, x=0 gives 100 and x=39 gives 100+1560/40=139 by integer
                    // division. In a 40x30 image, pixels with x<13 and y<15 drop by 20, so that
                    // block spans 80 to 92.
                    int v = 100 + 40 * x / width - (x < width / 3 && y < height / 2 ? 20 : 0);
                    // Blue sits 5 above red and green, so the ramp is slightly tinted rather than
                    // pure grey, and alpha is 255.
                    bitmap.SetPixel(x, y, Color.FromArgb(v, v, v + 5));
                }
            return bitmap;
        }

        private static string TempPng()
        {
            // A fresh GUID name keeps tests from colliding on the same temporary file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        }

        private static string SavePng(Bitmap bitmap)
        {
            string path = TempPng();
            bitmap.Save(path, ImageFormat.Png);
            return path;
        }

        [Fact]
        public void Enhance_WritesDestFileStretchedToFullRangeAndSharpened()
        {
            string src = SavePng(LowContrast(40, 30));
            string dest = TempPng();
            try
            {
                filters.Enhance(src, dest);
                using (Mat result = Cv2.ImRead(dest))
                {
                    Assert.Equal(new OpenCvSharp.Size(40, 30), result.Size());
                    // Reshape(1) views the three-channel result as one channel, so min and max
                    // cover every B, G and R byte.
                    Cv2.MinMaxLoc(result.Reshape(1), out double min, out double max);
                    Assert.Equal(0, min);
                    Assert.Equal(255, max);
                    // Sharpening outlines the dark block: the first column past its edge turns dark.
                    Assert.True(result.At<Vec3b>(5, 13).Item1 < result.At<Vec3b>(5, 20).Item1 / 2);
                }
            }
            finally
            {
                File.Delete(src);
                File.Delete(dest);
            }
        }

        [Fact]
        public void Enhance_UnreadableSourceThrowsAndWritesNothing()
        {
            string src = TempPng();
            // Text stored under a .png name cannot be decoded, and the test expects that failure
            // as an ArgumentException.
            File.WriteAllText(src, "not an image");
            string dest = TempPng();
            try
            {
                Assert.Throws<ArgumentException>(() => filters.Enhance(src, dest));
                // dest is not deleted in the finally block because this assertion requires that it
                // was never created.
                Assert.False(File.Exists(dest));
            }
            finally
            {
                File.Delete(src);
            }
        }

        [Fact]
        public void EnhanceImage_KeepsSizeAndColoursAndLeavesInputAlone()
        {
            Bitmap input = new Bitmap(20, 10, PixelFormat.Format32bppArgb);
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 20; x++)
                    input.SetPixel(x, y, x < 10 ? Color.FromArgb(200, 30, 30) : Color.FromArgb(30, 30, 200));

            Bitmap result = (Bitmap)filters.EnhanceImage(input);

            Assert.Equal(input.Size, result.Size);
            Color left = result.GetPixel(3, 5), right = result.GetPixel(16, 5);
            Assert.True(left.R > left.B, "left half should stay red: " + left);
            Assert.True(right.B > right.R, "right half should stay blue: " + right);
            // Rereads the input after the call, so EnhanceImage must leave the bitmap it was given
            // unchanged.
            Assert.Equal(Color.FromArgb(200, 30, 30).ToArgb(), input.GetPixel(3, 5).ToArgb());
        }

        [Fact]
        public void EnhanceImage_ResizesToRequestedSize()
        {
            // A 24-bit source tests a format other than the 32-bit default, and 40x30 to 25x17
            // changes the aspect ratio, so the output need not keep it.
            Image result = filters.EnhanceImage(LowContrast(40, 30, PixelFormat.Format24bppRgb), new System.Drawing.Size(25, 17));

            Assert.Equal(new System.Drawing.Size(25, 17), result.Size);
        }

        [Fact]
        public void EnhanceImageFile_ReturnsImageOfFileSize()
        {
            string src = SavePng(LowContrast(33, 21));
            try
            {
                // The returned image must have the 33x21 size of the saved file.
                Assert.Equal(new System.Drawing.Size(33, 21), filters.EnhanceImageFile(src).Size);
            }
            finally
            {
                File.Delete(src);
            }
        }
    }
}
