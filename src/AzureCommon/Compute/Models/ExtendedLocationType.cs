/*
 * Holds the same single EdgeZone constant as ExtendedLocationTypes, under a singular class name.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines values for ExtendedLocationType.
    /// </summary>
    public static class ExtendedLocationType
    {
        public const string EdgeZone = "EdgeZone";
    }
}
