// Stands in for the image processing COM type library (ImageProcessLib) and for the image types of the
// Nero.Library framework: ImageEditOperation (its COM operation factory hands out only a plain resize
// operation that holds its settings; any other operation is not registered),
// ImageManager (a working replacement over System.Drawing) and FileOperations.

namespace ImageProcessLib
{
    public enum ImageProcess_ImageFormat
    {
        JPG,
        BMP,
        PNG,
    }

    public struct tagSIZE
    {
        public int cx;
        public int cy;
    }

    public interface INMImageManager
    {
    }

    public interface INMImageOperation
    {
    }

    public interface INMImageOperationResize : INMImageOperation
    {
        bool KeepAspectRatio { get; set; }

        tagSIZE Resolution { get; set; }
    }
}

namespace Nero.Library
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;
    using ImageProcessLib;

    public abstract class ImageEditOperation
    {
        protected abstract INMImageOperation CreateOperation(INMImageManager image);

        protected static class OperationFactory
        {
            public static INMImageOperation CreateOperation(string operationId)
            {
                if (operationId == "Image.Operation.Resize.{CAED5A4E-31D8-4c35-AB97-857102300D2C}")
                {
                    return new ResizeImageOperation();
                }

                throw new COMException("Class not registered", unchecked((int)0x80040154));
            }

            private sealed class ResizeImageOperation : INMImageOperationResize
            {
                public bool KeepAspectRatio { get; set; }

                public tagSIZE Resolution { get; set; }
            }
        }
    }

    public sealed class ImageManager : IDisposable
    {
        private Bitmap bitmap;

        public ImageManager(string path)
        {
            // Copied so that the file is not held open while the image lives.
            // GDI+ reports a file it cannot decode as out of memory.
            try
            {
                using (Image image = Image.FromFile(path))
                {
                    this.bitmap = new Bitmap(image);
                }
            }
            catch (OutOfMemoryException ex)
            {
                throw new ArgumentException("The file is not a picture: " + path, "path", ex);
            }
        }

        public void ExportTo(Stream stream, ImageProcess_ImageFormat format)
        {
            if (this.bitmap == null)
            {
                throw new ObjectDisposedException("ImageManager");
            }

            ImageFormat imageFormat;
            switch (format)
            {
                case ImageProcess_ImageFormat.BMP:
                    imageFormat = ImageFormat.Bmp;
                    break;
                case ImageProcess_ImageFormat.PNG:
                    imageFormat = ImageFormat.Png;
                    break;
                default:
                    imageFormat = ImageFormat.Jpeg;
                    break;
            }

            this.bitmap.Save(stream, imageFormat);
        }

        public void Dispose()
        {
            if (this.bitmap != null)
            {
                this.bitmap.Dispose();
                this.bitmap = null;
            }
        }
    }

    public static class FileOperations
    {
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }
    }
}
