// Stands in for the WPD device connector COM type library (DeviceConnectorLib): the progress callback
// the library implements and the device information interface it asks a device directory for.

namespace DeviceConnectorLib
{
    public interface IDCProgressCallback
    {
        void Progress(int lDone, int lTotal, string bstrCurrentUri, out int bCancel);
    }

    public interface INMDevSWPDDeviceInfo
    {
        void SetScanList(int volumeIndex, string scanList);

        void Rescan();
    }
}
