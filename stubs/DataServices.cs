// Stand-in for the NMDataServicesLib COM type library: the interfaces and enums that src/ uses.
// Nero.DeviceManagerLibrary's stand-in device implements the directory interfaces over local folders.
namespace NMDataServicesLib
{
    using NMCoFoundationLib;

    public enum NMDS_CopyFileOption
    {
        NMDS_ConfirmOverWrite = 4
    }

    public enum NMDS_CHILD_ENUM_MODE_DEF
    {
        NMDS_CHILD_ENUM_ALL_CHILDREN = 3
    }

    public enum NMDS_DIR_ENTRY_ATTRIBS
    {
        NMDS_ATTRIB_IS_DIR = 0x10
    }

    public interface INMDSProgressCallback
    {
        void Progress(int lDone, int lTotal, string bstrCurrentUri, int hrCallbackReason);
    }

    public interface INMDSDirectory
    {
        INMCFStringEnumerator EnumChildrenIds(uint mode);
    }

    public interface INMDSDirEntryBasicInfo
    {
        uint GetAttributes();
    }

    public interface INMDSDirEntrySourceInfo
    {
        string GetUri();
    }
}
