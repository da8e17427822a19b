namespace Elnolin.DeviceOperations
{
    using System;

    /// <summary>
    /// Implementation of <see cref="EventArgs"/> to signal a transition to a new status
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusEventArgs"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="item">The item.</param>
        public StatusEventArgs(TaskStatus status, IOperatingMediaItem item)
        {
            // Item is stored without a null check; handlers must not assume it is set for every
            // status.
            this.Status = status;
            this.Item = item;
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public TaskStatus Status { get; private set; }

        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <value>
        /// The item.
        /// </value>
        public IOperatingMediaItem Item { get; private set; }
    }
}
