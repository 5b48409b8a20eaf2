/*
 * Provides static helpers for Azure work: choosing service addresses by endpoint type and cloud
 * region, reading subscription, group and name out of resource IDs and request addresses by fixed
 * slash positions, splitting storage links and comma lists, and converting JSON. JSON work goes
 * through Newtonsoft.Json with null and default members left out, and the same round trip serves
 * DeepCopyObject, while ObscurePasswordsInJSON masks values inside a parsed token tree. No state
 * is kept between calls, and the SAS lifetime and the management address can be overridden through
 * TalleVik registry values. Most failures are logged through AzureLoggerSingleton and come back
 * as null, empty or default values rather than exceptions, so callers must check results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.Web;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using AzureSDKWrapper.AzureCommon;
using CVVSWrapperLibManaged;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Network.Models;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Every member is static and the class has no fields, so calls can come in any order; the only
    /// outside state touched is the logger singleton and the fresh TalleVik instances used for
    /// registry overrides.
    /// </summary>
    public static class AzureUtils
    {
        /// <summary>
        /// Looks the size up in AzureConstants.AzureVMSizeToNICMap; any size missing from that
        /// table, including sizes added to the platform later, gets a count of one. Matching
        /// follows the map's own key comparison.
        /// </summary>
        public static int GetNumNICsForVMSize(string vmSize)
        {
            if (AzureConstants.AzureVMSizeToNICMap.ContainsKey(vmSize))
            {
                return AzureConstants.AzureVMSizeToNICMap[vmSize];
            }
            else
            {
                // Return default of 1 if we don't have an explicity mapping
                // This will handle any unrecognized VM sizes not in the hardcoded table
                return 1;
            }
        }

        /// <summary>
        /// Converts whole gibibytes to bytes and adds 512. The cast to long comes before the
        /// multiplications, so the product is computed in 64 bits and does not wrap; for example 10
        /// gives 10 × 1,073,741,824 + 512 = 10,737,418,752.
        /// </summary>
        public static long GetBlobSize(int diskSizeInGB)
        {
            long diskSizeInBytes = (long)(diskSizeInGB) * 1024L * 1024L * 1024L + 512L;
            return diskSizeInBytes;
        }

        /// <summary>
        /// Returns a lifetime in seconds, not hours. With the 144-hour default the result is 144 ×
        /// 3600 = 518,400, and a registry override of 24 yields 86,400.
        /// </summary>
        public static int GetSASTokenAccessDuration()
        {
            // Default access time is 6 days unless the registry is overridden
            const int nDefaultAccessDurationInHours = 144;
            int nSASTokenAccessDurationInHours = nDefaultAccessDurationInHours;

            TalleVik registryAccess = new TalleVik();
            // The variable is seeded with the default before the lookup, and the bounds passed
            // allow any int, so the range check is done by the following test instead.
            registryAccess.getRegistryValue("nSASTokenAccessDurationInHours", ref nSASTokenAccessDurationInHours, int.MinValue, int.MaxValue);

            // Zero and negative overrides are rejected here and the default is restored, so a
            // non-positive registry value never becomes the lifetime.
            if (nSASTokenAccessDurationInHours <= 0)
            {
                nSASTokenAccessDurationInHours = nDefaultAccessDurationInHours;
            }
            int nAccessDurationInSecs = nSASTokenAccessDurationInHours * 60 * 60; // 60 secs per min, 60 mins per hr

            return nAccessDurationInSecs;
        }

        /// <summary>
        /// Removes query string by key
        /// </summary>
        /// <param name="url">source url</param>
        /// <param name="key">query string key</param>
        /// <returns>url without querystring</returns>
        public static string RemoveQueryStringByKey(string url, string key)
        {
            // The input must be an absolute URI; new Uri throws UriFormatException for relative or
            // malformed text, and that exception reaches the caller.
            var uri = new Uri(url);

            // this gets all the query string key value pairs as a collection
            var newQueryString = HttpUtility.ParseQueryString(uri.Query);
            // Removing a key that is absent changes nothing, and a key repeated in the query loses
            // all its values at once because the collection groups them under one name.
            newQueryString.Remove(key);

            // this gets the page path from root without QueryString
            string pagePathWithoutQueryString = uri.GetLeftPart(UriPartial.Path);

            // GetLeftPart(Path) keeps scheme, host, port and path but drops both query and
            // fragment, so any fragment is lost. The remaining pairs are written back by the
            // collection's ToString, which URL-encodes them: for a path ending in ?x=1&y=2 and key
            // x the result ends in ?y=2, and removing the only key leaves the bare path with no
            // '?'.
            return newQueryString.Count > 0
                ? String.Format("{0}?{1}", pagePathWithoutQueryString, newQueryString)
                : pagePathWithoutQueryString;
        }

        public static string GetInstanceMetadataEndpointURI()
        {
            // A non-empty registry value sCustomAzureInstanceMetadataEndpointURI replaces the
            // instance metadata address, used exactly as stored, with no trailing slash.
            string customEndpointURI = new TalleVik().getRegistryValue("sCustomAzureInstanceMetadataEndpointURI", "");
            return customEndpointURI.Length > 0 ? customEndpointURI : "http://169.254.169.254";
        }

        /// <summary>
        /// Picks an address or host suffix first by endpoint type, then by region. The region is
        /// compared with case-sensitive equality to the AzureConstants values, and any other region
        /// falls into the public-cloud branch. An unhandled endpoint type returns an empty string.
        /// Trailing slashes differ between branches: most full addresses end in '/', but key vault,
        /// the public storage address and the RDBMS address do not, so callers must join paths
        /// accordingly.
        /// </summary>
        public static string GetAzureEndpointURI(EAzureEndpointType type, string strEndpointRegion, EAzureDeploymentModel deployment = EAzureDeploymentModel.ARM)
        {
            string strEndpointURL = "";
            if (type == EAzureEndpointType.Management)
            {
                // A non-empty registry value sCustomAzureManagementEndpointURI replaces the
                // management address for every region and deployment model, and it is used exactly
                // as stored, with no slash added.
                string customEndpointURI = new TalleVik().getRegistryValue("sCustomAzureManagementEndpointURI", "");
                if (customEndpointURI.Length > 0)
                {
                    strEndpointURL = customEndpointURI;
                }
                else if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpointURL = "https://management.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpointURL = "https://management.usgovcloudapi.net/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpointURL = "https://management.microsoftazure.de/";
                }
                else if (deployment == EAzureDeploymentModel.Classic)
                {
                    // The deployment model matters only here: Classic selects the older
                    // service-management host, and only for regions that matched none of the
                    // sovereign branches above.
                    strEndpointURL = "https://management.core.windows.net/";
                }
                else
                {
                    strEndpointURL = "https://management.azure.com/";
                }
            }
            else if (type == EAzureEndpointType.Authorization)
            {
                // A non-empty registry value sCustomAzureAuthorizationEndpointURI replaces the
                // sign-in address in the same way.
                string customEndpointURI = new TalleVik().getRegistryValue("sCustomAzureAuthorizationEndpointURI", "");
                if (customEndpointURI.Length > 0)
                {
                    strEndpointURL = customEndpointURI;
                }
                else if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpointURL = "https://login.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpointURL = "https://login.microsoftonline.us/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpointURL = "https://login.microsoftonline.de/";
                }
                else
                {
                    // Commercial/public cloud
                    strEndpointURL = "https://login.microsoftonline.com/";
                }
            }
            else if (type == EAzureEndpointType.StorageSuffix)
            {
                // Suffix types return only a domain part meant to follow an account name, with no
                // scheme and no slash. A non-empty registry value sCustomAzureStorageEndpointSuffix
                // replaces it.
                string customEndpointSuffix = new TalleVik().getRegistryValue("sCustomAzureStorageEndpointSuffix", "");
                if (customEndpointSuffix.Length > 0)
                {
                    strEndpointURL = customEndpointSuffix;
                }
                else if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpointURL = "core.chinacloudapi.cn";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpointURL = "core.usgovcloudapi.net";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpointURL = "core.cloudapi.de";
                }
                else
                {
                    // Commercial/public cloud
                    strEndpointURL = "core.windows.net";
                }
            }
            else if (type == EAzureEndpointType.BlobStorageSuffix)
            {
                // Same domain as the storage suffix with a blob label in front, so it can follow
                // an account name directly.
                string customEndpointSuffix = new TalleVik().getRegistryValue("sCustomAzureStorageEndpointSuffix", "");
                if (customEndpointSuffix.Length > 0)
                {
                    strEndpointURL = "blob." + customEndpointSuffix;
                }
                else if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpointURL = "blob.core.chinacloudapi.cn";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpointURL = "blob.core.usgovcloudapi.net";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpointURL = "blob.core.cloudapi.de";
                }
                else
                {
                    // Commercial/public cloud
                    strEndpointURL = "blob.core.windows.net";
                }
            }
            else if (type == EAzureEndpointType.KeyVault)
            {
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpointURL = "https://vault.azure.cn";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpointURL = "https://vault.usgovcloudapi.net";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpointURL = "https://vault.microsoftazure.de";
                }
                else
                {
                    // Commercial/public cloud
                    strEndpointURL = "https://vault.azure.net";
                }
            }
            else if (type == EAzureEndpointType.Graph)
            {
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpointURL = "https://graph.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    // The government region shares the public-cloud graph address; only the China
                    // and Germany regions differ for this type.
                    strEndpointURL = "https://graph.windows.net/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpointURL = "https://graph.cloudapi.de/";
                }
                else
                {
                    // Commercial/public cloud
                    strEndpointURL = "https://graph.windows.net/";
                }
            }
            else if (type == EAzureEndpointType.Storage)
            {
                if (strEndpointRegion == AzureConstants.AZURE_CHINA)
                {
                    strEndpointURL = "https://storage.chinacloudapi.cn/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GOV_US)
                {
                    strEndpointURL = "https://storage.usgovcloudapi.net/";
                }
                else if (strEndpointRegion == AzureConstants.AZURE_GERMANY)
                {
                    strEndpointURL = "https://storage.microsoftazure.de/";
                }
                else
                {
                    // Commercial/public cloud
                    strEndpointURL = "https://storage.azure.com";
                }
            }
            else if (type == EAzureEndpointType.MicrosoftGraph)
            {
                // MicrosoftGraph and RDBMS ignore the region. A non-empty registry value
                // sCustomAzureMicrosoftGraphEndpointURI replaces the Graph address as stored.
                string customEndpointURI = new TalleVik().getRegistryValue("sCustomAzureMicrosoftGraphEndpointURI", "");
                if (customEndpointURI.Length > 0)
                {
                    strEndpointURL = customEndpointURI;
                }
                else
                {
                    strEndpointURL = "https://graph.microsoft.com/";
                }
            }
            else if (type == EAzureEndpointType.RDBMS)
            {
                strEndpointURL = "https://ossrdbms-aad.database.windows.net";
            }

            return strEndpointURL;
        }

        /// <summary>
        /// Determines whether the HttpStatusCode is in the success range (2xx)
        /// </summary>
        /// <param name="httpStatusCode">HttpStatusCode to be checked</param>
        /// <returns>
        /// Returns true if the status code is between 200 and 299 inclusive.
        /// False otherwise.
        /// </returns>
        public static bool IsHTTPStatusCodeSuccess(HttpStatusCode httpStatusCode)
        {
            // Casting to int lets any numeric code be tested, including codes with no named enum
            // member; for example 204 gives true, while 302 and 404 give false.
            return (int)httpStatusCode >= 200 && (int)httpStatusCode <= 299;
        }

        /// <summary>
        /// Get the Resource Group from the provided fully qualified resource ID
        /// </summary>
        /// <param name="resourceId">Fully qualified resource ID</param>
        /// <returns>Resource Group name</returns>
        /// <remarks>ResourceId timpleate is /subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/{providerNamespace}/{resourceType}/{resourceName}/{nestedResourceType}/{nestedResourceName}</remarks>
        public static string GetResourceGroupFromResourceId(this string resourceId)
        {
            string resourceGroup, resourceName;
            // Delegates to GetResourceNameAndGroupFromID and turns its failure into null, whereas
            // that helper leaves empty strings in its outputs on failure.
            if (!GetResourceNameAndGroupFromID(resourceId, out resourceGroup, out resourceName))
            {
                return null;
            }

            return resourceGroup;
        }

        /// <summary>
        /// Get the ResourceName from the provided fully qualified resource ID
        /// </summary>
        /// <param name="resourceId">Fully qualified resource ID</param>
        /// <returns>Resource Name</returns>
        /// <remarks>ResourceId timpleate is /subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/{providerNamespace}/{resourceType}/{resourceName}/{nestedResourceType}/{nestedResourceName}</remarks>
        public static string GetResourceNameFromResourceId(string resourceId)
        {
            string resourceGroup, resourceName;
            // Returns the last segment of the ID, so for a nested resource this is the nested
            // name, not the parent's; failure gives null.
            if (!GetResourceNameAndGroupFromID(resourceId, out resourceGroup, out resourceName))
            {
                return null;
            }

            return resourceName;
        }

        /// <summary>
        /// If the resource exists under a resource group, this API parses out the resource group name and the resource name
        /// from the passed in resource ID
        /// </summary>
        /// <param name="strResourceID">Complete resource ID</param>
        /// <param name="strResourceGroup">Resource group</param>
        /// <param name="strResourceName">Resource name</param>
        /// <returns></returns>
        public static bool GetResourceNameAndGroupFromID(string strResourceID, out string strResourceGroup, out string strResourceName)
        {
            // Both outputs are cleared before any check, so every false return leaves them as
            // empty strings rather than null.
            strResourceGroup = "";
            strResourceName = "";

            if (string.IsNullOrEmpty(strResourceID))
            {
                return false;
            }

            //  Sample string /subscriptions/{subscriptionId}/resourceGroups/{resourceGroup}/providers/Microsoft.Network/virtualNetworks/{vnetName}
            // String split produces the following array
            // [0] =
            // [1] = subscriptions
            // [2] = {subscriptionId}
            // [3] = resourceGroups
            // [4] = {resourceGroup}
            // [5] = providers
            // [6] = Microsoft.Network
            // [7] = virtualNetworks
            // [8] = {vnetName}

            string[] resourceIDComponents = strResourceID.Split('/');
            if (resourceIDComponents.Length == 0)
            {
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", strResourceID);
                return false;
            }

            // Ensure that the resource ID is valid
            if (resourceIDComponents.Length < 5) // 5 is the minimum for the source disk
            {
                // Fewer than five segments means there is no position 4 to read;
                // /subscriptions/s/resourceGroups splits into only four.
                AzureLoggerSingleton.Instance.error("Failed to extract resource group from the source disk ID [{0}]", strResourceID);
                return false;
            }

            // The resource name is the last item of the array
            // The resource group is at [4]
            strResourceGroup = resourceIDComponents[4];
            // The group is read from position 4 by position alone, without confirming that
            // position 3 is resourceGroups, and a leading slash is assumed so that position 0 is
            // empty. A five-segment ID /subscriptions/s/resourceGroups/rg yields group rg and,
            // because the name is the last segment, name rg as well; a trailing slash makes the
            // name empty.
            strResourceName = resourceIDComponents[resourceIDComponents.Length - 1];

            return true;
        }
        /// <summary>
        /// If the resource exists under a resource group, this API parses out the subscription id from the resource Id
        /// using the SubID/resourceGroups/ whereever applicable.
        /// </summary>
        /// <param name="resourceId">Complete resource ID</param>
        /// <returns>Subscription ID (ex: 00000000-0000-0000-0000-000000000000)</returns>
        static public string GetSubscriptionIdFromResourceId(string resourceId)
        {
            // Null or empty IDs return null without logging.
            if (string.IsNullOrEmpty(resourceId))
            {
                return null;
            }

            //  Sample string /subscriptions/{subscriptionId}/resourceGroups/{resourceGroup}/providers/Microsoft.Network/virtualNetworks/{vnetName}
            // String split produces the following array
            // [0] =
            // [1] = subscriptions
            // [2] = {subscriptionId}
            // [3] = resourceGroups
            // [4] = {resourceGroup}
            // [5] = providers
            // [6] = Microsoft.Network
            // [7] = virtualNetworks
            // [8] = {vnetName}

            string[] resourceIDComponents = resourceId.Split('/');
            if (resourceIDComponents.Length == 0)
            {
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", resourceId);
                return null;
            }

            // Ensure that the resource ID is valid
            if (resourceIDComponents.Length < 3)
            {
                // At least three segments are needed to reach position 2. The leading slash is
                // required: without it, subscriptions/abc/resourceGroups/rg splits so that
                // position 2 holds resourceGroups, and that word would be returned as the
                // subscription.
                AzureLoggerSingleton.Instance.error("Failed to extract subscription ID from resource ID [{0}]", resourceId);
                return null;
            }

            // The subscription Id is at [2]
            return resourceIDComponents[2];
        }

        /// <summary>
        /// Parses out list of disks and return set of resource groups
        /// </summary>
        /// <param name="diskList">list of disks to go through</param>
        /// <returns>set of resource groups</returns>
        public static List<string> GetResourceGroupSetFromDiskList(List<SDiskInfoLib> diskList)
        {
            // The set drops duplicates with the default ordinal, case-sensitive string comparison,
            // so rg and RG are both kept. The returned list follows HashSet enumeration order
            // rather than disk order, and a null list throws.
            HashSet<string> resourceGroupSet = new HashSet<string>();

            foreach (SDiskInfoLib disk in diskList)
            {
                if (!resourceGroupSet.Contains(disk.strResourceGroup))
                {
                    resourceGroupSet.Add(disk.strResourceGroup);
                }
            }

            return resourceGroupSet.ToList();
        }

        /// <summary>
        /// Take in a string form route and split it on commas. Will treat "none" (case-insensitive) as empty list
        /// </summary>
        /// <param name="strAvailabilityZone">string to parse into list of availability zones</param>
        /// <returns>list of availability zones</returns>
        public static List<string> GetAvailabilityZoneListFromString(string strAvailabilityZone)
        {
            try
            {
                // Null or empty input gives an empty list; null comes back only when an exception
                // is caught.
                if (string.IsNullOrEmpty(strAvailabilityZone))
                {
                    return new List<string>();
                }
                else if (strAvailabilityZone.StartsWith("none", StringComparison.OrdinalIgnoreCase))
                {
                    // The test is a case-insensitive prefix, so none, NONE and any text that
                    // starts with none, such as none,1, all mean no zones.
                    return new List<string>();
                }
                else
                {
                    // Items are neither trimmed nor filtered: "1, 2" gives "1" and " 2", and
                    // "1,,2" keeps an empty middle entry.
                    return strAvailabilityZone.Split(',').ToList();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Take in a string of comma delimited strings and convert them to a list of strings, tripping out all leading and
        /// trailing whitespace
        /// </summary>
        /// <param name="commaString"></param>
        /// <returns></returns>
        public static List<string> GetListFromCommaDelimitedString(string commaString)
        {
            // The list stays null until the first non-blank item, so null, empty and all-blank
            // input such as " , ," return null rather than an empty list, and callers must check
            // for null.
            List<string> convertedStringList = null;

            if (!string.IsNullOrEmpty(commaString))
            {
                try
                {
                    // RemoveEmptyEntries drops only zero-length pieces; whitespace-only pieces are
                    // skipped by the following check and kept items are trimmed, so " a, ,b "
                    // becomes a and b.
                    string[] splitSring = commaString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitSring.Any())
                    {
                        foreach (string currentString in splitSring)
                        {
                            if (!String.IsNullOrWhiteSpace(currentString))
                            {
                                if (convertedStringList == null)
                                {
                                    convertedStringList = new List<string>();
                                }
                                convertedStringList.Add(currentString.Trim());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AzureLoggerSingleton.Instance?.error(
                        "Failed to convert comma delimited string to list. Value=[{0}], Exception - [{1}]", commaString, ex.ToString());
                }
            }

            return convertedStringList;
        }

        /// <summary>
        /// Converts the resourceType string into a value from the EResourceType enum
        /// of type EResourceType
        /// </summary>
        /// <param name="resourceType"></param>
        /// <returns></returns>
        public static EResourceType ConvertStringToResourceType(string resourceType)
        {
            // Matching ignores case through ToLower, and a null argument throws because nothing
            // guards it. Unrecognized types map to Unknown. Each case is the lower-case form of a
            // string ConvertResourceTypeToString returns, so every listed type converts both ways.
            switch (resourceType.ToLower())
            {
                case "microsoft.network/virtualnetworks":
                    return EResourceType.VirtualNetwork;
                case "microsoft.network/publicipaddresses":
                    return EResourceType.PublicIPAddress;
                case "microsoft.compute/virtualmachines":
                    return EResourceType.VirtualMachine;
                case "microsoft.classiccompute/virtualmachines":
                    return EResourceType.VirtualMachineClassic;
                case "microsoft.storage/storageaccounts":
                    return EResourceType.StorageAccount;
                case "microsoft.classicstorage/storageaccounts":
                    return EResourceType.StorageAccountClassic;
                case "microsoft.classicnetwork/virtualnetworks":
                    return EResourceType.VirtualNetworkClassic;
                case "microsoft.keyvault/vaults":
                    return EResourceType.KeyVault;
                case "microsoft.compute/snapshots":
                    return EResourceType.ManagedSnapshots;
                case "microsoft.compute/disks":
                    return EResourceType.ManagedDisk;
                case "microsoft.compute/restorepointcollections":
                    return EResourceType.RestorePointCollection;
                default:
                    return EResourceType.Unknown;
            }
        }

        /// <summary>
        /// Converts a value from the EResourceType enum into a string representation
        /// </summary>
        /// <param name="resourceType"></param>
        /// <returns></returns>
        public static string ConvertResourceTypeToString(EResourceType resourceType)
        {
            // Returns the provider-qualified type with its usual casing; Unknown and any unlisted
            // value give an empty string, so an empty result means there is no mapping.
            switch (resourceType)
            {
                case EResourceType.VirtualNetwork:
                    return "Microsoft.Network/virtualNetworks";
                case EResourceType.PublicIPAddress:
                    return "Microsoft.Network/publicIPAddresses";
                case EResourceType.VirtualMachine:
                    return "Microsoft.Compute/virtualMachines";
                case EResourceType.VirtualMachineClassic:
                    return "Microsoft.ClassicCompute/virtualMachines";
                case EResourceType.StorageAccount:
                    return "Microsoft.Storage/storageAccounts";
                case EResourceType.StorageAccountClassic:
                    return "Microsoft.ClassicStorage/storageAccounts";
                case EResourceType.VirtualNetworkClassic:
                    return "Microsoft.ClassicNetwork/virtualNetworks";
                case EResourceType.KeyVault:
                    return "Microsoft.KeyVault/vaults";
                case EResourceType.ManagedSnapshots:
                    return "Microsoft.Compute/snapshots";
                case EResourceType.ManagedDisk:
                    return "Microsoft.Compute/disks";
                case EResourceType.RestorePointCollection:
                    return "Microsoft.Compute/restorePointCollections";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the string located after the last '/' in qualifiedString (usually a resource ID)
        /// </summary>
        /// <param name="qualifiedString">a qualified string (usually a resource ID)</param>
        /// <returns>text from qualifiedString after the last '/' character</returns>
        public static string GetResourceNameFromQualifiedString(string qualifiedString)
        {
            // Null input returns null through the null-conditional operators. Text with no slash
            // comes back whole, and text ending in a slash gives an empty string.
            string[] names = qualifiedString?.Split('/');
            return names?.Last();
        }

        /// <summary>
        /// Returns a string containing the qualified resource name that follows the provider namespace in an ARM URI
        /// </summary>
        /// <param name="uri">ARM URI</param>
        /// <returns>Qualified name of resource</returns>
        /// <remarks>
        /// "https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroup}/providers/Microsoft.Network/networkSecurityGroups?api-version=2020-05-01" ->
        /// "networkSecurityGroups"
        ///
        /// "https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroup}/providers/Microsoft.Network/networkSecurityGroups/{nsgName}/securityRules/{ruleName}?api-version=2020-05-01" ->
        /// "networkSecurityGroups/{nsgName}/securityRules/{ruleName}"
        ///
        /// "https://management.azure.com/"
        /// null
        /// </remarks>
        public static string GetQualifiedResourceNameFromARMProviderURI(string uri)
        {
            try
            {
                // Finds the provider marker ignoring case; -1 means no marker or null input, which
                // sends control to the else branch.
                int providerStart = uri?.IndexOf("/providers/Microsoft.", StringComparison.OrdinalIgnoreCase) ?? -1;
                if (providerStart != -1 && uri?.Length > providerStart + 1)
                {
                    // The slash search starts at the last character of the marker, its dot, so it
                    // skips the namespace name: in
                    // .../providers/Microsoft.Network/networkSecurityGroups?... the slash after
                    // Network is found and the result begins at networkSecurityGroups.
                    int resourceGroupStart = uri.IndexOf('/', providerStart + ("/providers/Microsoft.".Length - 1)) + 1;
                    if (resourceGroupStart > 0)
                    {
                        int resourceGroupEnd = uri.IndexOf("?", resourceGroupStart);
                        // This branch needs a query string: with no '?' after the type, IndexOf
                        // returns -1 and the method falls through to null. A slash just before the
                        // '?' is trimmed from the result.
                        if (resourceGroupEnd > resourceGroupStart)
                        {
                            return uri.Substring(resourceGroupStart, resourceGroupEnd - resourceGroupStart).TrimEnd('/');
                        }
                    }
                }
                else if (uri?.Length > 8)
                {
                    int resourceStart = uri.IndexOf('/', 8);
                    if (resourceStart != -1 && uri.Length > resourceStart + 1)
                    {
                        int resourceEnd = uri.IndexOf('?', resourceStart);
                        if (resourceEnd != -1)
                        {
                            // The query is cut off when present; otherwise the whole rest of the
                            // address after the host is returned.
                            return uri.Substring(resourceStart + 1, resourceEnd - (resourceStart + 1));
                        }
                        return uri.Substring(resourceStart + 1);
                    }
                }
            }
            catch (Exception)
            {
                // swallow all Exceptions no matter what
            }
            // Every branch that finds nothing, and every caught exception, ends here with null.
            return null;
        }

        /// <summary>
        /// Gets the resource group from an ARM URI
        /// </summary>
        /// <param name="uri">ARM URI</param>
        /// <returns>string containing resource group or null</returns>
        /// <remarks>
        /// "https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroup}/providers/Microsoft.Network/networkSecurityGroups?api-version=2020-05-01" ->
        /// "{resourceGroup}"
        ///
        /// "2018-02-01/{resourceGroup}/providers/Microsoft.Compute/virtualMachines?api-version=2018-10-01" ->
        /// null
        ///
        /// "https://management.azure.com/"
        /// null
        /// </remarks>
        public static string GetResourceGroupFromARMProviderURI(string uri)
        {
            try
            {
                // Finds the marker ignoring case and returns the segment that follows it.
                int resourceGroupStart = uri?.IndexOf("/resourceGroups/", StringComparison.OrdinalIgnoreCase) ?? -1;
                if (resourceGroupStart != -1 && uri?.Length > resourceGroupStart + 1)
                {
                    resourceGroupStart = resourceGroupStart + "/resourceGroups/".Length;
                    // The group must be followed by a slash, so an address that ends with the
                    // group name yields -1 here and the method returns null.
                    int resourceGroupEnd = uri.IndexOf('/', resourceGroupStart);
                    if (resourceGroupEnd > resourceGroupStart)
                    {
                        return uri.Substring(resourceGroupStart, resourceGroupEnd - resourceGroupStart);
                    }
                }
            }
            catch (Exception)
            {
                // swallow all Exceptions no matter what
            }
            return null;
        }

        /// <summary>
        /// Converts a List of bypass strings to an array of regular expression strings
        /// </summary>
        /// <param name="bypassList">A List of bypass strings</param>
        /// <returns>Array of regular expression strings</returns>
        public static string[] ConvertBypassListToRegexArray(List<string> bypassList)
        {
            // The output has one slot per input entry, in the same order, and a null list gives an
            // empty array.
            string[] regexArray = new string[bypassList?.Count ?? 0];
            if (bypassList?.Count > 0)
            {
                int stringIndex = 0;
                foreach (string bypassString in bypassList)
                {
                    if (bypassString.Contains("*"))
                    {
                        // Regex.Escape turns * into \*, which is then replaced with .*, and the
                        // pattern is anchored at both ends, so *.local becomes ^.*\.local$ and
                        // must match the whole text.
                        regexArray[stringIndex] = "^" + Regex.Escape(bypassString).Replace("\\*", ".*") + "$";
                    }
                    else
                    {
                        // Entries without * are copied unchanged, neither escaped nor anchored, so
                        // whatever consumes the array treats them as raw patterns. A null entry
                        // throws at the Contains call above.
                        regexArray[stringIndex] = bypassString;
                    }
                    stringIndex++;
                }
            }
            return regexArray;
        }

        /// <summary>
        /// Flattens an Exception into a single string "flattening" it to one line
        /// </summary>
        /// <param name="exception">An Exception to be flattened</param>
        /// <returns>The string representation of exception with carriage returns removed</returns>
        public static string FlattenExceptionString(Exception exception)
        {
            // Null gives null.
            if (exception == null)
            {
                return null;
            }

            try
            {
                // Carriage returns and line feeds both become spaces, so each \r\n pair in a
                // stack trace turns into two spaces.
                return exception.ToString().Replace('\r', ' ').Replace('\n', ' ');
            }
            catch (Exception)
            {
                // Carriage returns are nonessential, just return without them if we hit an unlikely exception
                return exception.ToString();
            }
        }

        /// <summary>
        /// Flattens a string into a single line "flattening" it to one line
        /// </summary>
        /// <param name="stringToFlatten">A string to be flattened</param>
        /// <returns>The flattened version of the string</returns>
        /// <remarks>Use this function to put big strings, such as JSON content in log files as a single entry</remarks>
        public static string FlattenString(string stringToFlatten)
        {
            if (stringToFlatten == null)
            {
                return null;
            }

            try
            {
                // Carriage returns and line feeds are removed with nothing in their place, so
                // adjacent lines are joined directly: "a\r\nb" becomes "ab".
                return stringToFlatten.Replace("\r", "").Replace("\n", "");
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsLinuxEnvironment()
        {
            // The answer comes from whether the Mono.Runtime type can be loaded, so it reflects
            // the runtime in use rather than the operating system itself.
            Type t = Type.GetType("Mono.Runtime");
            return (t != null);
        }

        /// <summary>
        /// Parses a vhd, or vhdx medialink string into storageAccount, container, blob and snapshot components
        /// </summary>
        /// <param name="mediaLink">Medialink string. Example:
        /// https://mystorageaccount.blob.core.windows.net/vhds/mydisk.vhd</param>
        /// <param name="storageAccount">Storage account component. Example: mystorageaccount</param>
        /// <param name="container">Container component. Example: vhds</param>
        /// <param name="blob">Blob component. Example: mydisk.vhd</param>
        /// <param name="snapshot">Snapshot component. Example: </param>
        public static void ParseMediaLink(string mediaLink, out string storageAccount, out string container, out string blob, out string snapshot)
        {
            // Null or empty links set all four outputs to empty strings and return without
            // parsing.
            if (string.IsNullOrEmpty(mediaLink))
            {
                storageAccount = "";
                container = "";
                blob = "";
                snapshot = "";
                return;
            }

            // The link must be absolute; new Uri throws for relative or malformed text, and the
            // exception reaches the caller.
            Uri uri = new Uri(mediaLink);
            storageAccount = uri.GetComponents(UriComponents.Host, UriFormat.UriEscaped);
            // The account is the first label of the host, the text before its first dot; a host
            // with no dot is used whole.
            if (storageAccount.Contains('.'))
            {
                storageAccount = storageAccount.Substring(0, storageAccount.IndexOf('.'));
            }

            // The Path component has no leading slash, so for vhds/mydisk.vhd the text before the
            // last slash, vhds, is the container. Deeper paths keep their inner folders, so
            // c/dir/x.vhd gives c/dir, and a path with no slash is kept whole.
            container = uri.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
            if (container.Contains('/'))
            {
                container = container.Substring(0, container.LastIndexOf('/'));
            }

            // URI should contain file URI plus query params if blob is .VHD, otherwise associated metadata is provided
            blob = "";
            // The blob name is read from the raw link after its last slash rather than from the
            // parsed path, and anything from '?' on is cut off, so .../vhds/mydisk.vhd?snapshot=t
            // gives mydisk.vhd.
            if (mediaLink.Contains('/'))
            {
                blob = mediaLink.Substring(mediaLink.LastIndexOf('/') + 1);
                if (blob.Contains('?'))
                {
                    blob = blob.Substring(0, blob.IndexOf('?'));
                }
            }

            // The snapshot comes from the snapshot query parameter. If a query exists but lacks
            // that key, the NameValueCollection indexer returns null, so snapshot can be null here
            // while every other path sets it to an empty string.
            string queryString = uri.GetComponents(UriComponents.Query, UriFormat.UriEscaped);
            if (!string.IsNullOrEmpty(queryString))
            {
                NameValueCollection parsedQuery = HttpUtility.ParseQueryString(queryString);
                snapshot = parsedQuery["snapshot"];
            }
            else
            {
                snapshot = "";
            }
        }

        public static bool IsNotFoundErrorResponse(AzureRESTAPIErrorResponse errorResponse)
        {
            // True when Code contains NotFound anywhere, ignoring case, so codes such as
            // ResourceNotFound and ResourceGroupNotFound both count; a null errorResponse or Code
            // throws.
            return !(errorResponse.Code.IndexOf("NotFound", System.StringComparison.InvariantCultureIgnoreCase) == -1);
        }

        public static string ObjectToJson<T>(T obj, bool flattenString = false)
        {
            // Null members and members equal to their type's default, such as 0 or false, are left
            // out of the JSON, so a reader must treat a missing field as its default value.
            string jsonString = JsonConvert.SerializeObject(obj,
                new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore});

            if (flattenString)
            {
                jsonString = jsonString.Replace("\n", "").Replace("\r", "");
            }

            return jsonString;
        }

        public static T JsonToObject<T>(string jsonString)
        {
            try
            {
                // Empty input, JSON that is not an object and any parse or conversion error all
                // give default(T), which is null for reference types; errors are logged, but
                // callers cannot tell them apart from empty input.
                if (string.IsNullOrEmpty(jsonString))
                {
                    return default(T);
                }

                // JObject.Parse accepts only an object at the top level; an array or a bare value
                // throws and ends in the catch.
                JObject jsonObj = JObject.Parse(jsonString);
                if (jsonObj == null)
                {
                    return default(T);
                }

                return jsonObj.ToObject<T>();
            }
            catch(Exception ex)
            {
                AzureLoggerSingleton.Instance.Error("ObjectToJson", "Exception - [{0}]", ex.ToString());
            }

            return default(T);
        }

        public static List<T> JsonToList<T>(string jsonString)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonString))
                {
                    return null;
                }

                // Needs a top-level JSON array; empty input, an object or a conversion error
                // returns null, with errors logged.
                JArray jsonArray = JArray.Parse(jsonString);
                if (jsonArray == null)
                {
                    return null;
                }

                return jsonArray.ToObject<List<T>>();
            }
            catch (Exception ex)
            {
                AzureLoggerSingleton.Instance.Error("ObjectToJson", "Exception - [{0}]", ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Determines if the passed in template ID is a managed image ID
        /// </summary>
        /// <param name="templateId">image ID of the template</param>
        /// <returns></returns>
        public static bool IsPrivateImageTemplate(string templateId)
        {
            // The result depends only on a case-insensitive /subscriptions/ prefix, whatever
            // provider or type follows; any other text, including null or empty, returns false.
            AzureLoggerSingleton.Instance.DebugLvl(AzureLoggerLevel.LOG_TRACE, "IsPrivateImageTemplate", "ID=[{0}]", templateId);

            // Platform is /subscriptions/<SubscriptionId>/resourceGroups/<ResourceGroup>/providers/Microsoft.Compute/images/<ImageName>
            if (!string.IsNullOrEmpty(templateId) && templateId.ToLower().StartsWith("/subscriptions/"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deep copies a complex reference type object
        /// </summary>
        /// <typeparam name="T">Type of the object being copied</typeparam>
        /// <param name="srcObj">Object being copied</param>
        /// <returns>Deep copy of srcObj</returns>
        public static T DeepCopyObject<T>(T srcObj) where T : class
        {
            try
            {
                // Null input returns null without logging.
                if (srcObj != null)
                {
                    Type objType = typeof(T);
                    // The copy is a JSON round trip, so only members Newtonsoft.Json serializes
                    // survive and the rest take whatever the type's constructor gives them.
                    // Defaults are written too, so a member holding its default keeps that value
                    // in the copy even when the constructor sets another: if the constructor sets
                    // Count to 5 and the source holds 0, the copy has 0. Errors are logged and
                    // return null.
                    AzureLoggerSingleton.Instance.DebugLow(
                        "DeepCopyObject", "Deep copying object of type [{0}]", objType.ToString());

                    // NOTE: If you get an error that refers to the property of a secret, it means that you're trying to pass
                    // secrets to a shallow copy function. This is not supported by default! And should not be attempted in any case.
                    JToken clonedObjectJToken = JToken.Parse(JsonConvert.SerializeObject(
                        srcObj,
                        new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Include }));
                    if (clonedObjectJToken != null)
                    {
                        return clonedObjectJToken.ToObject<T>();
                    }
                    else
                    {
                        return default(T);
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLoggerSingleton.Instance.Error("DeepCopyObject", "Exception - [{0}]", ex.ToString());
            }

            return default(T);
        }

        /// <summary>
        /// Converts an ISO 8601 string time to DateTime UTC
        /// </summary>
        /// <param name="iso8601DateTime"></param>
        /// <returns></returns>
        public static DateTime GetUTCDateTimeFromISO8601(string iso8601DateTime)
        {
            DateTime time;

            // AssumeLocal treats text with no offset as local time, and AdjustToUniversal then
            // converts it to UTC; text ending in Z or carrying an offset is converted using that
            // offset. The invariant culture fixes how the text is read regardless of machine
            // settings.
            if (DateTime.TryParse(iso8601DateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out time))
            {
                return time;
            }
            else
            {
                AzureLoggerSingleton.Instance.Debug("GetUTCDateTimeFromISO8601", "Unable to convert [{0}] as an ISO 8601 string to a DateTime object", iso8601DateTime);
                // Null or unparsable input returns the current UTC time instead of failing, so
                // callers cannot tell a bad value from a real one.
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Converts a list of type STagInfoLib to a Dictionary
        /// </summary>
        /// <param name="tagInfoList">List of STagInfoLib objects</param>
        /// <param name="tags">Output tags dictionary</param>
        public static void TagInfoLibListToDictionary(List<STagInfoLib> tagInfoList, out Dictionary<string, string> tags)
        {
            // tags stays null for an empty list, so callers get null rather than an empty
            // dictionary.
            tags = null;

            try
            {
                // A null list throws inside the try and is logged, leaving tags null.
                if (tagInfoList.Any())
                {
                    tags = new Dictionary<string, string>();
                    foreach (STagInfoLib tag in tagInfoList)
                    {
                        // Writing through the indexer lets a repeated name overwrite its earlier
                        // value, so the last one wins. A null name throws after tags has been
                        // assigned, so the caller receives the entries added before that point.
                        tags[tag.strTagName] = tag.strTagValue;
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLoggerSingleton.Instance.Error("TagInfoLibListToDictionary", "Exception - [{0}]", ex.ToString());
            }
        }

        /// <summary>
        /// Converts an SVMInfoLib to a VirtualMachine object
        /// </summary>
        /// <param name="vmInfo">SVMInfoLib to convert</param>
        /// <returns></returns>
        public static VirtualMachine VMInfoLibToVirtualMachine(SVMInfoLib vmInfo)
        {
            // The location is lower-cased, which throws if strLocation is null, and a
            // StorageProfile is always created even when there are no disks. A null or empty zone
            // list becomes null.
            VirtualMachine virtualMachine = new VirtualMachine
            {
                Name = vmInfo.strName,
                Id = vmInfo.resourceId,
                Location = vmInfo.strLocation.ToLower(),
                Properties = new Properties
                {
                    StorageProfile = new StorageProfile(),
                    HardwareProfile = new HardwareProfile
                    {
                        VmSize = vmInfo.strSize
                    },
                    VmId = vmInfo.strID,
                },
                Zones = (vmInfo.availabilityZones?.Count ?? 0) > 0 ? vmInfo.availabilityZones : null,
            };
            // Disks are sorted into the profile by isOSDisk. If several are marked as OS disks,
            // each replaces the one before and only the last is kept.
            if (vmInfo.diskList?.Count > 0)
            {
                foreach (SDiskInfoLib diskInfoLib in vmInfo.diskList)
                {
                    if (diskInfoLib.isOSDisk)
                    {
                        // OsType comes from the VM's guest OS name, not from the disk record.
                        // ManagedDisk is set only when a managed disk ID exists, and its
                        // encryption set only when that ID is present too, so unmanaged disks
                        // carry neither.
                        virtualMachine.Properties.StorageProfile.OsDisk = new OsDisk
                        {
                            Caching = diskInfoLib.caching,
                            DiskSizeGB = (Int32?)diskInfoLib.diskSizeInGB,
                            OsType = vmInfo.strGuestOSName,
                            ManagedDisk = !string.IsNullOrEmpty(diskInfoLib.strManagedDiskID)
                                ? new ManagedDiskParameters
                                {
                                    Id = diskInfoLib.strManagedDiskID,
                                    StorageAccountType = diskInfoLib.strStorageAccountType,
                                    DiskEncryptionSet = !string.IsNullOrEmpty(diskInfoLib?.diskEncryptionSetResourceId)
                                        ? new DiskEncryptionSetParameters
                                        {
                                            Id = diskInfoLib.diskEncryptionSetResourceId
                                        }
                                        : null
                                }
                                : null
                        };
                    }
                    else
                    {
                        // DataDisks is created on the first data disk, so it stays null for a VM
                        // with only an OS disk or with no disks.
                        if (virtualMachine.Properties.StorageProfile.DataDisks == null)
                        {
                            virtualMachine.Properties.StorageProfile.DataDisks = new List<DataDisk>();
                        }
                        // The LUN is taken from nUnitNumber, and data disks keep the order they
                        // had in diskList.
                        virtualMachine.Properties.StorageProfile.DataDisks.Add(new DataDisk
                        {
                            Caching = diskInfoLib.caching,
                            DiskSizeGB = (Int32?)diskInfoLib.diskSizeInGB,
                            Lun = diskInfoLib.nUnitNumber,
                            ManagedDisk = !string.IsNullOrEmpty(diskInfoLib.strManagedDiskID)
                                ? new ManagedDiskParameters
                                {
                                    Id = diskInfoLib.strManagedDiskID,
                                    StorageAccountType = diskInfoLib.strStorageAccountType,
                                    DiskEncryptionSet = !string.IsNullOrEmpty(diskInfoLib?.diskEncryptionSetResourceId)
                                        ? new DiskEncryptionSetParameters
                                        {
                                            Id = diskInfoLib.diskEncryptionSetResourceId
                                        }
                                        : null
                                }
                                : null
                        });
                    }
                }
            }

            return virtualMachine;
        }

        /// <summary>
        /// Logs assembly versions for all loaded assemblies
        /// </summary>
        /// <param name="logLevel">Logging level to use to dump this report</param>
        /// <remarks>
        /// See https://support.microsoft.com/en-us/topic/list-of-the-latest-azure-ad-connect-and-pre-requisites-build-numbers-c4298988-b242-43d8-9efe-8cb616a6bb3c#id0145emptitle_7__ for command to enumerate all .NET assembly versions
        /// </remarks>
        public static void DumpLoadedAssemblyInfo(AzureLoggerLevel logLevel)
        {
            // Logging goes through the null-conditional operator, so nothing is written and
            // nothing throws when no logger instance exists.
            AzureLoggerSingleton.Instance?.debugLvl(logLevel, "Logging Loaded Assembly Info...");
            
            Assembly[] assemblyArray = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblyArray)
            {
                try
                {
                    // Location throws for dynamic assemblies and is empty for ones loaded from
                    // memory, and GetVersionInfo throws on an empty path; each failure is caught
                    // per assembly, so the loop still reports the rest.
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                    AzureLoggerSingleton.Instance?.debugLvl(logLevel,
                        "    {0}, FileVersion={1}, Location={2}",
                        assembly.FullName,
                        fileVersionInfo.FileVersion,
                        assembly.Location);
                }
                catch (Exception)
                {
                    AzureLoggerSingleton.Instance?.debugLvl(logLevel, "    Could not get info for assembly {0}", assembly?.FullName ?? "<Unknown Name>");
                    // swallow exceptions on failure, no matter what, this logging should not impact other functionality
                }
            }
        }

        /// <summary>
        /// Obscures any properties that seem to have password keys in them
        /// </summary>
        /// <param name="inputToken">JToken that may contain password properties that need to be obscured</param>
        /// <remarks>
        /// This call is recursive by its nature
        /// </remarks>
        public static void ObscurePasswordsInJToken(JToken inputToken)
        {
            // Walks the token tree depth first and edits it in place. An object yields its
            // properties: one holding an object or array is searched deeper, and any other whose
            // name contains password in any case has its value replaced by the string ***. For
            // {"user":{"adminPassword":"x"},"list":[{"newPassword":1}]} both values become ***. A
            // null token throws.
            JEnumerable<JToken> children = inputToken.Children();
            foreach (JToken child in children)
            {
                // search for the property types whose value contains an embeded JObject
                if (child.Type == JTokenType.Property)
                {
                    JProperty childPropertyName = child as JProperty;
                    // The value is looked up by name on inputToken; this branch runs only while
                    // inputToken is an object, because only objects have property children.
                    if (inputToken[childPropertyName.Name] is JObject)
                    {
                        ObscurePasswordsInJToken(child);
                    }
                    else if (inputToken[childPropertyName.Name] is JArray childAsArray)
                    {
                        foreach (JToken grandchild in childAsArray.Children())
                        {
                            ObscurePasswordsInJToken(grandchild);
                        }
                    }
                    else if (childPropertyName.Name.ToLower().Contains("password"))
                    {
                        // The name test comes after the object and array tests, so a
                        // password-named property holding an object or array is searched inside
                        // rather than masked. Matching is a substring test, so names such as
                        // passwordPolicy are masked too, and numbers or booleans are replaced by a
                        // string.
                        childPropertyName.Value = "***";
                    }
                }
                else
                {
                    // Non-property children, which are the value when inputToken is a property and
                    // the elements when it is an array, are searched the same way; plain values
                    // have no children, which ends the recursion.
                    ObscurePasswordsInJToken(child);
                }
            }
        }

        /// <summary>
        /// Obscures any properties that seem to have password keys in them
        /// </summary>
        /// <param name="inputJSON">JToken that may contain password properties that need to be obscured</param>
        public static string ObscurePasswordsInJSON(string inputJSON)
        {
            try
            {
                // Parses any JSON value into a token tree, masks it in place and writes it back on
                // a single line.
                JToken inputJToken = (JToken) JsonConvert.DeserializeObject(inputJSON,
                    new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore});
                ObscurePasswordsInJToken(inputJToken);
                return JsonConvert.SerializeObject(
                    inputJToken,
                    new JsonSerializerSettings() { Formatting = Formatting.None, DefaultValueHandling = DefaultValueHandling.Ignore,
                        NullValueHandling = NullValueHandling.Ignore});

            }
            catch (Exception ex)
            {
                // Any parse or masking error, including null or empty input, is logged and the
                // original string is returned as given.
                AzureLoggerSingleton.Instance.Error("ObscurePasswordsInJSON", "Exception - [{0}]", ex.ToString());
                return inputJSON;
            }
        }

        /// <summary>
        /// Determines if the passed in managed disk ID is a managed disk ID
        /// </summary>
        /// <param name="managedDiskId">ID of the managed disk</param>
        /// <returns></returns>
        public static bool IsManagedDisk(string managedDiskId)
        {
            // Platform disk is /subscriptions/<SubscriptionId>/resourceGroups/<ResourceGroup>/providers/Microsoft.Compute/disks/<DiskName>

            if (!string.IsNullOrEmpty(managedDiskId) && managedDiskId.Contains("/providers/Microsoft.Compute/disks/"))
            {
                // The marker is matched with case-sensitive Contains, so an ID whose provider
                // segment uses other casing, such as all lower case, returns false.
                return true;
            }

            return false;
        }
        /// <summary>
        /// Method to parse the Subscription + TenantID combo  which has  the following format : subscriptionID\\tenantID 
        /// Subscription ID + Tenant ID can also waork. But just Subscription ID will not work.
        /// </summary>
        /// <param name="subscriptionTenantId"></param>
        /// <param name="subscriptionId"></param>
        /// <param name="tenantId"></param>
        public static void ParseSubscriptionTenantId(string subscriptionTenantId, ref string subscriptionId, ref string tenantId)
        {
            // Null or empty input changes neither ref argument, so both keep the caller's values.
            if (!string.IsNullOrEmpty(subscriptionTenantId))
            {
                // Splits on a single backslash character: sub, a backslash and tenant give sub and
                // tenant, neither trimmed, and anything after a second backslash is ignored.
                string[] subTenantIdParts = subscriptionTenantId.Split('\\');
                if (subTenantIdParts.Length > 1)
                {
                    subscriptionId = subTenantIdParts[0];
                    tenantId = subTenantIdParts[1];
                }
                else
                {
                    // With no backslash the whole trimmed input becomes the subscription ID, and
                    // tenantId keeps its incoming value.
                    subscriptionId = subscriptionTenantId?.Trim();
                }
            }
        }
    }
}
