// Stand-in for the file system and path helpers of Nero.FileScannerLib and
// Nero.Framework.MediaLibrary.Helper: a working replacement over System.IO. Device URIs are read
// through the connected stand-in device that holds them.
namespace Nero.FileScannerLib
{
    using System;
    using System.IO;
    using Nero.DeviceManagerLibrary;

    public interface IFileInfo
    {
        Uri Uri { get; }

        long Length { get; }

        DateTime CreationTimeUtc { get; }

        DateTime LastWriteTimeUtc { get; }
    }

    public interface IFileSystem
    {
        IFileInfo GetFileInfo(Uri uri);

        Uri GetDirectoryName(Uri uri);

        string GetLocalizedFolderName(Uri folder);
    }

    /// <summary>
    /// Files of local paths and of connected devices.
    /// </summary>
    public class GenericFileSystem : IFileSystem
    {
        private static readonly GenericFileSystem instance = new GenericFileSystem();

        public static GenericFileSystem Instance
        {
            get { return instance; }
        }

        public IFileInfo GetFileInfo(Uri uri)
        {
            var path = ToLocalPath(uri);
            return path != null && File.Exists(path) ? new FileInfoItem(uri, new FileInfo(path)) : null;
        }

        public Uri GetDirectoryName(Uri uri)
        {
            return uri.IsFile ? new Uri(Path.GetDirectoryName(uri.LocalPath)) : new Uri(uri, ".");
        }

        public string GetLocalizedFolderName(Uri folder)
        {
            return Path.GetFileName(Uri.UnescapeDataString(folder.AbsolutePath).TrimEnd('/', '\\'));
        }

        internal static string ToLocalPath(Uri uri)
        {
            if (uri.IsFile)
            {
                return uri.LocalPath;
            }

            var device = DeviceManager.Instance.GetConnectedDevice(uri);
            return device == null ? null : device.ToLocalPath(uri);
        }

        private sealed class FileInfoItem : IFileInfo
        {
            private readonly FileInfo info;

            public FileInfoItem(Uri uri, FileInfo info)
            {
                this.Uri = uri;
                this.info = info;
            }

            public Uri Uri { get; private set; }

            public long Length
            {
                get { return this.info.Length; }
            }

            public DateTime CreationTimeUtc
            {
                get { return this.info.CreationTimeUtc; }
            }

            public DateTime LastWriteTimeUtc
            {
                get { return this.info.LastWriteTimeUtc; }
            }
        }
    }

    public class LocalFileSystem : GenericFileSystem
    {
        private static readonly LocalFileSystem instance = new LocalFileSystem();

        public static new LocalFileSystem Instance
        {
            get { return instance; }
        }
    }
}

namespace Nero.Framework.MediaLibrary.Helper
{
    using System;
    using System.IO;
    using Nero.Framework.SmmContracts;

    /// <summary>
    /// Splits a file URI or a device URI into drive, folder, file name (without extension) and extension.
    /// Device drives are "scheme://device/volume/"; names and folders keep the URI's escaping.
    /// </summary>
    public static class LibraryPathHelper
    {
        public static string GetLocalDriveNamePart(string localPath)
        {
            return Path.GetPathRoot(localPath);
        }

        public static string GetDriveNamePart(Uri uri)
        {
            if (uri.IsFile)
            {
                return GetLocalDriveNamePart(uri.LocalPath);
            }

            return uri.Segments.Length > 1 ? uri.GetLeftPart(UriPartial.Authority) + uri.Segments[0] + uri.Segments[1] : null;
        }

        public static string GetFolderNamePart(Uri folder)
        {
            var path = folder.LocalPath;
            var relative = path.Substring(GetLocalDriveNamePart(path).Length);
            return relative.Length == 0 ? relative : relative.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public static string GetFolderNamePart(string driveName, Uri folder)
        {
            var path = folder.IsFile ? folder.LocalPath : folder.AbsoluteUri;
            return path.StartsWith(driveName, StringComparison.OrdinalIgnoreCase) ? path.Substring(driveName.Length) : path;
        }

        public static string GetFileNamePart(Uri uri)
        {
            return Path.GetFileNameWithoutExtension(uri.AbsolutePath);
        }

        public static string GetExtensionPart(Uri uri)
        {
            return Path.GetExtension(uri.AbsolutePath);
        }
    }

    public class MHStackTrace
    {
        private static readonly MHStackTrace instance = new MHStackTrace();

        public static MHStackTrace Instance
        {
            get { return instance; }
        }

        public void Trace(Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning(exception.ToString());
        }
    }

    /// <summary>
    /// Plain stand-in for the thumbnail engine: no thumbnail is known.
    /// </summary>
    public static class ThumbnailExtractor
    {
        public static Stream GetThumbnailStreamFromSmm(MediaObjectId id, ThumbnailSize size, DateTime fileModificationTime, ThumbnailExtraction mode)
        {
            return null;
        }

        public static void PutThumbnailStream(MediaObjectId id, ThumbnailSize size, DateTime fileModificationTime, Stream stream)
        {
        }

        public static ThumbnailExtraction GetThumbnailExtractionMode(this Uri uri)
        {
            return ThumbnailExtraction.NoDefaultThumbnails;
        }
    }
}
