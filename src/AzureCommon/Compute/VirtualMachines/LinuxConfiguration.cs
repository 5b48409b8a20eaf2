/*
 * The Linux configuration of a VM's OS profile. Callers only test whether it is present (a Linux
 * VM), so none of its fields are carried.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class LinuxConfiguration
    {
    }
}
