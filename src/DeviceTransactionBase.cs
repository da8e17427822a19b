/*
 * Base for per-operation transactions. It holds the operation type, a status and an
 * overwrite-question callback, and exposes TransactionChanged and ProgressChanged events that
 * subclasses raise through the Report methods. ProcessTaskStatusChanged sends ItemFinished and
 * ItemStarted events to overridable hooks; a true result tells the manager that the transaction is
 * complete. The default hooks do nothing and return false.
 */
using System;
using System.Collections.Generic;

namespace Elnolin.DeviceOperations
{
  public abstract class DeviceTransactionBase
  {
    protected OperationType OperationType { get; private set; }

    public TransactionStatus Status { get; protected set; }
    /// <summary>
    /// Takes the file name and the number of items left and returns the user's choice. When it is
    /// unset, DeviceTransaction fails a trace assertion and declines to overwrite.
    /// </summary>
    public Func<string, int, OverwriteType> AskForOverwrite { get; set; }

    /// <summary>
    /// Being internal, only types in this assembly can derive from it.
    /// </summary>
    internal DeviceTransactionBase(OperationType type)
    {
      this.OperationType = type;
    }

    public event EventHandler<TransactionEventArgs> TransactionChanged;
    public event EventHandler<TransactionProgressEventArgs> ProgressChanged;

    public virtual void AddPendingTask(IEnumerable<IOperatingMediaItem> items)
    {
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
    /// <summary>
    /// Process Export Background task progress change. Please note that also for import, we have ExportBackgroundTask inside since import need write to temporary folder, too.
    /// </summary>
    public virtual void ProcessTaskProgressChanged(DeviceTask task, ProgressEventArgs e, bool isExport = false)
    {
    }

    /// <summary>
    /// A null event or any other status gives false.
    /// </summary>
    public virtual bool ProcessTaskStatusChanged(StatusEventArgs e)
    {
      if (e == null)
        return false;

      if (e.Status == TaskStatus.ItemFinished)
      {
        return AddFinishedItem(e.Item);
      }
      else if (e.Status == TaskStatus.ItemStarted)
      {
        return AddStartedItem(e.Item);
      }
      return false;
    }

    protected virtual bool AddFinishedItem(IOperatingMediaItem item)
    {
      return false;
    }

    protected virtual bool AddStartedItem(IOperatingMediaItem item)
    {
      return false;
    }

    public virtual bool ShouldOverwrite(string fileName)
    {
      return false;
    }

    protected void ReportTransactionChanged(object sender, TransactionEventArgs e)
    {
      // Copying the delegate to a local keeps a handler removed on another thread between the
      // check and the call from causing a NullReferenceException.
      var handler = TransactionChanged;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    protected void ReportProgressChanged(object sender, TransactionProgressEventArgs e)
    {
      var handler = ProgressChanged;
      if (handler != null)
      {
        handler(sender, e);
      }
    }
  }
}
