// Stand-in for the media library (Nero.MediaLibrary, Nero.Framework.MediaLibrary,
// Nero.Framework.SmmContracts.MediaLibrary): a working replacement, an in-memory store
// with EF6 entity states. There is no database behind it.
namespace Nero.Framework.SmmContracts.MediaLibrary
{
    using System;
    using System.Collections.Generic;

    public enum MediaKind
    {
        Unknown = 0,
        Unspecified = Unknown,
        Invalid = Unknown,
        Audio = 1,
        Music = Audio,
        Video = 2,
        Image = 3,
        Picture = Image,
        Others = 4
    }

    /// <summary>
    /// The file extensions the library knows, with their media kind.
    /// </summary>
    public static class FileExtensions
    {
        private static readonly Dictionary<string, MediaKind> Kinds = new Dictionary<string, MediaKind>(StringComparer.OrdinalIgnoreCase);

        static FileExtensions()
        {
            Add(MediaKind.Audio, ".mp3", ".mp2", ".mpa", ".wav", ".wave", ".wma", ".flac", ".ogg", ".m4a", ".aac", ".aif", ".aiff");
            Add(MediaKind.Video, ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".3gp", ".mpg", ".mpeg", ".mts", ".m2ts", ".dat");
            Add(MediaKind.Image, ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff");
        }

        public static bool IsSupported(string extension)
        {
            return GetMediaKind(extension) != MediaKind.Unknown;
        }

        internal static MediaKind GetMediaKind(string extension)
        {
            MediaKind kind;
            return extension != null && Kinds.TryGetValue(extension, out kind) ? kind : MediaKind.Unknown;
        }

        private static void Add(MediaKind kind, params string[] extensions)
        {
            foreach (var extension in extensions)
            {
                Kinds[extension] = kind;
            }
        }
    }
}

namespace Nero.Framework.MediaLibrary
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Nero.DeviceManagerLibrary;
    using Nero.FileScannerLib;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmContracts;
    using Nero.Framework.SmmContracts.MediaLibrary;

    public interface IUIMediaItem
    {
        Uri Uri { get; }

        string FileName { get; }

        string Extension { get; }

        DateTime FileCreationTime { get; }

        DateTime FileModificationTime { get; }

        long FileSize { get; }

        MediaKind MediaKind { get; }

        object SmallThumbnail { get; }
    }

    public enum ThumbnailState
    {
        None,
        Complete
    }

    public enum ErrorState
    {
        None
    }

    public class ValueGroup<T1, T2>
    {
        public T1 Item1 { get; set; }

        public T2 Item2 { get; set; }
    }

    public abstract class Entity
    {
        protected Entity()
        {
            this.EntityState = EntityState.Detached;
        }

        public Entities Context { get; internal set; }

        public EntityState EntityState { get; internal set; }

        internal abstract long Key { get; set; }
    }

    public class Drive : Entity
    {
        public long PKDrive { get; set; }

        public string DriveName { get; set; }

        public string VolumeId { get; set; }

        internal override long Key
        {
            get { return this.PKDrive; }
            set { this.PKDrive = value; }
        }
    }

    public class Folder : Entity
    {
        public long PKFolder { get; set; }

        public long FKDrive { get; set; }

        public string FolderName { get; set; }

        public long MediaObjectFolderId { get; set; }

        internal override long Key
        {
            get { return this.PKFolder; }
            set { this.PKFolder = value; }
        }

        public static Folder CreateFolder(long pKFolder, long fKDrive, string folderName, long mediaObjectFolderId)
        {
            return new Folder { PKFolder = pKFolder, FKDrive = fKDrive, FolderName = folderName, MediaObjectFolderId = mediaObjectFolderId };
        }

        /// <summary>
        /// Gets this folder's file of the given URI (by name and extension), or null.
        /// </summary>
        public File GetFile(Uri fileUri)
        {
            var name = LibraryPathHelper.GetFileNamePart(fileUri);
            var extension = LibraryPathHelper.GetExtensionPart(fileUri);
            return this.Context == null ? null : this.Context.File.FirstOrDefault(file => file.FKFolder == this.PKFolder
                && string.Equals(file.FileName, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(file.Extension, extension, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class File : Entity
    {
        public long PKFile { get; set; }

        public long FKFolder { get; set; }

        public Folder Folder { get; set; }

        public string FileName { get; set; }

        public string Extension { get; set; }

        public long FileSize { get; set; }

        public DateTime FileModificationTime { get; set; }

        public DateTime FileCreationTime { get; set; }

        public DateTime? ItemCreationTime { get; set; }

        public MediaKind MediaKind { get; set; }

        public string HashValueAtImport { get; set; }

        public string Title { get; set; }

        public string MimeType { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public Guid Guid { get; set; }

        public bool? IsHidden { get; set; }

        public ThumbnailState ThumbnailState { get; set; }

        public ErrorState ErrorState { get; set; }

        /// <summary>
        /// Gets the file's URI from its drive, folder, name and extension.
        /// </summary>
        public Uri Uri
        {
            get
            {
                var drive = this.Context.Drive.First(item => item.PKDrive == this.Folder.FKDrive).DriveName;
                return drive.Contains("://")
                    ? new Uri(drive + this.Folder.FolderName + this.FileName + this.Extension)
                    : new Uri(Path.Combine(drive, this.Folder.FolderName, Uri.UnescapeDataString(this.FileName) + this.Extension));
            }
        }

        internal override long Key
        {
            get { return this.PKFile; }
            set { this.PKFile = value; }
        }

        public static File CreateFile(long pKFile, long fKFolder, string fileName, string extension, long fileSize, DateTime fileModificationTime,
            DateTime fileCreationTime, string mediaKind, string localizedFolderName, Guid guid, DateTime dateAdded)
        {
            return new File
            {
                PKFile = pKFile,
                FKFolder = fKFolder,
                FileName = fileName,
                Extension = extension,
                FileSize = fileSize,
                FileModificationTime = fileModificationTime,
                FileCreationTime = fileCreationTime,
                MediaKind = (MediaKind)Enum.Parse(typeof(MediaKind), mediaKind),
                Guid = guid,
                IsHidden = false
            };
        }

        public void UpdateMetadataFrom(MetadataProvider metadata)
        {
            if (metadata == null)
            {
                return;
            }

            this.FileSize = metadata.FileSize;
            this.FileModificationTime = metadata.FileModificationTime;
            if (metadata.MediaKind != MediaKind.Unknown)
            {
                this.MediaKind = metadata.MediaKind;
            }
        }
    }

    public class Playlist : Entity
    {
        private readonly List<long> fileKeys = new List<long>();

        public long PKPlaylist { get; set; }

        /// <summary>
        /// Gets the keys of the playlist's files.
        /// </summary>
        public IList<long> FileKeys
        {
            get { return this.fileKeys; }
        }

        internal override long Key
        {
            get { return this.PKPlaylist; }
            set { this.PKPlaylist = value; }
        }

        public void AddFiles(IEnumerable<long> keys)
        {
            this.fileKeys.AddRange(keys.Where(key => !this.fileKeys.Contains(key)).ToList());
        }
    }

    /// <summary>
    /// A set of entities: LINQ-queryable over those not deleted.
    /// </summary>
    public class EntitySet<T> : IEnumerable<T> where T : Entity
    {
        private readonly Entities context;
        private readonly List<T> items = new List<T>();
        private long lastKey;

        internal EntitySet(Entities context)
        {
            this.context = context;
        }

        public void AddObject(T entity)
        {
            lock (this.items)
            {
                entity.Context = this.context;
                entity.EntityState = EntityState.Added;
                this.items.Add(entity);
            }
        }

        /// <summary>
        /// Enumerating runs LINQ to Objects over a snapshot of the in-memory list, so entities that
        /// were added but never saved are returned at once. Deleted ones are hidden before any
        /// save. A query on an Entity Framework object set reads the store instead, so it does not
        /// return unsaved additions.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)this.Snapshot()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal void Save()
        {
            lock (this.items)
            {
                foreach (var item in this.items.ToList())
                {
                    if (item.EntityState == EntityState.Deleted)
                    {
                        this.items.Remove(item);
                        item.EntityState = EntityState.Detached;
                        item.Context = null;
                    }
                    else if (item.EntityState == EntityState.Added)
                    {
                        if (item.Key == 0)
                        {
                            item.Key = ++this.lastKey;
                        }

                        item.EntityState = EntityState.Unchanged;
                    }
                }
            }
        }

        private T[] Snapshot()
        {
            lock (this.items)
            {
                return this.items.Where(item => item.EntityState != EntityState.Deleted).ToArray();
            }
        }
    }

    public class Entities
    {
        internal Entities()
        {
            this.File = new EntitySet<File>(this);
            this.Folder = new EntitySet<Folder>(this);
            this.Drive = new EntitySet<Drive>(this);
            this.Playlist = new EntitySet<Playlist>(this);
        }

        public EntitySet<File> File { get; private set; }

        public EntitySet<Folder> Folder { get; private set; }

        public EntitySet<Drive> Drive { get; private set; }

        public EntitySet<Playlist> Playlist { get; private set; }

        public void AddToFile(File file)
        {
            this.File.AddObject(file);
        }

        /// <summary>
        /// An entity that was added and never saved is also marked Deleted here, stays in its set
        /// and is dropped only at the next Save. Entity Framework's ObjectContext.DeleteObject
        /// detaches such an added entity at once.
        /// </summary>
        public void DeleteObject(Entity entity)
        {
            if (entity.Context != this)
            {
                throw new InvalidOperationException("The entity is not in this context.");
            }

            entity.EntityState = EntityState.Deleted;
        }

        internal void Save()
        {
            this.Drive.Save();
            this.Folder.Save();
            this.File.Save();
            this.Playlist.Save();
        }
    }

    public class ObjectIdPathMapper
    {
        public MediaObjectId GetObjectIdFromWindowsBaseName(long mediaObjectFolderId, string baseName)
        {
            return new MediaObjectId(mediaObjectFolderId, baseName, false);
        }
    }

    public class MediaLibrary
    {
        private static readonly ObjectIdPathMapper objectIdPathMapper = new ObjectIdPathMapper();

        internal MediaLibrary()
        {
            this.Entities = new Entities();
        }

        public static string DefaultLibraryFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaLibrary"); }
        }

        public static ObjectIdPathMapper ObjectIdPathMapper
        {
            get { return objectIdPathMapper; }
        }

        public Entities Entities { get; private set; }

        public static Guid GenerateGuid()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// A deterministic hash of a file's name, size and time that identifies an imported file.
        /// </summary>
        public static string GenerateFileHashValueForImport(string fileName, long fileSize, DateTime fileModificationTime)
        {
            using (var sha = SHA1.Create())
            {
                var text = string.Format("{0}|{1}|{2}", fileName, fileSize, fileModificationTime.Ticks);
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
            }
        }

        public void Save(bool acceptChanges)
        {
            this.Entities.Save();
        }

        public void AddTagsToFiles(IEnumerable<KeyValuePair<File, MetadataProvider>> filesAndMetadata)
        {
            foreach (var pair in filesAndMetadata)
            {
                pair.Key.UpdateMetadataFrom(pair.Value);
            }
        }

        /// <summary>
        /// Finds the drive of a connected local drive root.
        /// </summary>
        public Drive FindConnectedDrive(string driveName)
        {
            return Directory.Exists(driveName) ? this.ForceDrive(driveName, false) : null;
        }

        public Drive ForceDrive(string driveName, bool isRemote)
        {
            var drive = this.Entities.Drive.FirstOrDefault(item => string.Equals(item.DriveName, driveName, StringComparison.OrdinalIgnoreCase));
            if (drive == null)
            {
                drive = new Drive { DriveName = driveName };
                this.Entities.Drive.AddObject(drive);
                this.Save(true);
            }

            return drive;
        }

        public Folder ForceFolder(Drive drive, string folderName)
        {
            var folder = this.Entities.Folder.FirstOrDefault(item => item.FKDrive == drive.PKDrive && item.FolderName == folderName);
            if (folder == null)
            {
                folder = Folder.CreateFolder(0, drive.PKDrive, folderName, 0);
                this.Entities.Folder.AddObject(folder);
                this.Save(true);
            }

            return folder;
        }

        /// <summary>
        /// Finds an already imported local file for a device file by name, extension and size.
        /// </summary>
        public ValueGroup<string, File> GetLocalFilePairFromRemote(DeviceItem device, MediaKind mediaKind, string remoteUri, bool ignoreCase, long fileSize)
        {
            var uri = new Uri(remoteUri);
            var name = LibraryPathHelper.GetFileNamePart(uri);
            var extension = LibraryPathHelper.GetExtensionPart(uri);
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Pair(this.Entities.File.FirstOrDefault(file => file.FileSize == fileSize
                && string.Equals(file.FileName, name, comparison) && string.Equals(file.Extension, extension, comparison)));
        }

        /// <summary>
        /// Finds an already imported local file for a device file by its import hash and size.
        /// </summary>
        public ValueGroup<string, File> GetLocalFilePairFromRemote(DeviceItem device, MediaKind mediaKind, string remoteUri, string hashValue, long fileSize, out string failure)
        {
            failure = null;
            if (string.IsNullOrEmpty(hashValue))
            {
                failure = "No import hash for " + remoteUri;
                return null;
            }

            return Pair(this.Entities.File.FirstOrDefault(file => file.FileSize == fileSize && file.HashValueAtImport == hashValue));
        }

        private static ValueGroup<string, File> Pair(File file)
        {
            return file == null ? null : new ValueGroup<string, File> { Item1 = file.Uri.LocalPath, Item2 = file };
        }
    }

    public class FileUpdateInfo
    {
        public FileUpdateInfo(Drive drive, Uri fileUri)
        {
            this.FileUri = fileUri;
        }

        public Uri FileUri { get; private set; }

        public MetadataProvider Metadata { get; set; }

        public File FileEntity { get; set; }
    }

    /// <summary>
    /// Reads size and times from the file and the media kind from its extension.
    /// </summary>
    public class BasicMetadataProvider
    {
        protected BasicMetadataProvider(Uri uri)
        {
            var info = GenericFileSystem.Instance.GetFileInfo(uri);
            if (info == null)
            {
                throw new FileNotFoundException("Not found: " + uri);
            }

            this.FileSize = info.Length;
            this.FileCreationTime = info.CreationTimeUtc;
            this.FileModificationTime = info.LastWriteTimeUtc;
            this.MediaKind = FileExtensions.GetMediaKind(LibraryPathHelper.GetExtensionPart(uri));
        }

        public long FileSize { get; private set; }

        public DateTime FileCreationTime { get; private set; }

        public DateTime FileModificationTime { get; private set; }

        public MediaKind MediaKind { get; private set; }

        public static BasicMetadataProvider Create(Uri uri)
        {
            return new BasicMetadataProvider(uri);
        }
    }

    /// <summary>
    /// The full metadata provider: no stream metadata is known, so it reads what the basic one reads.
    /// </summary>
    public class MetadataProvider : BasicMetadataProvider
    {
        protected MetadataProvider(Uri uri)
            : base(uri)
        {
        }

        public static new MetadataProvider Create(Uri uri)
        {
            return new MetadataProvider(uri);
        }
    }
}

namespace Nero.MediaLibrary
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Threading;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts;
    using MediaLibrary = Nero.Framework.MediaLibrary.MediaLibrary;

    public static class MediaLibraries
    {
        private static readonly LibraryAdapter localLibrary = new LibraryAdapter();
        private static readonly LibraryAdapter deviceLibrary = new LibraryAdapter();

        public static LibraryAdapter LocalLibrary
        {
            get { return localLibrary; }
        }

        public static LibraryAdapter DeviceLibrary
        {
            get { return deviceLibrary; }
        }
    }

    /// <summary>
    /// Owns one media library and one task scheduler; runs delegates against the library one caller at a time.
    /// </summary>
    public class LibraryAdapter
    {
        private readonly MediaLibrary library = new MediaLibrary();
        private readonly TaskScheduler taskScheduler = new TaskScheduler();
        private readonly GlobalThumbnailProvider thumbnailProvider = new GlobalThumbnailProvider();

        internal LibraryAdapter()
        {
        }

        public TaskScheduler TaskScheduler
        {
            get { return this.taskScheduler; }
        }

        public GlobalThumbnailProvider GlobalThumbnailProvider
        {
            get { return this.thumbnailProvider; }
        }

        public void Invoke(Action<MediaLibrary> action, DispatcherPriority priority)
        {
            lock (this.library)
            {
                action(this.library);
            }
        }

        public T Invoke<T>(Func<MediaLibrary, T> function, DispatcherPriority priority)
        {
            lock (this.library)
            {
                return function(this.library);
            }
        }

        public void BeginInvoke(Action<MediaLibrary> action)
        {
            ThreadPool.QueueUserWorkItem(state => this.Invoke(action, DispatcherPriority.Background));
        }
    }

    /// <summary>
    /// Plain stand-in: no thumbnail is known.
    /// </summary>
    public class GlobalThumbnailProvider
    {
        public Stream GetThumbnailStream(IThumbnailQuery query)
        {
            return null;
        }
    }
}
