/*
 * Checks the process-wide DeviceTaskManager queue: the order tasks run in, the queries it answers
 * from queued tasks, and canceling by type, by device, by the caller and through Shutdown. Each
 * test holds the queue with an import whose GenerateTargetFileNameAction blocks on a gate, then
 * queues more work behind it and inspects the state. It then sets the gate, also in finally, so a
 * failing assertion cannot leave the queue stuck for later tests. Handlers on the shared
 * transactions are likewise detached in finally. Delete items get a library entity through
 * DeleteTaskTests.AddToDeviceLibrary, and Sandbox.WaitFor waits until an operation type has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elnolin.DeviceOperations;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class DeviceTaskManagerTests
    {
        /// <summary>
        /// Upper bound for a held import to begin, so a queue that never reaches it fails the test
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan WaitTime = TimeSpan.FromSeconds(30);

        private static DeviceTaskManager Manager => DeviceTaskManager.Instance;

        /// <summary>
        /// Queues the import of a new device file into the sandbox's local folder; starting runs when the task asks for the folder.
        /// </summary>
        private static IOperatingMediaItem StartImport(Sandbox sandbox, string name, Action starting)
        {
            var item = DeviceOperationHelper.CreateOperatingItem(sandbox.AddDeviceFile("DCIM/" + name + ".jpg", 3000), sandbox.Device);
            var settings = new ImportTaskSettings
            {
                OperationType = OperationType.Import,
                GenerateTargetFileNameAction = (device, kind, key) =>
                {
                    starting();
                    return sandbox.LocalFolder;
                }
            };
            // The call returns before the item is imported, as the wait in StartHeldImport shows.
            Assert.Equal(StartTaskResultType.Succeeded, Manager.StartCopyToLocal(new[] { item }, settings));
            return item;
        }

        /// <summary>
        /// Queues an import that holds the queue (inside its first item) until the gate is set.
        /// </summary>
        private static IOperatingMediaItem StartHeldImport(Sandbox sandbox, string name, ManualResetEventSlim gate, Action<string> log = null)
        {
            using (var entered = new ManualResetEventSlim())
            {
                // Returning only after entered is set guarantees the import is running and
                // blocked, so every task queued afterwards sits behind it.
                var item = StartImport(sandbox, name, () =>
                {
                    log?.Invoke(name);
                    entered.Set();
                    gate.Wait();
                });
                Assert.True(entered.Wait(WaitTime), "the held import did not start");
                return item;
            }
        }

        private static IOperatingMediaItem StartDelete(Sandbox sandbox, string name)
        {
            var uri = sandbox.AddDeviceFile("DCIM/" + name + ".jpg", 2000);
            var item = DeviceOperationHelper.CreateOperatingItem(uri, sandbox.Device, DeleteTaskTests.AddToDeviceLibrary(sandbox, uri));
            Manager.StartDelete(new[] { item });
            return item;
        }

        [Fact]
        public void RunsTasksOneAtATimeInTheOrderTheyWereAddedAndAnswersFromTheQueue()
        {
            using (var first = new Sandbox())
            using (var second = new Sandbox())
            using (var gate = new ManualResetEventSlim())
            {
                var order = new List<string>();
                // The list is locked because names come from the import callbacks and from
                // transaction events, which need not run on the test thread.
                Action<string> log = name => { lock (order) { order.Add(name); } };
                EventHandler<TransactionEventArgs> deleted = (sender, e) => { if (e.Reason == TransactionChangedReason.Finished) { log("delete"); } };
                Manager.Transactions[OperationType.Delete].TransactionChanged += deleted;
                IOperatingMediaItem[] items;
                try
                {
                    // A held import on the first device, a delete on the second, then another
                    // import on the first. The expected order shows that tasks run one at a time
                    // in the order added, across devices, and that the last import does not move
                    // ahead of the delete.
                    var held = StartHeldImport(first, "queue held", gate, log);
                    var delete = StartDelete(second, "queue delete");
                    items = new[] { held, delete, StartImport(first, "queue last", () => log("queue last")) };

                    // While the queue is held, these queries answer from tasks that have not run
                    // yet: the delete is still only queued, so its file still exists.
                    Assert.True(Manager.HasDeviceTasks(second.Device));
                    Assert.True(Manager.IsDeviceImporting(first.Device));
                    Assert.False(Manager.IsDeviceImporting(second.Device));
                    // HasItemInTasks matches both the entity and the operation type; HasTaskUri
                    // matches the exact URI only.
                    Assert.True(Manager.HasItemInTasks(delete.FileEntity, OperationType.Delete));
                    Assert.False(Manager.HasItemInTasks(delete.FileEntity, OperationType.Import));
                    Assert.True(Manager.HasTaskType(OperationType.Delete));
                    Assert.False(Manager.HasTaskType(OperationType.Copy));
                    Assert.True(Manager.HasTaskUri(delete.Uri));
                    Assert.False(Manager.HasTaskUri(new Uri(delete.Uri, "other.jpg")));
                    Assert.True(File.Exists(second.DevicePath(delete.Uri)));
                    gate.Set();
                    Sandbox.WaitFor(OperationType.Import);
                    Sandbox.WaitFor(OperationType.Delete);
                }
                finally
                {
                    gate.Set();
                    Manager.Transactions[OperationType.Delete].TransactionChanged -= deleted;
                }

                Assert.Equal(new[] { "queue held", "delete", "queue last" }, order.ToArray());
                Assert.All(items, item => Assert.Equal(ItemResult.Succeeded, item.Result));
                // Once both operations finish, neither device has a task left.
                Assert.False(Manager.HasDeviceTasks(first.Device) || Manager.HasDeviceTasks(second.Device));
            }
        }

        [Fact]
        public void CancelingStopsTheChosenTasksAndLeavesTheOthersRunning()
        {
            using (var first = new Sandbox())
            using (var second = new Sandbox())
            using (var gate = new ManualResetEventSlim())
            {
                var events = new List<TransactionEventArgs>();
                EventHandler<TransactionEventArgs> changed = (sender, e) => { lock (events) { events.Add(e); } };
                Manager.Transactions[OperationType.Delete].TransactionChanged += changed;
                Manager.Transactions[OperationType.Import].TransactionChanged += changed;
                IOperatingMediaItem held, kept;
                IOperatingMediaItem[] deletes;
                try
                {
                    held = StartHeldImport(first, "cancel held", gate);
                    deletes = new[] { StartDelete(first, "cancel delete 1"), StartDelete(second, "cancel delete 2") };
                    kept = StartImport(second, "cancel kept", () => { });

                    // queued tasks, by type (CancelCopyTasks and CancelImportTasks take the same path)
                    Manager.CancelDeleteTasks();
                    // Queued deletes are canceled without running: their results are set and the
                    // Delete transaction reports Finished at once.
                    Assert.All(deletes, item => Assert.Equal(ItemResult.Canceled, item.Result));
                    Assert.Equal(TransactionChangedReason.Finished, events.Last().Reason);
                    Assert.False(Manager.HasTaskType(OperationType.Delete));

                    // the running task, by device
                    Manager.CancelTasksByDevice(first.Device);
                    Assert.False(Manager.HasDeviceTasks(first.Device));
                    Assert.True(Manager.IsDeviceImporting(second.Device));
                    // Releasing the gate lets the canceled import's callback return, and the
                    // import then writes no file, as checked below.
                    gate.Set();
                    Sandbox.WaitFor(OperationType.Import);
                }
                finally
                {
                    gate.Set();
                    Manager.Transactions[OperationType.Delete].TransactionChanged -= changed;
                    Manager.Transactions[OperationType.Import].TransactionChanged -= changed;
                }

                Assert.Equal(ItemResult.Canceled, held.Result);
                Assert.False(File.Exists(Path.Combine(first.LocalFolder, "cancel held.jpg")));
                Assert.Equal(ItemResult.Succeeded, kept.Result);
                // Canceled deletes leave both the device files and their library entities in
                // place.
                Assert.All(deletes, item => Assert.True(DeviceOperationHelper.FileExists(item.Uri) && DeleteTaskTests.InDeviceLibrary(item.FileEntity)));
                var finished = events.Where(e => e.Reason == TransactionChangedReason.Finished).ToList();
                // Finished comes once per transaction, Delete first. Each counts two items: the
                // two deletes, and the two imports (held and kept).
                Assert.Equal(new[] { OperationType.Delete, OperationType.Import }, finished.Select(e => e.OperationType).ToArray());
                Assert.Equal(new[] { 2, 2 }, finished.Select(e => e.TotalCount).ToArray());
            }
        }

        [Fact]
        public void ATaskItsCallerCancelsBeforeItRunsFinishesOnce()
        {
            using (var sandbox = new Sandbox())
            using (var gate = new ManualResetEventSlim())
            {
                var finished = 0;
                try
                {
                    StartHeldImport(sandbox, "cancel before held", gate);
                    var item = DeviceOperationHelper.CreateOperatingItem(sandbox.AddDeviceFile("DCIM/cancel before.jpg", 3000), sandbox.Device);
                    // The copy to a temporary folder is queued behind the held import and canceled
                    // by its caller before it runs, yet its completion callback must still be
                    // called exactly once; Interlocked keeps the count right on any thread.
                    Manager.StartCopyToTemporary(new[] { item }, paths => Interlocked.Increment(ref finished)).Cancel(false);
                }
                finally
                {
                    gate.Set();
                }

                Sandbox.WaitFor(OperationType.Import);
                Assert.Equal(1, finished);
            }
        }

        [Fact]
        public void ShutdownCancelsEveryTask()
        {
            using (var sandbox = new Sandbox())
            using (var gate = new ManualResetEventSlim())
            {
                var held = StartHeldImport(sandbox, "shutdown held", gate);
                var delete = StartDelete(sandbox, "shutdown delete");
                try
                {
                    // Shutdown sets Canceled on the running import and the queued delete right
                    // away, before the gate releases the import.
                    Manager.Shutdown();

                    Assert.Equal(ItemResult.Canceled, held.Result);
                    Assert.Equal(ItemResult.Canceled, delete.Result);
                }
                finally
                {
                    gate.Set();

                    // Shutdown (the program's exit) keeps its canceled tasks queued and reports nothing to the
                    // transactions: empty the queue and finish the transactions for the tests that follow.
                    Manager.CancelTasksByDevice(sandbox.Device);
                    Manager.Transactions[OperationType.Import].ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.ItemFinished, held));
                    Manager.Transactions[OperationType.Delete].ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.ItemFinished, delete));
                }

                // the next import runs on the same scheduler after the held one has stopped
                var next = StartImport(sandbox, "shutdown next", () => { });
                Sandbox.WaitFor(OperationType.Import);
                Assert.Equal(ItemResult.Succeeded, next.Result);
                // The held import wrote nothing and the delete never ran.
                Assert.False(File.Exists(Path.Combine(sandbox.LocalFolder, "shutdown held.jpg")));
                Assert.True(File.Exists(sandbox.DevicePath(delete.Uri)));
            }
        }
    }
}
