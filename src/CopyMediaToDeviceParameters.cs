namespace Elnolin.DeviceOperations
{
    using System.Windows.Threading;

    using Nero.Framework.MediaLibrary;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmBasics.Extensions;
    using Nero.Framework.SmmContracts;
    using Nero.MediaLibrary;

    using NMTTranscoderLib;

    using Elnolin.Sdk.ViewModels;

    /// <summary>
    /// Operation parameters for the copy to device task to convert media files using the transcoder
    /// </summary>
    public abstract class CopyMediaToDeviceParameters
    {
        /// <summary>
        /// The stream type image
        /// </summary>
        protected const string StreamTypeImage = "IMAGE";

        /// <summary>
        /// The stream type audio
        /// </summary>
        protected const string StreamTypeAudio = "AUDIO";

        /// <summary>
        /// The stream type video
        /// </summary>
        protected const string StreamTypeVideo = "VIDEO";

        /// <summary>
        /// Gets the target extension.
        /// </summary>
        /// <value>
        /// The target extension.
        /// </value>
        public abstract string TargetExtension { get; }

        /// <summary>
        /// Gets a transcoder profile for the task
        /// Must be disposed after being used.
        /// </summary>
        /// <param name="operatingItem">Item containing information about the media file and the transcoder result.</param>
        /// <param name="appleDevice">if set to <c>true</c> [apple device].</param>
        /// <returns>
        /// An transcoder profile with output TargetExtension
        /// </returns>
        public abstract TranscoderInfo GetTranscoderInfo(IOperatingMediaItem operatingItem, bool appleDevice);

        /// <summary>
        /// Called when the task started
        /// </summary>
        public virtual void OnTaskStarted()
        {
        }

        /// <summary>
        /// Called for each item before transcoder is used to check if the transcoder is required
        /// </summary>
        /// <param name="operatingItem">Item containing information about the media file and the transcoder result</param>
        /// <returns>
        /// true if the base task must not call the transcoder
        /// </returns>
        public virtual bool ProcessItem(IOperatingMediaItem operatingItem)
        {
            // Default is false, so the base task runs the transcoder on every item unless a
            // derived class overrides this. An override returns true only when it has already
            // handled the item itself, because the base task then skips the transcoder for that
            // item. It is called once per item, after OnTaskStarted and before OnFinished.
            return false;
        }

        /// <summary>
        /// Called when finished
        /// </summary>
        public virtual void OnFinished()
        {
        }
    }
}
