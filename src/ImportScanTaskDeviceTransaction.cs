/*
 * Follows import-scan work by counting tasks rather than items. The first queued task sets status
 * to Waiting and raises Started, and a task start sets it to Running. Each task finish lowers the
 * count: the transaction goes back to Idle with Finished when none are left, or to Waiting with
 * TaskChanged otherwise.
 */
using System.Collections.Generic;

namespace Elnolin.DeviceOperations
{
  public class ImportScanTaskDeviceTransaction : DeviceTransactionBase
  {
    private int tasksCount = 0;
    private readonly object syncObj = new object();

    public ImportScanTaskDeviceTransaction(OperationType type) : base(type) { }
    
    public override void AddPendingTask(IEnumerable<IOperatingMediaItem> items)
    {
      lock (syncObj)
      {
        // The item list is ignored; only the number of tasks matters.
        if (tasksCount <= 0)
        {
          tasksCount++;

          Status = TransactionStatus.Waiting;
          UpdateTransaction(TransactionChangedReason.Started);
        }
        else
        {
          tasksCount++;
        }
      }
    }

    public override bool ProcessTaskStatusChanged(StatusEventArgs e)
    {
      // The base call runs the item hooks, which keep their false defaults here, so its result is
      // discarded.
      base.ProcessTaskStatusChanged(e);

      if (e == null)
        return false;

      switch (e.Status)
      {
        case TaskStatus.Started:
          lock (syncObj)
          {
            Status = TransactionStatus.Running;
            UpdateTransaction(TransactionChangedReason.TaskChanged);
          }
          break;
        case TaskStatus.Finished:
          lock (syncObj)
          {
            tasksCount--;
            if (tasksCount <= 0)
            {
              Status = TransactionStatus.Idle;
              UpdateTransaction(TransactionChangedReason.Finished);
            }
            else
            {
              Status = TransactionStatus.Waiting;
              UpdateTransaction(TransactionChangedReason.TaskChanged);
            }
          }
          // Example: with two tasks the count is 2. The first finish leaves 1 (Waiting,
          // TaskChanged), and the second leaves 0 (Idle, Finished). Returning true on each finish
          // makes the manager detach that task's handlers.
          return true;

      }

      return false;
    }

    private void UpdateTransaction(TransactionChangedReason reason)
    {
      // Only Reason and Status are set; FinishedItems stays null, and the count properties of
      // TransactionEventArgs enumerate it.
      ReportTransactionChanged(this, new TransactionEventArgs { Reason = reason, Status = Status});
    }
  }
}
