/*
 * Deletes media items from a device. For each item it removes the matching file record from the
 * device library's entity context, then deletes the file on the device, and maps the outcome to
 * the item's result. The base task hands items over one at a time through ProcessItem. Each item
 * reports progress as 0 of 100 and then 100 of 100.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using NMDataServicesLib;
    using Nero.Framework.MediaLibrary;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using Nero.DeviceManagerLibrary;
    using System.Data.Entity.Core.Objects;
    using System.Windows.Threading;

    internal class DeleteTask : DeviceTask
    {
        /// <summary>
        /// No device is passed to the base constructor, so the base never selects the WPD progress
        /// path for this task. The operation and target type are fixed for the whole task.
        /// </summary>
        public DeleteTask(IEnumerable<IOperatingMediaItem> items)
            : base(items, null)
        {
            OperationType = OperationType.Delete;
            TargetDeviceType = DeviceType.Device;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override void ProcessItem(IOperatingMediaItem operatingItem)
        {
            if (operatingItem == null)
            {
                throw new ArgumentNullException("operatingItem");
            }

            try
            {
                ReportProgress(0, 100);

                Nero.MediaLibrary.MediaLibraries.DeviceLibrary.Invoke(mediaLibrary =>
                    {
                        try
                        {
                            File file = operatingItem.FileEntity;
                            // The entity is deleted only when it is attached to this library's
                            // context, because DeleteObject on an entity tracked by another
                            // context throws. Save runs even when nothing was deleted.
                            if (file != null && file.Context == mediaLibrary.Entities)
                            {
                                mediaLibrary.Entities.DeleteObject(file);
                            }

                            mediaLibrary.Save(true);
                        }
                        catch (Exception ex)
                        {
                            // Database failures are traced here and do not change the item's
                            // result, so the device-side deletion still runs.
                            MHStackTrace.Instance.Trace(ex);
                        }
                    }, 
                    DispatcherPriority.Normal);
                
                // Items without a device skip the device deletion and still end up marked
                // succeeded.
                if (operatingItem.Device != null)
                {
                    operatingItem.Device.DeleteFile(operatingItem.MediaKind, operatingItem.Uri);
                }

                ReportProgress(100, 100);
                operatingItem.Result = ItemResult.Succeeded;
                MoveitDeviceItem.UpdatePathDictionary(operatingItem.ResultFile.ToString(), false);
            }
            catch (Nero.DeviceManagerLibrary.MediaTransferException ex)
            {
                // Error codes not listed here leave Result unchanged.
                switch (ex.ErrorCode)
                {
                    case MediaTransferErrorCode.AccessDenied:
                        operatingItem.Result = ItemResult.AccessDenied;
                        break;
                    case MediaTransferErrorCode.FileNotFound:
                        operatingItem.Result = ItemResult.FileNotFound;
                        break;
                    case MediaTransferErrorCode.UnspecifiedError:
                        operatingItem.Result = ItemResult.Failed;
                        break;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                operatingItem.Result = ItemResult.Failed;
            }
        }
    }
}
