/*
 * Merges the items of every queued task of one operation type into a single transaction. Item
 * counts and sizes are added as tasks are queued, and finished items are recorded from status
 * events. Progress combines the finished and waiting sizes with the running item's byte counts.
 * The first AddPendingTask on an idle transaction starts it. The item that brings the finished
 * count up to totalCount ends it: Finished is raised and the state is reset to idle. Mutable state
 * is changed under syncObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnolin.DeviceOperations
{
  public class DeviceTransaction : DeviceTransactionBase
  {
    /// <summary>
    /// Number of items expected across all tasks added since the transaction started; zero means
    /// idle.
    /// </summary>
    private int totalCount = 0;
    /// <summary>
    /// Recreated by Reset; its keys are passed out as FinishedItems in every transaction event.
    /// </summary>
    private IDictionary<IOperatingMediaItem, long> finishedItems;
    /// <summary>
    /// Sizes of items that are queued but not yet started or finished.
    /// </summary>
    private IDictionary<IOperatingMediaItem, long> allItems = new Dictionary<IOperatingMediaItem, long>();
    private const int EachTotalPercent = 100;
    private DateTime dateTimeStart;
    private int totalProgress;
    private TimeSpan totalRemainTime;
    private OverwriteType overwriteType = OverwriteType.Undefined;

    private readonly object syncObj = new object();

    public DeviceTransaction(OperationType type)
      : base(type)
    {
      lock (syncObj)
      {
        Reset();
      }
    }

    /// <summary>
    /// Add the item to the transaction.
    /// </summary>
    public override void AddPendingTask(IEnumerable<IOperatingMediaItem> items)
    {
      lock (syncObj)
      {
        // The first batch on an idle transaction starts it; later batches only raise TaskChanged
        // with the new total.
        if (totalCount <= 0)
        {
          totalCount += items.Count();

          StartTransaction();
        }
        else
        {
          totalCount += items.Count();

          UpdateTransaction();
        }
        if (items != null)
        {
          foreach (var item in items)
          {
            allItems[item] = item.FileSize;
          }
        }
      }
    }

    protected override bool AddStartedItem(IOperatingMediaItem item)
    {
      lock (syncObj)
      {
        // Started items leave allItems because the running task's progress (e.Total) accounts for
        // their size, so they are not counted twice.
        allItems.Remove(item);
      }
      return false;
    }

    protected override bool AddFinishedItem(IOperatingMediaItem item)
    {
      if (item == null) throw new ArgumentNullException("item");

      lock (syncObj)
      {
        finishedItems[item] = item.FileSize;
        allItems.Remove(item);
        // Example: tasks of 3 and 2 items give totalCount 5. The fifth distinct finished item ends
        // the transaction and returns true, which makes the manager detach handlers. A repeated
        // item overwrites its entry and does not raise the count.
        if (finishedItems.Count == totalCount)
        {
          EndTransaction();
          return true;
        }
        // Canceled items raise no TaskChanged event.
        if (item.Result != ItemResult.Canceled)
        {
          UpdateTransaction();
        }
        return false;
      }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
    public override void ProcessTaskProgressChanged(DeviceTask task, ProgressEventArgs e, bool isExport = false)
    {
      if (e == null) throw new ArgumentNullException("e");

      // Export callers may pass a null task; the task checks are skipped for them.
      if (!isExport)
      {
        if (task == null) throw new ArgumentNullException("task");

        if (task.OperationType != this.OperationType)
          return;
      }

      double doneTotalSize = 0;
      double totalSize = 0;
      lock (syncObj)
      {
        // Example: 30 MB finished, 50 MB waiting, and the running item at e.Elapsed 5 of e.Total
        // 20. Then done = 35 and total = 100, so progress is 35. After 7 s, the remaining time is
        // 7000 × 65 / 35 = 13000 ms.
        doneTotalSize = finishedItems.Sum(pair => pair.Value);
        totalSize = allItems.Sum(pair => pair.Value) + doneTotalSize;
      }
      doneTotalSize += (long)e.Elapsed;
      totalSize += (long)e.Total;

      // With no items counted, the previous progress and remaining time are reported again
      // unchanged.
      if (totalCount > 0)
      {
        double remainMilliSeconds = 0;
        TimeSpan elapse = DateTime.Now - dateTimeStart;
        if (doneTotalSize > 0)
        {
          remainMilliSeconds = elapse.TotalMilliseconds * ((totalSize - doneTotalSize) / doneTotalSize);
        }
        else
        {
          remainMilliSeconds = 0;
        }
        totalRemainTime = TimeSpan.FromMilliseconds(remainMilliSeconds);
        totalProgress = totalSize > 0 ? (int)(doneTotalSize * EachTotalPercent / totalSize) : 0;
      }

      var progressArgs = new TransactionProgressEventArgs { TotalProgress = totalProgress, TotalRemainTime = totalRemainTime };
      ReportProgressChanged(this, progressArgs);
    }

    public override bool ShouldOverwrite(string fileName)
    {
      if (AskForOverwrite == null)
      {
        System.Diagnostics.Trace.Fail("AskForOverwrite not initialized!");
        return false;
      }

      var remainCount = 0;
      lock (syncObj)
      {
        remainCount = totalCount - finishedItems.Count;
      }

      // Only a stored SkipAll or OverwriteAll answer stops further questions; a per-file answer
      // asks again for the next file. remainCount tells the prompt how many items are still left.
      if (overwriteType == OverwriteType.Undefined || overwriteType == OverwriteType.SkipOne || overwriteType == OverwriteType.OverwriteOne)
      {
        overwriteType = AskForOverwrite(fileName, remainCount);
      }

      switch (overwriteType)
      {
        case OverwriteType.SkipAll:
        case OverwriteType.SkipOne:
          return false;

        case OverwriteType.OverwriteAll:
        case OverwriteType.OverwriteOne:
          return true;

        default:
          return false;
      }
    }

    private void StartTransaction()
    {
      this.Status = TransactionStatus.Running;

      ResetProgress();
      ReportTransactionChanged(this, new TransactionEventArgs
      {
        Reason = TransactionChangedReason.Started,
        OperationType = this.OperationType,
        TotalCount = totalCount,
        FinishedItems = finishedItems.Keys
      });
    }

    private void EndTransaction()
    {
      ResetProgress();
      ReportTransactionChanged(this,
        new TransactionEventArgs
        {
          Reason = TransactionChangedReason.Finished,
          OperationType = this.OperationType,
          TotalCount = totalCount,
          FinishedItems = finishedItems.Keys
        });
      // Returns to Idle and clears the stored overwrite answer, so the next batch starts a fresh
      // transaction and asks again.
      Reset();
    }

    private void UpdateTransaction()
    {
      ReportTransactionChanged(this,
        new TransactionEventArgs { Reason = TransactionChangedReason.TaskChanged, OperationType = this.OperationType, TotalCount = totalCount, FinishedItems = finishedItems.Keys });
    }

    private void ResetProgress()
    {
      dateTimeStart = DateTime.Now;
      totalProgress = 0;
      totalRemainTime = TimeSpan.FromMilliseconds(0);
    }

    private void Reset()
    {
      finishedItems = new Dictionary<IOperatingMediaItem, long>();
      totalCount = 0;
      this.Status = TransactionStatus.Idle;
      overwriteType = OverwriteType.Undefined;
    }
  }
}
