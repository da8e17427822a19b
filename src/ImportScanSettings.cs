/*
 * Bundles the inputs for scanning one device for import: the device, the callback that takes
 * FileImportScanEventArgs, and three filter flags, all set once in the constructor, plus a
 * settable origin object handed back with progress.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Nero.DeviceManagerLibrary;

namespace Elnolin.DeviceOperations
{
	public class ImportScanSettings
	{
		public DeviceItem DeviceItem { get; private set; }
		public Action<FileImportScanEventArgs> ImportFileScanned { get; private set; }
		public bool IgnoreSmallFilesForImport { get; private set; }
		public bool IsScanningCameraFolderOnly { get; private set; }
		public bool IgnoreSystemFolder { get; private set; }

		/// <summary>
		/// Extra setting from origin to send back with progress event. 
		/// </summary>
		public object OriginSettings { get; set; }

		[SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
		public ImportScanSettings(DeviceItem device, Action<FileImportScanEventArgs> importFileScanned, bool isScanningCameraFolderOnly, bool ignoreSmallFilesForImport, bool ignoreSystemFolder)
		{
			this.DeviceItem = device;
			this.ImportFileScanned = importFileScanned;
			// The constructor takes the camera-folder flag before the small-files flag, unlike the
			// property order above, so positional bool arguments must follow the parameter order.
			this.IsScanningCameraFolderOnly = isScanningCameraFolderOnly;
			this.IgnoreSmallFilesForImport = ignoreSmallFilesForImport;
			this.IgnoreSystemFolder = ignoreSystemFolder;
		}
	}

}
