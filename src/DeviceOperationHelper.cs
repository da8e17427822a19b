/*
 * Static helpers shared by device operations. They check whether a file exists on disk or on a
 * connected device, wrap device copies into a CopyResult, and decide whether a transfer needs
 * transcoding. They also flag items whose file id matches an import hash in the media library,
 * build operating items, map transcoder error codes, and create or remove scratch folders. No
 * state is kept between calls, and most failures are traced and turned into return values.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.IO;
    using NMDataServicesLib;
    using Nero.DeviceManagerLibrary;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.MediaLibrary;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using NMTTranscoderLib;
    using Nero.MediaLibrary;
    using System.Globalization;
    using System.Windows.Threading;
    using File = Nero.Framework.MediaLibrary.File;

    public static class DeviceOperationHelper
    {
        public static bool FileExists(Uri uri)
        {
            if (null == uri)
            {
                throw new ArgumentNullException("uri");
            }

            // File URIs are checked on the local file system. Any other URI is resolved to a
            // connected device, and a URI whose device is not connected counts as missing.
            if (uri.IsFile)
            {
                return System.IO.File.Exists(uri.LocalPath);
            }

            //Device
            DeviceItem device = DeviceManager.Instance.GetConnectedDevice(uri);
            if (device == null)
            {
                return false;
            }

            return device.FileExists(uri);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static CopyResult Copy(DeviceItem device, Uri source, Uri target, IUIMediaItem mediaItem, int options, INMDSProgressCallback progress)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            CopyResult result = new CopyResult();
            try
            {
                // A null or empty location from the device still counts as success; only
                // ResultFile stays unset.
                string newLocation = device.CopyFile(source, target, mediaItem, options, progress);
                result.Result = ItemResult.Succeeded;
                if (!string.IsNullOrEmpty(newLocation))
                {
                    result.ResultFile = new Uri(newLocation);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                result.Result = ItemResult.Failed;
                // A failing call can carry its own outcome in the exception's Data under "reason".
                // A boxed int there is cast straight to ItemResult, while a missing or non-int
                // value leaves the result as Failed.
                if (ex.Data.Contains("reason"))
                {
                    int? reason = ex.Data["reason"] as int?;
                    if (reason != null)
                    {
                        result.Result = (ItemResult)reason.Value;
                    }
                }
            }

            return result;
        }

        public static bool NeedTranscoder(IOperatingMediaItem sourceFile, TranscoderInfo transcoderInfo)
        {
            if (sourceFile == null)
            {
                throw new ArgumentNullException("sourceFile");
            }

            // Transcoding is needed only when a profile and a destination extension are present,
            // except for music going from .mp3 to .mp3. Example: a music item with source ".MP3"
            // and destination ".mp3" gives false because case is ignored, while the same
            // extensions on a video item give true.
            return (transcoderInfo != null &&
                    transcoderInfo.TranscoderProfile != null &&
                    !string.IsNullOrEmpty(transcoderInfo.DestinationFileExtension)) &&
                    !(sourceFile.MediaKind == MediaKind.Music &&
                        string.Equals(transcoderInfo.SourceFileExtension, ".mp3", StringComparison.CurrentCultureIgnoreCase) &&
                        string.Equals(transcoderInfo.DestinationFileExtension, ".mp3", StringComparison.CurrentCultureIgnoreCase));
        }

        public static void CheckDuplicateFileInDB(LibraryAdapter libraryAdapter, IEnumerable<IOperatingMediaItem> mediaItems)
        {
            if (libraryAdapter == null)
            {
                throw new ArgumentNullException("libraryAdapter");
            }

            libraryAdapter.Invoke(mediaLibrary =>
            {
                using (Profiler.CreateSample("FileImportScanner.CheckDuplicateFileInDB"))
                {
                    // Every file with an import hash is loaded once, and each item is then matched
                    // against that list by comparing its FileId with HashValueAtImport. Items with
                    // no match get false, overwriting any earlier flag.
                    List<File> hashedFiles = mediaLibrary.Entities.File.Where(file => !string.IsNullOrEmpty(file.HashValueAtImport)).ToList();

                    foreach (IOperatingMediaItem item in mediaItems)
                    {
                        item.FileIdDuplicated = hashedFiles.Any(file => file.HashValueAtImport == item.FileId);
                    }
                }
            }, 
            DispatcherPriority.Normal);
        }

        #region Create operator

        /// <summary>
        /// Each factory attaches the device to a new OperatingMediaItem. The overloads differ only
        /// in the constructor used and the extra properties set.
        /// </summary>
        public static IOperatingMediaItem CreateOperatingItem(Uri file, bool useBasicProvider, DeviceItem device)
        {
            return new OperatingMediaItem(file, useBasicProvider) { Device = device };
        }

        public static IOperatingMediaItem CreateOperatingItem(Uri file, DeviceItem device)
        {
            // An item built from a URI alone starts with MediaKind.Invalid.
            return new OperatingMediaItem(file, MediaKind.Invalid) { Device = device };
        }

        public static IOperatingMediaItem CreateOperatingItem(IUIMediaItem file, DeviceItem device)
        {
            return new OperatingMediaItem(file) { Device = device };
        }

        public static IOperatingMediaItem CreateOperatingItem(Uri fileUri, DeviceItem device, File fileEntity)
        {
            return new OperatingMediaItem(fileUri, fileEntity) { Device = device };
        }

        public static IOperatingMediaItem CreateDeletingItem(IUIMediaItem file, DeviceItem device, File fileEntity)
        {
            return new OperatingMediaItem(file) { Device = device, FileEntity = fileEntity };
        }

        public static IOperatingMediaItem CreateOperatingItem(IUIMediaItem file, DeviceItem device, TranscoderInfo transcoderInfo)
        {
            return new OperatingMediaItem(file) { Device = device, TranscoderInfo = transcoderInfo };
        }

        public static IOperatingMediaItem CreateOperatingItem(IUIMediaItem file, DeviceItem device, TranscoderInfo transcoderInfo, Uri result)
        {
            return new OperatingMediaItem(file) { Device = device, TranscoderInfo = transcoderInfo, ResultFile = result };
        }

        #endregion

        public static TranscodingResult GetTranscoderDetails(NMT_ErrorCode errorCode)
        {
            TranscodingResult result = TranscodingResult.Unspecified;

            // Source-file errors map to FileIsUnavailable, and decoder, demux or profile errors
            // map to FormatIsNotSupport. Destination errors and any unlisted code keep
            // Unspecified.
            switch (errorCode)
            {
                case NMT_ErrorCode.NMT_ERROR_SRC_FILE_NOT_FOUND:
                case NMT_ErrorCode.NMT_ERROR_SRC_FILE_NOT_ABS:
                case NMT_ErrorCode.NMT_ERROR_SRC_FILEHANDLE:
                    result = TranscodingResult.FileIsUnavailable;
                    break;
                case NMT_ErrorCode.NMT_ERROR_GET_DECODER:
                case NMT_ErrorCode.NMT_ERROR_DEMUX_INIT:
                case NMT_ErrorCode.NMT_ERROR_GET_PROFILE:
                    result = TranscodingResult.FormatIsNotSupport;
                    break;
                case NMT_ErrorCode.NMT_ERROR_DEST_FILE_NOT_FOUND:
                case NMT_ErrorCode.NMT_ERROR_DEST_FILE_NOT_ABS:
                case NMT_ErrorCode.NMT_ERROR_DEST_FILEHANDLE:
                case NMT_ErrorCode.NMT_ERROR_MAPPING:
                case NMT_ErrorCode.NMT_ERROR_ADD_PIPEFORMAT:
                    break;
            }

            return result;
        }

        #region temp folder

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static string GenerateTempFolder()
        {
            string tempFolder = Path.GetTempPath();
            try
            {
                // Each pass appends the current tick count to the path built so far, so a clash
                // nests rather than replaces. Example: if <temp>\5000 exists and the tick is still
                // 5000, the next try is <temp>\5000\5000.
                do
                {
                    tempFolder = Path.Combine(tempFolder, System.Environment.TickCount.ToString(CultureInfo.InvariantCulture));
                }
                while (Directory.Exists(tempFolder));

                Directory.CreateDirectory(tempFolder);
            }
            catch (Exception ex)
            {
                // On failure the last built path is returned, whether or not that directory
                // exists.
                MHStackTrace.Instance.Trace(ex);
            }

            return tempFolder;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static bool DeleteFolder(string folder)
        {
            try
            {
                // A folder that does not exist counts as deleted. False means only that the
                // recursive delete threw.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return false;
        }
        #endregion
    }
}
