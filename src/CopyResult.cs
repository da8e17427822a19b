namespace Elnolin.DeviceOperations
{
    using System;

    using Nero.Library;

    /// <summary>
    /// <see cref="CopyResult"/>
    /// </summary>
    public class CopyResult
    {
        /// <summary>
        /// Gets or sets Result.
        /// </summary>
        public ItemResult Result { get; set; }

        /// <summary>
        /// Gets or sets ResultFile.
        /// </summary>
        public Uri ResultFile { get; set; }
    }
}
