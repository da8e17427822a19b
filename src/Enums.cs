/*
 * Declares value sets for disk space, operation and overwrite choices, task and transaction
 * progress, and transcoding settings and outcomes.
 */
namespace Elnolin.DeviceOperations
{
    public enum LocalDiskSpaceState
    {
        DiskSpaceEnough,
        SystemPartitionNotEnough,
        NormalPartitionNotEnough
    }

    public enum OperationType
    {
        Unknown,
        Copy,
        Delete,
        Import,
        ImportScan
    }

    public enum OverwriteType
    {
        /// <summary>
        /// Undefined is 0, so default(OverwriteType) reads as neither an overwrite nor a skip.
        /// </summary>
        Undefined,
        OverwriteOne,
        OverwriteAll,
        SkipOne,
        SkipAll
    }

    public enum StartTaskResultType
    {
        Succeeded,
        LowSystemPartitionSpace,
        Failed,
    }

    public enum TaskStatus
    {
        NotStarted,
        Started,
        ItemStarted,
        ItemFinished,
        Finished
    }
    public enum TransactionChangedReason
    {
        Started,
        TaskChanged,
        Finished
    }

    public enum TransactionStatus
    {
        Idle,
        Running,
        Waiting
    }

    /// <summary>
    /// StandardResolution is 1 here but 2 in VideoTranscoding, so casting integers between these
    /// enums shifts meanings.
    /// </summary>
    public enum TranscodeResolution
    {
        Origin,
        StandardResolution,
        MediumResolution,
        HighResolution
    }

    public enum TranscodingResult
    {
        Unspecified,
        FileIsUnavailable,
        FormatIsNotSupport,
    }

    public enum VideoTranscoding
    {
        Origin,
        OriginalResolution,
        StandardResolution,
        HighResolution
    }
}
