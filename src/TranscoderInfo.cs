namespace Elnolin.DeviceOperations
{
    using System.Diagnostics.CodeAnalysis;

    using NMTTranscoderLib;

    /// <summary>
    /// Transcode info.
    /// </summary>
    public class TranscoderInfo
    {
        /// <summary>
        /// Gets or sets the source file extension.
        /// </summary>
        public string SourceFileExtension { get; set; }

        /// <summary>
        /// Gets the target file extension.
        /// </summary>
        public string DestinationFileExtension { get; private set; }

        /// <summary>
        /// Gets the profile type.
        /// </summary>
        public string ProfileType { get; private set; }

        /// <summary>
        /// Gets or sets the transcoded profile.
        /// </summary>
        public INMTranscoderProfileGeneric TranscoderProfile { get; set; }

        /// <summary>
        /// Gets or sets the rotation.
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// Initializes a new instance of the TranscoderInfo class.
        /// </summary>
        public TranscoderInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TranscoderInfo class.
        /// </summary>
        /// <param name="extension">Extension</param>
        /// <param name="profileType">Profile type</param>
        /// <param name="profile">Transcode profile</param>
        public TranscoderInfo(string extension, string profileType, INMTranscoderProfileGeneric profile)
        {
            // The extension passed in is the destination extension. SourceFileExtension is left
            // null until a caller sets it, and Rotation starts at 0.
            this.DestinationFileExtension = extension;
            this.ProfileType = profileType;
            this.TranscoderProfile = profile;
        }
    }
}
