using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elnolin.DeviceOperations;
using System.Windows.Threading;
using MediaFile = Nero.Framework.MediaLibrary.File;
using Playlist = Nero.Framework.MediaLibrary.Playlist;
using Nero.MediaLibrary;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    /// <summary>
    /// Each test starts an import through the shared DeviceTaskManager and asserts on the item
    /// results, the files on disk and the local library.
    /// </summary>
    public class ImportTaskTests
    {
        [Fact]
        public void ImportsDeviceFilesIntoTheTargetFolderAndTheLocalLibrary()
        {
            using (var sandbox = new Sandbox())
            {
                // GenerateTargetFileNameAction returns this folder for every file, so the photo
                // and the song land side by side although they come from different device folders.
                var target = Directory.CreateDirectory(Path.Combine(sandbox.Root, "target")).FullName;
                // The spaces in the names are escaped in the device URIs. The two sizes differ, so
                // the two files get different contents.
                var uris = new[] { sandbox.AddDeviceFile("DCIM/import photo.jpg", 70000), sandbox.AddDeviceFile("Music/import song.mp3", 90000) };
                var items = uris.Select(uri => DeviceOperationHelper.CreateOperatingItem(uri, sandbox.Device)).ToList();
                var reasons = new List<TransactionChangedReason>();
                var progress = new List<int>();
                // The transaction and the manager are shared by all tests, so every handler
                // attached here is removed in the finally block.
                var transaction = DeviceTaskManager.Instance.Transactions[OperationType.Import];
                EventHandler<TransactionEventArgs> changed = (sender, e) => reasons.Add(e.Reason);
                EventHandler<TransactionProgressEventArgs> progressed = (sender, e) => progress.Add(e.TotalProgress);
                ImportTaskEventArgs completed = null;
                EventHandler<ImportTaskEventArgs> imported = (sender, e) => completed = e;
                transaction.TransactionChanged += changed;
                transaction.ProgressChanged += progressed;
                DeviceTaskManager.Instance.ImportCompleted += imported;
                try
                {
                    var settings = new ImportTaskSettings
                    {
                        OperationType = OperationType.Import,
                        GenerateTargetFileNameAction = (device, kind, key) => target
                    };

                    Assert.Equal(StartTaskResultType.Succeeded, DeviceTaskManager.Instance.StartCopyToLocal(items, settings));
                    // The assertions below rely on the import having left the queue.
                    Sandbox.WaitFor(OperationType.Import);
                }
                finally
                {
                    transaction.TransactionChanged -= changed;
                    transaction.ProgressChanged -= progressed;
                    DeviceTaskManager.Instance.ImportCompleted -= imported;
                }

                Assert.All(items, item => Assert.Equal(ItemResult.Succeeded, item.Result));
                Assert.Equal(File.ReadAllBytes(sandbox.DevicePath(uris[0])), File.ReadAllBytes(Path.Combine(target, "import photo.jpg")));
                Assert.Equal(Path.Combine(target, "import song.mp3"), items[1].ResultFile.LocalPath);
                // Two items still give only one Started, one TaskChanged and one Finished.
                Assert.Equal(new[] { TransactionChangedReason.Started, TransactionChangedReason.TaskChanged, TransactionChangedReason.Finished }, reasons.ToArray());
                Assert.Equal(100, progress.Last());
                // The entity file names keep the URI escaping and have no extension: "import
                // photo.jpg" is expected as "import%20photo".
                Assert.Equal(new[] { "import%20photo", "import%20song" }, completed.ImportedFiles.Cast<MediaFile>().Select(file => file.FileName));
                // The library is read through Invoke at Normal priority. Only files under this
                // test's target folder are counted, so entities from other tests do not interfere.
                var inLibrary = MediaLibraries.LocalLibrary.Invoke(library => library.Entities.File.Where(file => file.Uri.LocalPath.StartsWith(target)).ToList(), System.Windows.Threading.DispatcherPriority.Normal);
                Assert.Equal(2, inLibrary.Count);
                // Each imported entity must have a key above zero.
                Assert.All(inLibrary, file => Assert.True(file.PKFile > 0));
            }
        }

        /// <summary>
        /// With true, the existing name is overwritten and one file is left. With false, the item
        /// is skipped and no device copy is looked for, which the null suffix marks. With null,
        /// both files are kept and the device copy lands as name + "_01".
        /// </summary>
        [Theory]
        [InlineData(true, "", ItemResult.Succeeded, 1)]
        [InlineData(false, null, ItemResult.Skipped, 1)]
        [InlineData(null, "_01", ItemResult.Succeeded, 2)]
        public void AnswersANameClashInTheTargetFolderAsOverwriteSays(bool? overwrite, string landedSuffix, ItemResult expected, int filesInTarget)
        {
            using (var sandbox = new Sandbox())
            {
                // The sandbox root's name is unique per run, so the only clash is with the file
                // written below.
                var name = Path.GetFileName(sandbox.Root);
                var uri = sandbox.AddDeviceFile("DCIM/" + name + ".jpg", 60000);
                // This file has 10 bytes and the device file has 60000, so its length shows
                // whether it was overwritten.
                var taken = sandbox.AddLocalFile(name + ".jpg", 10);
                var item = DeviceOperationHelper.CreateOperatingItem(uri, sandbox.Device);
                var settings = new ImportTaskSettings { OperationType = OperationType.Import, Overwrite = overwrite, GenerateTargetFileNameAction = (device, kind, key) => sandbox.LocalFolder };

                DeviceTaskManager.Instance.StartCopyToLocal(new[] { item }, settings);
                Sandbox.WaitFor(OperationType.Import);

                Assert.Equal(expected, item.Result);
                Assert.Equal(overwrite == true ? 60000 : 10, new FileInfo(taken).Length);
                Assert.Equal(filesInTarget, Directory.GetFiles(sandbox.LocalFolder).Length);
                if (landedSuffix != null)
                {
                    Assert.Equal(File.ReadAllBytes(sandbox.DevicePath(uri)), File.ReadAllBytes(Path.Combine(sandbox.LocalFolder, name + landedSuffix + ".jpg")));
                }
            }
        }

        [Fact]
        public void OverwritesATakenNameFromTheTemporaryCopy()
        {
            using (var sandbox = new Sandbox())
            {
                // Same 60000-byte size and seed as the device file, so the temporary copy and the
                // device file hold identical bytes.
                var uri = sandbox.AddDeviceFile("DCIM/fromtemporary.jpg", 60000);
                var taken = sandbox.AddLocalFile("fromtemporary.jpg", 10);
                // A copy of the device file is placed in TemporaryDirectory under the target name
                // before the import starts.
                var temporary = Directory.CreateDirectory(Path.Combine(sandbox.Root, "temporary")).FullName;
                File.Copy(sandbox.DevicePath(uri), Path.Combine(temporary, "fromtemporary.jpg"));
                var item = DeviceOperationHelper.CreateOperatingItem(uri, sandbox.Device);
                var settings = new ImportTaskSettings { OperationType = OperationType.Import, Overwrite = true, TemporaryDirectory = temporary, GenerateTargetFileNameAction = (device, kind, key) => sandbox.LocalFolder };

                DeviceTaskManager.Instance.StartCopyToLocal(new[] { item }, settings);
                Sandbox.WaitFor(OperationType.Import);

                Assert.Equal(ItemResult.Succeeded, item.Result);
                // The 10-byte file at the taken name must end up with the device bytes.
                Assert.Equal(File.ReadAllBytes(sandbox.DevicePath(uri)), File.ReadAllBytes(taken));
            }
        }

        [Fact]
        public void DeletesTheSourcesAndAddsTheFilesToTheCollection()
        {
            using (var sandbox = new Sandbox())
            {
                var items = new[] { sandbox.AddDeviceFile("DCIM/collected.jpg", 61000), sandbox.AddDeviceFile("Music/collected.mp3", 62000) }
                    .Select(uri => DeviceOperationHelper.CreateOperatingItem(uri, sandbox.Device)).ToList();
                // The playlist is saved on the library's dispatcher first, so it has a PKPlaylist
                // to pass as AddToCollectionKey.
                var playlist = MediaLibraries.LocalLibrary.Invoke(library =>
                {
                    var created = new Playlist();
                    library.Entities.Playlist.AddObject(created);
                    library.Save(true);
                    return created;
                }, DispatcherPriority.Normal);
                var settings = new ImportTaskSettings { OperationType = OperationType.Import, DeleteSource = true, AddToCollectionKey = playlist.PKPlaylist, GenerateTargetFileNameAction = (device, kind, key) => sandbox.LocalFolder };
                ImportTaskEventArgs completed = null;
                EventHandler<ImportTaskEventArgs> imported = (sender, e) => completed = e;
                DeviceTaskManager.Instance.ImportCompleted += imported;
                try
                {
                    DeviceTaskManager.Instance.StartCopyToLocal(items, settings);
                    Sandbox.WaitFor(OperationType.Import);
                }
                finally
                {
                    DeviceTaskManager.Instance.ImportCompleted -= imported;
                }

                // With DeleteSource, no file may remain anywhere under the volume folder. Empty
                // folders are not checked.
                Assert.Empty(Directory.GetFiles(sandbox.VolumeFolder, "*", SearchOption.AllDirectories));
                // The same playlist instance must list the imported keys, in the order of
                // ImportedFiles.
                Assert.Equal(completed.ImportedFiles.Cast<MediaFile>().Select(file => file.PKFile), playlist.FileKeys);
                Assert.Equal(2, playlist.FileKeys.Count);
            }
        }
    }
}
