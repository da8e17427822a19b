/*
 * Checks copying local media to an Apple device through the shared DeviceTaskManager queue, and
 * which files GetTranscoderInfo sends to the transcoder engine. Copy makes the sandbox device an
 * iPad and builds one operating item per file, aimed at the sandbox's iTunes folder. It then runs
 * a caller step, queues a CopyToAppleDeviceTask and waits on the Copy operation before handing the
 * items back. Its export callback records the file names of the items it is given and the playlist
 * name, so the tests can check results, copied bytes and exports. The theory watches Trace output
 * through TraceRecorder to see which engine call was made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Elnolin.DeviceOperations;
using Elnolin.Sdk.ViewModels;
using Xunit;
using AppleDeviceType = Nero.DeviceManagerLibrary.DeviceType;

namespace Elnolin.DeviceOperations.Tests
{
    public class CopyToAppleDeviceTaskTests
    {
        [Fact]
        public void CopiesIntoTheTargetFolderAndHandsTheSucceededItemsToITunes()
        {
            using (var sandbox = new Sandbox())
            {
                // Sizes 1000 to 1004 give every file a different length, so a byte comparison
                // cannot match the wrong copy.
                var files = new[] { "apple song.mp3", "apple voice.wav", "apple clip.mp4", "apple gone.mp3", "apple tune.flac" }.Select((name, index) => sandbox.AddLocalFile(name, 1000 + index)).ToList();
                var exports = new List<Tuple<string[], string>>();
                // The fourth file is deleted after its item is built but before the task is
                // queued, so its item has no source and must come back as FileNotFound.
                var items = Copy(sandbox, files, VideoTranscoding.Origin, exports, () => File.Delete(files[3]));

                // The .flac file still succeeds: with no transcoder engine installed,
                // GetTranscoderInfo yields no profile, so the file is copied as it is, as the byte
                // check below confirms.
                Assert.Equal(new[] { ItemResult.Succeeded, ItemResult.Succeeded, ItemResult.Succeeded, ItemResult.FileNotFound, ItemResult.Succeeded }, items.Select(item => item.Result).ToArray());
                foreach (var index in new[] { 0, 1, 2, 4 })
                {
                    Assert.Equal(File.ReadAllBytes(files[index]), File.ReadAllBytes(Path.Combine(TargetFolder(sandbox), Path.GetFileName(files[index]))));
                }

                // Export runs once with only the succeeded items, in their original order and
                // named without extension, together with the playlist name given to the task.
                var export = Assert.Single(exports);
                Assert.Equal(new[] { "apple song", "apple voice", "apple clip", "apple tune" }, export.Item1);
                Assert.Equal("Road trip", export.Item2);
            }
        }

        [Fact]
        public void TranscodingRefusedByTheLicenceFailsEveryItemAndExportsNothing()
        {
            using (var sandbox = new Sandbox())
            {
                var files = new[] { "refused song.mp3", "refused clip.mp4" }.Select(name => sandbox.AddLocalFile(name, 800)).ToList();
                var exports = new List<Tuple<string[], string>>();
                var items = Copy(sandbox, files, VideoTranscoding.HighResolution, exports, () => { });

                // The MP3 fails too, though GetTranscoderInfo would not send it to the engine:
                // with HighResolution, every item ends as TranscodingFailed with
                // FormatIsNotSupport.
                Assert.All(items, item => Assert.Equal(ItemResult.TranscodingFailed, item.Result));
                Assert.All(items, item => Assert.Equal(TranscodingResult.FormatIsNotSupport, item.TranscodingResult));
                Assert.Empty(Directory.GetFiles(TargetFolder(sandbox)));
                // With no succeeded item, the export callback is never called.
                Assert.Empty(exports);
            }
        }

        /// <summary>
        /// GetTranscoderInfo hands the transcoder engine (not installed here, so no profile) only what an
        /// Apple device cannot play: audio other than AIFF, MP3 and WAV, and video unless Origin is chosen.
        /// </summary>
        [Theory]
        [InlineData("a.MP3", VideoTranscoding.HighResolution, null)]
        [InlineData("a.mp4", VideoTranscoding.Origin, null)]
        [InlineData("a.mp4", VideoTranscoding.StandardResolution, "GetVideoTranscoderInfo")]
        [InlineData("a.flac", VideoTranscoding.Origin, "GetAudioTranscoderInfo")]
        public void GetTranscoderInfoAsksTheEngineOnlyForWhatAppleCannotPlay(string name, VideoTranscoding videoTranscoding, string engineCall)
        {
            var item = DeviceOperationHelper.CreateOperatingItem(new GenericMediaItem(new Uri(Path.Combine(Path.GetTempPath(), name))), null, null, null);
            var traced = new TraceRecorder();
            // Trace.Listeners is process-wide, so the recorder is removed in finally to stop it
            // collecting output after this test.
            Trace.Listeners.Add(traced);
            try
            {
                Assert.Null(new CopyToAppleDeviceParameters(videoTranscoding).GetTranscoderInfo(item, true));
            }
            finally
            {
                Trace.Listeners.Remove(traced);
            }

            if (engineCall == null)
            {
                // Checking for the part that both engine call names share proves that neither call
                // was made.
                Assert.DoesNotContain("TranscoderInfo", traced.ToString());
            }
            else
            {
                Assert.Contains(engineCall, traced.ToString());
            }
        }

        private static string TargetFolder(Sandbox sandbox)
        {
            // CreateDirectory returns the folder if it already exists, so Copy and the assertions
            // can both call this and get the same absolute path.
            return Directory.CreateDirectory(Path.Combine(sandbox.Root, "iTunes")).FullName;
        }

        /// <summary>
        /// Copies the local files through DeviceTaskManager to the sandbox device made an iPad, as the program does.
        /// </summary>
        private static List<IOperatingMediaItem> Copy(Sandbox sandbox, IEnumerable<string> files, VideoTranscoding videoTranscoding, List<Tuple<string[], string>> exports, Action beforeCopy)
        {
            sandbox.Device.DeviceType = AppleDeviceType.Ipad;
            // The trailing slash makes the Uri a folder, so file names resolved against it land
            // inside iTunes instead of replacing its last segment.
            var target = new Uri(TargetFolder(sandbox) + "/");
            var items = files.Select(file => DeviceOperationHelper.CreateOperatingItem(new GenericMediaItem(new Uri(file)), sandbox.Device, null, target)).ToList();
            Func<IEnumerable<IOperatingMediaItem>, string, bool> export = (succeeded, playlist) =>
            {
                exports.Add(Tuple.Create(succeeded.Select(item => item.FileName).ToArray(), playlist));
                return true;
            };
            beforeCopy();
            var task = new CopyToAppleDeviceTask(items, sandbox.Device, "Road trip", false, new CopyToAppleDeviceParameters(videoTranscoding), export);
            DeviceTaskManager.Instance.CheckAndAddTask(task, items);
            Sandbox.WaitFor(OperationType.Copy);
            return items;
        }

        /// <summary>
        /// Collects everything written to Trace into one string; WriteLine goes through Write, so
        /// the lock in Write and ToString covers both.
        /// </summary>
        private sealed class TraceRecorder : TraceListener
        {
            private readonly StringBuilder text = new StringBuilder();

            public override void Write(string message)
            {
                lock (this.text)
                {
                    this.text.Append(message);
                }
            }

            public override void WriteLine(string message)
            {
                this.Write(message + Environment.NewLine);
            }

            public override string ToString()
            {
                lock (this.text)
                {
                    return this.text.ToString();
                }
            }
        }
    }
}
