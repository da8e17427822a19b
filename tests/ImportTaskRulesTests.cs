/*
 * Checks the free space that ImportTask.CheckDiskSpace requires on the system partition, and how
 * the two progress callbacks react once IsCanceled is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Elnolin.DeviceOperations;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class ImportTaskRulesTests
    {
        [Fact]
        public void KeepsHalfAGigabyteFreeOnTheSystemPartition()
        {
            // Under Mono the system partition is the root, which holds the temporary folder.
            var path = Path.Combine(Path.GetTempPath(), "import.jpg");
            var free = new DriveInfo("/").TotalFreeSpace;
            const long MB = 1024 * 1024;

            // Asking for free minus 600 MB leaves 600 MB, which passes. Asking for free minus 400
            // MB leaves 400 MB, below half a gigabyte.
            Assert.Equal(LocalDiskSpaceState.DiskSpaceEnough, ImportTask.CheckDiskSpace(path, free - 600 * MB));
            Assert.Equal(LocalDiskSpaceState.SystemPartitionNotEnough, ImportTask.CheckDiskSpace(path, free - 400 * MB));
        }

        [Fact]
        public void DeviceOperationProgressReportsUntilCanceledThenAborts()
        {
            var reported = new List<string>();
            var progress = new DeviceOperationProgress((done, total) => reported.Add(done + "/" + total));

            progress.Progress(10, 40, "mtp://device/a.jpg", 0);
            progress.IsCanceled = true;
            // Once canceled, Progress throws a COMException carrying this HRESULT instead of
            // reporting.
            var aborted = Assert.Throws<COMException>(() => progress.Progress(20, 40, "mtp://device/a.jpg", 0));

            Assert.Equal(unchecked((int)0x80042232), aborted.ErrorCode);
            // Only the call made before the cancel reached the callback.
            Assert.Equal(new[] { "10/40" }, reported);
        }

        [Fact]
        public void WpdProgressReportsUntilCanceledThenAnswersCancel()
        {
            var reported = new List<string>();
            var progress = new WPDProgress((done, total) => reported.Add(done + "/" + total));
            int first, second;

            progress.Progress(10, 40, "wpd://device/a.jpg", out first);
            progress.IsCanceled = true;
            progress.Progress(20, 40, "wpd://device/a.jpg", out second);

            // WPDProgress throws nothing: it answers 0 while running and 1 after the cancel,
            // through the out value.
            Assert.Equal(new[] { 0, 1 }, new[] { first, second });
            Assert.Equal(new[] { "10/40" }, reported);
        }
    }
}
