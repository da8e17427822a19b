/*
 * Bridges the data-services progress callback to a plain Action, and turns a cancel flag into an
 * exception thrown from inside the callback.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using NMDataServicesLib;

    public class DeviceOperationProgress : INMDSProgressCallback
    {   
        public Action<int, int> ReportProgress { get; set; }

        public DeviceOperationProgress(Action<int, int> progressCallback)
        {
            ReportProgress = progressCallback;
        }

        public bool IsCanceled { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        public void Progress(int lDone, int lTotal, string bstrCurrentUri, int hrCallbackReason)
        {
            if (IsCanceled)
            {
                // Cancellation is signalled by throwing a COMException with a fixed HRESULT, so
                // whatever invokes Progress receives an error on its next progress report.
                throw new COMException("Aborted by user", unchecked((int)0x80042232));
            }

            if (ReportProgress != null)
            {
                ReportProgress(lDone, lTotal);
            }
        }
    }
}
