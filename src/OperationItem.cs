/*
 * Defines the contract for one media file handled by a device operation, exposing its source
 * location, file metadata, owning device, transcoding settings and settable outcome fields, plus
 * the ItemResult values those outcomes use.
 */
using System;
using Nero.DeviceManagerLibrary;
using Nero.Framework.MediaLibrary;
using Nero.Framework.SmmContracts.MediaLibrary;
using Nero.MediaLibrary;

namespace Elnolin.DeviceOperations
{
    public interface IOperatingMediaItem
    {
        Uri Uri { get; }
        File FileEntity { get; }
        IUIMediaItem MediaItem { get; set; }
        MediaKind MediaKind { get; }
        DateTime FileCreationTime { get; }
        DateTime FileModificationTime { get; }
        long FileSize { get; }
        string FileName { get; }
        string Extension { get; }
        string FileId { get; }
        bool FileIdDuplicated { get; set; }

        DeviceItem Device { get; }

        TranscoderInfo TranscoderInfo { get; set; }

        ItemResult Result { get; set; }

        TranscodingResult TranscodingResult { get; set; }

        Uri ResultFile { get; set;}
        Uri SkippedFile { get; set; }
        bool IsSuccess { get; }
        bool IsSkipped { get; }

        bool IsFailed { get;  }

        bool IsDisplayResult { get; set; }

        string TargetPath { get; set; }
    }

    public enum ItemResult
    {
        /// <summary>
        /// Unspecified is 0, the default.
        /// </summary>
        Unspecified,
        Succeeded,
        Skipped,
        Overwritten,
        Canceled,
        Failed,
        TranscodingFailed,
        AccessDenied,
        FileNotFound,
        FolderNotFound,
        SourceFileOffline,
        /// <summary>
        /// Explicit values fix these codes: members from here count 50 to 54 and PathIsTooLong is
        /// 100, while earlier members run 0 to 10 implicitly.
        /// </summary>
        NotEnoughDeviceSpace = 50,
        NotEnoughLocalDiskSpace = 51,
        LowSystemPartitionSpace = 52,
        CloudOffline = 53,
        DeviceIsOffline = 54,
        PathIsTooLong = 100,
    }
}
