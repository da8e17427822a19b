/*
 * Copies two device files through StartCopyToTemporary and checks the result. Both copies must
 * land in one temporary folder and match their sources byte for byte. The local library's file
 * count must stay the same, and the Import transaction must report Started, TaskChanged and
 * Finished in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Elnolin.DeviceOperations;
using Nero.MediaLibrary;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class ImportToTemporaryTests
    {
        [Fact]
        public void CopiesDeviceFilesIntoATemporaryFolderWithoutAddingThemToTheLibrary()
        {
            using (var sandbox = new Sandbox())
            {
                // The spaces in the names test the escaping that AddDeviceFile applies and
                // DevicePath reverses.
                var uris = new[] { sandbox.AddDeviceFile("DCIM/temporary photo.jpg", 30000), sandbox.AddDeviceFile("Music/temporary song.mp3", 40000) };
                var items = uris.Select(uri => DeviceOperationHelper.CreateOperatingItem(uri, sandbox.Device)).ToList();
                // The count is read on the library's dispatcher at Normal priority, once before
                // the copy and once after.
                Func<int> libraryCount = () => MediaLibraries.LocalLibrary.Invoke(library => library.Entities.File.Count(), DispatcherPriority.Normal);
                var filesBefore = libraryCount();
                var reasons = new List<TransactionChangedReason>();
                EventHandler<TransactionEventArgs> changed = (sender, e) => reasons.Add(e.Reason);
                var transaction = DeviceTaskManager.Instance.Transactions[OperationType.Import];
                List<string> paths = null;
                transaction.TransactionChanged += changed;
                try
                {
                    // The returned task is checked at once, while the paths arrive later through
                    // the callback.
                    var task = DeviceTaskManager.Instance.StartCopyToTemporary(items, result => paths = result.ToList());

                    Assert.Equal(OperationType.Import, task.OperationType);
                    Sandbox.WaitFor(OperationType.Import);
                }
                finally
                {
                    transaction.TransactionChanged -= changed;
                }

                try
                {
                    Assert.Equal(2, paths.Count);
                    // Distinct over the parent folders leaves one entry only if both copies share
                    // a folder.
                    Assert.Single(paths.Select(Path.GetDirectoryName).Distinct());
                    Assert.StartsWith(Path.GetTempPath(), paths[0]);
                    // The paths follow the order of the items. WriteFile seeds its random bytes
                    // with the size, so the 30000- and 40000-byte files differ and a swap would
                    // fail.
                    Assert.Equal(File.ReadAllBytes(sandbox.DevicePath(uris[0])), File.ReadAllBytes(paths[0]));
                    Assert.Equal(File.ReadAllBytes(sandbox.DevicePath(uris[1])), File.ReadAllBytes(paths[1]));
                    Assert.Equal(filesBefore, libraryCount());
                    Assert.Equal(new[] { TransactionChangedReason.Started, TransactionChangedReason.TaskChanged, TransactionChangedReason.Finished }, reasons.ToArray());
                }
                finally
                {
                    // The temporary folder lies outside the sandbox root, so it is removed here,
                    // and only if the callback produced paths.
                    if (paths != null && paths.Count > 0)
                    {
                        DeviceOperationHelper.DeleteFolder(Path.GetDirectoryName(paths[0]));
                    }
                }
            }
        }
    }
}
