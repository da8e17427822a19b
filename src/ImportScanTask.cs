/*
 * Scans a device's volumes for importable media files and hands the result to a callback taken
 * from the settings. ProcessChunk runs StartScanning, which picks folders from the settings flags
 * and the device type. Each folder goes through ScanningFiles, which pulls file URIs lazily
 * through ScanFiles, ScanVolume and a recursive ScanDirectory. It builds operating items, drops
 * unsupported, empty, duplicate and optionally small files, and updates their media kinds. The
 * shouldCancel flag, set by Cancel, is checked at each level, so a scan stops between files. The
 * callback runs from a finally block, so it fires after any exception inside the scan too, with
 * whatever items were collected.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using Nero.Framework.Toolkit;
    using Nero.MediaLibrary;
    using Nero.MediaLibrary.Interop;
    using Nero.DeviceManagerLibrary;
    using NMDataServicesLib;
    using NMCoFoundationLib;

    public class ImportScanTask : DeviceTask
    {
        /// <summary>
        /// Byte count below which IsTooSmall reports a file when ignoreSmallFilesForImport is set;
        /// a 40000-byte file is dropped, and a file of exactly 51200 bytes is kept.
        /// </summary>
        private const long FileSizeThreshold = 51200;
        /// <summary>
        /// Extensions, matched ignoring case in UpdateMediaKinds, for which UpdateMediaKind
        /// receives false; an item with no extension also gets false.
        /// </summary>
        private static string[] dataFileExtensions = new string[] { ".DAT", ".MP4" };
        /// <summary>
        /// Set only by Cancel and checked by ProcessChunk and every scanning loop, so setting it
        /// stops enumeration at the next volume, folder or file rather than at once.
        /// </summary>
        private bool shouldCancel;
        private bool isScanningCameraFolderOnly;
        /// <summary>
        /// Callback from the settings that receives the scan result; when it is null the collected
        /// items are discarded.
        /// </summary>
        private Action<FileImportScanEventArgs> importFileScanned;
        private bool ignoreSmallFilesForImport;
        private bool ignoreSystemFolder;
        /// <summary>
        /// Not read by the scan; only copied onto the FileImportScanEventArgs handed to
        /// importFileScanned.
        /// </summary>
        private object originSettings;

        /// <summary>
        /// Copies the settings into fields; the base gets an empty item array because the items
        /// come from the scan. Throws ArgumentNullException naming settings when either settings or
        /// its DeviceItem is null.
        /// </summary>
        public ImportScanTask(ImportScanSettings settings)
            : base(new IOperatingMediaItem[0], null)
        {
            if (settings == null || settings.DeviceItem == null)
            {
                throw new ArgumentNullException("settings");
            }

            OperationType = OperationType.ImportScan;
            TargetDevice = settings.DeviceItem;
            originSettings = settings.OriginSettings;
            ignoreSystemFolder = settings.IgnoreSystemFolder;
            importFileScanned = settings.ImportFileScanned;
            isScanningCameraFolderOnly = settings.IsScanningCameraFolderOnly;
            ignoreSmallFilesForImport = settings.IgnoreSmallFilesForImport;
            shouldCancel = false;
        }

        /// <summary>
        /// Reports Started, scans synchronously, then reports Finished only if not cancelled,
        /// because Cancel already reports Finished itself; returns false in every case.
        /// </summary>
        protected override bool ProcessChunk()
        {
            ReportStatus(TaskStatus.Started, null);
            if (TargetDevice != null && !shouldCancel)
            {
                StartScanning(TargetDevice);
            }

            if (!shouldCancel)
            {
                ReportStatus(TaskStatus.Finished, null);
            }

            return false;
        }

        /// <summary>
        /// Only raises the flag and reports Finished; a scan in progress sees the flag at its next
        /// check.
        /// </summary>
        public override void Cancel(bool isDisplayResult)
        {
            shouldCancel = true;
            ReportStatus(TaskStatus.Finished, null);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", MessageId = "System.String.StartsWith(System.String)")]
        private void StartScanning(DeviceItem device)
        {
            Trace.TraceInformation("*****ImportScanTask start scanning, ST:{0}", DateTime.Now.ToString());

            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            List<IOperatingMediaItem> items = new List<IOperatingMediaItem>();
            // Stays Failed unless the try block completes with a non-empty list, so an empty scan
            // and a swallowed exception both report Failed.
            ScanResult scanResult = ScanResult.Failed;
            try
            {
                // Camera-only mode; for a device that is both a camera and a camcorder, both
                // branches run and append to the same list.
                if (isScanningCameraFolderOnly)
                {
                    if (device.IsDigitalCameraDevice)
                    {
                        // Pictures are scanned from the root of the camera device item rather than
                        // from the device itself.
                        ScanningFiles(device.CameraDeviceItem, string.Empty, items);
                    }

                    if (device.IsDigitalCamcorderDevice)
                    {
                        List<IOperatingMediaItem> notDcimItems = new List<IOperatingMediaItem>();

                        // Both AVCHD locations are scanned into a separate list so that only the
                        // videos from them are kept.
                        ScanningFiles(device, "AVCHD/", notDcimItems);
                        ScanningFiles(device, "PRIVATE/AVCHD/", notDcimItems);

                        items.AddRange(notDcimItems.Where(
                            item => item.MediaKind == MediaKind.Video));
                    }
                }
                else
                {
                    if (ignoreSystemFolder)
                    {
                        List<IOperatingMediaItem> scanedItems = new List<IOperatingMediaItem>();
                        ScanningFiles(device, string.Empty, scanedItems);

                        foreach (var item in scanedItems)
                        {
                            if (item.Uri.Segments.Count() > 2 && item.Uri.Segments[2] == "Android/")
                            {
                                continue;
                            }

                            items.Add(item);
                        }
                    }
                    else
                    {
                        // Replaces the empty list, so if GetAllScanItems throws, the callback
                        // still receives an empty list.
                        items = GetAllScanItems(device);
                    }
                }

                // Drops any item whose path has a component starting with a dot, with either
                // slash, e.g. .../DCIM/.cache/a.jpg.
                items.RemoveAll(x => x.Uri.OriginalString.Contains("/.") || x.Uri.OriginalString.Contains("\\."));

                if (items.Count != 0)
                {
                    scanResult = ScanResult.Succeeded;
                }
            }
            catch (Exception exception)
            {
                // COM and IO failures are logged via Trace.Fail and swallowed, with scanResult
                // still Failed. Returning still runs the finally block. Any other exception is
                // rethrown after the callback has run.
                if (exception.IsComException() || exception.IsIORelatedException())
                {
                    Trace.Fail(exception.ToString());
                    return;
                }

                throw;
            }
            finally
            {
                Trace.TraceInformation("*****ImportScanTask start scanning, END:{0}", DateTime.Now.ToString());

                // Runs on success, after a swallowed failure and before a rethrown exception
                // leaves, passing the current cancel flag along with the items.
                if (importFileScanned != null)
                {
                    importFileScanned(new FileImportScanEventArgs(items, scanResult, shouldCancel)
                    {
                        OriginSettings = this.originSettings,
                    });
                }
            }
        }

        /// <summary>
        /// Scans a fixed list of folder names on each volume, one folder at a time. Each folder has
        /// its own list, so its media-kind filter applies only to items from that folder. Items
        /// from download are kept without a kind filter.
        /// </summary>
        private List<IOperatingMediaItem> GetAllScanItems(DeviceItem device)
        {
            List<IOperatingMediaItem> importMediaItems = new List<IOperatingMediaItem>();

            List<IOperatingMediaItem> musicItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "Music", musicItems);
            importMediaItems.AddRange(musicItems.Where(
                item => item.MediaKind == MediaKind.Audio));


            List<IOperatingMediaItem> podcastItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "Podcasts", podcastItems);
            importMediaItems.AddRange(podcastItems.Where(
                item => item.MediaKind == MediaKind.Audio || item.MediaKind == MediaKind.Video));

            List<IOperatingMediaItem> ringtonesItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, @"Media\Audio\Ringtones", ringtonesItems);
            importMediaItems.AddRange(ringtonesItems.Where(
                item => item.MediaKind == MediaKind.Audio));

            List<IOperatingMediaItem> picturesItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "Pictures", picturesItems);
            importMediaItems.AddRange(picturesItems.Where(
                item => item.MediaKind == MediaKind.Picture));

            List<IOperatingMediaItem> moviesItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "Movies", moviesItems);
            importMediaItems.AddRange(moviesItems.Where(
                item => item.MediaKind == MediaKind.Video));


            List<IOperatingMediaItem> videoItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "Video", videoItems);
            importMediaItems.AddRange(videoItems.Where(
                item => item.MediaKind == MediaKind.Video));

            List<IOperatingMediaItem> dcimItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "DCIM", dcimItems);
            importMediaItems.AddRange(dcimItems.Where(
                item => item.MediaKind == MediaKind.Video || item.MediaKind == MediaKind.Picture));

            List<IOperatingMediaItem> amazonmp3Items = new List<IOperatingMediaItem>();
            ScanningFiles(device, "amazonmp3", amazonmp3Items);
            importMediaItems.AddRange(amazonmp3Items.Where(
                item => item.MediaKind == MediaKind.Audio));

            List<IOperatingMediaItem> iMusicItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "iMusic", iMusicItems);
            importMediaItems.AddRange(iMusicItems.Where(
                item => item.MediaKind == MediaKind.Audio));

            List<IOperatingMediaItem> documentsItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "documents", documentsItems);
            importMediaItems.AddRange(documentsItems.Where(
                item => item.MediaKind == MediaKind.Others));

            List<IOperatingMediaItem> downloadItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "download", downloadItems);
            importMediaItems.AddRange(downloadItems);

            List<IOperatingMediaItem> camScannerItems = new List<IOperatingMediaItem>();
            ScanningFiles(device, "CamScanner", camScannerItems);
            importMediaItems.AddRange(camScannerItems.Where(
                item => item.MediaKind == MediaKind.Others || item.MediaKind == MediaKind.Picture));

            return importMediaItems;
        }

        /// <summary>
        /// Returns false when filtering is off or the item is null, so it can be applied to every
        /// item unconditionally.
        /// </summary>
        private bool IsTooSmall(IOperatingMediaItem item)
        {
            if (item == null || !ignoreSmallFilesForImport)
            {
                return false;
            }

            // If (Switch=On) AND (FileSize < FileSizeThreshold) 
            return item.FileSize < FileSizeThreshold;
        }

        /// <summary>
        /// Runs the full pipeline for one folder and appends the surviving items to the caller's
        /// list; does nothing once cancelled.
        /// </summary>
        private void ScanningFiles(DeviceItem device, string folderOnVolume, List<IOperatingMediaItem> importMediaItems)
        {
            if (shouldCancel)
            {
                return;
            }

            try
            {
                using (Profiler.CreateSample("FileImportScanner.StartScanning"))
                {
                    // Lazy; no device access happens until the query below is materialised by
                    // ToArray.
                    var devicefiles = ScanFiles(device, folderOnVolume);
                    using (Profiler.CreateSample("FileImportScanner.StartScanning.SelectFiles"))
                    {
                        Trace.TraceInformation("FileImportScanner.StartScanning start select files");

                        // Unsupported extensions are filtered before an item is created, so no
                        // operating item is built for them.
                        var items = from file in devicefiles
                                    let ext = Path.GetExtension(file)
                                    where FileExtensions.IsSupported(ext)
                                    select DeviceOperationHelper.CreateOperatingItem(new Uri(file), device);

                        // This ToArray drives the whole directory walk; null items and zero-byte
                        // files are dropped here.
                        var operatingItems = (from item in items
                                              where item != null && item.FileSize > 0
                                              select item).ToArray();

                        // Items are checked against the local library here, before
                        // FileIdDuplicated is read in the next query.
                        DeviceOperationHelper.CheckDuplicateFileInDB(MediaLibraries.LocalLibrary, operatingItems);

                        // Lazy, like the UpdateMediaKinds iterator below. Each item has its kind
                        // updated as the final ToArray pulls it. Only items whose updated kind is
                        // picture, video or audio are kept.
                        IEnumerable<IOperatingMediaItem> receivedFiles = from item in operatingItems
                                                                         where !item.FileIdDuplicated && !IsTooSmall(item)
                                                                         select item;

                        IOperatingMediaItem[] filesNeedUpdateMediaKind = (from importItem in UpdateMediaKinds(receivedFiles)
                                                                          where importItem.MediaKind == MediaKind.Picture || importItem.MediaKind == MediaKind.Video || importItem.MediaKind == MediaKind.Audio
                                                                          select importItem).ToArray();

                        // Added only after the whole folder has gone through, so a swallowed
                        // exception leaves the caller's list with no item from this folder.
                        importMediaItems.AddRange(filesNeedUpdateMediaKind);
                    }
                }
            }
            catch (Exception exception)
            {
                // COM and IO errors for one folder are logged and swallowed, and the caller goes
                // on with its next folder.
                if (exception.IsIORelatedException() || exception.IsComException())
                {
                    Trace.Fail(exception.ToString());
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Lazy iterator that stops yielding once cancelled, so items after that point are never
        /// passed on.
        /// </summary>
        private IEnumerable<IOperatingMediaItem> UpdateMediaKinds(IEnumerable<IOperatingMediaItem> items)
        {
            foreach (var item in items)
            {
                if (shouldCancel)
                {
                    break;
                }

                // For example, "clip.MP4" matches ".MP4" ignoring case, so isDataFile is true and
                // UpdateMediaKind gets false; "photo.jpg" gives true. The cast requires each item
                // to be an OperatingMediaItem; any other type throws InvalidCastException, which
                // ScanningFiles rethrows.
                bool isDataFile = string.IsNullOrEmpty(item.Extension)
                    ? true
                    : dataFileExtensions.Where(extensiion => extensiion.Equals(item.Extension, StringComparison.OrdinalIgnoreCase)).Any();
                ((OperatingMediaItem)item).UpdateMediaKind(!isDataFile);

                yield return item;
            }
        }

        /// <summary>
        /// Yields file URIs for folderOnVolume resolved against each volume URI in turn; an empty
        /// folder resolves to the volume URI itself.
        /// </summary>
        private IEnumerable<string> ScanFiles(DeviceItem device, string folderOnVolume)
        {
            Trace.TraceInformation("*****DeviceItem.ScanFiles()");
            foreach (var volume in device.Volumes)
            {
                if (shouldCancel)
                {
                    break;
                }

                // Cancel is checked both per volume and per file, so a cancel mid-volume does not
                // start the next volume.
                foreach (var file in this.ScanVolume(new Uri(volume.Uri, folderOnVolume)))
                {
                    if (shouldCancel)
                    {
                        break;
                    }
                    yield return file;
                }
            }
        }

        /// <summary>
        /// If opening the folder fails with a COM or IO error, the volume yields nothing; other
        /// exceptions propagate. This is an iterator, so the open happens on the first MoveNext,
        /// not on the call.
        /// </summary>
        private IEnumerable<string> ScanVolume(Uri volumeUri)
        {
            INMDSDirectory volumeDir = null;

            try
            {
                volumeDir = UriAccessFactory.OpenUriAs<INMDSDirectory>(volumeUri);
            }
            catch (Exception exception)
            {
                if (!exception.IsIORelatedException() && !exception.IsComException())
                {
                    throw;
                }
            }

            if (volumeDir != null)
            {
                foreach (string file in this.ScanDirectory(volumeDir))
                {
                    if (shouldCancel)
                    {
                        break;
                    }

                    yield return file;
                }
            }
        }

        /// <summary>
        /// Depth-first walk yielding file URIs. The walk takes ownership of directory and releases
        /// it in the outer finally. That finally also runs when the consumer stops enumerating
        /// early. Each recursive call releases the subdirectory it is given.
        /// </summary>
        private IEnumerable<string> ScanDirectory(INMDSDirectory directory)
        {
            try
            {
                INMCFStringEnumerator childIdEnumerator = null;
                try
                {
                    // COM and IO errors while enumerating leave the enumerator null, so the
                    // directory is treated as empty.
                    childIdEnumerator = directory.EnumChildrenIds((uint)NMDS_CHILD_ENUM_MODE_DEF.NMDS_CHILD_ENUM_ALL_CHILDREN);
                }
                catch (Exception exception)
                {
                    if (!exception.IsIORelatedException() && !exception.IsComException())
                    {
                        throw;
                    }
                }

                if (childIdEnumerator != null)
                {
                    for (; childIdEnumerator.MoveNext(); )
                    {
                        if (shouldCancel)
                        {
                            break;
                        }
                        string resStrUrl = childIdEnumerator.GetCurrent();
                        // Children with no basic-info accessor are skipped without recursion or
                        // yield.
                        INMDSDirEntryBasicInfo dirEntryBasicInfo = UriAccessFactory.GetAccessorForId<INMDSDirEntryBasicInfo>(directory, resStrUrl);
                        if (dirEntryBasicInfo == null)
                        {
                            continue;
                        }

                        // The finally releases each child's basic info, even when the consumer
                        // stops after a yield inside this block.
                        try
                        {
                            // Tests the directory bit of the attribute mask: set means recurse,
                            // clear means treat the entry as a file.
                            if ((dirEntryBasicInfo.GetAttributes() & (uint)NMDS_DIR_ENTRY_ATTRIBS.NMDS_ATTRIB_IS_DIR) != 0)
                            {
                                var directoryInfo = UriAccessFactory.GetAccessorForId<INMDSDirectory>(directory, resStrUrl);
                                foreach (string childFile in this.ScanDirectory(directoryInfo))
                                {
                                    yield return childFile;
                                }
                            }
                            else
                            {
                                var dirEntrySourceInfo = UriAccessFactory.GetAccessorForId<INMDSDirEntrySourceInfo>(directory, resStrUrl);
                                string fileItemUri = dirEntrySourceInfo.GetUri();
                                // Released right after the URI is read, before the yield, so no
                                // source-info object is held while the consumer runs.
                                ComExtensions.IfNotNullInvoke(dirEntrySourceInfo, Marshal.ReleaseComObject);
                                Trace.TraceInformation("DM ScanVolume file: " + fileItemUri);
                                // skip the Thumbnails folder, these files are useless
                                if (fileItemUri.ToUpperInvariant().Contains("DCIM/.THUMBNAILS"))
                                {
                                    continue;
                                }

                                yield return fileItemUri;
                            }
                        }
                        finally
                        {
                            ComExtensions.IfNotNullInvoke(dirEntryBasicInfo, Marshal.ReleaseComObject);
                        }
                    }

                    // Reached when the loop ends, whether the children are exhausted or the cancel
                    // check breaks out.
                    childIdEnumerator.IfNotNullInvoke(Marshal.ReleaseComObject);
                }
            }
            finally
            {
                ComExtensions.IfNotNullInvoke(directory, Marshal.ReleaseComObject);
            }
        }
    }
}
