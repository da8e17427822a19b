// Stand-in for Nero.DeviceManagerLibrary: a working replacement. A DeviceItem is a device whose
// volumes are local folders; its files are named by URIs laid out as a portable device's
// (scheme://device/volume/path). There is no real device behind it.
namespace Nero.DeviceManagerLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using DeviceConnectorLib;
    using Nero.Framework.MediaLibrary;
    using File = System.IO.File;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using NMCoFoundationLib;
    using NMDataServicesLib;

    public enum DeviceType
    {
        None,
        Moveit,
        DlnaCEcp,
        Ipad
    }

    /// <summary>
    /// The transfer errors; their values are the item results they stand for.
    /// </summary>
    public enum MediaTransferErrorCode
    {
        MTE_Canceled = 4,
        UnspecifiedError = 5,
        MTE_Transcoding = 6,
        AccessDenied = 7,
        MTE_AccessDenied = AccessDenied,
        FileNotFound = 8,
        MTE_FileNotFound = FileNotFound
    }

    /// <summary>
    /// A failed transfer. Data["reason"] carries the error code as the transfer's reason.
    /// </summary>
    public class MediaTransferException : Exception
    {
        public MediaTransferException(MediaTransferErrorCode errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            this.ErrorCode = errorCode;
            this.Data["reason"] = (int)errorCode;
        }

        public MediaTransferErrorCode ErrorCode { get; private set; }
    }

    public class VolumeInfo
    {
        private readonly string folder;
        private readonly long capacity;

        internal VolumeInfo(Uri uri, string folder, long capacity)
        {
            this.Uri = uri;
            this.folder = folder;
            this.capacity = capacity;
        }

        public Uri Uri { get; private set; }

        public long FreeSpace
        {
            get
            {
                var used = Directory.Exists(this.folder)
                    ? new DirectoryInfo(this.folder).GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
                    : 0;
                return this.capacity - used;
            }
        }

        internal string Folder
        {
            get { return this.folder; }
        }
    }

    public class VolumeDescriptor
    {
        private readonly string driveName;

        private VolumeDescriptor(string driveName)
        {
            this.driveName = driveName;
        }

        public static VolumeDescriptor TryFromDriveName(string driveName)
        {
            return new VolumeDescriptor(driveName);
        }

        public string Serialize()
        {
            return this.driveName;
        }
    }

    public class DeviceItem
    {
        private const int ChunkSize = 64 * 1024;

        private readonly List<VolumeInfo> volumes;
        private readonly long capacity;
        private IDCProgressCallback wpdCallback;

        /// <summary>
        /// Makes a device whose volumes are the given local folders, each named after its folder.
        /// </summary>
        public DeviceItem(Uri deviceUri, long capacity, params string[] volumeFolders)
            : this(deviceUri, capacity, volumeFolders.Select(folder => new VolumeInfo(
                new Uri(deviceUri, Uri.EscapeDataString(Path.GetFileName(folder.TrimEnd('/', '\\'))) + "/"), folder, capacity)))
        {
        }

        private DeviceItem(Uri deviceUri, long capacity, IEnumerable<VolumeInfo> volumes)
        {
            this.DeviceUri = deviceUri;
            this.capacity = capacity;
            this.volumes = volumes.ToList();
            this.IsUSBDevice = true;
        }

        public Uri DeviceUri { get; private set; }

        public virtual Uri DeviceUrl
        {
            get { return null; }
        }

        public string DeviceId
        {
            get { return this.DeviceUri.Host; }
        }

        public DeviceType DeviceType { get; set; }

        public bool IsUSBDevice { get; set; }

        public IEnumerable<VolumeInfo> Volumes
        {
            get { return this.volumes; }
        }

        public VolumeInfo CurrentVolumeInfo
        {
            get { return this.volumes.FirstOrDefault(); }
        }

        public bool IsDigitalCameraDevice
        {
            get { return this.volumes.Any(volume => Directory.Exists(Path.Combine(volume.Folder, "DCIM"))); }
        }

        public bool IsDigitalCamcorderDevice
        {
            get
            {
                return this.volumes.Any(volume => Directory.Exists(Path.Combine(volume.Folder, "AVCHD"))
                    || Directory.Exists(Path.Combine(volume.Folder, "PRIVATE", "AVCHD")));
            }
        }

        /// <summary>
        /// Gets the camera part of the device: its volumes are the DCIM folders.
        /// </summary>
        public DeviceItem CameraDeviceItem
        {
            get
            {
                return new DeviceItem(this.DeviceUri, this.capacity, this.volumes
                    .Where(volume => Directory.Exists(Path.Combine(volume.Folder, "DCIM")))
                    .Select(volume => new VolumeInfo(new Uri(volume.Uri, "DCIM/"), Path.Combine(volume.Folder, "DCIM"), this.capacity)));
            }
        }

        public void SetWPDCallback(IDCProgressCallback callback)
        {
            this.wpdCallback = callback;
        }

        public bool FileExists(Uri uri)
        {
            var path = this.ToLocalPath(uri);
            return path != null && File.Exists(path);
        }

        public void DeleteFile(MediaKind mediaKind, Uri uri)
        {
            var path = this.ToLocalPath(uri);
            if (path == null || !File.Exists(path))
            {
                throw new MediaTransferException(MediaTransferErrorCode.FileNotFound, "File not found on the device: " + uri);
            }

            File.Delete(path);
        }

        public string GetTargetPath(string fileName, string extension, Uri volume, MediaKind mediaKind)
        {
            return this.GetTargetPath(fileName, extension, volume, mediaKind, false, null);
        }

        /// <summary>
        /// Gets the device URI a file is written to: volume / media kind folder / kept sub folder / name + extension.
        /// </summary>
        public string GetTargetPath(string fileName, string extension, Uri volume, MediaKind mediaKind, bool isPlaylist, string retainSubFolder)
        {
            string kindFolder;
            switch (mediaKind)
            {
                case MediaKind.Audio:
                    kindFolder = "Music";
                    break;
                case MediaKind.Video:
                    kindFolder = "Video";
                    break;
                case MediaKind.Image:
                    kindFolder = "Pictures";
                    break;
                default:
                    kindFolder = "Other";
                    break;
            }

            var parts = new List<string> { kindFolder };
            if (!string.IsNullOrEmpty(retainSubFolder))
            {
                parts.AddRange(retainSubFolder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            }

            parts.Add(fileName + extension);
            var volumeUri = volume ?? this.CurrentVolumeInfo.Uri;
            return new Uri(volumeUri, string.Join("/", parts.Select(Uri.EscapeDataString))).AbsoluteUri;
        }

        /// <summary>
        /// Copies a file between a local path and the device (either way) in chunks and returns where it landed.
        /// </summary>
        public string CopyFile(Uri source, Uri target, IUIMediaItem mediaItem, int options, INMDSProgressCallback progress)
        {
            var from = this.ToLocalPath(source);
            var to = this.ToLocalPath(target);
            if (from == null || !File.Exists(from))
            {
                throw new MediaTransferException(MediaTransferErrorCode.FileNotFound, "Source not found: " + source);
            }

            if (to == null)
            {
                throw new MediaTransferException(MediaTransferErrorCode.AccessDenied, "Target is not on this device: " + target);
            }

            if (File.Exists(to) && (options & (int)NMDS_CopyFileOption.NMDS_ConfirmOverWrite) == 0)
            {
                throw new MediaTransferException(MediaTransferErrorCode.AccessDenied, "Target exists: " + target);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(to));
            try
            {
                using (var input = File.OpenRead(from))
                using (var output = File.Create(to))
                {
                    var buffer = new byte[ChunkSize];
                    var total = (int)input.Length;
                    var done = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        this.ReportProgress(done, total, source, progress);
                    }
                }
            }
            catch (Exception ex) when (!(ex is MediaTransferException))
            {
                File.Delete(to);
                var canceled = ex is COMException;
                throw new MediaTransferException(
                    canceled ? MediaTransferErrorCode.MTE_Canceled : MediaTransferErrorCode.AccessDenied, ex.Message, ex);
            }

            return target.IsFile ? to : target.AbsoluteUri;
        }

        /// <summary>
        /// Gets the local path behind a file URI or a URI of this device (null for any other).
        /// </summary>
        internal string ToLocalPath(Uri uri)
        {
            if (uri.IsFile)
            {
                return uri.LocalPath;
            }

            foreach (var volume in this.volumes)
            {
                var root = volume.Uri.AbsoluteUri;
                if (uri.AbsoluteUri.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    var relative = Uri.UnescapeDataString(uri.AbsoluteUri.Substring(root.Length));
                    return Path.Combine(volume.Folder, relative.Replace('/', Path.DirectorySeparatorChar));
                }
            }

            return null;
        }

        private void ReportProgress(int done, int total, Uri source, INMDSProgressCallback progress)
        {
            if (progress != null)
            {
                progress.Progress(done, total, source.AbsoluteUri, 0);
            }

            if (this.wpdCallback != null)
            {
                int cancel;
                this.wpdCallback.Progress(done, total, source.AbsoluteUri, out cancel);
                if (cancel != 0)
                {
                    throw new COMException("Aborted by user");
                }
            }
        }
    }

    public class WebdavDevice
    {
        public bool IsIPhone { get; set; }
    }

    public class WifiDeviceItem : DeviceItem
    {
        private bool blockFileChanges;

        public WifiDeviceItem(Uri deviceUri, long capacity, params string[] volumeFolders)
            : base(deviceUri, capacity, volumeFolders)
        {
        }

        public bool IsApple { get; set; }

        public WebdavDevice WebdavDevice { get; set; }

        public void BlockFileChanges(bool block)
        {
            this.blockFileChanges = block;
        }
    }

    /// <summary>
    /// The paths written to Moveit devices, and their index folders per device.
    /// </summary>
    public static class MoveitDeviceItem
    {
        private static readonly HashSet<string> Paths = new HashSet<string>();
        private static readonly Dictionary<string, Dictionary<string, string>> IndexFolders = new Dictionary<string, Dictionary<string, string>>();

        public static void UpdatePathDictionary(string path, bool add)
        {
            lock (Paths)
            {
                if (add)
                {
                    Paths.Add(path);
                }
                else
                {
                    Paths.Remove(path);
                }
            }
        }

        public static bool GetDeviceIndexFolders(string deviceId, Dictionary<string, string> folders)
        {
            lock (IndexFolders)
            {
                Dictionary<string, string> known;
                if (!IndexFolders.TryGetValue(deviceId, out known))
                {
                    return false;
                }

                foreach (var pair in known)
                {
                    folders[pair.Key] = pair.Value;
                }

                return true;
            }
        }

        public static void SetDeviceIndexFolders(string deviceId, Dictionary<string, string> folders)
        {
            lock (IndexFolders)
            {
                IndexFolders[deviceId] = new Dictionary<string, string>(folders);
            }
        }
    }

    public class DeviceManager
    {
        private static readonly DeviceManager instance = new DeviceManager();
        private readonly List<DeviceItem> devices = new List<DeviceItem>();

        public static DeviceManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Registers a device as connected.
        /// </summary>
        public void Connect(DeviceItem device)
        {
            lock (this.devices)
            {
                this.devices.Add(device);
            }
        }

        public DeviceItem GetConnectedDevice(Uri uri)
        {
            lock (this.devices)
            {
                return this.devices.FirstOrDefault(device => !uri.IsFile && device.ToLocalPath(uri) != null);
            }
        }
    }

    /// <summary>
    /// Opens the folders and files of a connected device as NMDataServicesLib directory entries.
    /// </summary>
    public static class UriAccessFactory
    {
        public static T OpenUriAs<T>(Uri uri) where T : class
        {
            var device = DeviceManager.Instance.GetConnectedDevice(uri);
            var path = device == null ? null : device.ToLocalPath(uri);
            if (path == null || !Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("Not found on a connected device: " + uri);
            }

            return new DeviceEntry(new Uri(uri.AbsoluteUri.TrimEnd('/') + "/"), path) as T;
        }

        public static T GetAccessorForId<T>(object parent, string id) where T : class
        {
            var entry = parent as DeviceEntry;
            if (entry == null || id == null)
            {
                return null;
            }

            var path = Path.Combine(entry.Path, id);
            var uri = new Uri(entry.Uri, Uri.EscapeDataString(id) + (Directory.Exists(path) ? "/" : string.Empty));
            return new DeviceEntry(uri, path) as T;
        }

        private sealed class DeviceEntry : INMDSDirectory, INMDSDirEntryBasicInfo, INMDSDirEntrySourceInfo
        {
            public DeviceEntry(Uri uri, string path)
            {
                this.Uri = uri;
                this.Path = path;
            }

            public Uri Uri { get; private set; }

            public string Path { get; private set; }

            public INMCFStringEnumerator EnumChildrenIds(uint mode)
            {
                return new StringEnumerator(Directory.GetFileSystemEntries(this.Path)
                    .Select(System.IO.Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            }

            public uint GetAttributes()
            {
                return Directory.Exists(this.Path) ? (uint)NMDS_DIR_ENTRY_ATTRIBS.NMDS_ATTRIB_IS_DIR : 0;
            }

            public string GetUri()
            {
                return this.Uri.AbsoluteUri;
            }
        }

        private sealed class StringEnumerator : INMCFStringEnumerator
        {
            private readonly IEnumerator<string> names;

            public StringEnumerator(IEnumerable<string> names)
            {
                this.names = names.ToList().GetEnumerator();
            }

            public bool MoveNext()
            {
                return this.names.MoveNext();
            }

            public string GetCurrent()
            {
                return this.names.Current;
            }
        }
    }
}
