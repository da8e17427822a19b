/*
 * Copies or transcodes media items onto a target device, one item per ProcessItem call, then
 * passes the items that succeeded to an export callback along with a playlist name. The
 * CopyMediaToDeviceParameters object shapes the run. It gets the task's start and finish calls, it
 * can settle an item before any work is done, and it supplies the transcoding profile that chooses
 * between transcoding and a plain copy. The current Transcoder is kept in a property so that
 * OnCancel and the progress handler can reach it. A counter detects the last processed item and
 * triggers the export.
 */
namespace Elnolin.DeviceOperations
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.IO;

  using Nero.DeviceManagerLibrary;
  using Nero.Framework.MediaLibrary.Helper;
  using NMDataServicesLib;
  using System.Linq;

  /// <summary>
  /// Encoder settings held as plain properties. A default instance has null strings and zero
  /// numbers, so Init must be called to fill in the defaults below.
  /// </summary>
  public struct AppleDeviceProfileSetting
  {
    public void Init()
    {
      this.ProfileClassId = "{90000001-E965-440D-9C3E-E04704629F99}";
      this.Width = 640;
      this.Height = 480;
      this.VideoEncoderType = "Encoding.Video.Avc";
      this.AudioEncoderType = "Encoding.Audio.Aac.LowComplexity";
      this.AudioSamplingRate = 44100;
      this.AudioBitrate = 112000;
      this.AudioChannels = 2;
      this.VideoBitrate = 1400000;
      this.VideoFrameRate = 30;
      this.RateControlType = "abr";
      this.EnableMacroBlocks = false;
      this.EnableBidirectionalPrediction = false;
      this.EnableDeblocking = true;
      this.EnableCABAC = false;
      this.EnableWeightedPrediction = false;
      this.Enable8Transform = false;
      this.MaxReferenceFrames = 1;
      this.MaxMotionRangeY = 16;
    }

    public string ProfileClassId { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public string VideoEncoderType { get; set; }

    public string AudioEncoderType { get; set; }

    public int AudioSamplingRate { get; set; }

    public int AudioBitrate { get; set; }

    public int AudioChannels { get; set; }

    public string RateControlType { get; set; }

    public int VideoBitrate { get; set; }

    public double VideoFrameRate { get; set; }

    public bool EnableMacroBlocks { get; set; }

    public bool EnableBidirectionalPrediction { get; set; }

    public bool EnableDeblocking { get; set; }

    public bool EnableCABAC { get; set; }

    public bool EnableWeightedPrediction { get; set; }

    public bool Enable8Transform { get; set; }

    public int MaxReferenceFrames { get; set; }

    public int MaxMotionRangeY { get; set; }
  }

  public class CopyToAppleDeviceTask : DeviceTask
  {
    private string playlistName;
    private bool isHardwareAccelerationEnabled;
    private CopyMediaToDeviceParameters copyMediaToDeviceParameters;
    private Func<IEnumerable<IOperatingMediaItem>, string, bool> exportFilesToITunes;
    /// <summary>
    /// Counts finished items and is compared with OperatingItems.Count() to find the last one.
    /// Items settled by the parameters' ProcessItem return before the increment and are not
    /// counted.
    /// </summary>
    private int processedItemCount;

    /// <summary>
    /// Set to true when a transcode starts and not reset afterwards, so OnCancel only forwards a
    /// cancel once some item has been transcoded.
    /// </summary>
    public bool IsTranscoding { get; private set; }

    public Transcoder Transcoder { get; private set; }

    // Constructor
    public CopyToAppleDeviceTask(IEnumerable<IOperatingMediaItem> items, DeviceItem targetDevice, string playlistName, bool isHardwareAccelerationEnabled, CopyMediaToDeviceParameters copyMediaToDeviceParameters, Func<IEnumerable<IOperatingMediaItem>, string, bool> exportFilesToITunes)
      : base(items, targetDevice)
    {
      // The base constructor has already received targetDevice by this point. This check stops the
      // CurrentVolumeInfo read below from failing on a null device.
      if (targetDevice == null)
      {
        throw new ArgumentNullException("targetDevice");
      }

      if (copyMediaToDeviceParameters == null)
      {
        throw new ArgumentNullException("copyMediaToDeviceParameters");
      }

      this.OperationType = OperationType.Copy;
      this.TargetDevice = targetDevice;
      this.TargetDeviceType = DeviceType.Device;
      this.TargetVolume = this.TargetDevice.CurrentVolumeInfo.Uri;
      this.playlistName = playlistName;
      this.isHardwareAccelerationEnabled = isHardwareAccelerationEnabled;
      this.copyMediaToDeviceParameters = copyMediaToDeviceParameters;
      this.exportFilesToITunes = exportFilesToITunes;
    }

    protected override void OnTaskStarted()
    {
      base.OnTaskStarted();
      // Lets the parameters do their per-run work, such as the license check for video, before the
      // first item is processed.
      this.copyMediaToDeviceParameters.OnTaskStarted();
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    protected override void ProcessItem(IOperatingMediaItem operatingItem)
    {
      if (operatingItem == null)
      {
        throw new ArgumentNullException("operatingItem");
      }

      // A true result means the parameters have already set the item's result. The item is then
      // skipped entirely, including the counter below.
      if (this.copyMediaToDeviceParameters.ProcessItem(operatingItem))
      {
        return;
      }

      // Passing true selects the device-specific codec and size branch in the parameters.
      TranscoderInfo transcoderInfo = this.copyMediaToDeviceParameters.GetTranscoderInfo(operatingItem, true);
       if (transcoderInfo != null)
      {
        this.IsTranscoding = true;
        this.Transcoder = new Transcoder(operatingItem, this.TargetDevice, this.TargetVolume, operatingItem.ResultFile, transcoderInfo, this.isHardwareAccelerationEnabled, false);
        this.Transcoder.ProgressChanged += this.Transcoder_ProgressChanged;
        this.Transcoder.Start(false);
        // Blocks until transcoding ends. Progress events fire meanwhile and are turned into task
        // progress by Transcoder_ProgressChanged.
        this.Transcoder.WaitTranscodingFinished();

        try
        {
          // The transcoded output is copied to the target only when it succeeded and the file
          // exists. The copy overwrites any existing file.
          if (this.Transcoder.SourceFile.Result == ItemResult.Succeeded && File.Exists(this.Transcoder.SourcePath))
          {
            File.Copy(this.Transcoder.SourcePath, this.Transcoder.TargetUri.LocalPath, true);
          }

          operatingItem.Result = this.Transcoder.SourceFile.Result;
          operatingItem.ResultFile = this.Transcoder.TargetUri;
        }
        catch (Exception e)
        {
          MHStackTrace.Instance.Trace(e);
          operatingItem.Result = ItemResult.Failed;
        }
        finally
        {
          // The temporary folder is removed whether the copy succeeded or threw.
          this.Transcoder.DeleteTempFolder();
        }
      }
       else if (operatingItem.TranscoderInfo == null)
      {
        // Reached only when the parameters returned no profile and the item carries no
        // TranscoderInfo of its own. Otherwise the item's result is left unchanged.
        try
        {
          operatingItem.ResultFile = new Uri(operatingItem.ResultFile, new Uri(operatingItem.FileName + operatingItem.Extension, UriKind.Relative));

          if (operatingItem.Device != null)
          {
            operatingItem.Device.CopyFile(operatingItem.Uri, operatingItem.ResultFile,
                                           operatingItem.MediaItem, (int)NMDS_CopyFileOption.NMDS_ConfirmOverWrite, this.Progress);
          }
          else if (operatingItem.Uri != operatingItem.ResultFile)
          {
            // Copying onto the same path is skipped by the condition above. An existing target is
            // overwritten.
            File.Copy(operatingItem.Uri.LocalPath, operatingItem.ResultFile.LocalPath, true);
          }

          operatingItem.Result = ItemResult.Succeeded;
        }
        catch (Exception e)
        {
          MHStackTrace.Instance.Trace(e);
          operatingItem.Result = ItemResult.Failed;
          // An int stored under "reason" in the exception's Data replaces Failed. For example, a
          // value of 3 becomes (ItemResult)3.
          if (e.Data.Contains("reason"))
          {
            var reason = e.Data["reason"] as int?;
            if (reason != null)
            {
              operatingItem.Result = (ItemResult)reason.Value;
            }
          }
        }
      }

      this.processedItemCount++;
      // Count() enumerates OperatingItems again on every call.
      if (this.processedItemCount == this.OperatingItems.Count())
      {
        this.OnLastItemFinished();
      }
    }

    protected override void OnFinished()
    {
      base.OnFinished();
      this.copyMediaToDeviceParameters.OnFinished();
    }

    protected override void OnCancel()
    {
       // The running transcode is cancelled before the base cancel, so WaitTranscodingFinished in
       // ProcessItem can return.
       if (this.IsTranscoding && this.Transcoder != null)
      {
        this.Transcoder.Cancel();
      }

      base.OnCancel();
    }

    private void OnLastItemFinished()
    {
       // Where is lazy, so IsSuccess is evaluated when the callback enumerates the items.
       var successItems = this.OperatingItems.Where(item => item.IsSuccess);
       this.exportFilesToITunes(successItems, this.playlistName);
    }

    private void Transcoder_ProgressChanged(object sender, EventArgs e)
    {
      double totalProgress = this.Transcoder.TotalProgress;
      // Progress is scaled to 100000 steps. A TotalProgress of 0.25 reports 25000 of 100000.
      this.ReportProgress(Convert.ToInt32(totalProgress * 100000), 100000);
    }
  }
}
