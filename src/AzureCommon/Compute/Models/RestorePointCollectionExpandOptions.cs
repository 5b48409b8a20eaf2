/*
 * Holds one string constant, the restorePoints expand value, as plain text rather than an enum.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Defines values for RestorePointCollectionExpandOptions.
    /// </summary>
    public static class RestorePointCollectionExpandOptions
    {
        public const string RestorePoints = "restorePoints";
    }
}
