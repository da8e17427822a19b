/*
 * Tests the picture copy to a device and the image helpers it relies on. The first test imports
 * three real pictures and a text file with a .bmp name from a source sandbox. It then copies the
 * same entities to two device sandboxes, with JPG conversion on and off. Each copy is queued on
 * DeviceTaskManager and waited for, so the assertions read finished items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Elnolin.DeviceOperations;
using ImageProcessLib;
using Nero.DeviceManagerLibrary;
using Xunit;
using MediaFile = Nero.Framework.MediaLibrary.File;

namespace Elnolin.DeviceOperations.Tests
{
    public class CopyImageToDeviceTaskTests
    {
        [Fact]
        public void ConvertsPicturesToJpgOnTheDeviceAndCopiesThemUnchangedWithoutAFormat()
        {
            using (var source = new Sandbox())
            using (var jpgDevice = new Sandbox())
            using (var plainDevice = new Sandbox())
            {
                // The keys are the pictures' file names. The assertions find an item's expected
                // size by joining FileName and Extension, so "convert shot" plus ".bmp" must still
                // give 40 x 30 after the result has become a .jpg.
                var sizes = new Dictionary<string, Size> { { "convert shot.bmp", new Size(40, 30) }, { "convert logo.png", new Size(25, 50) }, { "convert photo.jpg", new Size(60, 20) } };
                var formats = new[] { ImageFormat.Bmp, ImageFormat.Png, ImageFormat.Jpeg };
                // Pairs the n-th dictionary entry with formats[n], so this relies on the
                // dictionary listing its entries in the order they were added.
                var uris = sizes.Select((picture, index) => SavePicture(source, picture.Key, picture.Value, formats[index])).ToList();
                // A picture extension with text content: with conversion on, it must fail as the
                // fourth result, while the plain copy still succeeds with it byte for byte.
                var text = source.AddDeviceFile("DCIM/convert notes.bmp", 500);
                File.WriteAllText(source.DevicePath(text), "not a picture");
                uris.Add(text);
                var files = source.ImportToLocalLibrary(source.LocalFolder, uris);
                var tempFolders = TempFolders();

                var converted = Copy(jpgDevice.Device, files, true);
                var plain = Copy(plainDevice.Device, files, false);

                // The BMP and PNG get converted, the file that is already JPEG is copied, and the
                // fake BMP cannot be decoded.
                Assert.Equal(new[] { ItemResult.Succeeded, ItemResult.Succeeded, ItemResult.Succeeded, ItemResult.Failed }, converted.Select(item => item.Result).ToArray());
                foreach (var item in converted.Take(2))
                {
                    Assert.EndsWith(".jpg", item.ResultFile.AbsolutePath);
                    using (var image = Image.FromFile(jpgDevice.DevicePath(item.ResultFile)))
                    {
                        Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                        Assert.Equal(sizes[item.FileName + item.Extension], image.Size);
                    }
                }

                // A source that is already JPEG lands unchanged, byte for byte, rather than
                // re-encoded.
                Assert.Equal(File.ReadAllBytes(files[2].Uri.LocalPath), File.ReadAllBytes(jpgDevice.DevicePath(converted[2].ResultFile)));
                Assert.All(plain, item => Assert.Equal(ItemResult.Succeeded, item.Result));
                Assert.All(plain, item => Assert.Equal(File.ReadAllBytes(item.Uri.LocalPath), File.ReadAllBytes(plainDevice.DevicePath(item.ResultFile))));
                // Only numerically named temp folders count (see TempFolders), and none may be new
                // after both copies.
                Assert.Empty(TempFolders().Except(tempFolders));
            }
        }

        [Fact]
        public void GetImageFormatMapsTheExtensionIgnoringCaseAndFallsBackToJpg()
        {
            Assert.Equal(ImageProcess_ImageFormat.JPG, ImageProcessHelper.GetImageFormat(".JPG"));
            Assert.Equal(ImageProcess_ImageFormat.BMP, ImageProcessHelper.GetImageFormat(".Bmp"));
            Assert.Equal(ImageProcess_ImageFormat.PNG, ImageProcessHelper.GetImageFormat(".png"));
            Assert.Equal(ImageProcess_ImageFormat.JPG, ImageProcessHelper.GetImageFormat(".gif"));
            Assert.Throws<ArgumentNullException>(() => ImageProcessHelper.GetImageFormat(string.Empty));
        }

        /// <summary>
        /// Worked case: 400 x 300 into 200 x 200 scales by the smaller of 200/400 and 200/300,
        /// which is 0.5, giving 200 x 150. A source already inside the target, such as 100 x 50 in
        /// 200 x 100, is returned unenlarged.
        /// </summary>
        [Theory]
        [InlineData(100, 50, 200, 100, 100, 50)] // fits: kept
        [InlineData(400, 300, 200, 200, 200, 150)] // both larger, wider: width fills
        [InlineData(300, 400, 200, 200, 150, 200)] // both larger, taller: height fills
        [InlineData(100, 400, 200, 200, 50, 200)] // only taller
        [InlineData(400, 100, 200, 200, 200, 50)] // only wider
        [InlineData(200, 400, 200, 200, 100, 200)] // taller, as wide as the target
        public void GetSizeFitsTheSourceIntoTheTargetKeepingItsAspect(double sourceWidth, double sourceHeight, double targetWidth, double targetHeight, double width, double height)
        {
            // These are WPF sizes holding doubles, not the System.Drawing sizes used above.
            var size = ImageProcessHelper.GetSize(new System.Windows.Size(sourceWidth, sourceHeight), new System.Windows.Size(targetWidth, targetHeight));

            Assert.Equal(new System.Windows.Size(width, height), size);
        }

        private static Uri SavePicture(Sandbox sandbox, string name, Size size, ImageFormat format)
        {
            // The device entry is created first, then Save replaces the file at that path with a
            // real bitmap; the red pixel keeps it from being blank.
            var uri = sandbox.AddDeviceFile("DCIM/" + name, 1);
            using (var bitmap = new Bitmap(size.Width, size.Height))
            {
                bitmap.SetPixel(1, 1, Color.Red);
                bitmap.Save(sandbox.DevicePath(uri), format);
            }

            return uri;
        }

        private static List<IOperatingMediaItem> Copy(DeviceItem device, IEnumerable<MediaFile> files, bool isJpg)
        {
            // The task fills in Result and ResultFile on these items, so the list is returned for
            // the caller to read.
            var items = files.Select(file => DeviceOperationHelper.CreateOperatingItem(file.Uri, null, file)).ToList();
            DeviceTaskManager.Instance.CheckAndAddTask(new CopyImageToDeviceTask(items, device, isJpg, false), items);
            Sandbox.WaitFor(OperationType.Copy);
            return items;
        }

        /// <summary>
        /// The folders DeviceOperationHelper.GenerateTempFolder makes: named after a tick count.
        /// </summary>
        private static List<string> TempFolders()
        {
            // Other numerically named temp folders also match, which is why the first test
            // compares before and after instead of expecting none.
            return Directory.GetDirectories(Path.GetTempPath()).Where(folder => int.TryParse(Path.GetFileName(folder), out _)).ToList();
        }
    }
}
