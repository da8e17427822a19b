namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Threading;

    using Nero.Framework.MediaLibrary;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmBasics.Extensions;
    using Nero.Framework.SmmContracts;
    using Nero.MediaLibrary;

    using NMTTranscoderLib;

    using Elnolin.Sdk.ViewModels;

    /// <summary>
    /// Parameters for the Task <see cref="CopyMediaToDeviceTask"/>
    /// </summary>
    public class CopyMusicToDeviceParameters : CopyMediaToDeviceParameters
    {
        /// <summary>
        /// The is high quality
        /// </summary>
        private bool? isHighQuality;

        /// <summary>
        /// Caches the creation of the transcoder profile
        /// </summary>
        private TranscoderInfo transcoderInfo;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="CopyMusicToDeviceParameters"/> is is normalized.
        /// </summary>
        /// <value>
        ///   <c>true</c> if is normalized; otherwise, <c>false</c>.
        /// </value>
        public bool IsNormalizeAudioFiles { get; set; }

        /// <summary>
        /// Gets the target extension.
        /// </summary>
        /// <value>
        /// The target extension.
        /// </value>
        public override string TargetExtension
        {
            // A null isHighQuality means no transcoding: the empty extension makes the task copy
            // files as they are. True selects 320000 bit/s and false selects 192000 bit/s.
            get { return this.isHighQuality != null ? ".mp3" : string.Empty; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyMusicToDeviceParameters"/> class.
        /// </summary>
        /// <param name="isHighQuality">if set to <c>true</c> [is high quality].</param>
        /// <param name="isNormalizeAudioFiles">if set to <c>true</c> [is normalize audio file].</param>
        public CopyMusicToDeviceParameters(bool? isHighQuality, bool isNormalizeAudioFiles)
        {
            this.isHighQuality = isHighQuality;
            this.IsNormalizeAudioFiles = isNormalizeAudioFiles;
        }

        /// <summary>
        /// Gets a transcoder profile for the task
        /// Must be disposed after being used.
        /// </summary>
        /// <param name="operatingItem">Item containing information about the media file and the transcoder result.</param>
        /// <param name="appleDevice">if set to <c>true</c> [apple device].</param>
        /// <returns>
        /// An transcoder profile with output TargetExtension
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override TranscoderInfo GetTranscoderInfo(IOperatingMediaItem operatingItem, bool appleDevice)
        {
            if (operatingItem == null)
            {
                throw new ArgumentNullException("operatingItem");
            }

            // The profile is built once, on the first item, and cached for the rest of the task.
            // Its settings therefore do not vary per item. OnFinished releases it.
            if (this.isHighQuality != null && this.transcoderInfo == null)
            {
                NMProfileFactoryGenericClass factory = new NMProfileFactoryGenericClass();
                var profile = factory.CreateProfileByType("NMT.ProfileType.Audio.Mp3..{14B282E9-A688-40d0-B2F9-6267C93ED5FF}");
                // Only the factory is released here. The profile is kept, and disposal falls to
                // OnFinished.
                Marshal.ReleaseComObject(factory);
                if (profile != null)
                {
                    int bitrate = this.isHighQuality.Value ? 320000 : 192000;

                    INMProfilePropertyContainer audioContainer;
                    // A failed metadata read releases the profile and returns null without
                    // caching. The next item tries again, and the task marks this one Failed.
                    try
                    {
                        List<IPropertyKey> fileProperties = new List<IPropertyKey>();
                        fileProperties.Add(PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsBitrate));
                        fileProperties.Add(PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsTrackVolume));

                        IMediaPath pathToRequestedItem = null;
                        if (operatingItem.FileEntity == null)
                        {
                            pathToRequestedItem = new Nero.Framework.SmmBasics.MediaPath(operatingItem.Uri, false);
                        }
                        else
                        {
                            // For the best transcoding result use the original file from the database to normalize
                            pathToRequestedItem = Nero.MediaLibrary.MediaLibraries.LocalLibrary.Invoke(
                                mediaLibrary => MediaLibrary.ObjectIdPathMapper.GetObjectIdFromWindowsBaseName(
                                    operatingItem.FileEntity.Folder.MediaObjectFolderId,
                                    operatingItem.FileEntity.FileName + operatingItem.FileEntity.Extension).GetPathToObject(), 
                                    DispatcherPriority.Normal);
                        }

                        DateTime lastModification = operatingItem.FileEntity == null ? operatingItem.FileModificationTime : operatingItem.FileEntity.FileModificationTime;

                        // GlobalMetdataProvider: Only use it here for the normalize volume.
                        SmmComponents.GlobalMetadataProvider.GetMetadata(
                            pathToRequestedItem,
                            fileProperties,
                            lastModification,
                            Nero.Framework.SmmContracts.GmdsUpdate.LocalRead);
                    }
                    catch (Exception e)
                    {
                        Nero.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(e);
                        Marshal.ReleaseComObject(profile);
                        return null;
                    }

                    // Only audio container 0 is configured. Each property is set only when
                    // supported, so an unsupported one keeps the profile default.
                    audioContainer = profile.get_AudioPropertyContainer(0);

                    if (audioContainer.get_IsPropertySupported("NMT.AudioProperty.Encoding"))
                    {
                        audioContainer.set_PropertyValue("NMT.AudioProperty.Encoding", "Encoding.Audio.Mp3");
                    }

                    if (audioContainer.get_IsPropertySupported("NMT.AudioProperty.Bitrate"))
                    {
                        audioContainer.set_PropertyValue("NMT.AudioProperty.Bitrate", bitrate);
                    }

                    if (audioContainer.get_IsPropertySupported("NMT.AudioProperty.Channels"))
                    {
                        audioContainer.set_PropertyValue("NMT.AudioProperty.Channels", 2);
                    }

                    if (audioContainer.get_IsPropertySupported("NMT.AudioProperty.SampleRate"))
                    {
                        audioContainer.set_PropertyValue("NMT.AudioProperty.SampleRate", 44100);
                    }
                }

                // A TranscoderInfo is cached even when profile is null, so later calls reuse it
                // instead of retrying.
                this.transcoderInfo = new TranscoderInfo(this.TargetExtension, string.Empty, profile);
            }

            if (this.transcoderInfo != null)
            {
                // The cached instance is shared, so SourceFileExtension is overwritten on each
                // call and holds the current item's extension.
                this.transcoderInfo.SourceFileExtension = Path.GetExtension(operatingItem.Uri.AbsolutePath);
            }

            return this.transcoderInfo;
        }

        /// <summary>
        /// Called when finished
        /// </summary>
        public override void OnFinished()
        {
            // The cache is cleared after release, so a later run of the same parameters builds a
            // fresh profile.
            if (this.transcoderInfo != null && this.transcoderInfo.TranscoderProfile != null)
            {
                Marshal.ReleaseComObject(this.transcoderInfo.TranscoderProfile);
                this.transcoderInfo = null;
            }
        }
    }
}
