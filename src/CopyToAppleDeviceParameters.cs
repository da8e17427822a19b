/*
 * Builds transcoder settings for copying media to a device and decides, per item, whether
 * transcoding is needed at all. GetTranscoderInfo returns null for items that go through
 * unchanged; otherwise it picks a video (.mp4) or audio (.mp3) builder. Both builders take their
 * values from ReadProfileSettings, which merges built-in defaults, an XML profile file in the
 * library folder and, for OriginalResolution, the source video's own size. OnTaskStarted sets a
 * licence flag that ProcessItem reads, so it must run before items are processed. The last built
 * TranscoderInfo is kept in a field so that OnFinished can release its COM profile.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Threading;
    using System.Xml;

    /// <summary>
    /// Parameters for copy/transcode operations when working with an Apple device .
    /// </summary>
    /// <remarks>
    /// This class implements the <see cref="ICopyToDeviceParameters"/>.
    /// </remarks>
    /// <remarks>
    /// 
    /// 
    ///    1. Use this class if you want to copy media items to an Apple device.
    /// 
    ///    2. To run a task, make a new object of the class <see cref="DeviceOperation"/>.
    /// 
    /// 
    /// <para>
    /// <example>
    /// This example describes how to use the <see cref="CopyToAppleDeviceParameters"/> to copy media items.
    /// <code>
    /// CopyToAppleDeviceParameters copyParameters = new CopyToAppleDeviceParameters(videoTranscoding);
    /// DeviceOperation copyOp = new DeviceOperation(100, device, copyParameters, mediaItems);
    /// copyOp.CopyMedia();
    /// </code>
    /// </example>
    /// </para>
    /// </remarks>
    public class CopyToAppleDeviceParameters : CopyMediaToDeviceParameters
    {
        /// <summary>
        /// Apple Device.xml.
        /// </summary>
        private const string AppleDeviceProfileName = "Apple Device.xml";

        /// <summary>
        /// Apple Device HD.xml.
        /// </summary>
        private const string AppleDeviceHDProfileName = "Apple Device HD.xml";

        /// <summary>
        /// The supported audio extensions.
        /// </summary>
        private static readonly IEnumerable<string> supportedAudioExtensions = new string[] { ".AIF", ".AIFF", ".MP3", ".WAV", ".WAVE" };

        /// <summary>
        /// The transcoder information.
        /// </summary>
        private TranscoderInfo transcoderInfo;

        /// <summary>
        /// Boolean flag indicating whether the Apple copy function is limited
        /// </summary>
        private bool isLimited;

        /// <summary>
        /// The video transcoding.
        /// </summary>
        private VideoTranscoding videoTranscoding;

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyToAppleDeviceParameters"/> class.
        /// </summary>
        /// <param name="videoTranscoding">The video transcoding mode.</param>
        public CopyToAppleDeviceParameters(VideoTranscoding videoTranscoding)
        {
            // The mode is fixed for the life of the instance and steers GetTranscoderInfo,
            // ReadProfileSettings and OnTaskStarted.
            this.videoTranscoding = videoTranscoding;
        }

        /// <summary>
        /// Gets an value declaring the target file extension after a transcoding operation.
        /// </summary>
        /// <value>
        /// An array of target file extensions. This is does not included the '.' eg.'avi','wmv'.Empty if no
        /// specific file extension required.
        /// </value>
        public override string TargetExtension
        {
            get
            {
                // No fixed extension is declared here; the output extension is carried by the
                // TranscoderInfo instead, as ".mp4" for video and ".mp3" for audio.
                return null;
            }
        }

        /// <summary>
        /// Gets an NMTranscoderProfile item used for transcoding audio & videos.
        /// </summary>
        /// <remarks>
        /// This function reads in the Apple Device profile settings from an XML file.
        /// <para>
        /// <example>
        /// The following code sample shows how to use the function.
        /// <code>
        /// TranscoderInfo transcoderInfo = appleDeviceParameters.GetTranscoderInfo(mediaItem, appleDevice);
        /// </code>
        /// </example>
        /// </para>
        /// </remarks>
        /// <param name="operatingItem">Media Item.</param>
        /// <param name="appleDevice">To define if the operation is on an Apple device.</param>
        /// <returns>Returns a <see cref="TranscoderInfo"/> item.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override TranscoderInfo GetTranscoderInfo(IOperatingMediaItem operatingItem, bool appleDevice)
        {
            // The null check comes first because every branch below dereferences the item.
            if (operatingItem == null)
            {
                throw new ArgumentNullException("operatingItem");
            }

            // Items whose extension is in supportedAudioExtensions skip both builders and get
            // null, so no transcoder is set up for them. The list holds upper-case entries but is
            // compared ignoring case, so ".mp3" and ".MP3" both match.
            if (!IsSupportedAudioExtension(operatingItem.Extension.ToUpperInvariant()))
            {
                // The try covers both builders and their ReadProfileSettings calls. A malformed
                // profile file, such as a non-numeric width, therefore ends in the catch below and
                // a null result.
                try
                {
                    // Only the Video kind takes the video path; every other media kind falls
                    // through to the MP3 audio builder.
                    if (operatingItem.MediaKind == Nero.Framework.SmmContracts.MediaLibrary.MediaKind.Video)
                    {
                        // In Origin mode, video is never transcoded. The null result means the
                        // same as for the listed audio extensions.
                        if (videoTranscoding == VideoTranscoding.Origin)
                        {
                            return null;
                        }

                        return this.GetVideoTranscoderInfo(operatingItem);
                    }
                    else
                    {
                        return this.GetAudioTranscoderInfo(operatingItem);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is only traced and not rethrown, so a caller sees a failed
                    // build as a null result.
                    Nero.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(ex);
                }
            }

            // Reached for the listed audio extensions and after any exception in the try block.
            return null;
        }

        /// <summary>
        /// Check input extension is supported or not.
        /// </summary>
        /// <param name="fileExtension">Input file extenstion.</param>
        /// <returns><see langword="true"/> if the file extension is supported;otherwise, <see langword="false"/>.</returns>
        private static bool IsSupportedAudioExtension(string fileExtension)
        {
            // Contains with a comparer is the LINQ overload, so the whole extension, including its
            // dot, must match an entry.
            return supportedAudioExtensions.Contains(fileExtension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets an NMTranscoderProfile video item used for transcoding video.
        /// </summary>
        /// <param name="item">Input media item.</param>
        /// <returns><see cref="TranscoderInfo"/></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private TranscoderInfo GetVideoTranscoderInfo(IOperatingMediaItem item)
        {
            // The factory is needed only to create the profile object.
            NMTTranscoderLib.NMProfileFactoryGenericClass factory = new NMTTranscoderLib.NMProfileFactoryGenericClass();

            NMTTranscoderLib.INMTranscoderProfileGeneric transcoderProfile = factory.CreateProfileByType("NMT.ProfileType.NeroDigital.Generic..{3A1C53C4-A946-4218-939F-B744F03318F3}");

            // The factory is released as soon as the profile exists. The profile itself stays
            // alive in the TranscoderInfo until OnFinished releases it.
            Marshal.ReleaseComObject(factory);

            // Settings are read before the null check on the profile, so a profile file that
            // cannot be parsed throws even when no profile was created.
            AppleDeviceProfileSetting profileSettings = this.ReadProfileSettings(item);

            // Stays 0 when no video stream reports a rotation or when the metadata lookup below
            // throws.
            double rotation = 0;
            // With a null profile, no properties are set, but a TranscoderInfo is still built
            // below with that null profile.
            if (transcoderProfile != null)
            {
                try
                {
                    // The order matters: index 0 must stay the StreamType key, because the loop
                    // below reads propKeys[0] as the stream type.
                    var propKeys = new List<Nero.Framework.SmmContracts.IPropertyKey>();
                    propKeys.Add(Nero.Framework.SmmBasics.PropertyKeyFactory.Create(Nero.Framework.SmmContracts.PredefinedPropertyKey.StreamType));
                    propKeys.Add(Nero.Framework.SmmBasics.PropertyKeyFactory.Create(Nero.Framework.SmmContracts.PredefinedPropertyKey.Dimension));
                    propKeys.Add(Nero.Framework.SmmBasics.PropertyKeyFactory.Create(Nero.Framework.SmmContracts.PredefinedPropertyKey.Extension));

                    propKeys.Add(Nero.Framework.SmmBasics.PropertyKeyFactory.Create(Nero.Framework.SmmContracts.ExtendedPropertyKey.Rotation));
                    Nero.Framework.SmmContracts.IMediaPath mediaPath = null;
                    // Items without a library file entity are addressed by their URI. Library
                    // items are addressed through the object-id path mapping.
                    if (item.FileEntity == null)
                    {
                        mediaPath = new Nero.Framework.SmmBasics.MediaPath(item.Uri, false);
                    }
                    else
                    {
                        // The object id is built from the entity's folder id and the file name
                        // joined with its extension; the lookup runs through LocalLibrary.Invoke
                        // at normal dispatcher priority.
                        mediaPath = Nero.MediaLibrary.MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                            Nero.MediaLibrary.SmmComponents.PathMapper.GetPathToObject(Nero.Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetObjectIdFromWindowsBaseName(item.FileEntity.Folder.MediaObjectFolderId, item.FileEntity.FileName + item.FileEntity.Extension)),
                            DispatcherPriority.Normal);
                    }

                    // The modification time is taken from the same source as the path, so the
                    // metadata request matches the file that was resolved.
                    var modTime = item.FileEntity == null ? item.FileModificationTime : item.FileEntity.FileModificationTime;
                    var metadata = Nero.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, propKeys, modTime, Nero.Framework.SmmContracts.GmdsUpdate.DontUpdate);

                    // Every stream is checked and there is no break, so when several video streams
                    // report a rotation, the last one wins.
                    for (int i = 0; i < metadata.StreamCount; ++i)
                    {
                        Nero.Framework.SmmContracts.IPropertyContainer stream = metadata.GetStreamMetadata(i);
                        // The StreamTypeVideo constant is compared with the stream's type text,
                        // ignoring case.
                        if ((stream.TryGetObject(propKeys[0]) as string).Equals(StreamTypeVideo, StringComparison.OrdinalIgnoreCase))
                        {
                            // A new Rotation key is created here. It is equal in content to the
                            // one already in propKeys.
                            object rotationObj = stream.TryGetObject(Nero.Framework.SmmBasics.PropertyKeyFactory.Create(Nero.Framework.SmmContracts.ExtendedPropertyKey.Rotation));
                            if (rotationObj != null)
                            {
                                // Unboxing requires the stored object to be a double. Any other
                                // type throws, the catch traces it, and rotation keeps its last
                                // value.
                                rotation = (double)rotationObj;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the rotation lookup is protected here. A failure leaves rotation
                    // unchanged, and the profile is still filled in below.
                    Nero.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(ex);
                }

                NMTTranscoderLib.INMProfilePropertyContainer transcoderGeneral = transcoderProfile.PropertyContainer;
                // Every property below is set only when the container reports it as supported. A
                // profile that lacks a property keeps its own value instead of failing.
                if (transcoderGeneral.get_IsPropertySupported("NMT.GeneralProperty.NDProfileType"))
                {
                    // ProfileClassId comes from the base_profile_id node of the profile file, or
                    // from the Init defaults when that node is absent.
                    transcoderGeneral.set_PropertyValue("NMT.GeneralProperty.NDProfileType", profileSettings.ProfileClassId);
                }

                // Index 0 addresses the first video track container of the profile; only that one
                // is configured.
                NMTTranscoderLib.INMProfilePropertyContainer transcoderVideoContainer = transcoderProfile.get_VideoPropertyContainer(0);
                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.Encoding"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.Encoding", profileSettings.VideoEncoderType);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.Height"))
                {
                    // Height and width are the target frame size after ReadProfileSettings has
                    // applied the file, the HD fallback and any original-resolution override.
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.Height", profileSettings.Height);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.Width"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.Width", profileSettings.Width);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.BitrateMode"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.BitrateMode", "BitrateMode.Average");
                }

                // Copies are reduced so that profileSettings keeps the real size. For example,
                // 480x320 becomes 3:2 and 1920x1080 becomes 16:9. When either value is 0, both
                // pass through unchanged.
                int x = profileSettings.Width;
                int y = profileSettings.Height;
                DivideByGcd(ref x, ref y);
                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.AspectRatioX"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.AspectRatioX", x);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.AspectRatioY"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.AspectRatioY", y);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.Bitrate"))
                {
                    // The bitrate comes from the file's BRdefault node, from the HD fallback, or
                    // from the height-based choice for OriginalResolution.
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.Bitrate", profileSettings.VideoBitrate);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.FrameRate"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.FrameRate", profileSettings.VideoFrameRate);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.PsychoVisualMacroBlock"))
                {
                    // The profile expects integer flags, so each boolean AVC tool setting is sent
                    // as 1 or 0.
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.PsychoVisualMacroBlock", profileSettings.EnableMacroBlocks ? 1 : 0);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.Deblocking"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.Deblocking", profileSettings.EnableDeblocking ? 1 : 0);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.Cabac"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.Cabac", profileSettings.EnableCABAC ? 1 : 0);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.WeightedPrediction"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.WeightedPrediction", profileSettings.EnableWeightedPrediction ? 1 : 0);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.8x8Transformation"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.8x8Transformation", profileSettings.Enable8Transform ? 1 : 0);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.MaxReferenceFrames"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.MaxReferenceFrames", profileSettings.MaxReferenceFrames);
                }

                if (transcoderVideoContainer.get_IsPropertySupported("NMT.VideoProperty.BiPrediction"))
                {
                    transcoderVideoContainer.set_PropertyValue("NMT.VideoProperty.BiPrediction", profileSettings.EnableBidirectionalPrediction ? 1 : 0);
                }

                // The first audio container of the video profile gets the encoder, rate and
                // channel settings read from the profile file's audio node.
                NMTTranscoderLib.INMProfilePropertyContainer transcoderAudioContainer = transcoderProfile.get_AudioPropertyContainer(0);
                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.Encoding"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.Encoding", profileSettings.AudioEncoderType);
                }

                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.Bitrate"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.Bitrate", profileSettings.AudioBitrate);
                }

                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.Channels"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.Channels", profileSettings.AudioChannels);
                }

                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.SampleRate"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.SampleRate", profileSettings.AudioSamplingRate);
                }

                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.BitrateMode"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.BitrateMode", "BitrateMode.Average");
                }
            }

            // The result is stored in the field so that OnFinished can release its profile later;
            // each call replaces the previous reference. SourceFileExtension keeps the leading
            // dot, so a URI path ending in "clip.mov" gives ".mov".
            this.transcoderInfo = new TranscoderInfo(
                ".mp4",
                string.Empty,
                transcoderProfile) { SourceFileExtension = System.IO.Path.GetExtension(item.Uri.AbsolutePath), Rotation = rotation };

            return this.transcoderInfo;
        }

        /// <summary>
        /// Gets an NMTranscoderProfile audio item used for transcoding audio.
        /// </summary>
        /// <param name="item">Input media item.</param>
        /// <returns><see cref="TranscoderInfo"/></returns>
        private TranscoderInfo GetAudioTranscoderInfo(IOperatingMediaItem item)
        {
            NMTTranscoderLib.NMProfileFactoryGenericClass factory = new NMTTranscoderLib.NMProfileFactoryGenericClass();

            // The audio path uses a fixed MP3 profile type, whatever the audio_encoder entry in
            // the profile file says.
            NMTTranscoderLib.INMTranscoderProfileGeneric transcoderProfile = factory.CreateProfileByType("NMT.ProfileType.Audio.Mp3..{14B282E9-A688-40d0-B2F9-6267C93ED5FF}");

            // As in the video builder, only the factory is released here; the profile lives on in
            // transcoderInfo.
            Marshal.ReleaseComObject(factory);

            // The same profile file as for video is read, but only its audio bitrate, channel and
            // sample-rate values are used here.
            AppleDeviceProfileSetting profileSettings = this.ReadProfileSettings(item);

            if (transcoderProfile != null)
            {
                NMTTranscoderLib.INMProfilePropertyContainer transcoderAudioContainer = transcoderProfile.get_AudioPropertyContainer(0);
                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.Encoding"))
                {
                    // The encoding is set to MP3 directly rather than taken from the settings, to
                    // match the MP3 profile type and the ".mp3" target.
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.Encoding", "Encoding.Audio.Mp3");
                }

                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.Bitrate"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.Bitrate", profileSettings.AudioBitrate);
                }

                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.Channels"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.Channels", profileSettings.AudioChannels);
                }

                if (transcoderAudioContainer.get_IsPropertySupported("NMT.AudioProperty.SampleRate"))
                {
                    transcoderAudioContainer.set_PropertyValue("NMT.AudioProperty.SampleRate", profileSettings.AudioSamplingRate);
                }
            }

            // Unlike the video result, no Rotation is set. The null-profile case again still
            // yields a TranscoderInfo.
            this.transcoderInfo = new TranscoderInfo(
                ".mp3",
                string.Empty,
                transcoderProfile) { SourceFileExtension = System.IO.Path.GetExtension(item.Uri.AbsolutePath) };

            return this.transcoderInfo;
        }

        /// <summary>
        /// Read profile settings.
        /// </summary>
        /// <param name="item">Input item.</param>
        /// <returns>Returns AppleDeviceProfileSetting.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private AppleDeviceProfileSetting ReadProfileSettings(IOperatingMediaItem item)
        {
            // Default
            AppleDeviceProfileSetting profileSettings = default(AppleDeviceProfileSetting);
            // Init supplies the values used for every field the profile file does not override.
            profileSettings.Init();

            string path = string.Empty;
            // HighResolution reads the HD profile file; every other mode, including Origin and
            // OriginalResolution, reads the standard one.
            if (videoTranscoding == VideoTranscoding.HighResolution)
            {
                path = Path.Combine(Nero.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder, AppleDeviceHDProfileName);
            }
            else
            {
                path = Path.Combine(Nero.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder, AppleDeviceProfileName);
            }

            // A missing file is not an error: the Init defaults stay, apart from the HD fallback
            // below.
            if (File.Exists(path))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched while it loads.
                doc.XmlResolver = null;
                // Load errors are not caught here. They propagate to GetTranscoderInfo, which
                // traces them and returns null.
                doc.Load(path);

                // Everything else is read only when profiles/profile/type exists. This includes
                // avc_tools, max_ref_frames, BRdefault and FRmax, although those are looked up
                // from the document root.
                XmlNode profileTypeNode = doc.SelectSingleNode("profiles/profile/type");
                if (profileTypeNode != null)
                {
                    /////<video_encoder>NMT.Video.H.264.Encoder</video_encoder> 
                    XmlNode videoEncoderNode = profileTypeNode.SelectSingleNode("video_encoder");
                    if (videoEncoderNode != null)
                    {
                        profileSettings.VideoEncoderType = Convert.ToString(videoEncoderNode.InnerText, CultureInfo.CurrentCulture);
                    }

                    /////<base_profile_id>{3A1C53C4-A946-4218-939F-B744F03318F3}</base_profile_id>             
                    XmlNode profileClassIdNode = profileTypeNode.SelectSingleNode("base_profile_id");
                    if (profileClassIdNode != null)
                    {
                        profileSettings.ProfileClassId = Convert.ToString(profileClassIdNode.InnerText, CultureInfo.CurrentCulture);
                    }

                    /////<resolution>  
                    /////<width>480</width>
                    /////<height>320</height>
                    /////</resolution>      
                    XmlNode resolutionNode = profileTypeNode.SelectSingleNode("resolution");
                    if (resolutionNode != null)
                    {
                        XmlNode widthNode = resolutionNode.SelectSingleNode("width");
                        if (widthNode != null)
                        {
                            // Convert.ToInt32 throws on non-numeric text, which aborts the whole
                            // read rather than skipping the one value.
                            profileSettings.Width = Convert.ToInt32(widthNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode heightNode = resolutionNode.SelectSingleNode("height");
                        if (heightNode != null)
                        {
                            profileSettings.Height = Convert.ToInt32(heightNode.InnerText, CultureInfo.CurrentCulture);
                        }
                    }

                    ///// <audio>
                    /////<audio_encoder>NMT.Audio.WMAPro.Encoder</audio_encoder>                                        
                    /////<sampling_rate>48000</sampling_rate>
                    /////< bit_rate >192000</ bit_rate >
                    /////<channels>2</channels>
                    /////</audio>         
                    XmlNode audioNode = profileTypeNode.SelectSingleNode("audio");
                    if (audioNode != null)
                    {
                        XmlNode audioEncoderNode = audioNode.SelectSingleNode("audio_encoder");
                        if (audioEncoderNode != null)
                        {
                            profileSettings.AudioEncoderType = Convert.ToString(audioEncoderNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode samplingRateNode = audioNode.SelectSingleNode("sampling_rate");
                        if (samplingRateNode != null)
                        {
                            profileSettings.AudioSamplingRate = Convert.ToInt32(samplingRateNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode bitRateNode = audioNode.SelectSingleNode("bit_rate");
                        if (bitRateNode != null)
                        {
                            profileSettings.AudioBitrate = Convert.ToInt32(bitRateNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode channelsNode = audioNode.SelectSingleNode("channels");
                        if (channelsNode != null)
                        {
                            profileSettings.AudioChannels = Convert.ToInt32(channelsNode.InnerText, CultureInfo.CurrentCulture);
                        }
                    }

                    XmlNode avcToolsNode = doc.SelectSingleNode("profiles/profile/avc_tools");
                    if (avcToolsNode != null)
                    {
                        XmlNode blockNode = avcToolsNode.SelectSingleNode("macroblocks");
                        if (blockNode != null)
                        {
                            // Convert.ToBoolean accepts only "True" or "False", in any case. Any
                            // other text, such as "1", throws.
                            profileSettings.EnableMacroBlocks = Convert.ToBoolean(blockNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode bidirectionalNode = avcToolsNode.SelectSingleNode("bidirectional_prediction");
                        if (bidirectionalNode != null)
                        {
                            profileSettings.EnableBidirectionalPrediction = Convert.ToBoolean(bidirectionalNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode deblockingNode = avcToolsNode.SelectSingleNode("deblocking");
                        if (deblockingNode != null)
                        {
                            profileSettings.EnableDeblocking = Convert.ToBoolean(deblockingNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        // Element names are matched exactly as written here, including "CABAC" and
                        // "weigthed_prediction". A file that spells them differently keeps the
                        // Init value.
                        XmlNode cbacNode = avcToolsNode.SelectSingleNode("CABAC");
                        if (cbacNode != null)
                        {
                            profileSettings.EnableCABAC = Convert.ToBoolean(cbacNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode weigthNode = avcToolsNode.SelectSingleNode("weigthed_prediction");
                        if (weigthNode != null)
                        {
                            profileSettings.EnableWeightedPrediction = Convert.ToBoolean(weigthNode.InnerText, CultureInfo.CurrentCulture);
                        }

                        XmlNode transform8x8Node = avcToolsNode.SelectSingleNode("transform8x8");
                        if (transform8x8Node != null)
                        {
                            profileSettings.Enable8Transform = Convert.ToBoolean(transform8x8Node.InnerText, CultureInfo.CurrentCulture);
                        }
                    }

                    XmlNode maxMotionRange = doc.SelectSingleNode("profiles/profile/max_mv_range");
                    if (maxMotionRange != null)
                    {
                        // The max_mv_range value is stored only in MaxMotionRangeY.
                        profileSettings.MaxMotionRangeY = Convert.ToInt32(maxMotionRange.InnerText, CultureInfo.CurrentCulture);
                    }

                    // Max reference frames
                    XmlNode maxRefFrames = doc.SelectSingleNode("profiles/profile/max_ref_frames");
                    if (maxRefFrames != null)
                    {
                        profileSettings.MaxReferenceFrames = Convert.ToInt32(maxRefFrames.InnerText, CultureInfo.CurrentCulture);
                    }

                    XmlNode brdefaultNode = doc.SelectSingleNode("profiles/profile/BRdefault");
                    if (brdefaultNode != null)
                    {
                        profileSettings.VideoBitrate = Convert.ToInt32(brdefaultNode.InnerText, CultureInfo.CurrentCulture);
                    }

                    XmlNode frMaxNode = doc.SelectSingleNode("profiles/profile/FRmax");
                    if (frMaxNode != null)
                    {
                        profileSettings.VideoFrameRate = Convert.ToInt32(frMaxNode.InnerText, CultureInfo.CurrentCulture);
                    }
                }
            }
            else if (videoTranscoding == VideoTranscoding.HighResolution)
            {
                // No isp preset for this profile, set resultion and bitrate as default
                profileSettings.Width = 1920;
                // Used only when the HD file is absent: 1920x1080 at 6500000 replaces the Init
                // size and bitrate.
                profileSettings.Height = 1080;
                profileSettings.VideoBitrate = 6500000;
            }

            // Runs after the file step whether or not a file was found, so the source's own
            // dimensions override both the file values and the defaults.
            if (videoTranscoding == VideoTranscoding.OriginalResolution)
            {
                try
                {
                    // StreamType is added last on purpose. The loop below reads the type via
                    // propKeys[propKeys.Count - 1] and the dimension via propKeys[0].
                    var propKeys = new List<Nero.Framework.SmmContracts.IPropertyKey>();
                    propKeys.Add(Nero.Framework.SmmBasics.PropertyKeyFactory.Create(Nero.Framework.SmmContracts.PredefinedPropertyKey.Dimension));
                    propKeys.Add(Nero.Framework.SmmBasics.PropertyKeyFactory.Create(Nero.Framework.SmmContracts.PredefinedPropertyKey.StreamType));
                    // The URI is always used here, unlike GetVideoTranscoderInfo, which resolves
                    // library items through their file entity.
                    Nero.Framework.SmmBasics.MediaPath mediaPath = new Nero.Framework.SmmBasics.MediaPath(item.Uri, false);
                    Nero.Framework.SmmContracts.IObjectMetadata metadata =
                        Nero.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, propKeys, item.FileModificationTime, Nero.Framework.SmmContracts.GmdsUpdate.DontUpdate);
                    if (metadata != null)
                    {
                        Nero.Framework.SmmContracts.IPropertyContainer streamContainer = null;
                        var expectedStreamType = StreamTypeVideo;
                        // The first video stream wins: the loop breaks on a match and otherwise
                        // clears streamContainer. After the loop, it is non-null only if a video
                        // stream was found.
                        for (int i = 0; i < metadata.StreamCount; ++i)
                        {
                            streamContainer = metadata.GetStreamMetadata(i);
                            var streamType = streamContainer.TryGetObject(propKeys[propKeys.Count - 1]) as string;
                            if (expectedStreamType.Equals(streamType, StringComparison.OrdinalIgnoreCase))
                            {
                                break;
                            }

                            streamContainer = null;
                        }

                        if (streamContainer != null)
                        {
                            Nero.Framework.SmmContracts.Dimension? dimension = streamContainer.TryGetObject(propKeys[0]) as Nero.Framework.SmmContracts.Dimension?;
                            // Only a positive width and height replace the size. Otherwise the
                            // file or default size stays, and the bitrate below is still chosen
                            // from that height.
                            if (dimension.HasValue && dimension.Value.Width > 0 && dimension.Value.Height > 0)
                            {
                                profileSettings.Width = dimension.Value.Width;
                                profileSettings.Height = dimension.Value.Height;
                            }

                            // The bitrate follows the resulting height: 480 or less gives 1400000,
                            // 481 to 720 gives 2800000, and anything higher gives 6500000. For
                            // example, a 1080-line source gets 6500000.
                            if (profileSettings.Height <= 480)
                            {
                                profileSettings.VideoBitrate = 1400000;
                            }
                            else if (profileSettings.Height <= 720)
                            {
                                profileSettings.VideoBitrate = 2800000;
                            }
                            else
                            {
                                profileSettings.VideoBitrate = 6500000;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Metadata failures are only traced, so the file or default values are
                    // returned unchanged.
                    Nero.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(ex);
                }
            }

            // A struct copy is returned, so each builder works on its own values.
            return profileSettings;
        }

        /// <summary>
        /// Set aspect ratio x and ratio y value
        /// </summary>
        /// <param name="a">Original video width</param>
        /// <param name="b">Original video height</param>
        private static void DivideByGcd(ref int a, ref int b)
        {
            // A zero side returns early, which also avoids the modulo by zero below.
            if ((a == 0) || (b == 0))
            {
                return;
            }

            int max = Math.Max(a, b);
            int min = Math.Min(a, b);

            // Euclid's algorithm. For 1920 and 1080, the remainders run 840, 240, 120, then 0,
            // leaving min at 120 as the greatest common divisor.
            int remainder = max % min;
            while (remainder != 0)
            {
                var oldMin = min;
                min = remainder;
                remainder = oldMin % min;
            }

            // Both values are divided by the common divisor, so 1920x1080 becomes 16x9.
            a = a / min;
            b = b / min;
        }

        /// <summary>
        /// Sets isLimited once per task, before items are processed. In Origin mode, the check is
        /// skipped and isLimited keeps its current value, which is false unless set by an earlier
        /// run.
        /// </summary>
        public override void OnTaskStarted()
        {
            if (videoTranscoding == VideoTranscoding.Origin)
            {
                return;
            }
            
            // The licence query runs inside the Monitor callback of a session created and disposed
            // within this method.
            using (var session = Nero.Library.AdvertisingSessionWrapper.Create())
            {
                session.PrepareOnRetry(null).Monitor(() =>
                {
                    // isLimited becomes true when either of the two GetLimitation queries returns
                    // false; both must pass for transcoding to be allowed.
                    isLimited = !Elnolin.Sdk.Helper.LicenseHelper.GetLimitation(Nero.License.LicenseLimitationId.AdvancedTranscodingUsage, Nero.License.GetLimitation_Flag.Transcoding)
                        || !Elnolin.Sdk.Helper.LicenseHelper.GetLimitation(Nero.License.LicenseLimitationId.TranscodCopy, Nero.License.GetLimitation_Flag.Transcoding);
                });
            }
        }

        /// <summary>
        /// Lets this class handle an item before normal processing. When transcoding is limited by
        /// licence, the item is marked failed here and reported as handled.
        /// </summary>
        public override bool ProcessItem(IOperatingMediaItem operatingItem)
        {
            if (operatingItem == null)
            {
                throw new ArgumentNullException("operatingItem");
            }

            // isLimited is set only by OnTaskStarted, so without that call this branch is never
            // taken.
            if (isLimited)
            {
                operatingItem.Result = ItemResult.TranscodingFailed;
                // Result and TranscodingResult are set together, so the item records both the
                // failed outcome and its reason.
                operatingItem.TranscodingResult = TranscodingResult.FormatIsNotSupport;

                // Processed
                return true;
            }

            // Can't process
            return false;
        }

        /// <summary>
        /// Release external resource
        /// </summary>
        public override void OnFinished()
        {
            // Only the profile held in transcoderInfo, the one built by the most recent builder
            // call, is released here.
            if ((this.transcoderInfo != null) &&
                (this.transcoderInfo.TranscoderProfile != null))
            {
                Marshal.ReleaseComObject(this.transcoderInfo.TranscoderProfile);
                // Clearing the field keeps a second OnFinished call from releasing the same COM
                // object again.
                this.transcoderInfo = null;
            }
        }
    }
}
