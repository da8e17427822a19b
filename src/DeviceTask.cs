/*
 * Base for tasks that work through a list of media items, one item per ProcessChunk call. Each
 * call takes the next item from an enumerator created when OperatingItems is set, raises
 * ItemStarted, lets the subclass's ProcessItem do the work, and then raises ItemFinished. On
 * exhaustion or cancellation it calls OnFinished and raises Finished. Progress reaches
 * ProgressChanged through one of two callback objects chosen in the constructor, and Cancel sets
 * the flags that both those objects and ProcessChunk check.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using Nero.DeviceManagerLibrary;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmBasics;

    public abstract class DeviceTask : Task
    {
        private readonly DeviceOperationProgress progress;
        private readonly WPDProgress wpdProgress;

        /// <summary>
        /// Created by the OperatingItems setter and advanced by ProcessChunk. Reassigning
        /// OperatingItems restarts from the first item.
        /// </summary>
        private IEnumerator<IOperatingMediaItem> operatingEnumerator;
        private DeviceItem operateDevice;
        private IEnumerable<IOperatingMediaItem> operatingItems;
        
        public event EventHandler<StatusEventArgs> StatusChanged;
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        protected DeviceOperationProgress Progress
        {
            get
            {
                return progress;
            }
        }

        protected WPDProgress WPDProgress
        {
            get
            {
                return wpdProgress;
            }
        }

        protected DeviceItem TargetDevice { get; set; }
        protected Uri TargetVolume { get; set; }
        public DeviceType TargetDeviceType { get; set; }
        public OperationType OperationType { get; protected set; }
        public Nero.DeviceManagerLibrary.DeviceType DeviceItemType
        {
            get
            {
                return TargetDevice != null ? TargetDevice.DeviceType : Nero.DeviceManagerLibrary.DeviceType.None;
            }
        }

        public IEnumerable<IOperatingMediaItem> OperatingItems
        {
            get
            {
                return operatingItems;
            }

            set
            {
                operatingItems = value;
                operatingEnumerator = operatingItems == null ? null : operatingItems.GetEnumerator();
            }
        }

        public DeviceTransactionBase Transaction
        {
            get
            {
                // Tasks of the same operation type share the transaction registered for that type.
                return DeviceTaskManager.Instance.Transactions[OperationType];
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected DeviceTask(IEnumerable<IOperatingMediaItem> items, DeviceItem deviceItem)
            : base(TaskPriority.MultiThreadDevOpr)
        {
            try
            {
                operateDevice = deviceItem;

                bool isWPDDevice = false;
                this.OperatingItems = items;

                // The WPD progress object gets the live callback only when the device URI contains
                // "WPD" in any case and there is exactly one item. Otherwise
                // DeviceOperationProgress reports progress and the WPD object gets a null
                // callback. Count() enumerates the items once more here.
                if (operateDevice != null && operateDevice.DeviceUri.AbsoluteUri.ToUpperInvariant().Contains("WPD"))
                {
                    if (items != null && items.Count() == 1)
                    {
                        isWPDDevice = true;
                    }
                }

                if (isWPDDevice)
                {
                    progress = new DeviceOperationProgress(null);
                    wpdProgress = new WPDProgress(new Action<int, int>(this.ReportProgress));
                }
                else
                {
                    progress = new DeviceOperationProgress(new Action<int, int>(this.ReportProgress));
                    wpdProgress = new WPDProgress(null);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        public virtual void Cancel(bool isDisplayResult)
        {
            Progress.IsCanceled = true;
            WPDProgress.IsCanceled = true;
            OnCancel();
            // Items are walked from the end, stopping at the first one that already has a result,
            // so only the trailing unprocessed items are marked canceled. Example: with results
            // Succeeded, Unspecified, Unspecified, the last two become Canceled and each raises
            // ItemFinished.
            foreach (IOperatingMediaItem item in operatingItems.Reverse())
            {
                if (item.Result != ItemResult.Unspecified)
                {
                    break;
                }

                item.Result = ItemResult.Canceled;
                item.IsDisplayResult = isDisplayResult;
                ReportStatus(TaskStatus.ItemFinished, item);
            }

            ReportStatus(TaskStatus.Finished, null);
        }

        public bool NeedDevice(DeviceItem device)
        {
            if (device == null)
            {
                return false;
            }

            // Returns true when the device is the target or owns any operating item. A null device
            // never matches.
            return TargetDevice == device || (OperatingItems != null && OperatingItems.Any(item => item.Device == device));
        }

        protected virtual void OnCancel()
        {
        }

        protected virtual void OnFinished()
        {
        }

        protected void ReportProgress(int elapsed, int total)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new ProgressEventArgs(elapsed, total));
            }
        }

        protected virtual bool CanProcessItem(IOperatingMediaItem operatingItem)
        {
            if (operatingItem == null)
            {
                return false;
            }

            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                // The cancel flag is checked before advancing, so after Cancel the enumerator does
                // not move again and the finish branch runs.
                bool hasMoreElements = !Progress.IsCanceled && operatingEnumerator != null && operatingEnumerator.MoveNext();
                if (hasMoreElements)
                {
                    IOperatingMediaItem operatingItem = operatingEnumerator.Current;
                    ReportStatus(TaskStatus.ItemStarted, operatingItem);
                    if (CanProcessItem(operatingItem))
                    {
                        this.ProcessItem(operatingItem);
                    }

                    ReportStatus(TaskStatus.ItemFinished, operatingItem);
                }
                else
                {
                    OnFinished();
                    ReportStatus(TaskStatus.Finished, null);
                }

                // A cancel that arrives while an item is being processed ends the task right after
                // that item, rather than on the following call.
                if (hasMoreElements && Progress.IsCanceled)
                {
                    hasMoreElements = false;
                    OnFinished();
                    ReportStatus(TaskStatus.Finished, null);
                }

                return hasMoreElements;
            }
            catch (Exception ex)
            {
                // An exception here ends the task without raising Finished.
                MHStackTrace.Instance.Trace(ex);
                return false;
            }
        }

        protected virtual void ProcessItem(IOperatingMediaItem operatingItem)
        {
        }
        
        protected void ReportStatus(TaskStatus status, IOperatingMediaItem item)
        {
            if (StatusChanged != null)
            {
                StatusEventArgs args = new StatusEventArgs(status, item);
                StatusChanged(this, args);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (operatingEnumerator != null)
                {
                    this.operatingEnumerator.Dispose();
                    this.operatingEnumerator = null;
                }
            }
        }
    }
}
