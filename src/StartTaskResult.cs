/*
 * Pairs the kind of result from starting a task with the task itself.
 */
namespace Elnolin.DeviceOperations
{
    public class StartTaskResult
    {
        public StartTaskResultType ResultType
        {
            get;
            set;
        }

        public DeviceTask Task
        {
            get;
            set;
        }
    }
}
