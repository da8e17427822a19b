/*
 * Checks deleting device files: each file is put on the sandbox device and into the device media
 * library, then removed through DeviceTaskManager.StartDelete while the Delete transaction's
 * TransactionChanged events are collected. AddToDeviceLibrary and InDeviceLibrary do their library
 * work through DeviceLibrary.Invoke at Normal priority. DeviceTaskManagerTests reuses them to give
 * delete items an entity and to check that entity afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Elnolin.DeviceOperations;
using MediaFile = Nero.Framework.MediaLibrary.File;
using Nero.MediaLibrary;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class DeleteTaskTests
    {
        /// <summary>
        /// Puts a device file into the device library the way the library does (drive = volume, folder, file) and returns its entity.
        /// </summary>
        internal static MediaFile AddToDeviceLibrary(Sandbox sandbox, Uri uri)
        {
            var volume = sandbox.Device.CurrentVolumeInfo.Uri.AbsoluteUri;
            var folderName = uri.AbsoluteUri.Substring(volume.Length, uri.AbsoluteUri.LastIndexOf('/') + 1 - volume.Length);
            var info = new FileInfo(sandbox.DevicePath(uri));
            return MediaLibraries.DeviceLibrary.Invoke(library =>
            {
                var drive = library.ForceDrive(volume, false);
                var folder = library.ForceFolder(drive, folderName);
                // The name is stored without its extension, which FileInfo gives with its dot;
                // each call gets a fresh Guid.
                var file = MediaFile.CreateFile(0, folder.PKFolder, Path.GetFileNameWithoutExtension(uri.AbsolutePath), info.Extension, info.Length,
                    info.LastWriteTimeUtc, info.CreationTimeUtc, "Image", folderName, Guid.NewGuid(), DateTime.Now);
                file.Folder = folder;
                library.Entities.AddToFile(file);
                library.Save(true);
                return file;
            }, DispatcherPriority.Normal);
        }

        internal static bool InDeviceLibrary(MediaFile file)
        {
            return MediaLibraries.DeviceLibrary.Invoke(library => library.Entities.File.Contains(file), DispatcherPriority.Normal);
        }

        [Fact]
        public void DeletesFilesFromTheDeviceAndTheDeviceLibrary()
        {
            using (var sandbox = new Sandbox())
            {
                var uris = new[] { sandbox.AddDeviceFile("DCIM/delete1.jpg", 5000), sandbox.AddDeviceFile("DCIM/delete2.jpg", 6000) };
                var entities = uris.Select(uri => AddToDeviceLibrary(sandbox, uri)).ToList();
                var items = uris.Select((uri, i) => DeviceOperationHelper.CreateOperatingItem(uri, sandbox.Device, entities[i])).ToList();
                // The second file is removed only from disk, after it is in the library, so it
                // becomes FileNotFound while its entity still exists.
                File.Delete(sandbox.DevicePath(uris[1]));
                var events = new List<TransactionEventArgs>();
                EventHandler<TransactionEventArgs> changed = (sender, e) => events.Add(e);
                var transaction = DeviceTaskManager.Instance.Transactions[OperationType.Delete];
                // The Delete transaction is shared by every test, so the handler is detached in
                // finally.
                transaction.TransactionChanged += changed;
                try
                {
                    DeviceTaskManager.Instance.StartDelete(items);
                    Sandbox.WaitFor(OperationType.Delete);
                }
                finally
                {
                    transaction.TransactionChanged -= changed;
                }

                Assert.Equal(new[] { ItemResult.Succeeded, ItemResult.FileNotFound }, items.Select(item => item.Result).ToArray());
                Assert.False(File.Exists(sandbox.DevicePath(uris[0])));
                // Both entities leave the library, including the one whose file was already
                // missing.
                Assert.All(entities, entity => Assert.False(InDeviceLibrary(entity)));
                // Two items give one TaskChanged between Started and Finished; the final counts
                // are two in all and one succeeded.
                Assert.Equal(new[] { TransactionChangedReason.Started, TransactionChangedReason.TaskChanged, TransactionChangedReason.Finished }, events.Select(e => e.Reason).ToArray());
                Assert.Equal(2, events.Last().TotalCount);
                Assert.Equal(1, events.Last().SuccessCount);
            }
        }
    }
}
