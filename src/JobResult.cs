/*
 * Holds a transcoder job's state and error code together with those of its child job, and compares
 * results by value over all four fields.
 */
using NMTTranscoderLib;

namespace Elnolin.DeviceOperations
{
    public struct JobResult
    {
        public NMT_PROGRESS_JOBSTATE JobState
        {
            get;
            set;
        }

        public NMT_ErrorCode ErrorCode
        {
            get;
            set;
        }

        public NMT_PROGRESS_JOBSTATE ChildJobState
        {
            get;
            set;
        }

        public NMT_ErrorCode ChildErrorCode
        {
            get;
            set;
        }
        /// <summary>
        /// Two results are equal only when parent and child states and both error codes all match.
        /// </summary>
        public static bool operator ==(JobResult left, JobResult right)
        {
            return left.JobState == right.JobState && left.ErrorCode == right.ErrorCode &&
                left.ChildJobState == right.ChildJobState && left.ChildErrorCode == right.ChildErrorCode;
        }

        public static bool operator !=(JobResult left, JobResult right) => !(left == right);

        public override bool Equals(object obj)
        {
            // Null or any boxed non-JobResult yields false; a boxed JobResult is unboxed and
            // compared with ==.
            return obj is JobResult info ? this == info : false;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    public enum DeviceType
    {
        Local,
        Device,
    }
}
