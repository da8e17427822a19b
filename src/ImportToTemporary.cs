using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnolin.DeviceOperations
{
    /// <summary>
    /// Imports device items into a new temporary folder, without adding them to the local library.
    /// </summary>
    internal class ImportToTemporary : ImportTask
    {
        private readonly Action<IEnumerable<string>> finishedAction;

        /// <summary>
        /// The target folder is created once here, so every item of this task lands in the same new
        /// temporary folder.
        /// </summary>
        public ImportToTemporary(IEnumerable<IOperatingMediaItem> items, Action<IEnumerable<string>> finishedAction)
            : base(items, CreateSettings(DeviceOperationHelper.GenerateTempFolder()))
        {
            this.finishedAction = finishedAction;
        }

        protected override void OnFinished()
        {
            // The base handling runs first; the callback then reads each item's result.
            base.OnFinished();

            // Only succeeded items are reported, as local paths in a list. The callback may be
            // null.
            finishedAction?.Invoke(OperatingItems.Where(item => item.IsSuccess).Select(item => item.ResultFile.LocalPath).ToList());
        }

        private static ImportTaskSettings CreateSettings(string temporaryFolder)
        {
            return new ImportTaskSettings
            {
                OperationType = OperationType.Import,
                GenerateTargetFileNameAction = (device, mediaKind, collectionKey) => temporaryFolder,
                // a temporary import: ImportTask keeps the copies out of the local library
                ImportTemporaryFinishedAction = (settings, firstFile) => { }
            };
        }
    }
}
