using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Elnolin.DeviceOperations;
using Nero.DeviceManagerLibrary;
using Nero.MediaLibrary;
using Xunit;
using MediaFile = Nero.Framework.MediaLibrary.File;

// The tests share DeviceTaskManager.Instance and the media libraries: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elnolin.DeviceOperations.Tests
{
    /// <summary>
    /// A folder of its own for a test, with a stand-in device over one of its sub folders.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// The default capacity is 1L &lt;&lt; 40, which is 1 TiB, far above the sizes the tests
        /// write.
        /// </summary>
        public Sandbox(long capacity = 1L << 40)
        {
            // The "N" format gives 32 hex digits without hyphens, so each sandbox gets its own
            // root under the temp path.
            Root = Path.Combine(Path.GetTempPath(), "devops-" + Guid.NewGuid().ToString("N"));
            VolumeFolder = Directory.CreateDirectory(Path.Combine(Root, "Internal")).FullName;
            LocalFolder = Directory.CreateDirectory(Path.Combine(Root, "local")).FullName;
            // The root's name becomes the URI host, so every sandbox connects a device with a
            // different URI.
            Device = new DeviceItem(new Uri("mtp://" + Path.GetFileName(Root) + "/"), capacity, VolumeFolder);
            DeviceManager.Instance.Connect(Device);
        }

        public string Root { get; }

        public string VolumeFolder { get; }

        public string LocalFolder { get; }

        public DeviceItem Device { get; }

        /// <summary>
        /// Writes a file of the given size under the device's volume and returns its device URI.
        /// </summary>
        public Uri AddDeviceFile(string relativePath, int size)
        {
            WriteFile(Path.Combine(VolumeFolder, relativePath), size);
            // Each segment is escaped on its own, so '/' stays a separator while spaces become
            // %20, as in "DCIM/import%20photo.jpg".
            return new Uri(Device.CurrentVolumeInfo.Uri, string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString)));
        }

        public string AddLocalFile(string relativePath, int size)
        {
            var path = Path.Combine(LocalFolder, relativePath);
            WriteFile(path, size);
            return path;
        }

        public string DevicePath(Uri deviceUri)
        {
            // This is the inverse of AddDeviceFile. The URI must start with the current volume
            // URI, whose length is cut off before unescaping.
            var relative = Uri.UnescapeDataString(deviceUri.AbsoluteUri.Substring(Device.CurrentVolumeInfo.Uri.AbsoluteUri.Length));
            return Path.Combine(VolumeFolder, relative);
        }

        /// <summary>
        /// Imports device files into a local folder as the program fills its local library; returns their entities in order.
        /// </summary>
        public List<MediaFile> ImportToLocalLibrary(string folder, IEnumerable<Uri> uris)
        {
            var items = uris.Select(uri => DeviceOperationHelper.CreateOperatingItem(uri, Device)).ToList();
            Directory.CreateDirectory(folder);
            var settings = new ImportTaskSettings { OperationType = OperationType.Import, GenerateTargetFileNameAction = (device, kind, key) => folder };
            Assert.Equal(StartTaskResultType.Succeeded, DeviceTaskManager.Instance.StartCopyToLocal(items, settings));
            WaitFor(OperationType.Import);
            var paths = items.Select(item => item.ResultFile.LocalPath).ToList();
            var entities = MediaLibraries.LocalLibrary.Invoke(library => library.Entities.File.Where(file => paths.Contains(file.Uri.LocalPath)).ToList(), DispatcherPriority.Normal);
            // The entities are put back in the order of uris. Single throws if a path matches no
            // entity or more than one.
            return paths.Select(path => entities.Single(file => file.Uri.LocalPath == path)).ToList();
        }

        public static void WriteFile(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[size];
            // The seed is the size, so files of equal size get identical bytes. For example, two
            // 500-byte files are byte for byte the same.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Waits until no task of the operation type is queued any more.
        /// </summary>
        public static void WaitFor(OperationType operationType)
        {
            // After 30 seconds the test fails with a message instead of hanging.
            Assert.True(SpinWait.SpinUntil(() => !DeviceTaskManager.Instance.HasTaskType(operationType), TimeSpan.FromSeconds(30)), "the task did not finish");
        }

        public void Dispose()
        {
            try
            {
                // An IOException from the delete does not fail the test; the folder then stays
                // under the temp path.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
