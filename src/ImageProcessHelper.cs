/*
 * Maps an image file extension to an image-process format. It also computes a size that fits an
 * image inside a bounding box, keeping the aspect ratio and never enlarging the image.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using ImageProcessLib;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using System.Windows;

    public static class ImageProcessHelper
    {
        public static ImageProcess_ImageFormat GetImageFormat(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                throw new ArgumentNullException("extension");
            }

            // Unrecognised extensions fall back to JPG. The comparison ignores case, so ".PNG"
            // gives PNG.
            ImageProcess_ImageFormat format = ImageProcess_ImageFormat.JPG;
            if (string.Compare(extension, ".jpg", StringComparison.OrdinalIgnoreCase) == 0)
            {
                format = ImageProcess_ImageFormat.JPG;
            }
            else if (string.Compare(extension, ".bmp", StringComparison.OrdinalIgnoreCase) == 0)
            {
                format = ImageProcess_ImageFormat.BMP;
            }
            else if (string.Compare(extension, ".png", StringComparison.OrdinalIgnoreCase) == 0)
            {
                format = ImageProcess_ImageFormat.PNG;
            }

            return format;
        }

        public static Size GetSize(Size sourceSize, Size targetSize)
        {
            Size tobeSize = new Size();
            double sourceWidth = sourceSize.Width;
            double sourceHeight = sourceSize.Height;
            double targetWidth = targetSize.Width;
            double targetHeight = targetSize.Height;
            double heightscale = sourceHeight / targetHeight;
            double widthsacle = sourceWidth / targetWidth;
            // A source that already fits is returned unchanged. When both sides exceed the box,
            // the larger scale factor wins: 1920x1080 into 800x600 gives scales of 2.4 wide and
            // 1.8 high, so the result is 800x450. When only one side exceeds, that side's scale is
            // used: 500x1200 into 800x600 gives 250x600. Computed sides are truncated to whole
            // numbers.
            if (targetWidth >= sourceWidth && targetHeight >= sourceHeight)
            {
                tobeSize.Width = sourceWidth;
                tobeSize.Height = sourceHeight;
            }
            else if (targetWidth < sourceWidth && targetHeight < sourceHeight)
            {
                if (heightscale <= widthsacle)
                {
                    tobeSize.Width = targetWidth;
                    tobeSize.Height = (int)((sourceHeight / widthsacle));
                }
                else
                {
                    tobeSize.Width = (int)((sourceWidth / heightscale));
                    tobeSize.Height = targetHeight;
                }
            }
            else
            {
                if (targetWidth >= sourceWidth)
                {
                    tobeSize.Width = (int)((sourceWidth / heightscale));
                    tobeSize.Height = targetHeight;
                }
                else
                {
                    tobeSize.Width = targetWidth;
                    tobeSize.Height = (int)((sourceHeight / widthsacle));
                }
            }

            return tobeSize;
        }
    }
}
