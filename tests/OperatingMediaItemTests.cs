/*
 * Tests how OperatingMediaItem sorts each ItemResult into success, skipped or failed, and which
 * file facts its FileId depends on.
 */
using System;
using System.IO;
using Elnolin.DeviceOperations;
using Nero.DeviceManagerLibrary;
using Xunit;
using MediaFile = Nero.Framework.MediaLibrary.File;

namespace Elnolin.DeviceOperations.Tests
{
    public class OperatingMediaItemTests
    {
        [Theory]
        [InlineData(ItemResult.Succeeded, true, false, false)]
        [InlineData(ItemResult.Overwritten, true, false, false)]
        [InlineData(ItemResult.Skipped, false, true, false)]
        [InlineData(ItemResult.Unspecified, false, false, true)]
        [InlineData(ItemResult.Canceled, false, false, true)]
        [InlineData(ItemResult.FileNotFound, false, false, true)]
        [InlineData(ItemResult.TranscodingFailed, false, false, true)]
        [InlineData(ItemResult.LowSystemPartitionSpace, false, false, true)]
        [InlineData(ItemResult.PathIsTooLong, false, false, true)]
        public void SortsEachResultAsSuccessSkippedOrFailed(ItemResult result, bool success, bool skipped, bool failed)
        {
            // The null is cast to MediaFile to select that constructor; only Result is set.
            var item = new OperatingMediaItem(new Uri("file:///x.mp3"), (MediaFile)null) { Result = result };

            // Succeeded and Overwritten count as success, Skipped alone as skipped, and every
            // other result as failed. Each row has exactly one flag true.
            Assert.Equal(new[] { success, skipped, failed }, new[] { item.IsSuccess, item.IsSkipped, item.IsFailed });
        }

        [Fact]
        public void FileIdFollowsNameSizeAndTimeButNotTheTimeOnAnIPhoneOverWifi()
        {
            using (var sandbox = new Sandbox())
            {
                var time = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);
                // Each call writes photo.jpg into a new folder, so every file has a different path
                // and only the size, time and device vary.
                Func<string, int, DateTime, DeviceItem, string> fileId = (folder, size, modified, device) =>
                {
                    var path = sandbox.AddLocalFile(folder + "/photo.jpg", size);
                    File.SetLastWriteTimeUtc(path, modified);
                    return DeviceOperationHelper.CreateOperatingItem(new Uri(path), device).FileId;
                };
                // A Wi-Fi device whose WebDAV side is marked as an iPhone, over the sandbox
                // volume.
                var iPhone = new WifiDeviceItem(new Uri("wifi://phone/"), 1L << 30, sandbox.VolumeFolder) { WebdavDevice = new WebdavDevice { IsIPhone = true } };

                var id = fileId("a", 500, time, sandbox.Device);
                Assert.Equal(id, fileId("b", 500, time, sandbox.Device));
                // A size of 501 instead of 500 bytes gives another id.
                Assert.NotEqual(id, fileId("c", 501, time, sandbox.Device));
                // A change of two seconds in the last write time also gives another id.
                Assert.NotEqual(id, fileId("d", 500, time.AddSeconds(2), sandbox.Device));
                // On the iPhone over Wi-Fi the same two-second change leaves the id equal.
                Assert.Equal(fileId("e", 500, time, iPhone), fileId("f", 500, time.AddSeconds(2), iPhone));
            }
        }
    }
}
