/*
 * Builds a per-item video transcoding profile and gates the run on license limitations.
 * GetTranscoderInfo chooses codecs by device type and the high-quality flag, and chooses a
 * starting frame size by resolution. It then adjusts that size and reads the rotation from the
 * source's video stream metadata before writing everything into a COM profile. OnTaskStarted runs
 * the license check once, and every later ProcessItem call then rejects items while the run is
 * limited. Only one profile is held at a time: each GetTranscoderInfo call, and OnFinished,
 * releases the previous one.
 */
namespace Elnolin.DeviceOperations
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.IO;
  using System.Runtime.InteropServices;

  using Nero.Framework.MediaLibrary.Helper;
  using Nero.Framework.SmmBasics;
  using Nero.Framework.SmmContracts;
  using Nero.License;
  using Nero.Library;
  using Nero.MediaLibrary;
  using NMTTranscoderLib;
  using System.Collections.Generic;
  using System.Windows.Threading;
  using Nero.Framework.MediaLibrary;
  using System.Linq;
  using Elnolin.Sdk.Helper;

  public class CopyVideoToDeviceParameters : CopyMediaToDeviceParameters
  {
    private bool isHighQualityEnabled;
    private TranscodeResolution transcodeResolution;
    private TranscoderInfo transcoderInfo;
    /// <summary>
    /// Set by OnTaskStarted. It stays false when the resolution is Origin, because no check runs in
    /// that case.
    /// </summary>
    private bool isLimited;

    /// <summary>
    /// Origin gives an empty extension. Otherwise the extension depends only on the high-quality
    /// flag, including for device targets.
    /// </summary>
    public override string TargetExtension
    {
      get
      {
        if (transcodeResolution == TranscodeResolution.Origin)
        {
          return string.Empty;
        }

        return this.isHighQualityEnabled ? ".mp4" : ".3gp";
      }
    }

    public CopyVideoToDeviceParameters(bool isHighQualityEnabled, TranscodeResolution resolution)
    {
      this.isHighQualityEnabled = isHighQualityEnabled;
      this.transcodeResolution = resolution;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public override TranscoderInfo GetTranscoderInfo(IOperatingMediaItem operatingItem, bool appleDevice)
    {
      if (operatingItem == null)
      {
        throw new ArgumentNullException("operatingItem");
      }

      // each item has its own size, rotation and extension: release the previous item's profile
      this.OnFinished();

      // Stays 0 unless a video stream reports a rotation.
      double rotation = 0;
      var profileFactory = new NMProfileFactoryGenericClass();

      // {3A1C53C4-A946-4218-939F-B744F03318F3}
      INMTranscoderProfileGeneric transcoderProfile = profileFactory.CreateProfileByType("NMT.ProfileType.NeroDigital.Generic..{3A1C53C4-A946-4218-939F-B744F03318F3}");
      // Only the factory is released here. The created profile lives on inside the returned
      // TranscoderInfo.
      Marshal.ReleaseComObject(profileFactory);
      // With a null profile all setup is skipped, and a TranscoderInfo holding a null profile is
      // still returned.
      if (transcoderProfile != null)
      {
        string classId = string.Empty;
        int width = 0, height = 0;
        string audioEncoder = null;
        string videoEncoder = null;
        int audioBitrate = 0;
        int videoBitrate = 0;
        // The device branch takes precedence over the high-quality flag when choosing class id,
        // codecs and audio bitrate.
        if (appleDevice)
        {
          classId = "{6000000F-E965-440D-9C3E-E04704629F99}";
          audioEncoder = "Encoding.Audio.Aac.LowComplexity";
          videoEncoder = "Encoding.Video.Avc";
          audioBitrate = 320000;
        }
        else if (isHighQualityEnabled)
        {
          classId = "{90000002-E965-440D-9C3E-E04704629F99}";
          audioEncoder = "Encoding.Audio.Aac.LowComplexity";
          videoEncoder = "Encoding.Video.Mpeg4";
          audioBitrate = 320000;
        }
        else
        {
          classId = "{5000000A-E965-440D-9C3E-E04704629F99}";
          audioEncoder = "Encoding.Audio.Mp3";
          videoEncoder = "Encoding.Video.H263";
          audioBitrate = 192000;
        }

        // Device targets have two sizes, with MediumResolution falling to the smaller one. Other
        // targets have three sizes.
        if (appleDevice)
        {
          if (transcodeResolution == TranscodeResolution.HighResolution)
          {
            width = 1280;
            height = 720;
            videoBitrate = 2400000;
          }
          else
          {
            width = 640;
            height = 368;
            videoBitrate = 800000;
          }
        }
        else
        {
          if (transcodeResolution == TranscodeResolution.HighResolution)
          {
            width = 1280;
            height = 720;
            videoBitrate = 2000000;
          }
          else if (transcodeResolution == TranscodeResolution.MediumResolution)
          {
            width = 480;
            height = 360;
            videoBitrate = 500000;
          }
          else
          {
            width = 352;
            height = 288;
            videoBitrate = 400000;
          }
        }

        try
        {
          // The list order matters: index 1 is read as the dimension and index 2 as the stream
          // type in the loop below.
          List<IPropertyKey> propertyKeys = new List<IPropertyKey>();
          propertyKeys.Add(
            PropertyKeyFactory.Create(PredefinedPropertyKey.ExtendedMediaStreamIndexKey));
          propertyKeys.Add(
            PropertyKeyFactory.Create(PredefinedPropertyKey.DimensionKey));
          propertyKeys.Add(
            PropertyKeyFactory.Create(PredefinedPropertyKey.ExtendedMediaStreamTypeKey));
          propertyKeys.Add(
            PropertyKeyFactory.Create(ExtendedPropertyKey.ExtendedMediaStreamRotationKey));
          IMediaPath path = null;
          // Items without a library entry are looked up by their Uri. Library items are mapped to
          // a media path on the local library's dispatcher.
          if (operatingItem.FileEntity == null)
          {
            path = new MediaPath(operatingItem.Uri, false);
          }
          else
          {
            path =
              MediaLibraries.LocalLibrary.Invoke(
                mediaLibrary => SmmComponents.PathMapper.GetPathToObject(
                  Nero.Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetObjectIdFromWindowsBaseName(
                    operatingItem.FileEntity.Folder.MediaObjectFolderId, operatingItem.FileEntity.FileName + operatingItem.FileEntity.Extension)),
                DispatcherPriority.Normal);
          }

          DateTime fileModificationTime = operatingItem.FileEntity == null ? operatingItem.FileModificationTime : operatingItem.FileEntity.FileModificationTime;
          IObjectMetadata metadata =
                SmmComponents.GlobalMetadataProvider.GetMetadata(path, propertyKeys, fileModificationTime, default(GmdsUpdate));

          // Every video stream overwrites the size and rotation, so with several video streams the
          // last one wins.
          for (int i = 0; i < metadata.StreamCount; i++)
          {
            IPropertyContainer streamMetadata = metadata.GetStreamMetadata(i);
            if (((string)streamMetadata.TryGetObject(propertyKeys[2])).Equals(StreamTypeVideo, StringComparison.OrdinalIgnoreCase))
            {
              Dimension? dimension = streamMetadata.TryGetObject(propertyKeys[1]) as Dimension?;
              if (dimension != null && dimension.Value.Width > 0 && dimension.Value.Height > 0)
              {
                // High quality clamps each side to the source independently. A 1280x720 start with
                // a 640x480 source gives 640x480, and with a 1000x1080 source gives 1000x720.
                if (this.isHighQualityEnabled)
                {
                  width = Math.Min(width, dimension.Value.Width);
                  height = Math.Min(height, dimension.Value.Height);
                }
                else
                {
                  // Otherwise a fixed tier is picked from the source width alone, replacing the
                  // starting size but not the bitrate. For example, HighResolution with an
                  // 800-wide source gives 480x360.
                  if (transcodeResolution == TranscodeResolution.HighResolution)
                  {
                    if (dimension.Value.Width >= 1280)
                    {
                      width = 1280;
                      height = 720;
                    }
                    else if (dimension.Value.Width >= 480)
                    {
                      width = 480;
                      height = 360;
                    }
                    else if (dimension.Value.Width >= 352)
                    {
                      width = 352;
                      height = 288;
                    }
                    else
                    {
                      width = 176;
                      height = 144;
                    }
                  }
                  else if (transcodeResolution == TranscodeResolution.MediumResolution)
                  {
                    if (dimension.Value.Width >= 480)
                    {
                      width = 480;
                      height = 360;
                    }
                    else if (dimension.Value.Width >= 352)
                    {
                      width = 352;
                      height = 288;
                    }
                    else
                    {
                      width = 176;
                      height = 144;
                    }
                  }
                  else
                  {
                    if (dimension.Value.Width >= 352)
                    {
                      width = 352;
                      height = 288;
                    }
                    else
                    {
                      width = 176;
                      height = 144;
                    }
                  }
                }
              }

              // The key matches propertyKeys[3]. The boxed value must be a double for the cast
              // below.
              var metaRotation =
                streamMetadata.TryGetObject(PropertyKeyFactory
                        .Create(ExtendedPropertyKey.ExtendedMediaStreamRotationKey));
              if (metaRotation != null)
              {
                rotation = (double)(metaRotation);
              }
            }
          }
        }
        catch (Exception e)
        {
          // On failure the profile is released and null is returned, which leads the device task
          // to its plain-copy branch.
          MHStackTrace.Instance.Trace(e);
          Marshal.ReleaseComObject(transcoderProfile);
          return null;
        }

        // Reduces the size to an aspect ratio: 1280x720 gives 16x9, 640x368 gives 40x23 and
        // 352x288 gives 11x9.
        int captureWidth = width, captureHeight = height;
        DivideByGcd(ref captureWidth, ref captureHeight);
        var profile = transcoderProfile.PropertyContainer;
        // Each property is written only if the profile reports it as supported, so unsupported
        // settings are silently left at the profile's values.
        if (profile.get_IsPropertySupported("NMT.GeneralProperty.NDProfileType"))
        {
          profile.set_PropertyValue("NMT.GeneralProperty.NDProfileType", classId);
        }

        var videoProp = transcoderProfile.get_VideoPropertyContainer(0);
        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.Encoding"))
        {
          videoProp.set_PropertyValue("NMT.VideoProperty.Encoding", videoEncoder);
        }

        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.Height"))
        {
          videoProp.set_PropertyValue("NMT.VideoProperty.Height", height);
        }

        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.Width"))
        {
          videoProp.set_PropertyValue("NMT.VideoProperty.Width", width);
        }

        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.AspectRatioX"))
        {
          videoProp.set_PropertyValue("NMT.VideoProperty.AspectRatioX", captureWidth);
        }

        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.AspectRatioY"))
        {
          videoProp.set_PropertyValue("NMT.VideoProperty.AspectRatioY", captureHeight);
        }

        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.Bitrate"))
        {
          videoProp.set_PropertyValue("NMT.VideoProperty.Bitrate", videoBitrate);
        }

        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.FrameRate"))
        {
          // Frame rate, audio channels and sample rate are fixed at 30, 2 and 44100 whatever the
          // source is.
          videoProp.set_PropertyValue("NMT.VideoProperty.FrameRate", 30);
        }

        if (videoProp.get_IsPropertySupported("NMT.VideoProperty.BitrateMode"))
        {
          videoProp.set_PropertyValue("NMT.VideoProperty.BitrateMode", "BitrateMode.Average");
        }
        
        var audioProp = transcoderProfile.get_AudioPropertyContainer(0);
        if (audioProp.get_IsPropertySupported("NMT.AudioProperty.Encoding"))
        {
          audioProp.set_PropertyValue("NMT.AudioProperty.Encoding", audioEncoder);
        }

        if (audioProp.get_IsPropertySupported("NMT.AudioProperty.Bitrate"))
        {
          audioProp.set_PropertyValue("NMT.AudioProperty.Bitrate", audioBitrate);
        }

        if (audioProp.get_IsPropertySupported("NMT.AudioProperty.Channels"))
        {
          audioProp.set_PropertyValue("NMT.AudioProperty.Channels", 2);
        }

        if (audioProp.get_IsPropertySupported("NMT.AudioProperty.SampleRate"))
        {
          audioProp.set_PropertyValue("NMT.AudioProperty.SampleRate", 44100);
        }

        if (audioProp.get_IsPropertySupported("NMT.AudioProperty.BitrateMode"))
        {
          audioProp.set_PropertyValue("NMT.AudioProperty.BitrateMode", "BitrateMode.Average");
        }
      }

      // SourceFileExtension comes from the Uri path, for example ".avi". The info is stored so
      // that OnFinished or the next call can release its profile.
      this.transcoderInfo = new TranscoderInfo(this.TargetExtension, string.Empty, transcoderProfile) { SourceFileExtension = Path.GetExtension(operatingItem.Uri.AbsolutePath), Rotation = rotation };
      return this.transcoderInfo;
    }

    public override void OnTaskStarted()
    {
      // Origin copies without transcoding, so no license check runs.
      if (transcodeResolution == TranscodeResolution.Origin)
        return;

      if (this.isHighQualityEnabled)
      {
        // The check runs through the wrapper's Monitor, and the wrapper is disposed afterwards.
        using (AdvertisingSessionWrapper ad = AdvertisingSessionWrapper.Create())
        {
          ad.PrepareOnRetry(null).Monitor(
            new Action(
              () =>
              {
                var limitations = new LicenseLimitationId[2];
                limitations[0] = LicenseLimitationId.HighQualityTranscodingEnabled;
                limitations[1] = LicenseLimitationId.SmartTranscodingHighQualityProfile;
                // isLimited becomes true when GetMultipleLimitations, asked about both ids with
                // the All flag, returns false.
                this.isLimited = !LicenseHelper.GetMultipleLimitations(limitations, MultipleLimitationCombination_Flag.All, GetLimitation_Flag.Default);
              }));
        }
      }
      else
      {
        using (AdvertisingSessionWrapper ad = AdvertisingSessionWrapper.Create())
        {
          ad.PrepareOnRetry(null).Monitor(
            new Action(
              () =>
              {
                var limitations = new LicenseLimitationId[2];
                limitations[0] = LicenseLimitationId.SmartTranscodingDivxProfile;
                limitations[1] = LicenseLimitationId.SmartTranscodingHighQualityProfile;
                this.isLimited = !LicenseHelper.GetMultipleLimitations(limitations, MultipleLimitationCombination_Flag.All, GetLimitation_Flag.Default);
              }));
        }
      }
    }

    public override bool ProcessItem(IOperatingMediaItem operatingItem)
    {
      if (operatingItem == null)
      {
        throw new ArgumentNullException("operatingItem");
      }

      // While limited, every item is marked TranscodingFailed with FormatIsNotSupport. Returning
      // true makes the task skip it.
      if (this.isLimited)
      {
        operatingItem.Result = ItemResult.TranscodingFailed;
        operatingItem.TranscodingResult = TranscodingResult.FormatIsNotSupport;
        return true;
      }

      return  false;
    }

    /// <summary>
    /// Clearing the field makes a second call do nothing. The same method is also called at the
    /// start of each GetTranscoderInfo.
    /// </summary>
    public override void OnFinished()
    {
      if (this.transcoderInfo != null && this.transcoderInfo.TranscoderProfile != null)
      {
         Marshal.ReleaseComObject(this.transcoderInfo.TranscoderProfile);
        this.transcoderInfo = null;
      }
    }

    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    private static void DivideByGcd(ref int a, ref int b)
    {
      // Returning early here avoids a modulo by zero and leaves both values unchanged.
      if (a == 0 || b == 0)
      {
        return;
      }

      // Euclid's algorithm. For 1280 and 720 the remainders are 560, 160, 80 and then 0, so the
      // divisor is 80 and the result is 16 and 9.
      int max = Math.Max(a, b);
      int min = Math.Min(a, b);
      int remainder = max % min;
      while (remainder != 0)
      {
        int tmpMin = min;
        min = remainder;
        remainder = tmpMin % min;
      }

      a = a / min;
      b = b / min;
    }
  }
}
