/*
 * Event data for an import task, carrying imported files, duplicate files that were canceled, and
 * a finished flag.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections;

    public class ImportTaskEventArgs : EventArgs
    {
        public IEnumerable ImportedFiles { get; set; }
        public IEnumerable CanceledDuplicatedFiles { get; set; }
        public bool IsTaskFinished { get; set; }
    }
}
