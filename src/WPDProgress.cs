/*
 * Progress callback for the device-connector library. It forwards progress to an Action and
 * reports cancellation through the out flag, 1 when canceled and 0 otherwise, instead of throwing.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using DeviceConnectorLib;

    public class WPDProgress : IDCProgressCallback
    {
        public Action<int, int> ReportProgress { get; set; }

        public WPDProgress(Action<int, int> progressCallback)
        {
            ReportProgress = progressCallback;
        }

        public bool IsCanceled { get; set; }

        public void Progress(int lDone, int lTotal, string bstrCurrentUri, out int bCancel)
        {
            bCancel = IsCanceled ? 1 : 0;
            // Once canceled, no further progress is forwarded.
            if (IsCanceled == false && ReportProgress != null)
            {
                ReportProgress(lDone, lTotal);
            }
        }
    }
}
