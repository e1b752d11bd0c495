using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsario
{
    public class ImageFilters
    {
        public ImageFilters()
        {
        }

        /// <summary>
        /// Enhance the image using OpenCV and resize the result to the specified dimensions. 
        /// </summary>
        /// <param name="input"></param>
        /// <param name="sz"></param>
        /// <returns></returns>
        public System.Drawing.Image EnhanceImage(System.Drawing.Image input, System.Drawing.Size sz)
        {
            // A new Bitmap is built from the input before conversion, and the caller's image is
            // left unchanged.
            System.Drawing.Bitmap inputBitmap = new System.Drawing.Bitmap(input);
            Mat inputAsMat = OpenCvSharp.Extensions.BitmapConverter.ToMat(inputBitmap);
            inputBitmap.Dispose();
            Cv2.Resize(inputAsMat, inputAsMat, new OpenCvSharp.Size(sz.Width, sz.Height));
            // BGRA2BGR expects a 4-channel Mat, as produced from a 32-bit-per-pixel bitmap. The
            // pipeline works on 3-channel BGR.
            Cv2.CvtColor(inputAsMat, inputAsMat, ColorConversionCodes.BGRA2BGR); // get the BGR type of Mat from the System.Drawing.Bitmap
            if (inputAsMat.Channels() != 3)
            {
                return null;
            }
            Mat enhanced = EnhanceOpenCVImage(inputAsMat);
            // The bitmap is created before the Mats are disposed, because it is made from the
            // enhanced Mat.
            System.Drawing.Image resultImg = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(enhanced);
            inputAsMat.Dispose();
            enhanced.Dispose();
            return resultImg;
        }

        /// <summary>
        /// Enhance the image from OpenCV Enhancement Pipeline and return it at its original dimensions. 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public System.Drawing.Image EnhanceImage(System.Drawing.Image input)
        {
            System.Drawing.Bitmap inputBitmap = new System.Drawing.Bitmap(input);
            Mat inputAsMat = OpenCvSharp.Extensions.BitmapConverter.ToMat(inputBitmap);
            inputBitmap.Dispose();
            Cv2.CvtColor(inputAsMat, inputAsMat, ColorConversionCodes.BGRA2BGR); // get the BGR type of Mat from the System.Drawing.Bitmap
            Mat enhanced = EnhanceOpenCVImage(inputAsMat);
            System.Drawing.Image resultImg = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(enhanced);
            inputAsMat.Dispose();
            enhanced.Dispose();
            return resultImg;
        }

        /// <summary>
        /// Enhance the image from OpenCV Enhancement Pipeline and return it at its original dimensions. 
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public System.Drawing.Image EnhanceImageFile(string filename)
        {
            // ImRead loads a 3-channel BGR image by default. An unreadable file yields an empty
            // Mat.
            Mat inputAsMat = Cv2.ImRead(filename);//converts it to a BGR
            if (inputAsMat.Empty())
            {
                throw new ArgumentException("Not a readable image file: " + filename, nameof(filename));
            }
            Mat enhanced = EnhanceOpenCVImage(inputAsMat);
            System.Drawing.Image resultImg = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(enhanced);
            inputAsMat.Dispose();
            enhanced.Dispose();
            return resultImg;
        }

        /// <summary>
        /// The actual enhancement pipeline. 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private Mat EnhanceOpenCVImage(Mat input)
        {
            Size tileGridSize = new Size(3, 3);
            // Denoising runs before contrast stretching and CLAHE so that those steps do not
            // amplify noise.
            Mat dst = Denoise(input);
            dst = ContrastStretch(dst);
            // The mild per-channel clip limit of 1.4 goes first. The stronger 4.0 limit applies to
            // lightness only, so colors are not pushed apart twice.
            dst = CLAHE_BGR(dst, 1.4, tileGridSize);
            dst = CLAHE_Lab(dst, 4.0, tileGridSize);
            // The Lab step and its 0.8 scale leave the range below 0..255, and this min/max
            // normalize restores the full range.
            Cv2.Normalize(dst, dst, 0, 255, NormTypes.MinMax);
            return dst;
        }

        /// <summary>
        /// Enhance the specified input file to the destination file. 
        /// </summary>
        /// <param name="srcFile">Full name of the image file to enhance.</param>
        /// <param name="destFile">Full name of the destination image file to save the results.</param>
        public void Enhance(string srcFile, string destFile)
        {
            // ImreadModes.Color forces 3 channels even for grayscale or alpha files, matching what
            // the pipeline expects.
            Mat input = Cv2.ImRead(srcFile, ImreadModes.Color);
            if (input.Empty())
            {
                throw new ArgumentException("Not a readable image file: " + srcFile, nameof(srcFile));
            }
            Size tileGridSize = new Size(3, 3);
            Mat dst = Denoise(input);
            dst = ContrastStretch(dst);
            dst = CLAHE_BGR(dst, 1.4, tileGridSize);
            dst = CLAHE_Lab(dst, 4.0, tileGridSize);
            Cv2.Normalize(dst, dst, 0, 255, NormTypes.MinMax);
            // The output format follows the extension of destFile.
            Cv2.ImWrite(destFile, dst);
            input.Dispose();
            dst.Dispose();
        }

        /// <summary>
        /// Runs histogram equalization on 3 color channels. 
        /// </summary>
        /// <param name="input">3 channel BGR color Mat.</param>
        /// <param name="clipLimit"></param>
        /// <param name="tileSize"></param>
        /// <returns></returns>
        private Mat CLAHE_BGR(Mat input, double clipLimit, Size tileSize)
        {
            Mat[] inRGB;
            Cv2.Split(input, out inRGB);
            CLAHE clahe = Cv2.CreateCLAHE(clipLimit, tileSize);
            Mat[] output = new Mat[3] { new Mat(), new Mat(), new Mat() };
            clahe.Apply(inRGB[0], output[0]);
            clahe.Apply(inRGB[1], output[1]);
            clahe.Apply(inRGB[2], output[2]);
            Mat dst = new Mat();
            Cv2.Merge(output, dst);
            clahe.Dispose();
            foreach (Mat m in inRGB.Concat(output)) m.Dispose();
            return dst;
        }

        /// <summary>
        /// Sharpens 1 channel by subtracting its Laplacian edges. 
        /// </summary>
        /// <param name="input"></param>
        /// <param name="edgeImg"></param>
        /// <returns></returns>
        private Mat Sharpen1ch(Mat input, Mat edgeImg)
        {
            Mat dst = new Mat();
            Mat Unsharp = new Mat();
            Mat blurred = new Mat();
            Cv2.MedianBlur(edgeImg, blurred, 3);
            // The Laplacian is taken into CV_16S so that negative edge responses survive until
            // Abs. An 8-bit destination would clip them to 0.
            Cv2.Laplacian(blurred, dst, MatType.CV_16S, 3, 1, borderType: BorderTypes.Reflect101);
            dst = Cv2.Abs(dst * 2);
            // Converting to 8 bits saturates, so doubled edge magnitudes above 255 become 255.
            dst.ConvertTo(dst, MatType.CV_8UC3, 1, 0);
            // Subtract saturates at 0 for 8-bit data, so strong edges darken pixels to black
            // rather than wrapping around.
            Cv2.Subtract(input, dst, Unsharp);
            Cv2.Normalize(Unsharp, Unsharp, 0, 255, NormTypes.MinMax);
            return Unsharp;
        }

        /// <summary>
        /// CLAHE histogram equalization. 
        /// </summary>
        /// <param name="input"></param>
        /// <param name="clipLimit"></param>
        /// <param name="tileSize"></param>
        /// <returns></returns>
        private Mat CLAHE_YCbCr(Mat input, double clipLimit, Size tileSize)
        {
            // This converts the caller's Mat in place to YCrCb.
            Cv2.CvtColor(input, input, ColorConversionCodes.BGR2YCrCb);
            Mat[] inYCrCb;
            Cv2.Split(input, out inYCrCb);
            CLAHE clahe = Cv2.CreateCLAHE(clipLimit, tileSize);
            Mat[] output = new Mat[3] { new Mat(), inYCrCb[1], inYCrCb[2] };
            clahe.Apply(inYCrCb[0], output[0]);
            output[0] = Sharpen1ch(output[0], output[0]);
            output[0].ConvertTo(output[0], MatType.CV_8UC1, 0.8f);
            Mat dst = new Mat();
            Cv2.Merge(output, dst);
            Cv2.CvtColor(dst, dst, ColorConversionCodes.YCrCb2BGR);
            return dst;
        }

        /// <summary>
        /// CLAHE histogram equalization. 
        /// </summary>
        /// <param name="input"></param>
        /// <param name="clipLimit"></param>
        /// <param name="tileSize"></param>
        /// <returns></returns>
        private Mat CLAHE_Lab(Mat input, double clipLimit, Size tileSize)
        {
            // This converts the caller's Mat in place, so after the call the passed-in input holds
            // Lab data, not BGR.
            Cv2.CvtColor(input, input, ColorConversionCodes.BGR2Lab);
            Mat[] inLab;
            Cv2.Split(input, out inLab);
            CLAHE clahe = Cv2.CreateCLAHE(clipLimit, tileSize);
            // Only lightness is equalized. The a and b channels are reused as they are, so hue is
            // kept.
            Mat[] output = new Mat[3] { new Mat(), inLab[1], inLab[2] };
            clahe.Apply(inLab[0], output[0]);
            output[0] = Sharpen1ch(output[0], output[0]);
            // Scaling by 0.8 lowers lightness, so 255 becomes 204. The final normalize in the
            // pipeline stretches the range back to 0..255.
            output[0].ConvertTo(output[0], MatType.CV_8UC1, 0.8f);
            Mat dst = new Mat();
            Cv2.Merge(output, dst);
            clahe.Dispose();
            foreach (Mat m in inLab.Concat(output)) m.Dispose();
            Cv2.CvtColor(dst, dst, ColorConversionCodes.Lab2BGR);
            return dst;
        }

        /// <summary>
        /// Runs bilateral filter denoising. 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private Mat Denoise(Mat input)
        {
            Mat dst = new Mat();
            // The neighbourhood diameter is 3 and both sigmas are 25, which smooths small noise
            // while keeping edges with larger intensity jumps.
            Cv2.BilateralFilter(input, dst, 3, 25, 25, BorderTypes.Reflect101);
            return dst;
        }

        /// <summary>
        /// Stretches values to 0 255, per channel. 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private Mat ContrastStretch(Mat input)
        {
            Mat dst = new Mat();
            Mat[] inRGB;
            Cv2.Split(input, out inRGB);
            // Each channel is stretched on its own, so the balance between channels can shift. A
            // channel that is constant across the image becomes 0.
            Cv2.Normalize(inRGB[0], inRGB[0], 0, 255, NormTypes.MinMax);
            Cv2.Normalize(inRGB[1], inRGB[1], 0, 255, NormTypes.MinMax);
            Cv2.Normalize(inRGB[2], inRGB[2], 0, 255, NormTypes.MinMax);
            Cv2.Merge(inRGB, dst);
            foreach (Mat m in inRGB) m.Dispose();
            return dst;
        }

        /// <summary>
        /// Applies brightness and then contrast as linear maps. For brightness 50, the scale is
        /// (255-50)/255 ≈ 0.804 and the offset is 50, so 0 maps to 50 and 255 stays 255. For
        /// brightness -50, the scale is 205/255 and the offset is 0, so 255 maps to 205. A value of
        /// 0 leaves that step out.
        /// </summary>
        private Mat ApplyBrightnessContrast(Mat input, double brightness, double contrast)
        {
            //For brightness and contrast correction, see:
            // https://github.com/shimat/opencvsharp/issues/591
            // https://stackoverflow.com/questions/39308030/how-to-increase-the-contrast-of-an-image-in-python-opencv
            // https://stackoverflow.com/questions/50474375/how-to-improve-the-contrast-of-an-image-using-opencv-in-python-cv2-createclahe
            double shadow = 0;
            double highlight = 0;
            double scale = 0;
            double offset = 0;
            Mat dst = new Mat();
            if (brightness != 0)
            {
                if (brightness > 0)
                {
                    shadow = brightness;
                    highlight = 255;
                }
                else
                {
                    shadow = 0;
                    highlight = 255 + brightness;
                }

                scale = (highlight - shadow) / 255d;
                offset = shadow;
                Cv2.AddWeighted(input, scale, input, 0, offset, dst);
            }
            else
            {
                input.CopyTo(dst);
            }
            if (contrast != 0)
            {
                // For contrast 64, f = 131*191/(127*67) ≈ 2.94 and gamma ≈ -246.6. Pixel 127 stays
                // at 127 while other values spread away from it. At contrast 131 the divisor is
                // zero, so the usable range lies below 131.
                var f = 131d * (contrast + 127) / (127 * (131 - contrast));
                var alpha_gamma = f;
                var gamma = 127 * (1 - f);
                Cv2.AddWeighted(dst, alpha_gamma, dst, 0, gamma, dst);
            }

            return dst;
        }

    }
}
