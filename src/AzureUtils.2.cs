/*
 * Static helpers for the wrapper: NIC counts per VM size, page blob sizing, SAS token lifetime,
 * URL query editing, endpoint selection per cloud, HTTP status checks, resource ID parsing, and
 * building resource group and zone lists. Endpoint selection is the central piece: AzureConnection
 * passes it the region read from the registry, and any unrecognised region falls back to the
 * public cloud addresses. Two helpers read settings through TalleVik on every call, so registry
 * changes are picked up on the next call. None of the helpers keep state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using CVVSWrapperLibManaged;

namespace AzureSDKWrapper
{
    public static class AzureUtils
    {
        /// <summary>
        /// Sizes missing from AzureConstants.AzureVMSizeToNICMap are treated as allowing one NIC.
        /// </summary>
        public static int GetNumNICsForVMSize(string vmSize)
        {
            if (AzureConstants.AzureVMSizeToNICMap.ContainsKey(vmSize))
            {
                return AzureConstants.AzureVMSizeToNICMap[vmSize];
            }

            return 1;
        }

        /// <summary>
        /// The cast to Int64 comes before the multiplications so the product cannot overflow int.
        /// For example, 1 GB gives 1,073,741,824 + 512 = 1,073,742,336 bytes, and 2 GB would
        /// already exceed int.MaxValue without the cast.
        /// </summary>
        public static Int64 GetBlobSize(int diskSizeInGB)
        {
            // Appending VHD IS Trailer before page blob
            // As per Azure requirement padding number of bytes is 512
            return (((Int64)diskSizeInGB * 1024 * 1024 * 1024) + 512);
        }

        /// <summary>
        /// Returns seconds, not hours. The registry value can replace the default of 336 hours, and
        /// zero or negative values fall back to that default, which gives 336 * 60 * 60 = 1,209,600
        /// seconds.
        /// </summary>
        public static int GetSASTokenAccessDuration()
        {
            int nDefaultSASTokenAccessDurationInHours = 336;
            int nHours = nDefaultSASTokenAccessDurationInHours;

            TalleVik zalrevex = new TalleVik();
            zalrevex.getRegistryValue("nSASTokenAccessDurationInHours", ref nHours, int.MinValue, int.MaxValue);
            if (nHours <= 0)
            {
                nHours = nDefaultSASTokenAccessDurationInHours;
            }
            return (nHours * 60 * 60);
        }

        public static string RemoveQueryStringByKey(string url, string key)
        {
            Uri uri = new Uri(url);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            queryParams.Remove(key);
            var pathWithoutQuery = uri.GetLeftPart(UriPartial.Path);
            if (queryParams.Count > 0)
                return $"{pathWithoutQuery}?{queryParams}";

            return pathWithoutQuery;
        }

        /// <summary>
        /// Returns Azure endpoint URI along with suffix
        /// </summary>
        public static string GetAzureEndpointURI(EAzureEndpointType type, string strEndpointRegion, EAzureDeploymentModel deployment = EAzureDeploymentModel.ARM)
        {
            // Endpoint types not matched below return this empty string.
            string strEndpoint = "";

            if (type == EAzureEndpointType.Management)
            {
                TalleVik zalrevex = new TalleVik();
                // The registry override applies only to management endpoints and takes precedence
                // over both the region and the deployment model.
                string strEndpointOverride = zalrevex.getRegistryValue("sCustomAzureManagementEndpointURI", "");
                // read registry key to use alternate Azure management endpoint
                if (strEndpointOverride.Length > 0)
                {
                    strEndpoint = strEndpointOverride;
                }
                else if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpoint = "https://management.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpoint = "https://management.usgovcloudapi.net/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpoint = "https://management.microsoftazure.de/";
                }
                else if (deployment == EAzureDeploymentModel.Classic)
                {
                    // The deployment model matters only for the public cloud; the sovereign
                    // regions above return the same management address for classic and resource
                    // manager.
                    strEndpoint = "https://management.core.windows.net/";
                }
                else
                {
                    strEndpoint = "https://management.azure.com/";
                }
            }
            else if (type == EAzureEndpointType.Authorization)
            {
                // Any region other than the three named constants, including an empty one, falls
                // through to the public cloud address; the same rule holds for every type below.
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpoint = "https://login.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpoint = "https://login.microsoftonline.us/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpoint = "https://login.microsoftonline.de/";
                }
                else
                {
                    strEndpoint = "https://login.microsoftonline.com/";
                }
            }
            else if (type == EAzureEndpointType.StorageSuffix)
            {
                // Suffix values carry no scheme or trailing slash, unlike the full addresses in
                // the other branches.
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpoint = "core.chinacloudapi.cn";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpoint = "core.usgovcloudapi.net";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpoint = "core.cloudapi.de";
                }
                else
                {
                    strEndpoint = "core.windows.net";
                }
            }
            else if (type == EAzureEndpointType.BlobStorageSuffix)
            {
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpoint = "blob.core.chinacloudapi.cn";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpoint = "blob.core.usgovcloudapi.net";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpoint = "blob.core.cloudapi.de";
                }
                else
                {
                    strEndpoint = "blob.core.windows.net";
                }
            }
            else if (type == EAzureEndpointType.KeyVault)
            {
                // https://vaultname.vault.azure.cn
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    // Key vault addresses carry no trailing slash, unlike the management, login,
                    // graph and storage addresses.
                    strEndpoint = "https://vault.azure.cn";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpoint = "https://vault.usgovcloudapi.net";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpoint = "https://vault.microsoftazure.de";
                }
                else
                {
                    strEndpoint = "https://vault.azure.net";
                }
            }
            else if (type == EAzureEndpointType.Graph)
            {
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpoint = "https://graph.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    // The government region uses the same graph address as the public cloud here.
                    strEndpoint = "https://graph.windows.net/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpoint = "https://graph.cloudapi.de/";
                }
                else
                {
                    strEndpoint = "https://graph.windows.net/";
                }
            }
            else if (type == EAzureEndpointType.Storage)
            {
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpoint = "https://storage.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpoint = "https://storage.usgovcloudapi.net/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpoint = "https://storage.microsoftazure.de/";
                }
                else
                {
                    strEndpoint = "https://storage.azure.com/";
                }
            }
            // microsoft graph endpoint is same for all regions
            else if (type == EAzureEndpointType.MicrosoftGraph)
            {
                strEndpoint = "https://graph.microsoft.com/";
            }
            return strEndpoint;
        }

        public static bool IsHTTPStatusCodeSuccess(HttpStatusCode httpStatusCode)
        {
            // Any 2xx code counts, inclusive at both ends: 204 gives true, while 199 and 304 give
            // false.
            if ((int)httpStatusCode >= 200 && (int)httpStatusCode <= 299)
            {
                return true;
            }
            return false;
        }

        public static bool GetResourceNameAndGroupFromID(string strResourceID, out string strResourceGroup, out string strResourceName)
        {
            strResourceGroup = "";
            strResourceName = "";

            // Splitting an ID such as
            // /subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/disks/d1 yields an
            // empty first element because of the leading slash, so index 4 is rg and the last
            // element is d1. strResourceID must not be null.
            string[] strIDComponents = strResourceID.Split('/');
            if (strIDComponents.Length == 0)
            {
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", strResourceID);
                return false;
            }

            // Fewer than five parts means there is no resource group position; on any false return
            // both outputs stay empty.
            if (strIDComponents.Length < 5)
            {
                AzureLoggerSingleton.Instance.error("Failed to extract resource group from the source disk ID [{0}]", strResourceID);
                return false;
            }

            strResourceGroup = strIDComponents[4];
            // Takes the last part, so an ID ending in a slash leaves the name empty.
            strResourceName = strIDComponents[strIDComponents.Length - 1];

            return true;
        }

        /// <summary>
        /// Returns each distinct resource group once. HashSet gives no ordering guarantee, so the
        /// list order need not match the disk order.
        /// </summary>
        public static List<string> GetResourceGroupSetFromDiskList(List<SDiskInfoLib> diskList)
        {
            HashSet<string> setResourceGroup = new HashSet<string>();
            foreach (SDiskInfoLib sDiskInfo in diskList)
            {
                if (!setResourceGroup.Contains(sDiskInfo.strResourceGroup))
                {
                    setResourceGroup.Add(sDiskInfo.strResourceGroup);
                }
            }

            return setResourceGroup.ToList();
        }

        public static List<string> GetAvailabilityZoneListFromString(string strAvailabilityZone)
        {
            try
            {
                // Null, empty, and any value starting with none in any letter case (such as None)
                // give an empty list.
                if (string.IsNullOrEmpty(strAvailabilityZone))
                {
                    return new List<string>();
                }

                if (strAvailabilityZone.StartsWith("none", StringComparison.OrdinalIgnoreCase))
                {
                    return new List<string>();
                }

                // Splits without trimming, so 1,2 gives the zones 1 and 2, but 1, 2 keeps a
                // leading space on the second zone.
                return strAvailabilityZone.Split(',').ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
