/*
 * Names of the managed disk storage account types. Callers use only the member names, through
 * nameof, to recognise "StandardLRS" and "PremiumLRS" written without the underscore.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    public enum StorageAccountType
    {
        StandardLRS,

        PremiumLRS
    }
}
