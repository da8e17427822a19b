/*
 * Tests the import scan that DeviceTaskManager runs against a sandbox device. DeviceWithMedia
 * builds the device files and imports one of them into the local library first. Scan queues an
 * ImportScanTask, keeps the result its settings callback hands over, and waits until no scan task
 * is queued. AssertItems then compares the name, extension and media kind of each found item,
 * sorted, with a space-separated list. All tests share the singleton task manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elnolin.DeviceOperations;
using Nero.Framework.SmmContracts.MediaLibrary;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class ImportScanTaskTests
    {
        // The files of DeviceWithMedia that a scan may leave, with their media kinds.
        private static readonly Dictionary<string, MediaKind> Kinds = new Dictionary<string, MediaKind>
        {
            { "photo.jpg", MediaKind.Picture },
            { "clip.mp4", MediaKind.Video },
            { "small.jpg", MediaKind.Picture },
            { "song.mp3", MediaKind.Audio },
            { "cover.jpg", MediaKind.Picture }
        };

        [Fact]
        public void ScansTheDeviceForMediaNotYetInTheLocalLibrary()
        {
            // Disposing the sandbox deletes its whole root folder, including the imported copy
            // under target.
            using (var sandbox = DeviceWithMedia())
            {
                var statuses = new List<TransactionStatus>();
                var transaction = DeviceTaskManager.Instance.Transactions[OperationType.ImportScan];
                // Collects every status the shared ImportScan transaction reports while this scan
                // runs.
                EventHandler<TransactionEventArgs> changed = (sender, e) => statuses.Add(e.Status);
                transaction.TransactionChanged += changed;
                FileImportScanEventArgs scanned;
                try
                {
                    scanned = Scan(sandbox, false, false, false);
                }
                finally
                {
                    // Unsubscribing in finally keeps the singleton transaction from adding to this
                    // list after the test, even if the scan throws.
                    transaction.TransactionChanged -= changed;
                }

                Assert.Equal(ScanResult.Succeeded, scanned.ScanResult);
                // With every switch off, the scan leaves out .trashed/hidden.jpg, notes.txt,
                // Android's ring.mp3, Music/cover.jpg and the file imported in DeviceWithMedia.
                AssertItems(scanned, "clip.mp4 photo.jpg small.jpg song.mp3");
                // The statuses must come in exactly this order; any extra or repeated change fails
                // the test.
                Assert.Equal(new[] { TransactionStatus.Waiting, TransactionStatus.Running, TransactionStatus.Idle }, statuses.ToArray());
            }
        }

        /// <summary>
        /// Each row turns on exactly one switch, so the expected list shows what that switch alone
        /// changes.
        /// </summary>
        [Theory]
        // Camera folders only: DCIM, not Music.
        [InlineData(true, false, false, "clip.mp4 photo.jpg small.jpg")]
        // Small files ignored: small.jpg goes, photo.jpg (exactly 50 KB) stays.
        [InlineData(false, true, false, "clip.mp4 photo.jpg song.mp3")]
        // System folder ignored: the whole volume (so Music/cover.jpg too) but Android/.
        [InlineData(false, false, true, "clip.mp4 cover.jpg photo.jpg small.jpg song.mp3")]
        public void EachSwitchLeavesItsItems(bool cameraFoldersOnly, bool ignoreSmallFiles, bool ignoreSystemFolder, string expected)
        {
            using (var sandbox = DeviceWithMedia())
            {
                var scanned = Scan(sandbox, cameraFoldersOnly, ignoreSmallFiles, ignoreSystemFolder);

                Assert.Equal(ScanResult.Succeeded, scanned.ScanResult);
                AssertItems(scanned, expected);
            }
        }

        [Fact]
        public void AnEmptyDeviceScanFails()
        {
            // A plain sandbox holds no files, so the scan finds nothing and reports Failed with an
            // empty list.
            using (var sandbox = new Sandbox())
            {
                var scanned = Scan(sandbox, false, false, false);

                Assert.Equal(ScanResult.Failed, scanned.ScanResult);
                Assert.Empty(scanned.MediaItems);
            }
        }

        /// <summary>
        /// A device with new media, a hidden, an unsupported, a system-folder and an already imported file.
        /// </summary>
        private static Sandbox DeviceWithMedia()
        {
            var sandbox = new Sandbox();
            sandbox.AddDeviceFile("DCIM/Camera/photo.jpg", 51200);
            sandbox.AddDeviceFile("DCIM/Camera/clip.mp4", 80000);
            sandbox.AddDeviceFile("DCIM/Camera/small.jpg", 20000);
            sandbox.AddDeviceFile("DCIM/.trashed/hidden.jpg", 60000);
            sandbox.AddDeviceFile("DCIM/notes.txt", 60000);
            sandbox.AddDeviceFile("Music/song.mp3", 70000);
            sandbox.AddDeviceFile("Music/cover.jpg", 60000);
            sandbox.AddDeviceFile("Android/media/ring.mp3", 60000);
            // A name of its own: the import skips a file whose name and size the library already holds.
            var imported = sandbox.AddDeviceFile("DCIM/Camera/" + Path.GetFileName(sandbox.Root) + ".jpg", 65000);

            // After this import the library already holds this name and size, so the scan must
            // leave the file out.
            sandbox.ImportToLocalLibrary(Path.Combine(sandbox.Root, "target"), new[] { imported });
            return sandbox;
        }

        private static FileImportScanEventArgs Scan(Sandbox sandbox, bool cameraFoldersOnly, bool ignoreSmallFiles, bool ignoreSystemFolder)
        {
            FileImportScanEventArgs scanned = null;
            // The callback is the only way the result comes back, so scanned stays null until the
            // task calls it.
            var settings = new ImportScanSettings(sandbox.Device, e => scanned = e, cameraFoldersOnly, ignoreSmallFiles, ignoreSystemFolder);
            // The task is queued with an empty item array; the scan reads its settings' device.
            DeviceTaskManager.Instance.CheckAndAddTask(new ImportScanTask(settings), new IOperatingMediaItem[0]);
            // WaitFor spins for up to 30 seconds until the manager holds no ImportScan task, and
            // then the callback must have run.
            Sandbox.WaitFor(OperationType.ImportScan);
            Assert.NotNull(scanned);
            return scanned;
        }

        private static void AssertItems(FileImportScanEventArgs scanned, string expected)
        {
            var names = expected.Split(' ');
            // Only the actual items are sorted, by ordinal order, so each expected string must
            // already be written in that order, for example "clip.mp4 photo.jpg small.jpg
            // song.mp3". Every expected name must be a key of Kinds.
            Assert.Equal(names.Select(name => (name, Kinds[name])), scanned.MediaItems.Select(item => (item.FileName + item.Extension, item.MediaKind)).OrderBy(item => item.Item1, StringComparer.Ordinal));
        }
    }
}
