/*
 * Copies media items from a device into a local folder and registers the copies in the local media
 * library, optionally deleting the originals from the device. Each item goes through ProcessItem.
 * It builds the target path from a settings callback, reuses a copy the local library already
 * knows, and settles name conflicts according to the Overwrite setting. It then checks disk space
 * and copies from a temporary folder or from the device. AddOneFile and AddFile turn each copy
 * into a library entity. These steps fill the shared lists newAddedFiles, importedFileEntities,
 * importedTemporaryFiles and canceledDuplicatedFiles. OnFinished reads those lists, so it relies
 * on every item having been processed first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Nero.DeviceManagerLibrary;
using Nero.FileScannerLib;

using Nero.Framework.MediaLibrary;

using Elnolin.Sdk.Helper;
using Elnolin.Sdk.ViewModels;

using File = Nero.Framework.MediaLibrary.File;
using ElnolinDeviceType = Nero.DeviceManagerLibrary.DeviceType;
using System.Diagnostics;
using Nero.Framework.MediaLibrary.Helper;
using Nero.MediaLibrary;
using Elnolin.IndexingManager;

namespace Elnolin.DeviceOperations
{
    public class ImportTask : DeviceTask
    {
        #region Fields

        /// <summary>
        /// Computed once from the system directory. For example, "C:\Windows\system32" gives "C".
        /// CheckDiskSpace compares target drives against this letter to choose the stricter rule.
        /// </summary>
        private static readonly string systemDriveLetter = GetDriveLetter(Environment.SystemDirectory);

        /// <summary>
        /// Any target path longer than the classic Windows path limit fails the item before
        /// anything is copied.
        /// </summary>
        private const int MaxLength = 260;
        /// <summary>
        /// 500 * 1024 * 1024 = 524,288,000 bytes (500 MiB). The system drive must still have at
        /// least this much free after the file is written.
        /// </summary>
        private const long systemPartitionWarningSpace = 500 * 1024 * 1024;

        private readonly ImportTaskSettings settings;
        /// <summary>
        /// Holds only entities newly created by AddFile, with their metadata. OnFinished hands
        /// these pairs to AddTagsToFiles.
        /// </summary>
        private readonly IList<FileUpdateInfo> newAddedFiles = new List<FileUpdateInfo>();

        /// <summary>
        /// Collects target paths only when ImportTemporaryFinishedAction is set. In that case files
        /// are not added to the library, and only the first path reaches the callback.
        /// </summary>
        private IList<string> importedTemporaryFiles = new List<string>();
        /// <summary>
        /// Collects both created and reused library entities, plus skipped items when
        /// AddSkippedFilesToCollection is set. It feeds the playlist step and ImportedFiles.
        /// </summary>
        private IList<File> importedFileEntities = new List<File>();
        /// <summary>
        /// Gets the device entity of each item skipped because its target name existed and
        /// Overwrite was false.
        /// </summary>
        private IList<File> canceledDuplicatedFiles = new List<File>();

        #endregion

        #region Constructor

        /// <summary>
        /// The device is taken from the first item, so an empty sequence makes ElementAt throw. The
        /// settings null check runs only after the base constructor.
        /// </summary>
        public ImportTask(IEnumerable<IOperatingMediaItem> items, ImportTaskSettings settings)
            : base(items, items?.ElementAt(0).Device)
        {
            if (settings == null) { throw new ArgumentNullException(nameof(settings)); }

            OperationType = settings.OperationType;
            TargetDeviceType = DeviceType.Local;

            this.settings = settings;
        }

        #endregion

        #region DeviceTask

        protected override void OnFinished()
        {
            base.OnFinished();

            // Saves the library first so new entities get keys, then tags the new files, then adds
            // the imported entities to the chosen playlist and saves again.
            MediaLibraries.LocalLibrary.Invoke((mediaLibrary) =>
            {
                mediaLibrary.Save(true);

                var filesAndMediaInfoes =
                    newAddedFiles.Select(
                        (item) => new KeyValuePair<File, MetadataProvider>(item.FileEntity, item.Metadata));
                mediaLibrary.AddTagsToFiles(filesAndMediaInfoes);

                // A key of zero or less means no playlist was chosen. A key with no matching
                // playlist is silently ignored.
                if (settings.AddToCollectionKey > 0)
                {
                    var playlist =
                        mediaLibrary.Entities.Playlist.Where((item) => item.PKPlaylist == settings.AddToCollectionKey)
                            .FirstOrDefault();
                    if (playlist != null)
                    {
                        // Only entities with a saved key (PKFile > 0) and an audio, video or image
                        // kind are added. Null entries and other kinds are dropped.
                        var fileKeys = importedFileEntities.Where(@file => @file != null &&
                            @file.PKFile > 0 && (@file.MediaKind == Nero.Framework.SmmContracts.MediaLibrary.MediaKind.Audio ||
                            @file.MediaKind == Nero.Framework.SmmContracts.MediaLibrary.MediaKind.Video ||
                            @file.MediaKind == Nero.Framework.SmmContracts.MediaLibrary.MediaKind.Image))
                                .Select(@file => @file.PKFile);
                        playlist.AddFiles(fileKeys);
                        mediaLibrary.Save(true);
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);


            // At most one callback runs, and ImportFinishedAction takes precedence. The temporary
            // callback receives null when no file was recorded.
            if (settings.ImportFinishedAction != null)
            {
                settings.ImportFinishedAction(settings);
            }
            else if (settings.ImportTemporaryFinishedAction != null)
            {
                settings.ImportTemporaryFinishedAction(settings, importedTemporaryFiles.FirstOrDefault());
            }
        }

        protected override bool CanProcessItem(IOperatingMediaItem operatingItem)
        {
            if (!base.CanProcessItem(operatingItem)) { return false; }

            // ProcessItem calls GenerateTargetFileNameAction without a null check, so items are
            // refused here when it is missing.
            if (settings.GenerateTargetFileNameAction == null) { return false; }

            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override void ProcessItem(IOperatingMediaItem operatingItem)
        {
            if (IsAborted) { return; }
            if (operatingItem == null) { throw new ArgumentNullException(nameof(operatingItem)); }

            // The callback returns the target folder, and the file is later placed inside it. Only
            // its parent has to exist: for "D:\Media\Photos", only "D:\Media" is checked.
            var dir = settings.GenerateTargetFileNameAction
                (operatingItem.Device, operatingItem.MediaKind, settings.AddToCollectionKey);
            if (string.IsNullOrEmpty(dir))
            {
                operatingItem.Result = ItemResult.Failed;
                return;
            }
            else if (!Directory.Exists(Path.GetDirectoryName(dir)))
            {
                operatingItem.Result = ItemResult.FolderNotFound;
                return;
            }

            // If the local library already holds a copy of this device file, nothing is copied.
            // The source may still be deleted, and the result points at the existing local path.
            var pair = GetLocalInstance(operatingItem);
            if (pair != null)
            {
                if (settings.DeleteSource)
                {
                    operatingItem.Device.DeleteFile(operatingItem.MediaKind, operatingItem.Uri);
                }

                if (settings.AddSkippedFilesToCollection)
                {
                    importedFileEntities.Add(pair.Item2);
                }

                operatingItem.ResultFile = new Uri(pair.Item1);
                operatingItem.Result = ItemResult.Succeeded;
                return;
            }

            // When true, an existing target file is taken as the copy and is only registered. A
            // zero copy option means the copy runs without the overwrite confirmation flag.
            bool needAddToML = false;
            NMDataServicesLib.NMDS_CopyFileOption copyFileOption = 0;

            var fileName = Path.Combine(dir, operatingItem.FileName + operatingItem.Extension);
            if (System.IO.File.Exists(fileName))
            {
                // With DeviceItem set, an existing file whose size equals the item size is reused.
                // On a size mismatch nothing is decided here, and the copy targets the same name
                // without the overwrite flag.
                if (settings.DeviceItem != null)
                {
                    var fi = new System.IO.FileInfo(fileName);
                    if (fi.Length == operatingItem.FileSize)
                    {
                        needAddToML = true;
                    }
                }
                else if (settings.Overwrite == true)
                {
                    copyFileOption = NMDataServicesLib.NMDS_CopyFileOption.NMDS_ConfirmOverWrite;
                }
                else if (settings.Overwrite == false)
                {
                    operatingItem.Result = ItemResult.Skipped;
                    if (canceledDuplicatedFiles != null)
                    {
                        canceledDuplicatedFiles.Add(operatingItem.FileEntity);
                    }
                    return;
                }
                else if (settings.Overwrite == null)
                {
                    // Adds a two-digit counter until a free name is found. If "IMG.jpg" exists, it
                    // tries "IMG_01.jpg", then "IMG_02.jpg", and so on; after 99 the counter grows
                    // to three digits, as in "IMG_100.jpg".
                    int j = 1;
                    while (System.IO.File.Exists(fileName))
                    {
                        fileName = Path.Combine(dir, string.Format(
                            CultureInfo.InvariantCulture, "{0}_{1:00}{2}", operatingItem.FileName, j++, operatingItem.Extension));
                    }
                }
            }

            // Checked after renaming because the counter suffix lengthens the path.
            if (fileName.Length > MaxLength)
            {
                operatingItem.Result = ItemResult.Failed;
                return;
            }

            try
            {
                string filePath = null;
                // A reused existing file skips the disk space check and the copy.
                if (needAddToML)
                {
                    filePath = fileName;
                }
                else
                {
                    //check disk space
                    var localDiskSpaceState = CheckDiskSpace(fileName, operatingItem.FileSize);
                    if (LocalDiskSpaceState.SystemPartitionNotEnough == localDiskSpaceState)
                    {
                        operatingItem.Result = ItemResult.LowSystemPartitionSpace;
                        return;
                    }
                    else if (LocalDiskSpaceState.NormalPartitionNotEnough == localDiskSpaceState)
                    {
                        operatingItem.Result = ItemResult.NotEnoughLocalDiskSpace;
                        return;
                    }

                    if (IsAborted) { return; }

                    // A file of the same name and exact size in the temporary folder is copied
                    // locally instead of being read from the device again. Without the overwrite
                    // option, File.Copy throws if the target exists, and the general catch turns
                    // that into Failed.
                    if (!string.IsNullOrEmpty(settings.TemporaryDirectory) && Directory.Exists(settings.TemporaryDirectory))
                    {
                        var name = Path.Combine(settings.TemporaryDirectory,
                            operatingItem.FileName + operatingItem.Extension);
                        if (System.IO.File.Exists(name) && new System.IO.FileInfo(name).Length == operatingItem.FileSize)
                        {
                            System.IO.File.Copy(name, fileName, copyFileOption == NMDataServicesLib.NMDS_CopyFileOption.NMDS_ConfirmOverWrite);
                            filePath = fileName;
                        }
                    }

                    if (string.IsNullOrEmpty(filePath))
                    {
                        // The WPD progress callback is set on the device before copying. When the
                        // item has no MediaItem, a generic one carries the entity's import hash to
                        // the device copy.
                        Uri localFile = new Uri(fileName);
                        operatingItem.Device.SetWPDCallback(WPDProgress);
                        string hashValue = null;
                        if (operatingItem.FileEntity != null)
                        {
                            hashValue = operatingItem.FileEntity.HashValueAtImport;
                        }

                        filePath = operatingItem.Device.CopyFile(operatingItem.Uri, localFile,
                            operatingItem.MediaItem ?? new GenericMediaItem(operatingItem.MediaKind)
                            { HashValue = hashValue },
                            (int)copyFileOption, Progress);
                    }

                    // An empty path from the device copy means the copy produced nothing usable.
                    if (string.IsNullOrEmpty(filePath))
                    {
                        operatingItem.Result = ItemResult.Failed;

                        return;
                    }

                    if (IsAborted)
                    {
                        // A file finished after an abort is removed. Deletion is tried up to six
                        // times, 500 ms apart, to wait out a file that is still locked. The item
                        // result is left unchanged.
                        if (System.IO.File.Exists(fileName))
                        {
                            for (int i = 0; i < 6; i++)
                            {
                                try
                                {
                                    System.IO.File.Delete(fileName);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    MHStackTrace.Instance.Trace(ex);
                                }
                                Thread.Sleep(500);
                            }
                        }

                        return;
                    }
                }

                // Delete from source
                if (settings.DeleteSource)
                {
                    // The entity is removed only when it belongs to the device library's own
                    // context, since DeleteObject needs an entity tracked by that context. The
                    // library is saved before the device file is deleted.
                    File entity = operatingItem.FileEntity;
                    if (entity != null)
                    {
                        //ML
                        MediaLibraries.DeviceLibrary.Invoke((mediaLibrary) =>
                        {
                            if (entity.Context == mediaLibrary.Entities)
                            {
                                mediaLibrary.Entities.DeleteObject(entity);
                            }
                            mediaLibrary.Save(true);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    operatingItem.Device.DeleteFile(operatingItem.MediaKind, operatingItem.Uri);
                }

                // In temporary mode the path is only recorded and nothing is added to the local
                // library.
                if (settings.ImportTemporaryFinishedAction != null)
                {
                    importedTemporaryFiles.Add(fileName);
                }
                else
                {
                    AddOneFile(operatingItem, new GenericMediaItem(new Uri(fileName)));
                }

                // ResultFile uses the path returned by the copy, while the library entry and the
                // temporary list use fileName.
                operatingItem.ResultFile = new Uri(filePath);
                operatingItem.Result = ItemResult.Succeeded;
            }
            catch (MediaTransferException e)
            {
                // Known transfer error codes map to specific results, and any other code becomes
                // Failed.
                switch (e.ErrorCode)
                {
                    case MediaTransferErrorCode.MTE_AccessDenied:
                        operatingItem.Result = ItemResult.AccessDenied;
                        break;
                    case MediaTransferErrorCode.MTE_Canceled:
                        operatingItem.Result = ItemResult.Canceled;
                        break;
                    case MediaTransferErrorCode.MTE_Transcoding:
                        operatingItem.Result = ItemResult.TranscodingFailed;
                        break;
                    case MediaTransferErrorCode.MTE_FileNotFound:
                        operatingItem.Result = ItemResult.FileNotFound;
                        break;
                    default:
                        operatingItem.Result = ItemResult.Failed;
                        break;
                }
                Trace.TraceWarning(e.ToString());
            }
            catch (Exception ex)
            {
                // Any other exception, including a failed File.Copy or Delete, marks the item
                // Failed without stopping the task.
                MHStackTrace.Instance.Trace(ex);
                operatingItem.Result = ItemResult.Failed;
            }
        }

        #endregion

        #region LocalFile

        /// <summary>
        /// Looks up an existing local copy in three steps: by URI with the flag false, then with
        /// the flag true, then by import hash. iPad devices get only the first lookup. The pair's
        /// Item1 is the local path and Item2 is the library entity.
        /// </summary>
        private static ValueGroup<string, File> GetLocalInstance(IOperatingMediaItem operatingItem)
        {
            return MediaLibraries.LocalLibrary.Invoke((mediaLibrary) =>
            {
                var pair = mediaLibrary.GetLocalFilePairFromRemote(operatingItem.Device, operatingItem.MediaKind, operatingItem.Uri.ToString(),
                    false, operatingItem.FileSize);
                if (pair != null)
                {
                    return pair;
                }

                if (operatingItem.Device.DeviceType != ElnolinDeviceType.Ipad)
                {
                    pair = mediaLibrary.GetLocalFilePairFromRemote(operatingItem.Device, operatingItem.MediaKind,
                        operatingItem.Uri.ToString(), true, operatingItem.FileSize);
                    if (pair != null)
                    {
                        return pair;
                    }

                    string hashValue = null;
                    if (operatingItem.FileEntity != null)
                    {
                        hashValue = operatingItem.FileEntity.HashValueAtImport;
                    }

                    string fail = null;
                    pair = mediaLibrary.GetLocalFilePairFromRemote(operatingItem.Device, operatingItem.MediaKind,
                        operatingItem.Uri.ToString(), hashValue, operatingItem.FileSize, out fail);
                }
                return pair;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        //add file by mediaItem, and don't care the Device moved or removed
        private void AddOneFile(IOperatingMediaItem operatingItem, IUIMediaItem mediaItem)
        {
            // Finds the connected library drive from the drive part of the local path. With no
            // such drive, the file is not registered at all.
            MediaLibraries.LocalLibrary.Invoke((mediaLibrary) =>
            {
                var drive = mediaLibrary.FindConnectedDrive
                    (LibraryPathHelper.GetLocalDriveNamePart(mediaItem.Uri.LocalPath));
                if (drive == null) { return; }

                var fileUpdateInfo = new FileUpdateInfo(drive, mediaItem.Uri);
                var mediaInfo = MetadataProvider.Create(fileUpdateInfo.FileUri);
                // Metadata is kept only for a recognised media kind, so files of unknown kind are
                // never added.
                if (mediaInfo.MediaKind != Nero.Framework.SmmContracts.MediaLibrary.MediaKind.Unknown)
                {
                    fileUpdateInfo.Metadata = mediaInfo;
                }

                if (fileUpdateInfo.Metadata != null)
                {
                    AddFile(mediaLibrary, fileUpdateInfo, drive, operatingItem.FileId, mediaItem);
                    // The GPS position of the device entity is copied onto the new local entity.
                    if (fileUpdateInfo.FileEntity != null && operatingItem.FileEntity != null)
                    {
                        fileUpdateInfo.FileEntity.Longitude = operatingItem.FileEntity.Longitude;
                        fileUpdateInfo.FileEntity.Latitude = operatingItem.FileEntity.Latitude;
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Registers a local file in the library. It returns early when the file system has no info
        /// for the URI. Otherwise it ensures the folder entity exists and creates a new File
        /// entity, with key 0 until the next save, when none exists for the URI. Only new entities
        /// are added to newAddedFiles, while both new and existing entities go to
        /// importedFileEntities. The value passed as hashValueAtImport is stored on the entity.
        /// </summary>
        private void AddFile(MediaLibrary mediaLibrary, FileUpdateInfo fileUpdateInfo,
            Drive drive, string hashValueAtImport, IUIMediaItem mediaItem)
        {
            var fileSystem = LocalFileSystem.Instance;

            var lastFileInfo = fileSystem.GetFileInfo(fileUpdateInfo.FileUri);
            if (lastFileInfo == null) { return; }

            var folderPath = fileSystem.GetDirectoryName(fileUpdateInfo.FileUri);
            var fileName = LibraryPathHelper.GetFileNamePart(fileUpdateInfo.FileUri);
            var relativeFolderPath = LibraryPathHelper.GetFolderNamePart(folderPath);

            var folder = mediaLibrary.ForceFolder(drive, relativeFolderPath);
            var file = folder.GetFile(fileUpdateInfo.FileUri);

            if (file == null)
            {
                file = File.CreateFile(0, folder.PKFolder, fileName,
                    LibraryPathHelper.GetExtensionPart(fileUpdateInfo.FileUri),
                    fileUpdateInfo.Metadata.FileSize, lastFileInfo.LastWriteTimeUtc,
                    lastFileInfo.CreationTimeUtc, mediaItem.MediaKind.ToString(),
                    fileSystem.GetLocalizedFolderName(folderPath), MediaLibrary.GenerateGuid(), DateTime.Now);

                file.Folder = folder;
                file.Title = fileName;
                file.ThumbnailState = ThumbnailState.None;

                mediaLibrary.Entities.AddToFile(file);
                fileUpdateInfo.FileEntity = file;
                newAddedFiles.Add(fileUpdateInfo);
            }
            else
            {
                // An existing entity keeps its data, and its thumbnail state is reset so the
                // thumbnail is made again.
                file.ThumbnailState = ThumbnailState.None;
            }
            // Entities marked for deletion or not attached to the context are not updated, but
            // they are still added to importedFileEntities below.
            if (file.EntityState != System.Data.Entity.EntityState.Deleted && file.EntityState != System.Data.Entity.EntityState.Detached)
            {
                file.HashValueAtImport = hashValueAtImport;
                file.UpdateMetadataFrom(fileUpdateInfo.Metadata);
            }

            importedFileEntities.Add(file);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Both properties return the live lists, so callers see later changes.
        /// </summary>
        public IList<File> ImportedFiles => importedFileEntities;

        public IList<File> CanceledDuplicatedFiles => canceledDuplicatedFiles;

        #endregion

        #region CheckDiskSpace

        public static LocalDiskSpaceState CheckDiskSpace(string path, long fileSize)
        {
            // Uses the full check, so both system and non-system drives can report a shortage.
            return CheckDiskSpace(path, fileSize, false);
        }

        /// <summary>
        /// The system drive fails when free space minus file size is below 500 MiB. For example,
        /// 600 MiB free and a 150 MiB file leave 450 MiB, which gives SystemPartitionNotEnough.
        /// Other drives fail only when the file needs all the free space or more (&lt;= 0), unless
        /// onlySystemDrive is set.
        /// </summary>
        private static LocalDiskSpaceState CheckDiskSpace(string path, long fileSize, bool onlySystemDrive)
        {
            var driveInfo = new DriveInfo(GetDriveLetter(path));
            if (driveInfo == null) { return LocalDiskSpaceState.DiskSpaceEnough; }

            if (string.Compare(GetDriveLetter(path), systemDriveLetter, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (driveInfo.TotalFreeSpace - fileSize < systemPartitionWarningSpace)
                {
                    return LocalDiskSpaceState.SystemPartitionNotEnough;
                }
            }
            else if (driveInfo.TotalFreeSpace - fileSize <= 0 && !onlySystemDrive)
            {
                return LocalDiskSpaceState.NormalPartitionNotEnough;
            }

            return LocalDiskSpaceState.DiskSpaceEnough;
        }

        /// <summary>
        /// Returns the first character in upper case, so "d:\x" gives "D" and a Unix path such as
        /// "/home" gives "/". An empty path gives "/" or a single space, depending on the system
        /// directory.
        /// </summary>
        private static string GetDriveLetter(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                return path.Substring(0, 1).ToUpper(CultureInfo.InvariantCulture);
            }

            // Mono leaves the system directory empty: the system partition is then the root.
            return string.IsNullOrEmpty(Environment.SystemDirectory) ? "/" : " ";
        }

        #endregion
    }
}
