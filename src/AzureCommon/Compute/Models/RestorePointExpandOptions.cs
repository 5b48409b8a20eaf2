/*
 * Holds one string constant, the instanceView expand value for restore points, as plain text.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines values for RestorePointExpandOptions.
    /// </summary>
    public static class RestorePointExpandOptions
    {
        public const string InstanceView = "instanceView";
    }
}
