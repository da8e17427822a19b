/*
 * Holds settings for an Apple device task: an export callback plus playlist, definition and
 * acceleration flags.
 */
using System;
using System.Collections.Generic;

namespace Elnolin.DeviceOperations
{
    public class AppleDeviceTaskParameter
    {
        /// <summary>
        /// Takes media items, a flag and a string, and returns a bool.
        /// </summary>
        public Func<IEnumerable<IOperatingMediaItem>, bool, string, bool> ExportFilesToITunes { get; set; }

        public bool IsSyncPlaylist { get; set; }

        public string PlaylistName { get; set; }

        public bool IsHighDefinition { get; set; }

        public bool IsHardwareAccelerationEnabled { get; set; }
    }
}
