/*
 * Copies media items to a device volume, with the transcoding left to a subclass, and then records
 * each copied file in the device media library. ProcessItem handles one item at a time. It works
 * out a target folder, which can mirror the item's path below a watch folder, and looks in that
 * folder for a device-library file with the same import hash. It asks before overwriting, may
 * update the device's scan whitelist for "wpd" targets, downloads non-file sources to a temp
 * folder, and then calls the abstract TranscodeAndCopy. After a successful copy,
 * UpdateToMediaLibrary adds or refreshes the device-library entry and sets the local entry's
 * import hash to one built from the device copy's name, size and time, which is the value
 * GetDeviceInstance later compares against. A static results map, shared by every instance, keeps
 * a device's last failure so that later items for a wifi device stop early once space has run out;
 * OnFinished clears it when no other task for that device remains.
 */
namespace Elnolin.DeviceOperations
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Data.Entity;
  using System.Diagnostics;
  using System.Diagnostics.CodeAnalysis;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Security.Principal;
  using System.Windows;
  using System.Windows.Threading;
  using Nero.DeviceManagerLibrary;
  using Nero.FileScannerLib;
  using Nero.Framework.MediaLibrary;
  using Nero.Framework.MediaLibrary.Helper;
  using Nero.Framework.SmmBasics;
  using Nero.Framework.SmmContracts;
  using Nero.Framework.SmmContracts.MediaLibrary;
  using Nero.Library.Extensions;
  using Nero.MediaLibrary;
  using Elnolin.IndexingManager;
  using Elnolin.Sdk.Helper;
  using Elnolin.Sdk.Properties;
  using Elnolin.Sdk.ViewModels;
  using File = Nero.Framework.MediaLibrary.File;
  using MediaLibrary = Nero.Framework.MediaLibrary.MediaLibrary;

  /// <summary>
  /// Abstract base for copy tasks to a device; subclasses supply TranscodeAndCopy, which writes the
  /// file directly to the device URI, and TargetExtension, which may change the file's extension.
  /// </summary>
  public abstract class CopyToDeviceTask : DeviceTask
  {
    /// <summary>
    /// Entry name added to a volume's colon-separated scanner whitelist when a file goes to a "wpd"
    /// target.
    /// </summary>
    private const string NeroMediaHome = "Nero MediaHome";

    #region RetainSpace

    /// <summary>
    /// the space that is kept free on the target volume
    /// </summary>
    public const long RetainSpace = 10 * 1024 * 1024;

    #endregion RetainSpace

    /// <summary>
    /// results that need to be saved for device-level error messages
    /// </summary>
    private static IDictionary<DeviceItem, ItemResult> results = new Dictionary<DeviceItem, ItemResult>();

    /// <summary>
    /// watchfolders need for retaining folder structure.
    /// </summary>
    private IndexedFolderCollectionViewModel watchFolders;

    /// <summary>
    /// Initializes a new instance of the CopyToDeviceTask class.
    /// </summary>
    /// <param name="items">the items to be processed</param>
    /// <param name="targetDevice">the target device</param>
    /// <param name="targetVolume">the target volume. If null the current active volume of the device will be used.</param>
    protected CopyToDeviceTask(IEnumerable<IOperatingMediaItem> items, DeviceItem targetDevice, Uri targetVolume)
      : this(items, targetDevice, targetVolume, true, false, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the CopyToDeviceTask class.
    /// </summary>
    /// <param name="items">the items to be processed</param>
    /// <param name="targetDevice">the target device</param>
    /// <param name="targetVolume">the target volume. If null the current active volume of the device will be used.</param>
    /// <param name="isHardwareAccelerationEnabled">If true and if it is a transcode task the transcoding engine will use hardware acceleration (if it's available). Please note that usually hardware acceleration suffers from low image quality.</param>
    protected CopyToDeviceTask(IEnumerable<IOperatingMediaItem> items, DeviceItem targetDevice, Uri targetVolume, bool isHardwareAccelerationEnabled, bool isRetainFolderStructure, IndexedFolderCollectionViewModel watchFolders)
      : base(items, targetDevice)
    {
      // The device has already been handed to the base constructor, but a null device is rejected
      // here so that FreeSpace, ProcessItem and the other members can dereference TargetDevice.
      if (targetDevice == null)
      {
        throw new ArgumentNullException("targetDevice");
      }

      // The three-argument constructor passes true, false and null, so such tasks use hardware
      // acceleration and never mirror folder structure.
      this.OperationType = OperationType.Copy;
      this.TargetDevice = targetDevice;
      this.TargetVolume = targetVolume;

      // CanProcessItem rejects every target type other than Device, so this value is what lets
      // items through.
      this.TargetDeviceType = DeviceType.Device;
      this.IsHardwareAccelerationEnabled = isHardwareAccelerationEnabled;
      this.IsRetainFolderStructure = isRetainFolderStructure;
      // watchFolders is read only in ProcessItem, and only while IsRetainFolderStructure is true.
      this.watchFolders = watchFolders;
    }

    /// <summary>
    /// Gets the free space for the target volume.
    /// </summary>
    protected long FreeSpace
    {
      get
      {
        // Picks the device volume that equals TargetVolume; a null TargetVolume or one with no
        // match leaves volumeInfo null and falls through to the default.
        VolumeInfo volumeInfo = TargetDevice.Volumes.Where(volume => volume.Equals(TargetVolume)).FirstOrDefault();

        if (volumeInfo == null)
        {
          // If no volume is selected use the default volume.
          volumeInfo = this.TargetDevice.CurrentVolumeInfo;
        }

        // Keeps RetainSpace (10,485,760 bytes) in reserve: 50,000,000 bytes free gives 39,514,240.
        // The result is negative when less than that reserve is free, and 0 when no volume info
        // exists at all.
        return null != volumeInfo ? volumeInfo.FreeSpace - RetainSpace : 0;
      }
    }

    /// <summary>
    /// Gets the MediaLibrary instance for use with the device.
    /// </summary>
    protected static LibraryAdapter LibraryAdapter
    {
      get
      {
        // Same device library that GetDeviceInstance queries; UpdateToMediaLibrary and
        // UpdateThumbnails write to it through this property.
        return MediaLibraries.DeviceLibrary;
      }
    }

    /// <summary>
    /// Gets a value indicating whether hardware acceleration is enabled or not.
    /// </summary>
    protected bool IsHardwareAccelerationEnabled { get; private set; }

    /// <summary>
    /// Public and settable, so a change takes effect for items processed after it; it needs
    /// watchFolders to hold the folders to mirror.
    /// </summary>
    public bool IsRetainFolderStructure { get; set; }

    /// <summary>
    /// When null or empty, ProcessItem keeps the item's own extension for the target name.
    /// </summary>
    protected abstract string TargetExtension { get; }

    /// <summary>
    /// Transcodes (if needed) and copies the item to the given target on the device.
    /// </summary>
    /// <param name="operatingItem">the local item to be processed</param>
    /// <param name="targetUri">the path where the file will be written on the device</param>
    /// <returns>true if the item was copied successfully</returns>
    protected abstract bool TranscodeAndCopy(IOperatingMediaItem operatingItem, Uri targetUri);

    /// <summary>
    /// Wifi and http sources are accepted without an existence check, since only local paths can be
    /// tested. A missing file is marked SourceFileOffline. A null TargetDevice gives false and
    /// leaves the result unset.
    /// </summary>
    protected override bool CanProcessItem(IOperatingMediaItem operatingItem)
    {
      if (operatingItem == null)
      {
        return false;
      }

      if (!base.CanProcessItem(operatingItem))
      {
        return false;
      }

      if (TargetDeviceType != DeviceType.Device)
      {
        // Traced as an error because the constructor sets Device, so any other value means the
        // property was changed afterwards.
        Trace.TraceError("CopyToDeviceTask cannot set {0} as target.", TargetDeviceType);
        return false;
      }

      bool canProcess = false;
      if (TargetDevice != null)
      {
        if (operatingItem.Uri.Scheme == "wifi"
          || operatingItem.Uri.Scheme == "http"
          || DeviceOperationHelper.FileExists(operatingItem.Uri))
        {
          canProcess = true;
        }
        else
        {
          operatingItem.Result = ItemResult.SourceFileOffline;
        }
      }

      return canProcess;
    }

    /// <summary>
    /// Steps run in a fixed order: abort check, early out on a wifi device that is already full,
    /// target folder and existing-instance lookup, overwrite decision (which may delete an old
    /// file), whitelist update, local copy, TranscodeAndCopy, temp cleanup, result, then library
    /// updates. Each failure sets operatingItem.Result and returns before any later step runs.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    protected override void ProcessItem(IOperatingMediaItem operatingItem)
    {
      if (IsAborted)
      {
        return;
      }

      if (operatingItem == null)
      {
        throw new ArgumentNullException("operatingItem");
      }

      WifiDeviceItem wifiDeviceItem = TargetDevice as WifiDeviceItem;
      // Only for wifi devices: once any earlier item for this device recorded NotEnoughDeviceSpace
      // in the shared results map, every later item gets that result without another copy attempt.
      if (wifiDeviceItem != null && results.ContainsKey(TargetDevice) && results[TargetDevice] == ItemResult.NotEnoughDeviceSpace)
      {
        operatingItem.Result = ItemResult.NotEnoughDeviceSpace;
        return;
      }

      // Check if we overwrite an existing file.
      bool shouldOverwrite = false;

      // With TargetExtension ".mp4" a source "clip.avi" becomes "clip.mp4"; with an empty
      // TargetExtension it stays "clip.avi".
      string targetExtension = string.IsNullOrEmpty(TargetExtension) ? operatingItem.Extension : TargetExtension;

      // Empty means GetTargetPath gets no extra subfolder, which is the case when folder structure
      // is not retained or no watch folder contains the source.
      string retainSubFolder = "";
      if (IsRetainFolderStructure)
      {
        foreach (IndexedFolderViewModel folder in watchFolders)
        {
          string sourceFilePath = operatingItem.Uri.LocalPath;
          sourceFilePath = Path.GetDirectoryName(sourceFilePath);

          if (folder != null && folder.IndexedFolder != null && folder.IndexedFolder.FolderPath != null)
          {
            // Example: watch folder "C:\Music\" and source "C:\Music\Rock\a.mp3" compare as
            // "C:\Music" against "C:\Music\Rock". The prefix test ignores case, while the equality
            // test is ordinal.
            if ((folder.IndexedFolder.FolderPath.TrimEnd(Path.DirectorySeparatorChar) == sourceFilePath.TrimEnd(Path.DirectorySeparatorChar)) ||
                      sourceFilePath.TrimEnd(Path.DirectorySeparatorChar).StartsWith(folder.IndexedFolder.FolderPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
              // Index of the last separator in the watch folder path, so the kept subfolder starts
              // with the watch folder's own name: "C:\Music" gives 2, and "C:\Music\Rock" becomes
              // "Music\Rock", then "Music/Rock".
              int index = folder.IndexedFolder.FolderPath.TrimEnd(Path.DirectorySeparatorChar).LastIndexOf(Path.DirectorySeparatorChar);
              retainSubFolder = sourceFilePath.Substring(index + 1);
              retainSubFolder = retainSubFolder.Replace(Path.DirectorySeparatorChar, '/');

              // For a drive-root watch folder such as "C:\", the trimmed path "C:" has no
              // separator, so index is -1 and the whole path "C:/Music/Rock" is kept. The colon is
              // removed here, giving "C/Music/Rock".
              if (retainSubFolder.Length > 1 && retainSubFolder[1] == ':')
              {
                retainSubFolder = retainSubFolder.Remove(1, 1);
              }

              // The first matching watch folder wins, so with nested watch folders the result
              // depends on the collection's order.
              break;
            }
          }
        }
      }

      // Only the folder part is kept here; it is the folder GetDeviceInstance must find an
      // existing copy in.
      string targetFilePath = TargetDevice.GetTargetPath(operatingItem.FileName, targetExtension, TargetVolume, operatingItem.MediaKind, false, retainSubFolder);
      targetFilePath = Path.GetDirectoryName(targetFilePath);
      ValueGroup<string, File> foundFileAndFolderPath = GetDeviceInstance(operatingItem, targetFilePath);

      Uri targetUri;
      if (foundFileAndFolderPath != null)
      {
        // The new name uses the library's drive and folder string with the item's name and target
        // extension, so a rename or extension change takes effect even when an older copy exists.
        string filePath = foundFileAndFolderPath.Item1 + operatingItem.FileName + targetExtension;

        targetUri = new Uri(filePath);
        // The prompt shows the existing device file's unescaped name and extension. A refusal
        // marks the item Skipped and keeps the would-be target in SkippedFile.
        if (!Transaction.ShouldOverwrite(foundFileAndFolderPath.Item2.FileName.TryUnescapeDataString() + foundFileAndFolderPath.Item2.Extension))
        {
          operatingItem.SkippedFile = targetUri;
          operatingItem.Result = ItemResult.Skipped;
          return;
        }

        shouldOverwrite = true;

        // This is an ordinal comparison, so names that differ only by case, or by an extension
        // changed through transcoding, count as different and the old file is deleted.
        if (foundFileAndFolderPath.Item2.FileName + foundFileAndFolderPath.Item2.Extension != operatingItem.FileName + targetExtension &&
          !(wifiDeviceItem != null && wifiDeviceItem.IsApple))
        {
          // If the filename is case sensitive different to the file on the device we will delete the old file to avoid duplicates on the device (but seperate entries in Library!).
          // IPhone can't deal with an deletion immediately. IPhone needs some time to recornize that the file has been deleted. So we delete file only if we aren't connected to an iphone
          ////It's important this occurs here as the file must be deleted before the target Path is determined.
          try
          {
            // A failed delete fails the item before any copy, so the device never holds both
            // versions.
            TargetDevice.DeleteFile(operatingItem.MediaKind, new Uri(foundFileAndFolderPath.Item1 + foundFileAndFolderPath.Item2.FileName + foundFileAndFolderPath.Item2.Extension));
          }
          catch (Exception exception)
          {
            MHStackTrace.Instance.Trace(exception);
            operatingItem.Result = ItemResult.Failed;
            return;
          }
        }
      }
      else
      {
        // Get the target file path.
        string fullTargetPath = TargetDevice.GetTargetPath(operatingItem.FileName, targetExtension, TargetVolume, operatingItem.MediaKind, false, retainSubFolder);

        // An empty path from GetTargetPath fails the item, since no Uri can be built from it.
        if (string.IsNullOrEmpty(fullTargetPath))
        {
          operatingItem.Result = ItemResult.Failed;
          return;
        }

        targetUri = new Uri(fullTargetPath);
        // A file can exist at the target path without being a library match, for example when its
        // hash differs; the user is still asked, this time with the local name and source
        // extension.
        if (DeviceOperationHelper.FileExists(targetUri))
        {
          if (!Transaction.ShouldOverwrite(operatingItem.FileName + operatingItem.Extension))
          {
            operatingItem.SkippedFile = targetUri;
            operatingItem.Result = ItemResult.Skipped;
            return;
          }

          shouldOverwrite = true;
        }
      }

      // When setting items in "My Safe" we need to send a rescan to WPD after having uploaded the files.
      // Add whitelist directory to scanner here.
      if (targetUri.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase)
          && this.TargetDevice.DeviceType != Nero.DeviceManagerLibrary.DeviceType.Moveit)
      {
        // The whole whitelist block runs only for "wpd" URIs on devices other than Moveit. Any
        // exception in it is traced and ignored, so the copy goes ahead either way.
        DeviceConnectorLib.INMDevSWPDDeviceInfo deviceInfo = null;

        try
        {
          NMDataServicesLib.INMDSDirectory nmDSDirectory = UriAccessFactory.OpenUriAs<NMDataServicesLib.INMDSDirectory>(TargetDevice.DeviceUri);

          if (nmDSDirectory != null)
          {
            deviceInfo = UriAccessFactory.GetAccessorForId<DeviceConnectorLib.INMDevSWPDDeviceInfo>(nmDSDirectory, null);
            if (deviceInfo != null)
            {
              Dictionary<string, string> deviceIndexFolders = new Dictionary<string, string>();

              // Volumes are sorted by absolute URI, and a volume's position in this order is the
              // index given to SetScanList.
              IOrderedEnumerable<VolumeInfo> orderedVolumes = this.TargetDevice.Volumes.OrderBy(volume => volume.Uri.AbsoluteUri);
              // Picks the first sorted volume whose URI is a prefix of the target. With no such
              // volume the index is -1, and neither the scan list nor a rescan happens.
              int index = orderedVolumes.FindIndex(volume => targetUri.AbsoluteUri.StartsWith(volume.Uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase));

              if (index >= 0)
              {
                string deviceScannerWhitelist = string.Empty;

                // Fills deviceIndexFolders with stored whitelists keyed by serialized volume
                // descriptor; when it returns false, the global setting is used instead.
                if (Nero.DeviceManagerLibrary.MoveitDeviceItem.GetDeviceIndexFolders(this.TargetDevice.DeviceId, deviceIndexFolders))
                {
                  if (deviceIndexFolders.TryGetValue(VolumeDescriptor.TryFromDriveName(orderedVolumes.ElementAt(index).Uri.AbsoluteUri).Serialize(), out deviceScannerWhitelist))
                  {
                    // A stored null whitelist changes nothing, but the rescan below still runs.
                    if (deviceScannerWhitelist != null)
                    {
                      // An empty stored whitelist becomes just the NeroMediaHome entry with a
                      // trailing colon.
                      if (deviceScannerWhitelist.IsNullOrEmpty())
                      {
                        deviceScannerWhitelist = "Nero MediaHome:";
                      }
                      else if (!deviceScannerWhitelist.Split(':').ToList().Contains(NeroMediaHome))
                      {
                        // Example: "Music:Video:" splits to Music, Video and an empty entry, has
                        // no NeroMediaHome, and becomes "Music:Video:" plus that entry and a
                        // colon. A list that already holds the entry is left as it is.
                        deviceScannerWhitelist = deviceScannerWhitelist.TrimEnd(':') + ":" + NeroMediaHome + ":";
                      }

                      // The device always gets the list with exactly one trailing colon, whatever
                      // the stored form was.
                      deviceInfo.SetScanList(index, deviceScannerWhitelist.TrimEnd(':') + ":");

                      Dictionary<string, string> newDeviceIndexFolders = new Dictionary<string, string>();
                      // Only this volume's entry is written back, without the trailing colon, so
                      // the next lookup sees the entry already present.
                      newDeviceIndexFolders.Add(VolumeDescriptor.TryFromDriveName(orderedVolumes.ElementAt(index).Uri.AbsoluteUri).Serialize(), deviceScannerWhitelist.TrimEnd(':'));
                      Nero.DeviceManagerLibrary.MoveitDeviceItem.SetDeviceIndexFolders(this.TargetDevice.DeviceId, newDeviceIndexFolders);
                    }
                  }
                  else
                  {
                    // The volume has no stored whitelist, so the global setting is sent to the
                    // device but not persisted.
                    deviceScannerWhitelist = CommonSettings.Instance.DeviceScannerWhitelist;
                    deviceInfo.SetScanList(index, deviceScannerWhitelist.TrimEnd(':') + ":");
                  }
                }
                else
                {
                  deviceScannerWhitelist = CommonSettings.Instance.DeviceScannerWhitelist;
                  deviceInfo.SetScanList(index, deviceScannerWhitelist.TrimEnd(':') + ":");
                }

                // Asks the device to rescan after the new scan list is set, so uploaded files are
                // picked up.
                deviceInfo.Rescan();
              }
            }
          }
        }
        catch (Exception eSupressed)
        {
          // Suppress all exceptions because this is only critical for duplicate detection on device.
          Trace.TraceInformation(eSupressed.ToString());
        }
      }

      // Process the copy.
      IOperatingMediaItem localOperatingItem = GetLocalOperatingItem(operatingItem);

      // GetLocalOperatingItem has already stored the download failure in operatingItem.Result.
      if (localOperatingItem == null)
      {
        return;
      }

      // Check if task was aborted.
      if (IsAborted)
      {
        return;
      }

      // Saves the local entity's size before the copy and library updates; it is put back and
      // saved at the end.
      long? oldFileSize = null;
      if (localOperatingItem.FileEntity != null)
      {
        oldFileSize = localOperatingItem.FileEntity.FileSize;
      }

      // Transcode and copy.
      // Here targetUri is the path where the file will be written on the device.
      // It means that we do not copy the target file to a temporary file and then move it to the device.
      bool succeeded = TranscodeAndCopy(localOperatingItem, targetUri);

      if (!succeeded)
      {
        // Stored per device so that a NotEnoughDeviceSpace failure stops later items for a wifi
        // device early, and so that OnFinished can reset it.
        results[TargetDevice] = localOperatingItem.Result;
        operatingItem.Result = localOperatingItem.Result;
        return;
      }

      // Update localOperatingItem to operatingItem (if the item was locally).
      if (localOperatingItem != operatingItem)
      {
        // ResultFile is what UpdateToMediaLibrary and UpdatePathDictionary read, so it must be
        // copied from the temp item.
        operatingItem.ResultFile = localOperatingItem.ResultFile;

        // Remove the file from the local temp folder.
        if (localOperatingItem.Uri.IsFile)
        {
          try
          {
            FileAttributes attributes = System.IO.File.GetAttributes(localOperatingItem.Uri.LocalPath);

            // The read-only flag is cleared first, because File.Delete throws on read-only files.
            System.IO.File.SetAttributes(localOperatingItem.Uri.LocalPath, attributes & ~FileAttributes.ReadOnly);
            System.IO.File.Delete(localOperatingItem.Uri.LocalPath);
          }
          catch (Exception exception)
          {
            MHStackTrace.Instance.Trace(exception);
            // A temp file that cannot be deleted fails the item even though the device copy
            // exists, and the library is not updated for it.
            operatingItem.Result = ItemResult.Failed;
            return;
          }
        }
      }

      // Overwritten is set whenever an existing file was accepted for replacement, through either
      // lookup branch.
      operatingItem.Result = shouldOverwrite ? ItemResult.Overwritten : ItemResult.Succeeded;

      UpdateToMediaLibrary(operatingItem);
      // Called after the library update, with the device path of the new file.
      MoveitDeviceItem.UpdatePathDictionary(operatingItem.ResultFile.ToString(), true);

      if (oldFileSize.HasValue)
      {
        // Restores the size saved before the copy, then saves the local library on its own
        // dispatcher.
        localOperatingItem.FileEntity.FileSize = oldFileSize.Value;

        MediaLibraries.LocalLibrary.Invoke(
            (MediaLibrary localLibrary) =>
            {
              localLibrary.Save(true);
            }, DispatcherPriority.Normal);
      }
    }

    /// <summary>
    /// Returns the file of the device library that is already an instance of the item in the target folder (or null).
    /// </summary>
    private ValueGroup<string, File> GetDeviceInstance(IOperatingMediaItem operatingItem, string targetFilePath)
    {
      // When true, hashes are built with DateTime.MinValue as modification time, matching how
      // UpdateToMediaLibrary stores them for such devices.
      bool isIPhone = false;
      WifiDeviceItem wifiDeviceItem = TargetDevice as WifiDeviceItem;
      if (wifiDeviceItem != null && wifiDeviceItem.WebdavDevice != null && wifiDeviceItem.WebdavDevice.IsIPhone)
      {
        isIPhone = true;
      }

      // Normalizes to forward slashes without a trailing one: "X:\Music\Rock\" becomes
      // "X:/Music/Rock", to match the form used for library folder paths below.
      targetFilePath = targetFilePath.Replace('\\', '/').TrimEnd('/');

      // Lists every file in every folder of every library drive whose name contains the device
      // URI; Item1 is drive name plus folder name.
      List<ValueGroup<string, File>> deviceFiles = MediaLibraries.DeviceLibrary.Invoke<List<ValueGroup<string, File>>>(
          (MediaLibrary mediaLibrary) =>
          {
            return (from drive in mediaLibrary.Entities.Drive
                    where drive.DriveName.Contains(this.TargetDevice.DeviceUri.AbsoluteUri)
                    join folder in mediaLibrary.Entities.Folder on drive.PKDrive equals folder.FKDrive
                    join file in mediaLibrary.Entities.File on folder.PKFolder equals file.FKFolder
                    select new ValueGroup<string, File> { Item1 = drive.DriveName + folder.FolderName, Item2 = file }).ToList();
          }, DispatcherPriority.Normal);

      // A match needs the local import hash to equal one rebuilt from the device file's name, size
      // and time, and its unescaped folder path (with "//" collapsed) to equal the target folder.
      // The first such file wins.
      return deviceFiles.FirstOrDefault(
          valueGroup => operatingItem.FileEntity.HashValueAtImport == MediaLibrary.GenerateFileHashValueForImport(valueGroup.Item2.FileName, valueGroup.Item2.FileSize, isIPhone ? DateTime.MinValue : valueGroup.Item2.FileModificationTime)
            && targetFilePath == valueGroup.Item1.TryUnescapeDataString().Replace("//", "/").TrimEnd('/'));
    }

    /// <summary>
    /// <see cref="DeviceTask.OnFinished"/>
    /// </summary>
    protected override void OnFinished()
    {
      // Thumbnail extraction is queued after every task, and the queued work runs asynchronously.
      base.OnFinished();
      UpdateThumbnails();

      // The shared failure entry is cleared only when no other task for this device is left, so a
      // running sibling still sees NotEnoughDeviceSpace.
      if (!DeviceTaskManager.Instance.HasDeviceTasks(TargetDevice, this))
      {
        results[TargetDevice] = ItemResult.Unspecified;
      }
    }

    /// <summary>
    /// Returns the local operating item (if it is remote it will be downloaded from device.)
    /// </summary>
    private static IOperatingMediaItem GetLocalOperatingItem(IOperatingMediaItem operatingItem)
    {
      // Local files are returned as the same instance, which ProcessItem's reference check uses to
      // skip temp cleanup.
      if (operatingItem.Uri.IsFile)
      {
        return operatingItem;
      }

      // Get temp file.
      Uri tempUri = new Uri(Path.Combine(DeviceOperationHelper.GenerateTempFolder(), operatingItem.FileName + operatingItem.Extension));

      // Downloads the remote source into a new temp folder under its own name and extension.
      CopyResult copyResult = DeviceOperationHelper.Copy(operatingItem.Device, operatingItem.Uri, tempUri, operatingItem.MediaItem, 0, null);

      if (copyResult.Result == ItemResult.Succeeded)
      {
        return new OperatingMediaItem(copyResult.ResultFile, false);
      }

      // On failure the copy result is moved onto the original item and null tells ProcessItem to
      // stop.
      operatingItem.Result = copyResult.Result;
      return null;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void UpdateToMediaLibrary(IOperatingMediaItem operatingItem)
    {
      // Shared by the device-library callback and the nested local-library callbacks; once set,
      // the fallback rehash at the end is skipped.
      bool hashValueGenerated = false;
      GenericFileSystem fileSystem = GenericFileSystem.Instance;

      LibraryAdapter.Invoke(
          (MediaLibrary mediaLibrary) =>
          {
            try
            {
              // Without a drive name nothing is recorded; only a trace line is written, and the
              // library is still saved.
              string driveName = LibraryPathHelper.GetDriveNamePart(operatingItem.ResultFile);
              if (!string.IsNullOrEmpty(driveName))
              {
                // The second argument is true only for devices that are not USB.
                Drive drive = mediaLibrary.ForceDrive(driveName, this.TargetDevice != null && !this.TargetDevice.IsUSBDevice);
                FileUpdateInfo updateFile = new FileUpdateInfo(drive, operatingItem.ResultFile);
                string folderName = LibraryPathHelper.GetFolderNamePart(drive.DriveName, fileSystem.GetDirectoryName(updateFile.FileUri));

                long? newFileSize = null;
                DateTime? newFileModificationTime = null;

                // For http targets the size comes from the local entity. The time is MinValue for
                // devices flagged IsIPhone, and otherwise the local time cut to whole seconds, so
                // 12:30:45.678 becomes 12:30:45 with the same Kind.
                if (updateFile.FileUri.Scheme == "http")
                {
                  newFileSize = operatingItem.FileEntity.FileSize;

                  WifiDeviceItem wifiDeviceItem = this.TargetDevice as WifiDeviceItem;
                  if (wifiDeviceItem != null && wifiDeviceItem.WebdavDevice != null && wifiDeviceItem.WebdavDevice.IsIPhone)
                  {
                    newFileModificationTime = DateTime.MinValue;
                  }
                  else
                  {
                    DateTime oldFileModificationTime = operatingItem.FileEntity.FileModificationTime;
                    newFileModificationTime = new DateTime(oldFileModificationTime.Year, oldFileModificationTime.Month, oldFileModificationTime.Day, oldFileModificationTime.Hour, oldFileModificationTime.Minute, oldFileModificationTime.Second, oldFileModificationTime.Kind);
                  }
                }
                else
                {
                  // Other targets are read back from the device file; an Unspecified media kind
                  // leaves size and time null, and only a trace follows.
                  MetadataProvider metadata = MetadataProvider.Create(updateFile.FileUri);
                  if (metadata.MediaKind != Nero.Framework.SmmContracts.MediaLibrary.MediaKind.Unspecified)
                  {
                    updateFile.Metadata = metadata;
                    newFileSize = updateFile.Metadata.FileSize;
                    newFileModificationTime = updateFile.Metadata.FileModificationTime;
                  }
                }

                if (newFileSize != null && newFileModificationTime != null)
                {
                  // Only local sources get their import hash rewritten to the device copy's values
                  // here.
                  if (operatingItem.Uri.IsFile)
                  {
                    MediaLibraries.LocalLibrary.Invoke(
                        (MediaLibrary localLibrary) =>
                        {
                          string oldHashValue = operatingItem.FileEntity.HashValueAtImport;
                          string newHashValue = MediaLibrary.GenerateFileHashValueForImport(LibraryPathHelper.GetFileNamePart(updateFile.FileUri), newFileSize.Value, newFileModificationTime.Value);

                          // An entity with no hash gets the new one. Otherwise every local file
                          // sharing the old hash is moved to the new one, so duplicates keep
                          // matching each other.
                          if (string.IsNullOrEmpty(oldHashValue))
                          {
                            operatingItem.FileEntity.HashValueAtImport = newHashValue;
                            localLibrary.Save(true);
                          }
                          else
                          {
                            foreach (File file in localLibrary.Entities.File.Where((@file) => @file.HashValueAtImport == oldHashValue))
                            {
                              file.HashValueAtImport = newHashValue;
                            }

                            localLibrary.Save(true);
                          }

                          hashValueGenerated = true;
                        }, DispatcherPriority.Normal);
                  }

                  // Looks up the folder by drive key and folder name relative to the drive.
                  Folder folder = mediaLibrary.Entities.Folder
                                                       .FirstOrDefault((f) => f.FKDrive == drive.PKDrive && f.FolderName == folderName);

                  // If no folder has been found we need to create one.
                  if (folder == null)
                  {
                    // If it is not a folder below a moveit container folder create it in the media library database. Otherwise we do not set it into the database now but we will when the moveit folder item items are get from device.
                    if (drive.VolumeId.IsNullOrEmpty())
                    {
                      // Created with key 0 and saved, then read back so the stored entity with its
                      // assigned key is used.
                      folder = Folder.CreateFolder(0, drive.PKDrive, folderName, 0);
                      mediaLibrary.Entities.Folder.AddObject(folder);
                      mediaLibrary.Save(true);

                      folder = mediaLibrary.Entities.Folder
                                                       .FirstOrDefault((f) => f.FKDrive == drive.PKDrive && f.FolderName == folderName);
                    }
                    else
                    {
                      // Drives with a VolumeId get their folder through ForceFolder instead.
                      folder = mediaLibrary.ForceFolder(drive, folderName);
                    }
                  }

                  updateFile.FileEntity = folder.GetFile(updateFile.FileUri);
                  if (updateFile.FileEntity == null)
                  {
                    // File does not exist in library.
                    if (updateFile.FileUri.Scheme == "http")
                    {
                      // http files take size, times, kind and thumbnails from the local entity,
                      // because no metadata was read from the device.
                      updateFile.FileEntity = CopyToDeviceTask.AddFile(fileSystem, mediaLibrary, folder, updateFile.FileUri, operatingItem.FileEntity);
                    }
                    else
                    {
                      // Non-http files are built from the metadata read above; this overload sets
                      // updateFile.FileEntity itself.
                      CopyToDeviceTask.AddFile(fileSystem, mediaLibrary, folder, updateFile);
                    }
                  }
                  else
                  {
                    // File exists, update library entry.
                    CopyToDeviceTask.UpdateFile(fileSystem, updateFile);
                  }

                  // Coordinates come from the local entity in every branch, so new and updated
                  // entries both carry them.
                  updateFile.FileEntity.Longitude = operatingItem.FileEntity.Longitude;
                  updateFile.FileEntity.Latitude = operatingItem.FileEntity.Latitude;
                }
                else
                {
                  Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "CopyToDeviceTask-UpdateToMediaLibrary: file '{0}' Metadata == null", updateFile.FileUri));
                }
              }
              else
              {
                Trace.TraceInformation("driveName is null!");
              }

              // One save covers the new or updated file entry; the AddFile and UpdateFile helpers
              // do not save.
              mediaLibrary.Save(true);
            }
            catch (Exception exception)
            {
              // Exceptions are only traced, so the item keeps its success result and the fallback
              // below still runs.
              MHStackTrace.Instance.Trace(exception);
            }

            // When the earlier rehash did not happen, for example because metadata was missing,
            // the hash is rebuilt from the operating item's own name, size and modification time.
            if (operatingItem.Uri.IsFile && !hashValueGenerated)
            {
              MediaLibraries.LocalLibrary.Invoke(
                  (MediaLibrary localLibrary) =>
                  {
                    // Checked again here because this callback runs later on the local library's
                    // dispatcher.
                    if (hashValueGenerated)
                    {
                      return;
                    }

                    string oldHashValue = operatingItem.FileEntity.HashValueAtImport;
                    string newHashValue = MediaLibrary.GenerateFileHashValueForImport(operatingItem.FileName, operatingItem.FileSize, operatingItem.FileModificationTime);

                    if (string.IsNullOrEmpty(oldHashValue))
                    {
                      operatingItem.FileEntity.HashValueAtImport = newHashValue;
                      localLibrary.Save(true);
                    }
                    else
                    {
                      foreach (File file in localLibrary.Entities.File.Where((@file) => @file.HashValueAtImport == oldHashValue))
                      {
                        file.HashValueAtImport = newHashValue;
                      }

                      localLibrary.Save(true);
                    }
                  }, DispatcherPriority.Normal);
            }
          }, DispatcherPriority.Normal);
    }

    private void UpdateThumbnails()
    {
      // Chunk size comes from settings and multicore support is off for these extraction tasks.
      int chunkSize = CommonSettings.Instance.DeviceChunkSize;
      bool isMulticoreSupport = false;

      // BeginInvoke queues the work and returns, so OnFinished does not wait for the drives or
      // tasks.
      LibraryAdapter.BeginInvoke(
          (MediaLibrary mediaLibrary) =>
          {
            // Every device volume gets its drive ensured and its own ThumbnailExtractionTask,
            // whether or not files were copied to it.
            foreach (VolumeInfo volume in TargetDevice.Volumes)
            {
              Drive drive = mediaLibrary.ForceDrive(volume.Uri.AbsoluteUri, this.TargetDevice != null && !this.TargetDevice.IsUSBDevice);
              PowerManagementHelper.SetPowerManagementMode();
              LibraryAdapter.TaskScheduler.Add(new ThumbnailExtractionTask(LibraryAdapter, GenericFileSystem.Instance, drive, chunkSize, isMulticoreSupport));
            }
          });
    }

    private static void AddFile(IFileSystem fileSystem, MediaLibrary mediaLibrary, Folder folder, FileUpdateInfo fileUpdateInfo)
    {
      // A missing file adds nothing and leaves FileEntity null.
      IFileInfo fileInfo = fileSystem.GetFileInfo(fileUpdateInfo.FileUri);
      if (fileInfo == null)
      {
        return;
      }

      Uri directoryUri = fileSystem.GetDirectoryName(fileInfo.Uri);
      string fileName = LibraryPathHelper.GetFileNamePart(fileInfo.Uri);

      // Explicitly use the metadata's file size since the fileInfo might be misleading if the media file links to another file.
      File file = File.CreateFile(
          0,
          folder.PKFolder,
          LibraryPathHelper.GetFileNamePart(fileUpdateInfo.FileUri),
          LibraryPathHelper.GetExtensionPart(fileUpdateInfo.FileUri),
          fileUpdateInfo.Metadata.FileSize,
          fileInfo.LastWriteTimeUtc,
          fileInfo.CreationTimeUtc,
          fileUpdateInfo.Metadata.MediaKind.ToString(),
          fileSystem.GetLocalizedFolderName(directoryUri),
          MediaLibrary.GenerateGuid(),
          DateTime.Now);

      // ThumbnailState None marks the new entry as having no thumbnail yet.
      file.Folder = folder;
      file.Title = fileName;
      file.ThumbnailState = ThumbnailState.None;

      file.UpdateMetadataFrom(fileUpdateInfo.Metadata);

      // Stored back so the caller can set coordinates on the new entity.
      fileUpdateInfo.FileEntity = file;

      // Added to the context but not saved; UpdateToMediaLibrary saves afterwards.
      mediaLibrary.Entities.AddToFile(file);
    }

    private static File AddFile(IFileSystem fileSystem, MediaLibrary mediaLibrary, Folder folder, Uri uri, File localFile)
    {
      Uri directoryUri = fileSystem.GetDirectoryName(uri);
      string fileName = LibraryPathHelper.GetFileNamePart(uri);

      DateTime fileModificationTime = localFile.FileModificationTime;
      // Cut to whole seconds, matching the time UpdateToMediaLibrary hashed for http targets.
      DateTime newFileModificationTime = new DateTime(fileModificationTime.Year, fileModificationTime.Month, fileModificationTime.Day, fileModificationTime.Hour, fileModificationTime.Minute, fileModificationTime.Second, fileModificationTime.Kind);

      // Use the local file's size and modification time.
      File file = File.CreateFile(
          0,
          folder.PKFolder,
          LibraryPathHelper.GetFileNamePart(uri),
          LibraryPathHelper.GetExtensionPart(uri),
          localFile.FileSize,
          newFileModificationTime,
          localFile.FileCreationTime,
          localFile.MediaKind.ToString(),
          fileSystem.GetLocalizedFolderName(directoryUri),
          MediaLibrary.GenerateGuid(),
          DateTime.Now);

      file.ItemCreationTime = localFile.ItemCreationTime;
      file.Folder = folder;
      file.Title = fileName;

      file.MimeType = localFile.MimeType;
      file.Longitude = localFile.Longitude;
      file.Latitude = localFile.Latitude;

      // Thumbnails already made for the local file are copied to the new entry instead of being
      // extracted again.
      if (localFile.ThumbnailState == ThumbnailState.Complete)
      {
        ThumbnailExtraction thumbnailExtractionMode = localFile.Uri.GetThumbnailExtractionMode();

        MediaObjectId localFileMather = MediaLibrary.ObjectIdPathMapper.GetObjectIdFromWindowsBaseName(
            localFile.Folder.MediaObjectFolderId,
            localFile.FileName + localFile.Extension);
        MediaObjectId sourceFileMatcher = new MediaObjectId(file.FKFolder, file.FileName + file.Extension, true);

        // A local time with Unspecified kind is treated as UTC for the cache lookup only.
        if (fileModificationTime.Kind == DateTimeKind.Unspecified)
        {
          fileModificationTime = DateTime.SpecifyKind(fileModificationTime, DateTimeKind.Utc);
        }

        Stream thumbnailStream = ThumbnailExtractor.GetThumbnailStreamFromSmm(localFileMather, ThumbnailSize.Medium, fileModificationTime, thumbnailExtractionMode);
        // Medium and large sizes are each read under the local file's ID and stored under the new
        // file's ID and truncated time.
        ThumbnailExtractor.PutThumbnailStream(sourceFileMatcher, ThumbnailSize.Medium, file.FileModificationTime, thumbnailStream);

        Stream bigThumbnailStream = ThumbnailExtractor.GetThumbnailStreamFromSmm(localFileMather, ThumbnailSize.Large, fileModificationTime, thumbnailExtractionMode);
        ThumbnailExtractor.PutThumbnailStream(sourceFileMatcher, ThumbnailSize.Large, file.FileModificationTime, bigThumbnailStream);

        file.ThumbnailState = ThumbnailState.Complete;
      }
      else
      {
        file.ThumbnailState = ThumbnailState.None;
      }

      mediaLibrary.Entities.AddToFile(file);

      return file;
    }

    private static void UpdateFile(IFileSystem fileSystem, FileUpdateInfo fileUpdateInfo)
    {
      // Nothing is updated when the file info is missing.
      IFileInfo fileInfo = fileSystem.GetFileInfo(fileUpdateInfo.FileUri);
      if (fileInfo == null)
      {
        return;
      }

      File file = fileUpdateInfo.FileEntity;
      // Entities that are deleted or detached from the context are left alone.
      if (file == null || file.EntityState == EntityState.Deleted || file.EntityState == EntityState.Detached)
      {
        return;
      }

      // Resetting the thumbnail state, time and metadata and giving a new Guid marks the replaced
      // file as changed content.
      file.ThumbnailState = ThumbnailState.None;
      file.FileModificationTime = fileInfo.LastWriteTimeUtc;
      file.UpdateMetadataFrom(fileUpdateInfo.Metadata);
      file.Guid = MediaLibrary.GenerateGuid();

      // A file in an error state is unhidden and its error cleared, since a new copy now exists.
      if (file.ErrorState != ErrorState.None)
      {
        if (file.IsHidden.Value)
        {
          file.IsHidden = false;
        }

        file.ErrorState = ErrorState.None;
      }
    }
  }
}
