/*
 * Copies image items to a device, converting each one to JPG or PNG first when the requested
 * format differs from the source extension. TranscodeAndCopy copies the source into a temporary
 * folder and exports it there with ImageManager. It then checks the result against the device's
 * free space and hands it to DeviceOperationHelper.Copy. The constructor blocks file changes on a
 * WifiDeviceItem whose IsApple is set, and OnFinished lifts that block with the same test, so the
 * pair brackets the whole task.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    using Nero.DeviceManagerLibrary;
    using Nero.Library;

    using Elnolin.Sdk.ViewModels;

    /// <summary>
    /// Image copy to device task
    /// </summary>
    public class CopyImageToDeviceTask : CopyToDeviceTask
    {
        /// <summary>
        /// Set only by the constructor; TargetExtension tests it before isPNG.
        /// </summary>
        private bool isJpg;
        private bool isPNG;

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
                // JPG wins when both flags are true; when neither is set the empty result makes
                // TranscodeAndCopy copy every file unchanged.
                if (this.isJpg)
                {
                    return ".jpg";
                }

                if (isPNG)
                {
                    return ".png";
                }

                // An empty extension is the signal for the pass-through branch in
                // TranscodeAndCopy.
                return string.Empty;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyImageToDeviceTask"/> class.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <param name="targetDevice">The target device.</param>
        /// <param name="isJpg">if set to <c>true</c> [is JPG].</param>
        /// <param name="isPNG">if set to <c>true </c> [is PNG]</param>
        public CopyImageToDeviceTask(IEnumerable<IOperatingMediaItem> items, DeviceItem targetDevice, bool isJpg, bool isPNG)
            : base(items, targetDevice, targetDevice == null ? null : targetDevice.CurrentVolumeInfo == null ? null : targetDevice.CurrentVolumeInfo.Uri, false, false, null)
        {
            this.isJpg = isJpg;
            this.isPNG = isPNG;

            // The block stays on until OnFinished runs the same IsApple test and releases it.
            WifiDeviceItem device = TargetDevice as WifiDeviceItem;
            if (device != null && device.IsApple)
            {
                device.BlockFileChanges(true);
            }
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

            // Created before the try so the finally can delete it on every exit, including the
            // early returns and caught exceptions.
            string tempFolder = DeviceOperationHelper.GenerateTempFolder();

            try
            {
                Uri fileUri = null;
                long fileSize = 0;
                if (!string.IsNullOrEmpty(TargetExtension))
                {
                    // The comparison ignores case, so a ".JPG" source with a ".jpg" target is
                    // copied as is, while ".jpeg" differs and is converted.
                    if (!this.TargetExtension.Equals(operatingItem.Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        // Convert
                        string tempFile = Path.Combine(tempFolder, operatingItem.FileName + operatingItem.Extension);

                        // The "_des" suffix keeps the output apart from the copied source in the
                        // same folder, e.g. photo.bmp next to photo_des.jpg.
                        string tempFileWriteable = Path.Combine(tempFolder, operatingItem.FileName + "_des" + this.TargetExtension);
                        // The overwrite flag lets a leftover file of the same name be replaced;
                        // setting Normal clears attributes such as read-only on the copy.
                        File.Copy(operatingItem.Uri.LocalPath, tempFile, true);
                        File.SetAttributes(tempFile, FileAttributes.Normal);

                        using (ImageManager image = new ImageManager(tempFile))
                        {
                            // FileMode.Create truncates any existing output, and FileShare.Delete
                            // lets the file be deleted while the stream is open.
                            using (FileStream desStream = FileOperations.Open(tempFileWriteable, FileMode.Create, FileAccess.Write, FileShare.Delete))
                            {
                                image.ExportTo(desStream, ImageProcessHelper.GetImageFormat(this.TargetExtension));
                            }
                        }

                        // A missing output after export is reported as FileNotFound instead of
                        // failing later in the copy.
                        FileInfo outFile = new FileInfo(tempFileWriteable);
                        if (!outFile.Exists)
                        {
                            operatingItem.Result = ItemResult.FileNotFound;
                            return false;
                        }

                        // The converted file and its size replace the original, so the space check
                        // below measures what is actually written.
                        fileUri = new Uri(tempFileWriteable);
                        fileSize = outFile.Length;

                        if (operatingItem.FileEntity != null)
                        {
                            // Refresh FileEntity' file size metadata
                            operatingItem.FileEntity.FileSize = outFile.Length;
                        }

                        // Copy receives a MediaItem built from the original Uri when the item has
                        // none.
                        if (operatingItem.MediaItem == null)
                        {
                            operatingItem.MediaItem = new GenericMediaItem(operatingItem.Uri);
                        }
                    }
                    else
                    {
                        // The source already has the target extension, so the original file and
                        // its recorded size are used.
                        fileUri = operatingItem.Uri;
                        fileSize = operatingItem.FileSize;
                    }
                }
                else
                {
                    fileUri = operatingItem.Uri;
                    fileSize = operatingItem.FileSize;
                }

                // Not enough space
                if (fileSize >= FreeSpace)
                {
                    // The test is >=, so a 10 MB file with exactly 10 MB free is still rejected.
                    operatingItem.Result = ItemResult.NotEnoughDeviceSpace;
                    return false;
                }

                // Registered before the copy so progress reported by the device reaches
                // WPDProgress.
                TargetDevice.SetWPDCallback(WPDProgress);

                // Copy
                CopyResult copyResult = DeviceOperationHelper.Copy(this.TargetDevice, fileUri, targetUri, operatingItem.MediaItem, (int)NMDataServicesLib.NMDS_CopyFileOption.NMDS_ConfirmOverWrite, Progress);
                // Stored before the success test, so any failure code from the copy stays on the
                // item.
                operatingItem.Result = copyResult.Result;
                if (copyResult.Result != ItemResult.Succeeded)
                {
                    return false;
                }

                // ResultFile is only updated when the copy succeeded.
                operatingItem.ResultFile = copyResult.ResultFile;
                return true;
            }
            catch (Exception e)
            {
                Nero.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(e);
                // Failed is the default; an int stored under "reason" in the exception's Data
                // replaces it, cast straight to ItemResult.
                operatingItem.Result = ItemResult.Failed;
                if (e.Data.Contains("reason"))
                {
                    // The as-cast yields null for a value that is not an int, so Failed is kept.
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
                // Runs after both returns and the catch, so no converted file is left behind.
                DeviceOperationHelper.DeleteFolder(tempFolder);
            }
        }

        /// <summary>
        /// Called when [task started].
        /// </summary>
        protected override void OnTaskStarted()
        {
            base.OnTaskStarted();
        }

        /// <summary>
        /// Called when [finished].
        /// </summary>
        protected override void OnFinished()
        {
            base.OnFinished();

            WifiDeviceItem device = TargetDevice as WifiDeviceItem;
            if (device != null && device.IsApple)
            {
                // Releases the block set in the constructor.
                device.BlockFileChanges(false);
            }
        }

        /// <summary>
        /// Called when [cancel].
        /// </summary>
        protected override void OnCancel()
        {
            base.OnCancel();
        }
    }
}
