// Imports the media files of a folder, seen as a device, into a target folder of the local library.
// Usage: dotnet run --project example -- <media folder> <target folder>
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Elnolin.DeviceOperations;
using Nero.DeviceManagerLibrary;

/// <summary>
/// Imports every top-level file of a folder by turning each into an item on a device volume,
/// starting an asynchronous copy to the local target folder, waiting for the completion event and
/// then printing each item's result. It exits with 2 on wrong arguments, with 1 if the import
/// cannot start or any item fails, and with 0 otherwise.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example <media folder> <target folder>");
            return 2;
        }

        var mediaFolder = Path.GetFullPath(args[0]);
        var targetFolder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(targetFolder);

        // The stand-in device: its one volume is the media folder.
        var device = new DeviceItem(new Uri("mtp://example-device/"), long.MaxValue, mediaFolder);
        DeviceManager.Instance.Connect(device);

        var volume = device.CurrentVolumeInfo.Uri;
        // Sorting by path fixes the output order; escaping keeps names with spaces or '#' inside
        // the relative URI under the volume.
        var items = Directory.GetFiles(mediaFolder).OrderBy(path => path)
            .Select(path => DeviceOperationHelper.CreateOperatingItem(new Uri(volume, Uri.EscapeDataString(Path.GetFileName(path))), device))
            .ToList();

        var done = new ManualResetEventSlim();
        // The handler is attached before the start so that an early completion still sets the
        // event.
        DeviceTaskManager.Instance.ImportCompleted += (sender, e) => done.Set();

        var settings = new ImportTaskSettings
        {
            OperationType = OperationType.Import,
            GenerateTargetFileNameAction = (deviceItem, mediaKind, collectionKey) => targetFolder
        };

        var started = DeviceTaskManager.Instance.StartCopyToLocal(items, settings);
        if (started != StartTaskResultType.Succeeded)
        {
            Console.Error.WriteLine("Import not started: " + started);
            return 1;
        }

        // The wait has no timeout.
        done.Wait();
        foreach (var item in items)
        {
            // ResultFile is only read for items that succeeded.
            Console.WriteLine("{0}{1}: {2} -> {3}", item.FileName, item.Extension, item.Result, item.Result == ItemResult.Succeeded ? item.ResultFile.LocalPath : "-");
        }

        return items.All(item => item.IsSuccess) ? 0 : 1;
    }
}
