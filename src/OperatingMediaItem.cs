namespace Elnolin.DeviceOperations
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Nero.Library.Extensions;
    using Nero.Framework.MediaLibrary;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using Nero.DeviceManagerLibrary;
    using Nero.FileScannerLib;
    using Nero.MediaLibrary;

    using Elnolin.IndexingManager;
    using Elnolin.Sdk.ViewModels;

    /// <summary>
    /// A operated media item which will be operated below
    /// </summary>
    public class OperatingMediaItem : IOperatingMediaItem
    {
        /// <summary>
        /// Results which are treated as failed.
        /// </summary>
        private static readonly ItemResult[] FailedReasons = new ItemResult[]
        {
            ItemResult.AccessDenied,
            ItemResult.Canceled,
            ItemResult.Failed,
            ItemResult.FileNotFound,
            ItemResult.SourceFileOffline,
            ItemResult.NotEnoughDeviceSpace,
            ItemResult.TranscodingFailed,
            ItemResult.Unspecified,
            ItemResult.NotEnoughLocalDiskSpace,
            ItemResult.LowSystemPartitionSpace,
            ItemResult.PathIsTooLong
        };

        /// <summary>
        /// Results which are treated as succeeded.
        /// </summary>
        private static readonly ItemResult[] SuccessReasons = new ItemResult[]
        {
            ItemResult.Succeeded,
            ItemResult.Overwritten
        };

        /// <summary>
        /// Results which are treated as skipped.
        /// </summary>
        private static readonly ItemResult[] SkippedReasons = new ItemResult[]
        {
            ItemResult.Skipped
        };

        /// <summary>
        /// The file id field
        /// </summary>
        private string fileId;

        /// <summary>
        /// The device field
        /// </summary>
        private DeviceItem device;

        /// <summary>
        /// The result file field
        /// </summary>
        private Uri resultFile;

        /// <summary>
        /// The display result field
        /// </summary>
        private bool isDisplayResult = true;

        /// <summary>
        /// Initializes a new instance of the OperatingMediaItem class.
        /// </summary>
        /// <param name="fileUri">File uri</param>
        /// <param name="useBasicProvider">Use basic media info provider or not.</param>
        internal OperatingMediaItem(Uri fileUri, bool useBasicProvider)
        {
            this.Initialize(fileUri, useBasicProvider);     
        }

        /// <summary>
        /// Initializes a new instance of the OperatingMediaItem class.
        /// </summary>
        /// <param name="mediaItem">Media item</param>
        public OperatingMediaItem(IUIMediaItem mediaItem)
        {
            this.Initialize(mediaItem);
        }

        public OperatingMediaItem(Uri fileUri, IUIMediaItem mediaItem)
        {
            // Initialize copies the item's own Uri; the next line then replaces it. Name,
            // extension, times and size still come from the media item, not from fileUri.
            this.Initialize(mediaItem);
            this.Uri = fileUri;
        }

        public OperatingMediaItem(Uri fileUri, MediaKind mediaKind)
        {
            // Initialize(Uri) does not set MediaKind, so the caller supplies it here.
            this.Initialize(fileUri);
            this.MediaKind = mediaKind;
        }

        public OperatingMediaItem(Uri fileUri, File fileEntity)
        {
            this.Uri = fileUri;

            // With a null entity only the Uri is set. Names stay null, the size stays 0, and the
            // file ID is later hashed from those values.
            if (fileEntity != null)
            {
                // FileEntity is not null
                this.FileEntity = fileEntity;

                // Escaped file name
                this.RawFileName = fileEntity.FileName;

                // Unescaped file name
                this.FileName = fileEntity.FileName.TryUnescapeDataString();

                this.Extension = fileEntity.Extension;

                this.FileCreationTime = fileEntity.FileCreationTime;

                this.FileModificationTime = fileEntity.FileModificationTime;

                this.FileSize = fileEntity.FileSize;

                this.MediaKind = fileEntity.MediaKind;
            }
        }

        /// <summary>
        /// Gets or sets file uri
        /// </summary>
        public Uri Uri { get; private set; }

        public File FileEntity { get; set; }

        public IUIMediaItem MediaItem { get; set; }

        /// <summary>
        /// Gets the media kind.
        /// </summary>
        public MediaKind MediaKind { get; private set; }

        /// <summary>
        /// Gets the file creation time.
        /// </summary>
        public DateTime FileCreationTime { get; private set; }

        /// <summary>
        /// Gets the file modification time.
        /// </summary>
        public DateTime FileModificationTime { get; private set; }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        public long FileSize { get; private set; }

        /// <summary>
        /// Gets the file name of the media item.
        /// </summary>
        public string RawFileName { get; private set; }

        /// <summary>
        /// Gets the unescaped file name of the media item.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets the file extension of the media item.
        /// </summary>
        public string Extension { get; private set; }

        /// <summary>
        /// Gets the file ID of the media item.
        /// </summary>
        public string FileId
        {
            // The ID is computed on first read and then cached, so later changes to the name,
            // size, modification time or device do not change it. A null or empty value makes the
            // next read compute it again.
            get { return string.IsNullOrEmpty(this.fileId) ? this.fileId = this.CalculateFileHashValue() : this.fileId; }
        }

        public bool FileIdDuplicated { get; set; }

        /// <summary>
        /// Gets the device.
        /// </summary>
        public DeviceItem Device
        {
            // The connected device is looked up from the Uri on first read and cached. A null
            // lookup result is not cached, so every read tries the lookup again.
            get { return this.device ?? (this.device = DeviceManager.Instance.GetConnectedDevice(this.Uri)); }
            set { this.device = value; }
        }

        /// <summary>
        /// Gets or sets the transcoder info.
        /// </summary>
        public TranscoderInfo TranscoderInfo { get; set; }

        /// <summary>
        /// Gets or sets the operation result.
        /// </summary>
        public ItemResult Result { get; set; }

        /// <summary>
        /// Gets or sets the result file uri.
        /// </summary>
        public Uri ResultFile
        {
            // When no result file was set, the source Uri is used. The first read stores it, so it
            // stays fixed from then on.
            get { return this.resultFile ?? (this.resultFile = this.Uri); }
            set { this.resultFile = value; }
        }

        /// <summary>
        /// Gets or sets the transcoding failed reason.
        /// </summary>
        public TranscodingResult TranscodingResult { get; set; }

        /// <summary>
        /// Gets or sets the skipped file uri.
        /// </summary>
        public Uri SkippedFile { get; set; }

        /// <summary>
        /// Gets a value indicating whether is failed.
        /// </summary>
        public bool IsFailed
        {
            // A result found in none of the three arrays makes IsFailed, IsSuccess and IsSkipped
            // all false.
            get { return Array.Exists(FailedReasons, item => item == Result); }
        }

        /// <summary>
        /// Gets a value indicating whether is succeeded.
        /// </summary>
        public bool IsSuccess
        {
            get { return Array.Exists(SuccessReasons, item => item == Result); }
        }

        /// <summary>
        /// Gets a value indicating whether is skipped.
        /// </summary>
        public bool IsSkipped
        {
            get { return Array.Exists(SkippedReasons, item => item == Result); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether display in result page.
        /// </summary>
        public bool IsDisplayResult
        {
            get { return this.isDisplayResult; }
            set
            {
                if (this.isDisplayResult != value)
                {
                    this.isDisplayResult = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the target path.
        /// </summary>
        public string TargetPath { get; set; }

        /// <summary>
        /// Gets or sets the FKFile.
        /// </summary>
        public long FKFile { get; set; }

        /// <summary>
        /// Gets or sets the source device id.
        /// </summary>
        public long FKSource { get; set; }

        /// <summary>
        /// Gets or sets the target device id.
        /// </summary>
        public long FKTarget { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether media item is deleted.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Calculates file hash value.
        /// </summary>
        /// <returns>File hash value</returns>
        private string CalculateFileHashValue()
        {
            var iPhoneDevice = false;

            // This reads the backing field, not Device, so no device lookup happens here. If no
            // device was set or read before the first FileId read, the item is hashed as a
            // non-iPhone item.
            var wifiDevice = this.device as WifiDeviceItem;
            if (wifiDevice != null && wifiDevice.WebdavDevice != null && wifiDevice.WebdavDevice.IsIPhone)
            {
                // Force importer to treat this device as iPhone.
                iPhoneDevice = true;
            }

            // For an iPhone the modification time is replaced by DateTime.MinValue, so only the
            // raw name and the size vary the input. Two copies named "a.jpg" of 1000 bytes with
            // different write times therefore give the same value.
            return MediaLibrary.GenerateFileHashValueForImport(this.RawFileName, this.FileSize, iPhoneDevice ? DateTime.MinValue : this.FileModificationTime);
        }

        /// <summary>
        /// Update media kind and media property detail info.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void UpdateMediaKind(bool useBasicProvider)
        {
            // On failure the error is traced and MediaKind keeps its previous value.
            try
            {
                var metadataProvider = useBasicProvider
                                        ? BasicMetadataProvider.Create(this.Uri)
                                        : MetadataProvider.Create(this.Uri);

                this.MediaKind = metadataProvider.MediaKind;
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }
        }

        /// <summary>
        /// Initialize for local file.
        /// </summary>
        /// <param name="itemUri">Item uri</param>
        /// <param name="useBasicProvider">If use basic provider.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Initialize(Uri itemUri, bool useBasicProvider)
        {
            // set uri
            this.Uri = itemUri;

            // set file name part
            this.RawFileName = LibraryPathHelper.GetFileNamePart(this.Uri);
            this.FileName = this.RawFileName.TryUnescapeDataString();

            // set extension
            this.Extension = LibraryPathHelper.GetExtensionPart(this.Uri);

            // set metadata
            BasicMetadataProvider metadataProvider = null;
            // If the provider cannot be created, the error is only traced. Times and size keep
            // their default values (size 0), and MediaKind keeps its default.
            try
            {
                metadataProvider = useBasicProvider
                                    ? BasicMetadataProvider.Create(this.Uri)
                                    : MetadataProvider.Create(this.Uri);                                
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }

            if (metadataProvider != null)
            {
                this.FileCreationTime = metadataProvider.FileCreationTime;
                this.FileModificationTime = metadataProvider.FileModificationTime;
                this.FileSize = metadataProvider.FileSize;
                this.MediaKind = metadataProvider.MediaKind;
            }
        }

        /// <summary>
        /// Initialize from UIItem.
        /// </summary>
        /// <param name="mediaItem">Media item</param>
        private void Initialize(IUIMediaItem mediaItem)
        {
            this.Uri = mediaItem.Uri;

            // The display name is escaped here so RawFileName matches the escaped form the
            // path-based initializers take from the Uri. That escaped name is what the file ID is
            // hashed from. For example, "a b.mp4" becomes "a%20b.mp4", and the next line turns it
            // back into "a b.mp4".
            this.RawFileName = Uri.EscapeDataString(mediaItem.FileName);
            this.FileName = this.RawFileName.TryUnescapeDataString();

            this.Extension = mediaItem.Extension;
            this.FileCreationTime = mediaItem.FileCreationTime;
            this.FileModificationTime = mediaItem.FileModificationTime;
            this.FileSize = mediaItem.FileSize;
            this.MediaKind = mediaItem.MediaKind;

            // The wrapper keeps a reference to the small thumbnail taken at construction time.
            this.MediaItem = new GenericMediaItem(mediaItem, mediaItem.SmallThumbnail);
        }

        /// <summary>
        /// Initialize from file uri.
        /// </summary>
        /// <param name="itemUri">Item uri</param>
        private void Initialize(Uri itemUri)
        {
            // A null file info leaves the times and the size at their defaults. When info is
            // present, the times are taken as UTC values.
            var fileInfo = GenericFileSystem.Instance.GetFileInfo(itemUri);

            this.Uri = itemUri;

            this.RawFileName = LibraryPathHelper.GetFileNamePart(this.Uri);
            this.FileName = this.RawFileName.TryUnescapeDataString();

            this.Extension = LibraryPathHelper.GetExtensionPart(this.Uri);

            if (fileInfo != null)
            {
                this.FileCreationTime = fileInfo.CreationTimeUtc;
                this.FileModificationTime = fileInfo.LastWriteTimeUtc;
                this.FileSize = fileInfo.Length;
            }                
        }
    }
}
