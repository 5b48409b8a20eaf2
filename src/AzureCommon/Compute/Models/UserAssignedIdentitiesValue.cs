/*
 * The value of one entry of a disk encryption set's user assigned identities, keyed by the
 * identity's resource id. No caller reads the entry, so none of its fields are carried.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// A user assigned identity of a disk encryption set.
    /// </summary>
    public class UserAssignedIdentitiesValue
    {
    }
}
