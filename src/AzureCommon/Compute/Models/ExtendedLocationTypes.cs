/*
 * Holds one string constant naming the only extended location kind listed, EdgeZone.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Defines values for ExtendedLocationTypes.
    /// </summary>
    public static class ExtendedLocationTypes
    {
        public const string EdgeZone = "EdgeZone";
    }
}
