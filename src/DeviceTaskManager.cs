/*
 * Keeps one process-wide queue of device tasks (import to the local library, import to temporary
 * files, delete) and hands them one at a time to a library task scheduler. Each new task gets its
 * event handlers attached, is added to the queue under a lock on the list, and is registered with
 * the transaction for its operation type. It is scheduled at once only when it is the sole entry.
 * When a task completes, its handler removes it, schedules the new head of the queue if that task
 * has no owner, and raises ImportCompleted. Progress and status events are forwarded to the
 * transaction looked up by the task's OperationType, so Transactions needs an entry for every
 * operation type a queued task can carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nero.DeviceManagerLibrary;
using Nero.Framework.MediaLibrary;
using Nero.Framework.SmmBasics;
using Task = System.Threading.Tasks.Task;
using Nero.Library.Diagnostics;
using Nero.MediaLibrary;
using Nero.Framework.SmmContracts.MediaLibrary;
using Elnolin.Sdk.Helper;

namespace Elnolin.DeviceOperations
{
  public sealed class DeviceTaskManager
  {
    /// <summary>
    /// Queue of waiting and running tasks; its head is the next task to schedule. It is also the
    /// lock object for every read or write of the queue and for each call into AddTaskToScheduler.
    /// </summary>
    private readonly List<DeviceTask> deviceTasks;
    private static readonly DeviceTaskManager instance;

    /// <summary>
    /// Creates the single instance eagerly, the first time the type is used.
    /// </summary>
    static DeviceTaskManager()
    {
      instance = new DeviceTaskManager();
      Trace.SetMark(typeof(DeviceTaskManager).FullName + " (.cctor)");
    }

    public static DeviceTaskManager Instance
    {
      get
      {
        return instance;
      }
    }

    private DeviceTaskManager()
    {
      Trace.SetMark(GetType().FullName + " (.ctor)");
      deviceTasks = new List<DeviceTask>();
      // One transaction per operation type: ImportScan counts tasks, while the others add up item
      // counts and file sizes. The task event handlers index this map with the task's
      // OperationType.
      Transactions = new Dictionary<OperationType, DeviceTransactionBase>
      {
        {OperationType.Copy, new DeviceTransaction(OperationType.Copy)},
        {OperationType.Delete, new DeviceTransaction(OperationType.Delete)},
        {OperationType.Import, new DeviceTransaction(OperationType.Import)},
        {OperationType.ImportScan, new ImportScanTaskDeviceTransaction(OperationType.ImportScan)}
      };
    }

    public event EventHandler<ImportTaskEventArgs> ImportCompleted;
    public IDictionary<OperationType, DeviceTransactionBase> Transactions { get; private set; }

    #region Public Methods

    /// <summary>
    /// The settings null check runs before anything is queued. If the system partition is reported
    /// short of space (checked with a zero-byte requirement), nothing is queued; otherwise an
    /// ImportTask is queued and an analytics event is recorded.
    /// </summary>
    public StartTaskResultType StartCopyToLocal(IEnumerable<IOperatingMediaItem> items, ImportTaskSettings importTaskSetting)
    {
      if (importTaskSetting == null)
      {
        throw new ArgumentNullException("importTaskSetting");
      }

      if (LocalDiskSpaceState.SystemPartitionNotEnough == ImportTask.CheckDiskSpace(Environment.SystemDirectory, 0))
      {
        return StartTaskResultType.LowSystemPartitionSpace;
      }

      var task = new ImportTask(items, importTaskSetting);
      CheckAndAddTask(task, items);

      GAnalyticsHelper.TrackEvent("Devices view", "General", "Import", "Import from Device");
      return StartTaskResultType.Succeeded;
    }

    /// <summary>
    /// Returns the queued task so the caller can follow it; finishedAction is handed to the task.
    /// </summary>
    public DeviceTask StartCopyToTemporary(IEnumerable<IOperatingMediaItem> items, Action<IEnumerable<string>> finishedAction)
    {
      var task = new ImportToTemporary(items, finishedAction);
      CheckAndAddTask(task, items);

      return task;
    }

    public void StartDelete(IEnumerable<IOperatingMediaItem> items)
    {
      var task = new DeleteTask(items);
      CheckAndAddTask(task, items);
    }

    /// <summary>
    /// True if any queued task needs the device, not counting the task passed as excluded; when
    /// excluded is null, every task that needs the device counts.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
    public bool HasDeviceTasks(DeviceItem device, Nero.Framework.SmmBasics.Task excluded = null)
    {
      lock (deviceTasks)
      {
        return deviceTasks.Any(item => item.NeedDevice(device) && excluded != item);
      }
    }

    /// <summary>
    /// Both conditions must hold on the same task, so the same file queued only for another
    /// operation type gives false.
    /// </summary>
    public bool HasItemInTasks(File fileEntity, OperationType type)
    {
      lock (deviceTasks)
      {
        return deviceTasks.Any(taskItem => taskItem.OperatingItems.Any(operatingItem => operatingItem.FileEntity == fileEntity) && taskItem.OperationType == type);
      }
    }

    /// <summary>
    /// A null device gives false without taking the lock.
    /// </summary>
    public bool IsDeviceImporting(DeviceItem device)
    {
      if (device == null)
      {
        return false;
      }
      lock (deviceTasks)
      {
        return deviceTasks.Any(item => item.OperationType == OperationType.Import && item.NeedDevice(device));
      }
    }

    public bool HasTaskType(OperationType operationType)
    {
      lock (deviceTasks)
      {
        return deviceTasks.Any(item => item.OperationType == operationType);
      }
    }

    /// <summary>
    /// Uri's == operator compares by value, so a different Uri instance for the same location also
    /// matches.
    /// </summary>
    public bool HasTaskUri(Uri source)
    {
      lock (deviceTasks)
      {
        return deviceTasks.Any(item => item.OperatingItems.Any(operatingItem => operatingItem.Uri == source));
      }
    }

    public void CancelCopyTasks()
    {
      CancelTasksByType(OperationType.Copy);
    }

    public void CancelDeleteTasks()
    {
      CancelTasksByType(OperationType.Delete);
    }

    public void CancelImportTasks()
    {
      CancelTasksByType(OperationType.Import);
    }

    public void CancelTasksByDevice(DeviceItem device)
    {
      lock (deviceTasks)
      {
        // The deferred query is enumerated while the lock is still held, inside CancelTasks.
        CancelTasks(from item in deviceTasks
                    where item.NeedDevice(device)
                    select item);
      }
    }

    public void CancelTasksByType(OperationType operationType)
    {
      lock (deviceTasks)
      {
        CancelTasks(from item in deviceTasks
                    where item.OperationType == operationType
                    select item);
      }
    }

    /// <summary>
    /// Callers must hold the lock on deviceTasks. ToArray materializes the deferred query first,
    /// because removing items from the list while the query is still enumerating it would throw.
    /// </summary>
    private void CancelTasks(IEnumerable<DeviceTask> pendingTasks)
    {
      foreach (var item in pendingTasks.ToArray())
      {
        deviceTasks.Remove(item);
        CancelTask(item);
      }
    }

    /// <summary>
    /// Cancels, aborts and disposes, in that order. If Completed is raised afterwards,
    /// Task_Completed's Contains check skips removing the task, since callers have already taken it
    /// out of the queue.
    /// </summary>
    private static void CancelTask(DeviceTask task)
    {
      if (task == null)
      {
        throw new ArgumentNullException("task");
      }
      task.Cancel(true);
      task.Abort();
      task.Dispose();
    }

    public void Shutdown()
    {
      lock (deviceTasks)
      {
        foreach (var item in deviceTasks)
        {
          // Handlers are detached before cancelling so Task_Completed is not re-entered, which
          // would schedule the next queued task during shutdown.
          DetachTaskEventHandler(item);
          CancelTask(item);
        }
      }
    }

    /// <summary>
    /// Handlers are removed later by DetachTaskEventHandler, Task_StatusChanged or Task_Completed.
    /// Removing a freshly built delegate works because delegate equality compares the target and
    /// the method.
    /// </summary>
    private void AttachTaskEventHandler(DeviceTask task)
    {
      task.Completed += new EventHandler<TaskCompletedEventArgs>(Task_Completed);
      task.ProgressChanged += new EventHandler<ProgressEventArgs>(Task_ProgressChanged);
      task.StatusChanged += new EventHandler<StatusEventArgs>(Task_StatusChanged);
    }

    private void DetachTaskEventHandler(DeviceTask task)
    {
      task.Completed -= new EventHandler<TaskCompletedEventArgs>(Task_Completed);
      task.ProgressChanged -= new EventHandler<ProgressEventArgs>(Task_ProgressChanged);
      task.StatusChanged -= new EventHandler<StatusEventArgs>(Task_StatusChanged);
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Same as CheckAndAddTask, but puts the task at the head of the queue, so the next completion
    /// schedules it ahead of the older tasks.
    /// </summary>
    private void CheckAndInsertTask(DeviceTask task, IEnumerable<IOperatingMediaItem> items)
    {
      AttachTaskEventHandler(task);

      lock (deviceTasks)
      {
        deviceTasks.Insert(0, task);
        Transactions[task.OperationType].AddPendingTask(items);

        // A count of 1 means the queue was empty before this insert, so the task is scheduled now;
        // otherwise Task_Completed schedules it when it becomes the head.
        if (deviceTasks.Count() == 1)
        {
          AddTaskToScheduler(task);
        }
      }
    }

    public void CheckAndAddTask(DeviceTask task, IEnumerable<IOperatingMediaItem> items)
    {
      if (task == null)
      {
        throw new ArgumentNullException("task");
      }

      // Handlers are attached before the task can reach the scheduler, so no event is missed.
      AttachTaskEventHandler(task);

      lock (deviceTasks)
      {
        deviceTasks.Add(task);
        Transactions[task.OperationType].AddPendingTask(items);

        if (deviceTasks.Count() == 1)
        {
          AddTaskToScheduler(task);
        }
      }
    }

    /// <summary>
    /// Device targets go to the device library, and every other DeviceType goes to the local
    /// library.
    /// </summary>
    private static LibraryAdapter GetTargetLibraryAdapter(DeviceType targetDeviceType)
    {
      return targetDeviceType == DeviceType.Device ? MediaLibraries.DeviceLibrary : MediaLibraries.LocalLibrary;
    }

    private static void AddTaskToScheduler(DeviceTask task)
    {
      if (task == null)
      {
        throw new ArgumentNullException("task");
      }

      // The caller of AddTaskToScheduler method must be hold the lock of deviceTasks object.
      var lib = GetTargetLibraryAdapter(task.TargetDeviceType);
      if (lib != null)
      {
        // The power management mode is set again each time a task is handed to the scheduler.
        PowerManagementHelper.SetPowerManagementMode();
        lib.TaskScheduler.Add(task);
      }
    }

    private void Task_ProgressChanged(object sender, ProgressEventArgs e)
    {
      // Senders that are not a DeviceTask are ignored.
      var curTask = sender as DeviceTask;
      if (curTask != null)
      {
        Transactions[curTask.OperationType].ProcessTaskProgressChanged(curTask, e);
      }
    }

    private void Task_StatusChanged(object sender, StatusEventArgs e)
    {
      if (e == null)
        return;

      var curTask = sender as DeviceTask;
      if (curTask != null)
      {
        // A true result means this event completed the transaction (all items finished, or for
        // ImportScan, the task finished). Progress and status handlers are then removed, while
        // Completed stays attached for cleanup.
        if (Transactions[curTask.OperationType].ProcessTaskStatusChanged(e))
        {
          curTask.ProgressChanged -= new EventHandler<ProgressEventArgs>(Task_ProgressChanged);
          curTask.StatusChanged -= new EventHandler<StatusEventArgs>(Task_StatusChanged);
        }
      }
    }

    private void Task_Completed(object sender, TaskCompletedEventArgs e)
    {
      // The task is taken from e.Task, not from sender.
      var curTask = e.Task as DeviceTask;
      if (curTask != null)
      {
        curTask.Completed -= new EventHandler<TaskCompletedEventArgs>(Task_Completed);

        DeviceTask newTask = null;
        lock (deviceTasks)
        {
          // Guards against tasks that CancelTasks has already removed.
          if (deviceTasks.Contains(curTask))
          {
            deviceTasks.Remove(curTask);
          }

          // Tasks that are not aborted are cancelled and disposed here; aborted tasks are left as
          // they are.
          if (!curTask.IsAborted)
          {
            curTask.Cancel(true);
            curTask.Dispose();
          }

          // The caller of AddTaskToScheduler method must be hold the lock of deviceTasks object.
          newTask = deviceTasks.FirstOrDefault();
          // The new head is scheduled only when it is not aborted and has no Owner.
          if (newTask != null && !newTask.IsAborted)
          {
            if (newTask.Owner == null)
            {
              AddTaskToScheduler(newTask);
            }
          }

          // Raised for every completed task, not only imports, and while the lock is still held.
          // ImportedFiles and CanceledDuplicatedFiles are null for tasks that are not imports.
          // IsTaskFinished is true once no ImportTask remains in the queue.
          if (ImportCompleted != null)
          {
            var curImportTask = curTask as ImportTask;

            // report file groups
            var import = new ImportTaskEventArgs
            {
              ImportedFiles = curImportTask != null ? curImportTask.ImportedFiles : null,
              CanceledDuplicatedFiles = curImportTask != null ? curImportTask.CanceledDuplicatedFiles : null,
              IsTaskFinished = !deviceTasks.Any(t => t is ImportTask)
            };
            ImportCompleted(this, import);
          }
        }
      }
    }

    #endregion
  }
}
