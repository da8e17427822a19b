/*
 * Checks transactions on their own, fed by hand with StatusEventArgs and ProgressEventArgs in
 * place of running tasks. Items makes local files whose byte sizes are the numbers given. Finish
 * sets an item's result, reports ItemFinished and returns true when that completed the
 * transaction. The tests cover counting across queued tasks, progress and remaining time from
 * sizes, overwrite questions, and the status steps of the scan transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Elnolin.DeviceOperations;
using Xunit;
using TaskStatus = Elnolin.DeviceOperations.TaskStatus;

namespace Elnolin.DeviceOperations.Tests
{
    public class DeviceTransactionTests
    {
        private static List<IOperatingMediaItem> Items(Sandbox sandbox, params int[] sizes)
        {
            return sizes.Select(size => DeviceOperationHelper.CreateOperatingItem(new Uri(sandbox.AddLocalFile("item" + size + ".mp3", size)), sandbox.Device)).ToList();
        }

        private static bool Finish(DeviceTransactionBase transaction, IOperatingMediaItem item, ItemResult result)
        {
            item.Result = result;
            // True when this item was the last one pending, as the first test shows.
            return transaction.ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.ItemFinished, item));
        }

        [Fact]
        public void CountsTheItemsOfAllQueuedTasksAndFinishesWhenAllAreDone()
        {
            using (var sandbox = new Sandbox())
            {
                var transaction = new DeviceTransaction(OperationType.Copy);
                var seen = new List<string>();
                TransactionEventArgs last = null;
                transaction.TransactionChanged += (sender, e) => { seen.Add(e.Reason + " " + e.TotalCount + "/" + e.FinishedCount); last = e; };
                var first = Items(sandbox, 100, 200);
                var second = Items(sandbox, 300);

                transaction.AddPendingTask(first);
                // Adding a second task while running reports TaskChanged with the new total of 3
                // items, instead of starting again.
                transaction.AddPendingTask(second);
                Assert.False(Finish(transaction, first[0], ItemResult.Succeeded));
                Assert.False(Finish(transaction, first[1], ItemResult.Canceled));
                Assert.Equal(TransactionStatus.Running, transaction.Status);
                Assert.True(Finish(transaction, second[0], ItemResult.Skipped));

                // A canceled item reports no change of its own.
                Assert.Equal(new[] { "Started 2/0", "TaskChanged 3/0", "TaskChanged 3/1", "Finished 3/3" }, seen);
                // One each: Succeeded counts as success, Skipped as skipped and Canceled as
                // failed, while FinishedCount 3 includes the canceled item.
                Assert.Equal(new[] { 1, 1, 1 }, new[] { last.SuccessCount, last.FailedCount, last.SkippedCount });
                Assert.Equal(TransactionStatus.Idle, transaction.Status);

                transaction.AddPendingTask(Items(sandbox, 400));
                // After going Idle, a new task starts afresh: Started with 1 item and nothing
                // finished.
                Assert.Equal("Started 1/0", seen.Last());
            }
        }

        [Fact]
        public void ReportsProgressAndRemainingTimeFromTheSizes()
        {
            using (var sandbox = new Sandbox())
            {
                var transaction = new DeviceTransaction(OperationType.Copy);
                var reports = new List<TransactionProgressEventArgs>();
                transaction.ProgressChanged += (sender, e) => reports.Add(e);
                var items = Items(sandbox, 100, 300, 600);
                var clock = Stopwatch.StartNew();

                transaction.AddPendingTask(items);
                transaction.ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.ItemStarted, items[0]));
                // With nothing done yet, the report is 0 % with no remaining time. Finish and
                // ItemStarted add no progress reports, so only the two progress calls appear.
                transaction.ProcessTaskProgressChanged(null, new ProgressEventArgs(0, 100), isExport: true);
                Finish(transaction, items[0], ItemResult.Succeeded);
                transaction.ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.ItemStarted, items[1]));
                // The pause makes the elapsed time measurable for the remaining-time estimate.
                Thread.Sleep(60);
                transaction.ProcessTaskProgressChanged(null, new ProgressEventArgs(150, 300), isExport: true);
                var elapsed = clock.Elapsed;

                // 100 + 150 of 1000 bytes done: 25 %, and three times the time so far remains.
                Assert.Equal(new[] { 0, 25 }, reports.Select(report => report.TotalProgress));
                Assert.Equal(TimeSpan.Zero, reports[0].TotalRemainTime);
                // The lower bound is three times the pause less some timer slack; the upper bound
                // is three times the stopwatch reading plus a margin.
                Assert.InRange(reports[1].TotalRemainTime.TotalMilliseconds, 3 * 55, 3 * elapsed.TotalMilliseconds + 30);
            }
        }

        [Fact]
        public void AsksAgainAfterAOneAnswerAndKeepsAnAllAnswerUntilTheTransactionEnds()
        {
            using (var sandbox = new Sandbox())
            {
                var transaction = new DeviceTransaction(OperationType.Copy);
                var items = Items(sandbox, 100, 200);
                transaction.AddPendingTask(items);

                // Nobody to ask: no overwrite (Trace.Fail must not stop the run).
                Assert.False(transaction.ShouldOverwrite("none"));

                var answers = new Queue<OverwriteType>(new[] { OverwriteType.OverwriteOne, OverwriteType.SkipOne, OverwriteType.Undefined, OverwriteType.SkipAll, OverwriteType.OverwriteAll });
                var asked = new List<string>();
                // The second argument is the count of items not yet finished: 2 before the first
                // Finish, 1 after it.
                transaction.AskForOverwrite = (name, remaining) => { asked.Add(name + ":" + remaining); return answers.Dequeue(); };

                // OverwriteOne and SkipOne apply to one file each, so the next file is asked about
                // again.
                Assert.True(transaction.ShouldOverwrite("a"));
                Assert.False(transaction.ShouldOverwrite("b"));
                Finish(transaction, items[0], ItemResult.Succeeded);
                // Undefined counts as no overwrite and leaves the next file to be asked; SkipAll
                // then answers e without asking.
                Assert.False(transaction.ShouldOverwrite("c"));
                Assert.False(transaction.ShouldOverwrite("d"));
                Assert.False(transaction.ShouldOverwrite("e"));
                Finish(transaction, items[1], ItemResult.Skipped);
                transaction.AddPendingTask(Items(sandbox, 300));
                // The ended transaction dropped SkipAll, so f is asked about again; OverwriteAll
                // then answers g without asking.
                Assert.True(transaction.ShouldOverwrite("f"));
                Assert.True(transaction.ShouldOverwrite("g"));

                Assert.Equal(new[] { "a:2", "b:2", "c:1", "d:1", "f:1" }, asked);
            }
        }

        [Fact]
        public void ScanTransactionWaitsRunsAndGoesIdleAfterTheLastScan()
        {
            var transaction = new ImportScanTaskDeviceTransaction(OperationType.ImportScan);
            var seen = new List<string>();
            transaction.TransactionChanged += (sender, e) => seen.Add(e.Reason + " " + e.Status);

            // Passing null as the task is enough here, so no sandbox is needed.
            transaction.AddPendingTask(null);
            transaction.AddPendingTask(null);
            Assert.False(transaction.ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.Started, null)));
            // The first scan's Finished returns true though a second scan is pending; the
            // transaction goes back to Waiting rather than ending.
            Assert.True(transaction.ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.Finished, null)));
            transaction.ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.Started, null));
            transaction.ProcessTaskStatusChanged(new StatusEventArgs(TaskStatus.Finished, null));

            // The second AddPendingTask reports nothing, and only the last scan's Finished ends in
            // Idle.
            Assert.Equal(new[] { "Started Waiting", "TaskChanged Running", "TaskChanged Waiting", "TaskChanged Running", "Finished Idle" }, seen);
            Assert.Equal(TransactionStatus.Idle, transaction.Status);
        }
    }
}
