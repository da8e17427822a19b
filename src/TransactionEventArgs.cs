/*
 * Event data for transaction changes and progress. The count properties enumerate FinishedItems
 * each time they are read, so they show its current contents and need it to be non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnolin.DeviceOperations
{
  public class TransactionEventArgs : EventArgs
  {
    public TransactionChangedReason Reason { get; set; }
    public OperationType OperationType { get; set; }
    public int TotalCount { get; set; }
    public int FinishedCount => FinishedItems.Count();
    public int SuccessCount => SuccessResults.Count();
    public int FailedCount => FinishedItems.Where(item => item.IsFailed).Count();
    public int SkippedCount => FinishedItems.Where(item => item.IsSkipped).Count();
    /// <summary>
    /// True when every finished item succeeded, and also when none have finished (0 == 0).
    /// </summary>
    public bool IsAllSuccess => FinishedCount == SuccessCount;
    public IEnumerable<IOperatingMediaItem> FinishedItems { get; set; }
    public IEnumerable<IOperatingMediaItem> SuccessResults => FinishedItems.Where(item => item.IsSuccess);
    public TransactionStatus Status { get; set; }
  }

  public class TransactionProgressEventArgs : EventArgs
  {
    /// <summary>
    /// Percentage of bytes done, as computed by DeviceTransaction.
    /// </summary>
    public int TotalProgress { get; set; }
    public TimeSpan TotalRemainTime { get; set; }
  }
}
