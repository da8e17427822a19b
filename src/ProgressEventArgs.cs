namespace Elnolin.DeviceOperations
{
    using System;

    /// <summary>
    /// Implementation of <see cref="EventArgs"/> to report progress
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressEventArgs"/> class.
        /// </summary>
        /// <param name="elapsed">The elapsed.</param>
        /// <param name="total">The total.</param>
        public ProgressEventArgs(double elapsed, double total)
            : this(elapsed, total, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressEventArgs"/> class.
        /// </summary>
        /// <param name="elapsed">The elapsed.</param>
        /// <param name="total">The total.</param>
        /// <param name="isTranscoding">if set to <c>true</c> [is transcoding].</param>
        public ProgressEventArgs(double elapsed, double total, bool isTranscoding)
        {
            // Stored exactly as passed, with no check on range or order; Elapsed may exceed Total.
            this.Elapsed = elapsed;
            // Total can be zero, so a consumer computing Elapsed / Total must guard against
            // division by zero.
            this.Total = total;
            // The two-argument constructor passes false here, so only callers that use this
            // overload can mark progress as transcoding.
            this.IsTranscoding = isTranscoding;
        }

        /// <summary>
        /// Gets the elapsed.
        /// </summary>
        /// <value>
        /// The elapsed.
        /// </value>
        public double Elapsed { get; private set; }

        /// <summary>
        /// Gets the total.
        /// </summary>
        /// <value>
        /// The total.
        /// </value>
        public double Total { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [is transcoding].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is transcoding]; otherwise, <c>false</c>.
        /// </value>
        public bool IsTranscoding { get; private set; }
    }
}
