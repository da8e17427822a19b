/*
 * Calls DeviceOperationHelper directly, without the task queue. The tests cover when a transcoder
 * is needed, how engine error codes map to TranscodingResult, what Copy returns for a present and
 * a missing source, and how FileExists treats local paths and device URIs. Profile is a stub whose
 * members all return null, since NeedTranscoder only looks at whether a profile is present.
 */
using System;
using System.IO;
using Elnolin.DeviceOperations;
using Nero.Framework.SmmContracts.MediaLibrary;
using NMTTranscoderLib;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class DeviceOperationHelperTests
    {
        /// <summary>
        /// A profile only to be present: NeedTranscoder looks at no more than that.
        /// </summary>
        private sealed class Profile : INMTranscoderProfileGeneric
        {
            public INMProfilePropertyContainer PropertyContainer => null;

            public INMProfilePropertyContainer get_VideoPropertyContainer(int index) => null;

            public INMProfilePropertyContainer get_AudioPropertyContainer(int index) => null;
        }

        [Fact]
        public void NeedsATranscoderOnlyForAProfileThatChangesTheFormat()
        {
            var song = new OperatingMediaItem(new Uri("file:///music/song.mp3"), MediaKind.Music);

            // No profile means no transcoder. With a profile, the same extension in another case
            // (.MP3 against .mp3) still needs none, while .wma to .mp3 does. The item's URI ends
            // in .mp3 each time, so SourceFileExtension decides.
            Assert.False(DeviceOperationHelper.NeedTranscoder(song, new TranscoderInfo(".mp3", "MP3", null) { SourceFileExtension = ".mp3" }));
            Assert.False(DeviceOperationHelper.NeedTranscoder(song, new TranscoderInfo(".MP3", "MP3", new Profile()) { SourceFileExtension = ".mp3" }));
            Assert.True(DeviceOperationHelper.NeedTranscoder(song, new TranscoderInfo(".mp3", "MP3", new Profile()) { SourceFileExtension = ".wma" }));
        }

        [Theory]
        [InlineData(NMT_ErrorCode.NMT_ERROR_SRC_FILEHANDLE, TranscodingResult.FileIsUnavailable)]
        [InlineData(NMT_ErrorCode.NMT_ERROR_GET_PROFILE, TranscodingResult.FormatIsNotSupport)]
        [InlineData(NMT_ErrorCode.NMT_ERROR_DEST_FILE_NOT_FOUND, TranscodingResult.Unspecified)]
        public void TellsWhyTranscodingFailed(NMT_ErrorCode errorCode, TranscodingResult expected)
        {
            // Codes other than the mapped ones fall back to Unspecified, as the third row shows.
            Assert.Equal(expected, DeviceOperationHelper.GetTranscoderDetails(errorCode));
        }

        [Fact]
        public void CopyGivesTheLandingPlaceOrTheDeviceErrorAsTheResult()
        {
            using (var sandbox = new Sandbox())
            {
                var source = new Uri(sandbox.AddLocalFile("song.mp3", 3000));
                var target = new Uri(sandbox.Device.CurrentVolumeInfo.Uri, "Music/song.mp3");

                var copied = DeviceOperationHelper.Copy(sandbox.Device, source, target, null, 0, null);
                // The missing source is copied to the same target after the first copy, and the
                // byte check below shows the failed copy left that file as it was.
                var missing = DeviceOperationHelper.Copy(sandbox.Device, new Uri(Path.Combine(sandbox.LocalFolder, "none.mp3")), target, null, 0, null);

                Assert.Equal(ItemResult.Succeeded, copied.Result);
                // ResultFile is the URI where the file landed, here the target itself.
                Assert.Equal(target, copied.ResultFile);
                Assert.Equal(File.ReadAllBytes(source.LocalPath), File.ReadAllBytes(sandbox.DevicePath(target)));
                Assert.Equal(ItemResult.FileNotFound, missing.Result);
            }
        }

        [Fact]
        public void FileExistsLooksOnDiskOrOnTheConnectedDevice()
        {
            using (var sandbox = new Sandbox())
            {
                var local = sandbox.AddLocalFile("here.jpg", 10);
                var onDevice = sandbox.AddDeviceFile("DCIM/there.jpg", 10);

                Assert.True(DeviceOperationHelper.FileExists(new Uri(local)));
                Assert.False(DeviceOperationHelper.FileExists(new Uri(local + ".gone")));
                Assert.True(DeviceOperationHelper.FileExists(onDevice));
                Assert.False(DeviceOperationHelper.FileExists(new Uri(onDevice, "gone.jpg")));
                // An unknown device host gives false rather than an exception.
                Assert.False(DeviceOperationHelper.FileExists(new Uri("mtp://no-such-device/Internal/there.jpg")));
            }
        }
    }
}
