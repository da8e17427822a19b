/*
 * Copies media items to a device, transcoding them first when the CopyMediaToDeviceParameters
 * object passed in names a target extension. For each item, TranscodeAndCopy builds a profile from
 * those parameters and creates a Transcoder. It checks the estimated size, optionally runs an
 * analysis pass for volume normalization, and then transcodes. Audio sources get their cover art
 * stored as metadata on the output file, which is then copied with DeviceOperationHelper.Copy.
 * Progress is split so that transcoding fills the first share of each item's range and copying
 * fills the rest. The running transcoder is shared with OnCancel under syncObj, and the lifecycle
 * hooks also call the parameters object.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;

    using Nero.DeviceManagerLibrary;
    using Nero.Framework.MediaLibrary;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Library;
    using Nero.MediaLibrary;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmBasics.Extensions;
    using Nero.Framework.SmmContracts;
    using Nero.Framework.SmmContracts.MediaLibrary;

    using Elnolin.Sdk.ViewModels;

    using DesktopClientLib;

    /// <summary>
    /// The task to Copy a media file to a device or copy a playlist to a device
    /// </summary>
    public class CopyMediaToDeviceTask : CopyToDeviceTask
    {
        /// <summary>
        /// The is apple device
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private bool isAppleDevice;

        /// <summary>
        /// The current transcoder
        /// </summary>
        private Transcoder currentTranscoder;

        /// <summary>
        /// The copy Media to device parameters
        /// </summary>
        private CopyMediaToDeviceParameters copyMediaToDeviceParameters;

        /// <summary>
        /// Gets the target extension.
        /// </summary>
        /// <value>
        /// The target extension.
        /// </value>
        protected override string TargetExtension
        {
            get
            {
                // The parameters decide; an empty string sends every item down the plain copy
                // branch.
                return this.copyMediaToDeviceParameters.TargetExtension;
            }
        }
        /// <summary>
        /// Share of each item's progress range given to transcoding, with the rest given to
        /// copying; TranscodeAndCopy sets it to 0.5 for Wifi devices.
        /// </summary>
        double factor = 0.8;

        /// <summary>
        /// The synchronize object
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyMediaToDeviceTask" /> class.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <param name="targetDevice">The target device.</param>
        /// <param name="isHardwareAccelerationEnabled">if set to <c>isHardwareAccelerationEnabled</c></param>
        /// <param name="copyMediaToDeviceParameters">The copy to device parameters.</param>
        /// <param name="isRetainFolderStructure">If the folder structure should be retained</param>
        /// <param name="watchFolders">The watch folder list</param>
        public CopyMediaToDeviceTask(IEnumerable<IOperatingMediaItem> items, DeviceItem targetDevice, bool isHardwareAccelerationEnabled, CopyMediaToDeviceParameters copyMediaToDeviceParameters, bool isRetainFolderStructure, IndexedFolderCollectionViewModel watchFolders)
            : base(
            items, 
            targetDevice, 
            targetDevice == null || targetDevice.CurrentVolumeInfo == null ? null : targetDevice.CurrentVolumeInfo.Uri, 
            isHardwareAccelerationEnabled,
            isRetainFolderStructure,
            watchFolders)
        {
            // The base constructor has already run, but this check ensures TargetExtension and the
            // hooks never dereference a null parameters object.
            if (copyMediaToDeviceParameters == null)
            {
                throw new ArgumentNullException("copyMediaToDeviceParameters");
            }

            var wifiDevice = targetDevice as WifiDeviceItem;
            // True only for a WifiDeviceItem with IsApple; the file-change block set here is
            // released in OnFinished.
            this.isAppleDevice = wifiDevice != null && wifiDevice.IsApple;
            if (this.isAppleDevice)
            {
                wifiDevice.BlockFileChanges(true);
            }
            this.copyMediaToDeviceParameters = copyMediaToDeviceParameters;
        }

        /// <summary>
        /// Implements the convert and copy to device
        /// </summary>
        /// <param name="operatingItem">The operating item.</param>
        /// <param name="targetUri">The target URI.</param>
        /// <returns>
        /// Returns true or false.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool TranscodeAndCopy(IOperatingMediaItem operatingItem, Uri targetUri)
        {
            if (operatingItem == null)
            {
                throw new ArgumentNullException("operatingItem");
            }
            try
            {
                Uri fileUri = null;
                long fileSize = 0;
                // With no target extension the original file is copied unchanged.
                if (!string.IsNullOrEmpty(this.TargetExtension))
                {
                    var wifiDevice = TargetDevice as WifiDeviceItem;
                    // Only this local copy is raised for a WebDAV iPhone device; it affects the
                    // profile choice and leaves the field unchanged.
                    bool isAppleDevice = this.isAppleDevice;
                    if (wifiDevice != null && wifiDevice.WebdavDevice != null && wifiDevice.WebdavDevice.IsIPhone)
                    {
                        isAppleDevice = true;
                    }

                    TranscoderInfo info = this.copyMediaToDeviceParameters.GetTranscoderInfo(operatingItem, isAppleDevice);

                    // The parameters return null when no profile could be built, and the item then
                    // fails without a copy.
                    if (info == null)
                    {
                        operatingItem.Result = ItemResult.Failed;
                        return false;
                    }

                    bool isNormalizeAudioFile = false;

                    // Normalization only applies when the parameters are music parameters with
                    // IsNormalizeAudioFiles set.
                    var musicParameters = this.copyMediaToDeviceParameters as CopyMusicToDeviceParameters;
                    if (musicParameters != null && musicParameters.IsNormalizeAudioFiles)
                    {
                        isNormalizeAudioFile = true;
                    }

                    // OnCancel takes the same lock, so it never reads a half-assigned transcoder.
                    lock (syncObj)
                    {
                        this.currentTranscoder = new Transcoder(operatingItem, TargetDevice, TargetVolume, operatingItem.ResultFile, info, IsHardwareAccelerationEnabled, isNormalizeAudioFile);
                    }
                    // The estimate is checked before any transcoding; the finally block still runs
                    // its cleanup on this transcoder.
                    if (this.currentTranscoder.EstimatedOutputSize >= FreeSpace)
                    {
                        this.currentTranscoder.Dispose();
                        operatingItem.Result = ItemResult.NotEnoughDeviceSpace;

                        Trace.TraceInformation("*****TranscodeAndCopy, space not enough {0}", operatingItem.Uri.AbsolutePath);

                        return false;
                    }

                    // Keep-alive spans both transcoding and copying; the finally block stops it.
                    TargetDevice.StartKeepAlive();

                    if (operatingItem.MediaKind == MediaKind.Audio)
                    {
                        if (isNormalizeAudioFile)
                        {
                            // Start(true) is the analysis pass, and the normalize factor is only
                            // read when the item's Result is still Succeeded after the wait.
                            this.currentTranscoder.Start(true);

                            Trace.TraceInformation("*****TranscodeAndCopy, audio analyze {0}", operatingItem.Uri.AbsolutePath);

                            this.currentTranscoder.WaitTranscodingFinished();
                            if (operatingItem.Result == ItemResult.Succeeded)
                            {
                                this.currentTranscoder.GetNormalizeFactor();
                            }
                        }
                    }

                    // For a Wifi device transcoding and copying each get half the item's range.
                    if (this.TargetDevice is WifiDeviceItem)
                    {
                        factor = 0.5;
                    }

                    // The original file size serves as the total for both phases, so their reports
                    // share one scale.
                    long baseValue = operatingItem.FileSize;

                    this.currentTranscoder.ProgressChanged += (source, e) =>
                    {
                        // With factor 0.8 and baseValue 2,000,000, a TotalProgress of 0.25 reports
                        // 400,000 of 2,000,000.
                        double elapsed = this.currentTranscoder.TotalProgress * factor;
                        ReportProgress((int)(elapsed * baseValue), (int)baseValue);
                    };

                    // Start(false) is the real encoding pass, run after any analysis pass.
                    this.currentTranscoder.Start(false);

                    Trace.TraceInformation("*****TranscodeAndCopy, transcoding {0}", operatingItem.Uri.AbsolutePath);

                    this.currentTranscoder.WaitTranscodingFinished();
                    // The transcoder's own Result is kept on the item.
                    if (operatingItem.Result != ItemResult.Succeeded)
                    {
                        return false;
                    }

                    // Checked between transcoding and copying, so a cancel during transcoding
                    // stops before anything is written to the device.
                    if (Progress.IsCanceled)
                    {
                        operatingItem.Result = ItemResult.Canceled;
                        return false;
                    }

                    // SourcePath is the transcoded output and becomes the source of the copy.
                    FileInfo targetFile = new FileInfo(this.currentTranscoder.SourcePath);
                    if (!targetFile.Exists)
                    {
                        operatingItem.Result = ItemResult.FileNotFound;
                        return false;
                    }

                    Progress.ReportProgress = (elapsed, total) =>
                    {
                        // Maps copy progress into the range from factor up to 1: with factor 0.8,
                        // half copied and baseValue 2,000,000 it reports (0.5 × 0.2 + 0.8) ×
                        // 2,000,000 = 1,800,000.
                        double newElapsed = ((elapsed * (1d / total)) * (1 - factor) + factor) * baseValue;
                        ReportProgress((int)newElapsed, (int)baseValue);
                    };

                    // The code below reaches these keys by index 1 to 4, so their order must not
                    // change.
                    IPropertyKey[] keys = new IPropertyKey[] {
                                    PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsAudioRvaAlbumScale),
                                    PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsHasCoverArt),
                                    PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsCoverArtType),
                                    PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsCoverArtData),
                                    PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsCoverArtName)
                    };

                    IMediaPath pathToRequestedItem = new MediaPath(operatingItem.Uri, false);
                    // Upper-casing makes the substring tests case-insensitive, so ".m4a" and
                    // ".M4A" both match.
                    string upperExtension = operatingItem.Extension.ToUpperInvariant();
                    if (upperExtension.Contains("MP2") || upperExtension.Contains("MP3") || upperExtension.Contains("WMA") || upperExtension.Contains("FLAC") || upperExtension.Contains("OGG") || upperExtension.Contains("MPA") || upperExtension.Contains("M4A") || upperExtension.Contains("AAC"))
                    {
                        // The thumbnail is looked up for the original file and its modification
                        // time, at 256x256 cropped.
                        IThumbnailQuery query = new ThumbnailQuery(SmmComponents.PathMapper.GetObjectId(pathToRequestedItem), operatingItem.FileModificationTime, Nero.Framework.SmmContracts.ThumbnailSize.Size256x256Cropped, GmdsUpdate.CheckExistenceForItems, ThumbnailExtraction.NoDefaultThumbnails);
                        Stream artwork = Nero.MediaLibrary.MediaLibraries.LocalLibrary.GlobalThumbnailProvider.GetThumbnailStream(query);

                        // Only non-empty artwork is written; the stream is disposed either way.
                        if (artwork != null && artwork.Length > 0)
                        {
                            // Rewound so the read below starts from the first byte.
                            artwork.Seek(0, SeekOrigin.Begin);

                            // The cover art is stored against the transcoded output, not the
                            // original.
                            IMediaPath pathTo = new MediaPath(this.currentTranscoder.SourcePath, false);

                            PropertyContainer fileProperties = new PropertyContainer();
                            fileProperties.SetInt32(keys[1], 1);
                            fileProperties.SetString(keys[2], "image/jpeg");

                            byte[] buffer = new byte[artwork.Length];
                            artwork.Read(buffer, 0, (int)artwork.Length);
                            fileProperties.SetBytes(keys[3], buffer);
                            fileProperties.SetString(keys[4], "CoverArtFront");

                            // The output file's last write time ties the stored metadata to this
                            // version of the file.
                            DateTime lastWriteUtc = targetFile.SafeLastWriteTimeUtc();

                            SmmComponents.GlobalMetadataProvider.StoreMetadata(pathTo, fileProperties, lastWriteUtc);
                        }

                        if (artwork != null)
                        {
                            artwork.Dispose();
                        }
                    }

                    // The output file and its real size replace the original for the space check
                    // and the copy.
                    fileUri = new Uri(this.currentTranscoder.SourcePath);
                    fileSize = targetFile.Length;

                    if (operatingItem.FileEntity != null)
                    {
                        // Refresh FileEntity' file size metadata
                        operatingItem.FileEntity.FileSize = targetFile.Length;
                    }

                    if (operatingItem.MediaItem == null)
                    {
                        operatingItem.MediaItem = new GenericMediaItem(operatingItem.Uri);
                    }
                }
                else
                {
                    // Pass-through branch: the original file is copied with its recorded size.
                    fileUri = operatingItem.Uri;
                    fileSize = operatingItem.FileSize;
                }

                // Not enough space
                if (fileSize >= FreeSpace)
                {
                    // As in the transcode check, a file equal to the free space is rejected.
                    operatingItem.Result = ItemResult.NotEnoughDeviceSpace;
                    return false;
                }

                // Copy
                TargetDevice.SetWPDCallback(WPDProgress);
                // SetWPDCallback just before routes device progress to WPDProgress, and Progress
                // now carries the copy-phase mapping.
                CopyResult copyResult = DeviceOperationHelper.Copy(this.TargetDevice, fileUri, targetUri, operatingItem.MediaItem, (int)NMDataServicesLib.NMDS_CopyFileOption.NMDS_ConfirmOverWrite, Progress);
                // Set before the success test so failure codes reach the item.
                operatingItem.Result = copyResult.Result;
                if (copyResult.Result != ItemResult.Succeeded)
                {
                    return false;
                }

                operatingItem.ResultFile = copyResult.ResultFile;

                return true;
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                // Failed is the default; an int stored under "reason" in the exception's Data
                // replaces it.
                operatingItem.Result = ItemResult.Failed;
                if (e.Data.Contains("reason"))
                {
                    int? reason = e.Data["reason"] as int?;
                    if (reason != null)
                    {
                        operatingItem.Result = (ItemResult)reason.Value;
                    }
                }

                return false;
            }
            finally
            {
                // Runs on every exit, stopping keep-alive and removing the transcoder's temporary
                // files.
                TargetDevice.StopKeepAlive();
                if (this.currentTranscoder != null)
                {
                    this.currentTranscoder.DeleteTempFolder();
                    this.currentTranscoder.Dispose();
                }
            }
        }

        /// <summary>
        /// Called when [task started].
        /// </summary>
        protected override void OnTaskStarted()
        {
            base.OnTaskStarted();
            // The base hook runs before the parameters' hook.
            this.copyMediaToDeviceParameters.OnTaskStarted();
        }

        /// <summary>
        /// Processes the item.
        /// </summary>
        /// <param name="operatingItem">The operating item.</param>
        protected override void ProcessItem(IOperatingMediaItem operatingItem)
        {
            // A true result from the parameters means they handled the item, and the base
            // processing is skipped.
            if (!this.copyMediaToDeviceParameters.ProcessItem(operatingItem))
            {
                base.ProcessItem(operatingItem);
            }
        }

        /// <summary>
        /// Called when [finished].
        /// </summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            // Lets the parameters release what they cached, such as a music profile, after the
            // base has finished.
            this.copyMediaToDeviceParameters.OnFinished();

            WifiDeviceItem device = TargetDevice as WifiDeviceItem;
            if (device != null && device.IsApple)
            {
                // Releases the file-change block set in the constructor.
                device.BlockFileChanges(false);
            }
        }

        /// <summary>
        /// Called when [cancel].
        /// </summary>
        protected override void OnCancel()
        {
            // The same lock as the transcoder assignment, so cancel hits the transcoder of the
            // current item.
            lock (this.syncObj)
            {
                if (this.currentTranscoder != null)
                {
                    // The flag is set before Cancel, and both happen before the base cancel logic
                    // runs.
                    this.currentTranscoder.IsCanceled = true;
                    this.currentTranscoder.Cancel();
                }
            }

            base.OnCancel();
        }
    }
}
