/*
 * Packages one import-scan notification for handlers: the scanned media items, the scan result and
 * a cancel flag, all fixed at construction, plus a settable origin object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace Elnolin.DeviceOperations
{
	public class FileImportScanEventArgs : EventArgs
	{
		private List<IOperatingMediaItem> mediaItems;

		public FileImportScanEventArgs(IEnumerable<IOperatingMediaItem> items, ScanResult result, bool shouldCancel)
		{
			// Copies the items, so later changes to the caller's sequence don't reach this list;
			// null items throws here.
			mediaItems = new List<IOperatingMediaItem>(items);

			this.ScanResult = result;
			this.ShouldCancelImport = shouldCancel;
		}

		public IList<IOperatingMediaItem> MediaItems
		{
			get { return mediaItems; }
		}

		public ScanResult ScanResult { get; private set; }
		public bool ShouldCancelImport { get; private set; }

		/// <summary>
		/// Extra setting from origin to send back with progress event. 
		/// </summary>
		public object OriginSettings { get; set; }
	}
}
