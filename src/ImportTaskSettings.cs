/*
 * Holds the settings that StartCopyToLocal passes to ImportTask: the target collection, overwrite
 * and delete choices, a target file-name generator and completion callbacks.
 */
using System;
using Nero.DeviceManagerLibrary;
using Nero.Framework.SmmContracts.MediaLibrary;

namespace Elnolin.DeviceOperations
{
  public class ImportTaskSettings
  {
    public OperationType OperationType { get; set; }

    public long AddToCollectionKey { get; set; }

    public bool AddSkippedFilesToCollection { get; set; }

    public bool? Overwrite { get; set; }

    public bool DeleteSource { get; set; }

    public Func<DeviceItem, MediaKind, long, string> GenerateTargetFileNameAction { get; set; }

    public Action<ImportTaskSettings> ImportFinishedAction { get; set; }

    public Action<ImportTaskSettings, string> ImportTemporaryFinishedAction { get; set; }

    public object DeviceItem { get; set; }

    public string TemporaryDirectory { get; set; }

  }
}
