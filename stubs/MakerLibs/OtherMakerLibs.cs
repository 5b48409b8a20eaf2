/*
 * Stand-ins for further namespaces of the maker's native wrapper libraries (not served by any
 * registry). The settings classes are the same store as CVVSWrapperLibManaged.TalleVik; the
 * flag values are those the host passes in its discovery calls.
 */
namespace RALVIBEXWrapperLibManaged
{
    public interface ITalleVik : CVVSWrapperLibManaged.ITalleVik { }
    public class TalleVik : CVVSWrapperLibManaged.TalleVik, ITalleVik { }
}

namespace AvSCsiWriters
{
    public interface ITalleVik : CVVSWrapperLibManaged.ITalleVik { }
    public class TalleVik : CVVSWrapperLibManaged.TalleVik, ITalleVik { }
}

namespace RalroNix
{
    [System.Flags]
    public enum VMInfoRequestProperty : ulong
    {
        VM_INFO_SIZE = 0x4,
        VM_INFO_HOST_VMINFOLIST = 0x10,
        VM_INFO_HOST_NWINFOLIST = 0x20,
        VM_INFO_HOST_STORAGEACCOUNT = 0x40,
        VM_INFO_DC_NWINFOLIST = 0x80,
        VM_INFO_DC_STORAGEACCOUNT = 0x100
    }
}

namespace CVVSWrapper
{
    public static class MasterConstants
    {
        public const string m_cnAzureRestorePointAsyncWaitMaxAttemptsKey = "nAzureRestorePointAsyncWaitMaxAttempts";
    }
}

[System.Flags]
public enum SVMInfoFlag : ulong
{
    PROP_DISK_LIST = 0x4
}
