/*
 * Runs CopyMediaToDeviceTask end to end against sandboxed local and device folders and the device
 * media library. Test files are made on the device under Import, imported into a local folder,
 * then removed from the device, so copies start from local library entities. Copy queues the task
 * on the shared DeviceTaskManager and waits for the copy operation to finish. The tests then check
 * results, target paths, bytes, transaction events, overwrite questions, space and offline
 * handling, watch-folder paths and transcoding failures. The last two tests call TranscoderAdapter
 * and Transcoder directly while the engine cannot be created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Elnolin.DeviceOperations;
using Elnolin.IndexingManager;
using Elnolin.Sdk.ViewModels;
using MediaFile = Nero.Framework.MediaLibrary.File;
using Library = Nero.Framework.MediaLibrary.MediaLibrary;
using Nero.Framework.SmmContracts.MediaLibrary;
using Nero.MediaLibrary;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class CopyMediaToDeviceTaskTests
    {
        /// <summary>
        /// Used as the default parameters; AssertCopied shows that copies made with them match
        /// their sources byte for byte.
        /// </summary>
        private static readonly CopyMediaToDeviceParameters AsItIs = new CopyMusicToDeviceParameters(null, false);

        [Fact]
        public void CopiesLocalMusicAndVideoToTheDeviceAndItsLibrary()
        {
            using (var sandbox = new Sandbox())
            {
                var files = ImportLocal(sandbox, sandbox.LocalFolder, ("job-song1.mp3", 81000), ("job-song2.mp3", 82000), ("job-clip.mp4", 150000));
                var items = files.Select(Item).ToList();
                var reasons = new List<(TransactionChangedReason, int, int)>();
                var progress = new List<int>();
                // This transaction object comes from the singleton manager, so the handlers are
                // removed in finally to keep them out of later tests.
                var transaction = DeviceTaskManager.Instance.Transactions[OperationType.Copy];
                EventHandler<TransactionEventArgs> changed = (sender, e) => reasons.Add((e.Reason, e.TotalCount, e.SuccessCount));
                EventHandler<TransactionProgressEventArgs> progressed = (sender, e) => progress.Add(e.TotalProgress);
                transaction.TransactionChanged += changed;
                transaction.ProgressChanged += progressed;
                try
                {
                    // Two separate runs, songs as they are and then the clip at its original
                    // resolution, each counted from zero in the events below.
                    Copy(sandbox, items.Take(2), AsItIs);
                    Copy(sandbox, items.Skip(2), new CopyVideoToDeviceParameters(false, TranscodeResolution.Origin));
                }
                finally
                {
                    transaction.TransactionChanged -= changed;
                    transaction.ProgressChanged -= progressed;
                }

                var volume = sandbox.Device.CurrentVolumeInfo.Uri;
                var expected = new[] { "Music/job-song1.mp3", "Music/job-song2.mp3", "Video/job-clip.mp4" }.Select(path => new Uri(volume, path)).ToList();
                Assert.All(items, item => Assert.Equal(ItemResult.Succeeded, item.Result));
                Assert.Equal(expected, items.Select(item => item.ResultFile));
                AssertCopied(sandbox, items);
                var started = TransactionChangedReason.Started;
                var finished = TransactionChangedReason.Finished;
                // Tuples are (reason, total, successes). The two-item run reports TaskChanged
                // after its first item, but the one-item run goes straight from Started to
                // Finished.
                Assert.Equal(new[] { (started, 2, 0), (TransactionChangedReason.TaskChanged, 2, 1), (finished, 2, 2), (started, 1, 0), (finished, 1, 1) }, reasons);
                // Only the peak is checked: some report must reach 100.
                Assert.Equal(100, progress.Max());

                // The device library knows the files under their drive and folder; the local files' import hash matches them.
                var onDevice = MediaLibraries.DeviceLibrary.Invoke(library => library.Entities.File.Where(file => file.Uri.AbsoluteUri.StartsWith(volume.AbsoluteUri)).ToList(), DispatcherPriority.Normal);
                Assert.Equal(expected, onDevice.Select(file => file.Uri));
                // Pairs device entities with local files by position. Hashing a device entity's
                // name, size and modification time must give the hash the local file stored at
                // import.
                Assert.Equal(onDevice.Select(file => Library.GenerateFileHashValueForImport(file.FileName, file.FileSize, file.FileModificationTime)), files.Select(file => file.HashValueAtImport));
            }
        }

        /// <summary>
        /// A One answer is asked for each conflicting file, so two questions; an All answer covers
        /// the rest of the run, so one question.
        /// </summary>
        [Theory]
        [InlineData(OverwriteType.SkipOne, ItemResult.Skipped, 2)]
        [InlineData(OverwriteType.SkipAll, ItemResult.Skipped, 1)]
        [InlineData(OverwriteType.OverwriteOne, ItemResult.Overwritten, 2)]
        [InlineData(OverwriteType.OverwriteAll, ItemResult.Overwritten, 1)]
        public void AsksBeforeReplacingFilesAlreadyOnTheDevice(OverwriteType answer, ItemResult expected, int questions)
        {
            using (var sandbox = new Sandbox())
            {
                // One file was copied before (the device library knows it), the other was put on the device otherwise.
                var names = new[] { "copied-" + answer + ".mp3", "present-" + answer + ".mp3" };
                // Putting the answer into the names gives each theory case its own files.
                var files = ImportLocal(sandbox, sandbox.LocalFolder, (names[0], 61000), (names[1], 62000));
                Copy(sandbox, new[] { Item(files[0]) });
                // Written straight to the device at 1000 bytes, so whether it was replaced can be
                // read from its size.
                var present = sandbox.AddDeviceFile("Music/" + names[1], 1000);
                var items = files.Select(Item).ToList();
                var asked = new List<string>();
                var transaction = DeviceTaskManager.Instance.Transactions[OperationType.Copy];
                // The shared transaction's handler is saved here and restored in finally.
                var before = transaction.AskForOverwrite;
                transaction.AskForOverwrite = (name, remaining) =>
                {
                    asked.Add(name);
                    return answer;
                };
                try
                {
                    Copy(sandbox, items);
                }
                finally
                {
                    transaction.AskForOverwrite = before;
                }

                Assert.Equal(names.Take(questions), asked);
                Assert.All(items, item => Assert.Equal(expected, item.Result));
                if (expected == ItemResult.Skipped)
                {
                    // new Uri(present, names[0]) resolves the first name next to present, in the
                    // same Music folder on the device.
                    Assert.Equal(new[] { new Uri(present, names[0]), present }, items.Select(item => item.SkippedFile));
                    // Still the 1000-byte placeholder, not the 62000-byte source.
                    Assert.Equal(1000, new FileInfo(sandbox.DevicePath(present)).Length);
                }
                else
                {
                    AssertCopied(sandbox, items);
                }
            }
        }

        [Fact]
        public void SkipsSourcesThatAreGoneAndFilesThatDoNotFitAboveTheRetainSpace()
        {
            // Leaves 50000 bytes above the retain space: big.mp3 at 60000 does not fit, small.mp3
            // at 30000 does.
            using (var sandbox = new Sandbox(CopyToDeviceTask.RetainSpace + 50000))
            {
                var items = ImportLocal(sandbox, sandbox.LocalFolder, ("gone.mp3", 40000), ("big.mp3", 60000), ("small.mp3", 30000)).Select(Item).ToList();
                // The library entity stays but its file is gone, which must give
                // SourceFileOffline.
                File.Delete(items[0].Uri.LocalPath);
                Copy(sandbox, items);

                // Neither failure stops the run; small.mp3 comes after both and is still copied.
                Assert.Equal(new[] { ItemResult.SourceFileOffline, ItemResult.NotEnoughDeviceSpace, ItemResult.Succeeded }, items.Select(item => item.Result).ToArray());
                Assert.Equal(new[] { "small.mp3" }, Directory.GetFiles(Path.Combine(sandbox.VolumeFolder, "Music")).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void KeepsTheFolderStructureBelowAWatchFolder()
        {
            using (var sandbox = new Sandbox())
            {
                var watch = Path.Combine(sandbox.LocalFolder, "watch");
                var files = ImportLocal(sandbox, Path.Combine(watch, "Album", "CD1"), ("kept-track.mp3", 45000));
                files.AddRange(ImportLocal(sandbox, Path.Combine(sandbox.LocalFolder, "loose"), ("kept-loose.mp3", 46000)));
                // One watch folder holds none of the files; the other ends in a separator. The
                // track keeps watch/Album/CD1 under Music, including the watch folder's own name,
                // while the loose file lands directly in Music.
                var watchFolders = new IndexedFolderCollectionViewModel
                {
                    new IndexedFolderViewModel(new IndexedFolder { FolderPath = Path.Combine(sandbox.LocalFolder, "elsewhere") }),
                    new IndexedFolderViewModel(new IndexedFolder { FolderPath = watch + Path.DirectorySeparatorChar })
                };
                var items = files.Select(Item).ToList();
                Copy(sandbox, items, AsItIs, watchFolders);

                var volume = sandbox.Device.CurrentVolumeInfo.Uri;
                Assert.Equal(new[] { new Uri(volume, "Music/watch/Album/CD1/kept-track.mp3"), new Uri(volume, "Music/kept-loose.mp3") }, items.Select(item => item.ResultFile));
                AssertCopied(sandbox, items);
            }
        }

        [Theory]
        [InlineData(true, true, ".avi", ItemResult.TranscodingFailed, TranscodingResult.FormatIsNotSupport)]
        [InlineData(true, false, ".avi", ItemResult.TranscodingFailed, TranscodingResult.FormatIsNotSupport)]
        [InlineData(false, true, ".wav", ItemResult.Failed, TranscodingResult.Unspecified)]
        public void WritesNothingWhenTranscodingCannotRun(bool video, bool highQuality, string extension, ItemResult expected, TranscodingResult reason)
        {
            // Video transcoding asks the licence, which refuses; music to MP3 needs the transcoder engine, which is not installed.
            using (var sandbox = new Sandbox())
            {
                var name = $"trans-{video}{highQuality}-";
                var items = ImportLocal(sandbox, sandbox.LocalFolder, (name + 1 + extension, 51000), (name + 2 + extension, 52000)).Select(Item).ToList();
                Copy(sandbox, items, video ? new CopyVideoToDeviceParameters(highQuality, TranscodeResolution.HighResolution) : (CopyMediaToDeviceParameters)new CopyMusicToDeviceParameters(highQuality, false));

                // Video fails as TranscodingFailed with FormatIsNotSupport whatever the quality
                // flag; music fails as Failed with an Unspecified transcoding result.
                Assert.All(items, item => Assert.Equal((expected, reason), (item.Result, item.TranscodingResult)));
                // ImportLocal already removed the Import folder, so any entry here, even an empty
                // Music or Video folder, would come from the copy.
                Assert.Empty(Directory.GetFileSystemEntries(sandbox.VolumeFolder));
            }
        }

        [Fact]
        public void TranscoderAdapterWithoutATranscoderDoesNothingAndAnswersItsDefaults()
        {
            // The engine is not installed, so Create leaves no transcoder.
            var adapter = new TranscoderAdapter { MediaKind = MediaKind.Video };
            // With no transcoder created, the four calls below must not throw.
            adapter.Create(0, false);
            Assert.Null(Record.Exception(() =>
            {
                adapter.TargetConfiguration(Path.GetTempPath());
                adapter.SetProfilePath();
                adapter.ProfileConfiguration(null);
                adapter.SetNormalizeFactor(0.5);
            }));
            // The adapter's answers without a transcoder: an empty file name and a factor of 0.
            Assert.Equal(string.Empty, adapter.OutputFileName);
            Assert.Equal(0, adapter.NormalizeFactor);
        }

        [Fact]
        public void FindsTheProfileFileEachTimeAndFailsTheItemWhenTheEngineCannotBeCreated()
        {
            // A minimal file at the SMC path under the application base directory; finally deletes
            // it again.
            var profiles = AppDomain.CurrentDomain.BaseDirectory + "SMC\\NeroDigitalProfiles.xml";
            File.WriteAllText(profiles, "<Profiles />");
            try
            {
                var adapter = new TranscoderAdapter();
                // Asked twice, and both calls must report the file.
                Assert.True(adapter.IsNeroDigitalProfileExisting("mtp://device/"));
                Assert.True(adapter.IsNeroDigitalProfileExisting("mtp://device/"));

                using (var sandbox = new Sandbox())
                {
                    var item = DeviceOperationHelper.CreateOperatingItem(new Uri(sandbox.AddLocalFile("normalize.wav", 1000)), null);
                    using (var transcoder = new Transcoder(item, sandbox.Device, sandbox.Device.CurrentVolumeInfo.Uri, null, new TranscoderInfo(".mp3", "MP3", null), false, true))
                    {
                        transcoder.Start(true);
                        // The wait runs on a background thread joined with a 30-second limit, so a
                        // wait that never returns fails the test instead of hanging it.
                        var waiter = new System.Threading.Thread(transcoder.WaitTranscodingFinished) { IsBackground = true };
                        waiter.Start();
                        Assert.True(waiter.Join(TimeSpan.FromSeconds(30)), "the transcoder was waited for forever");
                        // The engine cannot be created, so the item ends as TranscodingFailed.
                        Assert.Equal(ItemResult.TranscodingFailed, item.Result);
                    }
                }
            }
            finally
            {
                File.Delete(profiles);
            }
        }

        /// <summary>
        /// Imports files of the given names and sizes from the sandbox's device into a local folder, as the program fills
        /// its local library, takes them off the device again and returns their local library entities.
        /// </summary>
        private static List<MediaFile> ImportLocal(Sandbox sandbox, string folder, params (string Name, int Size)[] files)
        {
            // Putting all device files under Import lets one recursive delete remove them without
            // touching the rest of the volume.
            var entities = sandbox.ImportToLocalLibrary(folder, files.Select(file => sandbox.AddDeviceFile("Import/" + file.Name, file.Size)).ToList());
            Directory.Delete(Path.Combine(sandbox.VolumeFolder, "Import"), true);
            return entities;
        }

        private static IOperatingMediaItem Item(MediaFile file)
        {
            return DeviceOperationHelper.CreateOperatingItem(file.Uri, null, file);
        }

        private static void Copy(Sandbox sandbox, IEnumerable<IOperatingMediaItem> items, CopyMediaToDeviceParameters parameters = null, IndexedFolderCollectionViewModel watchFolders = null)
        {
            // Parameters default to AsItIs, and the watch-folder flag is true exactly when a
            // collection is passed.
            var task = new CopyMediaToDeviceTask(items, sandbox.Device, false, parameters ?? AsItIs, watchFolders != null, watchFolders);
            DeviceTaskManager.Instance.CheckAndAddTask(task, items);
            // Blocks until the copy operation is done, so item results are set when this returns.
            Sandbox.WaitFor(OperationType.Copy);
        }

        private static void AssertCopied(Sandbox sandbox, IEnumerable<IOperatingMediaItem> items)
        {
            Assert.All(items, item => Assert.Equal(File.ReadAllBytes(item.Uri.LocalPath), File.ReadAllBytes(sandbox.DevicePath(item.ResultFile))));
        }
    }
}
