/*
 * Pulls the virtual network name from a subnet resource ID by taking the third-last
 * slash-separated segment; a null or empty ID gives an empty string.
 */
using AzureSDKWrapper.AzureCommon.Network.Models;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;

namespace AzureSDKWrapper.AzureCommon.Network.Subnets
{
    public static class SubnetExtensions
    {
        public static string GetVnetNameFromId(this string subnetId)
        {
            if (string.IsNullOrEmpty(subnetId))
                return "";

            string[] idParts = subnetId.Split('/');
            return idParts[idParts.Length - 3]; // 3rd last element contains vnet name
        }
    }
}
