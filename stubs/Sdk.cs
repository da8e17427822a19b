// Stand-ins for the product's SDK assemblies (Elnolin.Sdk.*, Elnolin.IndexingManager) and the
// licence and advertising frameworks (Nero.License, Nero.Library.AdvertisingSessionWrapper).
// The licence stand-in always refuses: no key, setting or date lets anything pass it.
namespace Nero.License
{
    public enum LicenseLimitationId
    {
        HighQualityTranscodingEnabled,
        SmartTranscodingHighQualityProfile,
        SmartTranscodingDivxProfile,
        AdvancedTranscodingUsage,
        TranscodCopy
    }

    public enum MultipleLimitationCombination_Flag
    {
        All
    }

    public enum GetLimitation_Flag
    {
        Default,
        Transcoding
    }
}

namespace Elnolin.Sdk.Helper
{
    using System;
    using System.Collections.Generic;
    using Nero.License;

    /// <summary>
    /// Plain stand-in for the licence: every limitation is refused.
    /// </summary>
    public static class LicenseHelper
    {
        public static bool GetLimitation(LicenseLimitationId limitation, GetLimitation_Flag flag)
        {
            return false;
        }

        public static bool GetMultipleLimitations(LicenseLimitationId[] limitations, MultipleLimitationCombination_Flag combination, GetLimitation_Flag flag)
        {
            return false;
        }
    }

    /// <summary>
    /// Plain stand-in for the licence check after a failed transcoding: the licence refuses.
    /// </summary>
    public static class TranscodeLimitationCheckHelper
    {
        public static bool CheckTranscodeLicenseLimitation(string profileType, IList<Uri> files, bool showMessage)
        {
            return false;
        }
    }

    /// <summary>
    /// Plain stand-in for analytics: events go to the trace.
    /// </summary>
    public static class GAnalyticsHelper
    {
        public static void TrackEvent(string category, string action, string label, string value)
        {
            System.Diagnostics.Trace.WriteLine(string.Join("/", category, action, label, value), "Analytics");
        }
    }

    /// <summary>
    /// Plain stand-in for power management: nothing to do.
    /// </summary>
    public static class PowerManagementHelper
    {
        public static void SetPowerManagementMode()
        {
        }
    }
}

namespace Elnolin.Sdk.Properties
{
    public class CommonSettings
    {
        private static readonly CommonSettings instance = new CommonSettings();

        private CommonSettings()
        {
            this.DeviceScannerWhitelist = string.Empty;
            this.DeviceChunkSize = 100;
        }

        public static CommonSettings Instance
        {
            get { return instance; }
        }

        public string DeviceScannerWhitelist { get; set; }

        public int DeviceChunkSize { get; set; }
    }
}

namespace Elnolin.IndexingManager
{
    using Nero.FileScannerLib;
    using Nero.Framework.MediaLibrary;
    using Nero.Framework.SmmBasics;
    using Nero.MediaLibrary;

    public class IndexedFolder
    {
        public string FolderPath { get; set; }
    }

    /// <summary>
    /// Plain stand-in: no thumbnail is extracted, the task completes at once.
    /// </summary>
    public class ThumbnailExtractionTask : Task
    {
        public ThumbnailExtractionTask(LibraryAdapter libraryAdapter, IFileSystem fileSystem, Drive drive, int chunkSize, bool isMulticoreSupport)
            : base(TaskPriority.Normal)
        {
        }

        protected override bool ProcessChunk()
        {
            return false;
        }
    }
}

namespace Elnolin.Sdk.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using Elnolin.IndexingManager;
    using Nero.FileScannerLib;
    using Nero.Framework.MediaLibrary;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmContracts.MediaLibrary;

    public class IndexedFolderViewModel
    {
        public IndexedFolderViewModel(IndexedFolder indexedFolder)
        {
            this.IndexedFolder = indexedFolder;
        }

        public IndexedFolder IndexedFolder { get; private set; }
    }

    public class IndexedFolderCollectionViewModel : ObservableCollection<IndexedFolderViewModel>
    {
    }

    public class GenericMediaItem : IUIMediaItem
    {
        public GenericMediaItem(MediaKind mediaKind)
        {
            this.MediaKind = mediaKind;
        }

        /// <summary>
        /// Reads name, extension, size, times and media kind of the file.
        /// </summary>
        public GenericMediaItem(Uri uri)
        {
            this.Uri = uri;
            this.FileName = Uri.UnescapeDataString(LibraryPathHelper.GetFileNamePart(uri));
            this.Extension = LibraryPathHelper.GetExtensionPart(uri);
            this.MediaKind = FileExtensions.GetMediaKind(this.Extension);
            var info = GenericFileSystem.Instance.GetFileInfo(uri);
            if (info != null)
            {
                this.FileSize = info.Length;
                this.FileCreationTime = info.CreationTimeUtc;
                this.FileModificationTime = info.LastWriteTimeUtc;
            }
        }

        public GenericMediaItem(IUIMediaItem mediaItem, object smallThumbnail)
        {
            this.Uri = mediaItem.Uri;
            this.FileName = mediaItem.FileName;
            this.Extension = mediaItem.Extension;
            this.FileSize = mediaItem.FileSize;
            this.FileCreationTime = mediaItem.FileCreationTime;
            this.FileModificationTime = mediaItem.FileModificationTime;
            this.MediaKind = mediaItem.MediaKind;
            this.SmallThumbnail = smallThumbnail;
        }

        public Uri Uri { get; private set; }

        public string FileName { get; private set; }

        public string Extension { get; private set; }

        public DateTime FileCreationTime { get; private set; }

        public DateTime FileModificationTime { get; private set; }

        public long FileSize { get; private set; }

        public MediaKind MediaKind { get; private set; }

        public object SmallThumbnail { get; private set; }

        public string HashValue { get; set; }
    }
}

namespace Nero.Library
{
    using System;

    /// <summary>
    /// Plain stand-in for the advertising session: Monitor runs the given action once.
    /// </summary>
    public sealed class AdvertisingSessionWrapper : IDisposable
    {
        private AdvertisingSessionWrapper()
        {
        }

        public static AdvertisingSessionWrapper Create()
        {
            return new AdvertisingSessionWrapper();
        }

        public AdvertisingSessionWrapper PrepareOnRetry(Action retry)
        {
            return this;
        }

        public void Monitor(Action action)
        {
            action();
        }

        public void Dispose()
        {
        }
    }
}
