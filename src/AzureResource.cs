/*
 * Lists and reads Azure resources through the Resource Manager client, works with Key Vault both
 * through its SDK client and through HTTPS requests it builds itself, and copies VM shutdown
 * schedules between resources. Listing methods page with NextPageLink until it comes back empty.
 * Most methods catch their own exceptions, log them and return null, false, an empty string or an
 * empty collection instead of throwing. The three Key Vault REST methods share one retry shape: a
 * counter read through TalleVik, a do-while loop, and sleeps on transport failures or HTTP 400+
 * replies. Failure text is left in m_lastErrorString (and, for backups, m_lastErrorCode) for the
 * caller to read right after a failed call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.Management.KeyVault.Models;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Subscriptions;
using CVVSWrapperLibManaged;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Clients come from base-class helpers (GetResoureClient, GetKeyVaultClient,
    /// GetKeyVaultManagementClient) and tokens, tenant, subscription and region from m_connection.
    /// The only instance state is the last error, the storage-account cache and the lazily built
    /// region map.
    /// </summary>
    internal class AzureResourceManagement : AzureResourceBase, IAzureResourceManager
    {
        /// <summary>
        /// Holds the text of the most recent failure. Methods set it on some failures and never
        /// clear it on success, so it only describes the call that just failed if it is read right
        /// after that call.
        /// </summary>
        private string m_lastErrorString = "";
        /// <summary>
        /// Only BackupKeyOrSecretRestAPI sets this, for the key-not-found, firewall and forbidden
        /// cases. Every other failure leaves the earlier code in place, and before any such failure
        /// it holds the enum's default value.
        /// </summary>
        WrapperErrorCode m_lastErrorCode;

        /// <summary>
        /// GetTagList leaves these tag names out. The set compares with OrdinalIgnoreCase, so a tag
        /// name matches whatever its letter case.
        /// </summary>
        public static HashSet<string> TagsToExcludeList { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "_GXMD_", "_PELVEVEL_GXMD_SNAP_", "CreatedBy", "Type", "Description", "_CV_REPLICATION_DISK_GUID_", "CV-SubclientId", "COMMSERVE", "BACKUP_JOB_ID", "DiskEncryptionSettings" };

        /// <summary>
        /// Storage accounts keyed by account name. GetStorageAccountsList fills it and
        /// GetStorageAccountForName reads it. The default comparer makes keys case-sensitive. The
        /// first entry for a name stays, and later accounts with the same name never replace it.
        /// </summary>
        IDictionary<string, SStorageAccountInfoLib> m_storageAccountCache = new Dictionary<string, SStorageAccountInfoLib>();
        /// <summary>
        /// Lock object for m_storageAccountCache. Only the dictionary reads and writes are held
        /// under it, never the listing calls that produce the entries.
        /// </summary>
        object m_storageAccountCacheLock = new object();

        /// <summary>
        /// Sent as the api-version query parameter in the backup, restore and recover URLs.
        /// </summary>
        const string KEYVAULT_REST_API_VERSION = "7.0";
        /// <summary>
        /// Name passed to getRegistryValue. That call can replace the starting retry count of 3
        /// used by the Key Vault REST methods, within bounds of int.MinValue to int.MaxValue.
        /// </summary>
        const string KEYVAULT_API_RETRY_COUNT = "nNumOfKeyVaultRetries";

        /// <summary>
        /// The connection goes to the base constructor and is also stored in m_connection. The REST
        /// methods below read their tokens, tenant id, subscription id and endpoint region from it.
        /// </summary>
        public AzureResourceManagement(AzureResourceConnection connection) : base(connection)
        {
            m_connection = connection;
        }

        /// <summary>
        /// Function uses Azure Management Libraries to get list of resource groups in the subscription
        /// </summary>
        /// <returns>List of resource groups in a subscription</returns>
        public List<SHostInfoLib> GetResourceGroupList()
        {
            // Groups from every page collect here. If an exception escapes the paging loop, the
            // groups gathered so far are still returned, and the error is only logged.
            List<SHostInfoLib> hostList = new List<SHostInfoLib>();

            try
            {
                // The paging loop runs inside the base class's RetryOnThrottle. Whatever that
                // helper lets out reaches the catch below.
                RetryOnThrottle(() =>
                {
                    hostList.Clear();
                    IPage<ResourceGroup> resourceGroupsList = null;
                    string strNextRequest;

                    do
                    {
                        // A null page, or a page without NextPageLink, means start from the first
                        // page with List(). Otherwise the link is followed with ListNext. On the
                        // first pass resourceGroupsList is null, so List() runs. If that page
                        // carries a link, the second pass calls ListNext with it.
                        resourceGroupsList = string.IsNullOrEmpty(resourceGroupsList?.NextPageLink) ? GetResoureClient().ResourceGroups.List() : GetResoureClient().ResourceGroups.ListNext(resourceGroupsList.NextPageLink);

                        if (resourceGroupsList != null)
                        {
                            foreach (var resourceGroup in resourceGroupsList)
                            {
                                var strHostInfo = new SHostInfoLib();

                                strHostInfo.strName = resourceGroup.Name;
                                strHostInfo.strLocation = resourceGroup.Location;

                                hostList.Add(strHostInfo);
                            }
                        }

                        // The loop ends when a page has no NextPageLink or when the page itself is
                        // null.
                        strNextRequest = resourceGroupsList?.NextPageLink;
                    } while (!string.IsNullOrEmpty(strNextRequest));
                });
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get Resource groups list. Exception - {0}", ex.ToString());
            }

            return hostList;
        }

        public SHostInfoLib GetResourceGroupInfo(string resourceGroup)
        {
            // Returned even when the group is missing or the call throws. The caller then gets an
            // object whose name and location are unset, never null.
            SHostInfoLib strHostInfo = new SHostInfoLib();
            try
            {
                var rg = GetResoureClient().ResourceGroups.Get(resourceGroup);

                if (rg != null)
                {
                    strHostInfo.strName = rg.Name;
                    strHostInfo.strLocation = rg.Location;
                    // Each tag key/value pair becomes one STagInfoLib. TagsToExcludeList is not
                    // applied here, unlike GetTagList.
                    if (rg.Tags != null)
                    {
                        foreach (var tagDictUnit in rg.Tags)
                        {
                            var strTag = new STagInfoLib();
                            strTag.strTagName = tagDictUnit.Key;
                            strTag.strTagValue = tagDictUnit.Value;
                            strHostInfo.tagList.Add(strTag);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get Resource groups in subscription, {0}", ex.ToString());
            }
            return strHostInfo;
        }

        /// <summary>
        /// List all the resource-group locations for a subscription.
        /// </summary>
        /// <returns></returns>
        public List<string> GetAvailableLocations()
        {
            // Locations are kept distinct in first-seen order. List.Contains compares exact
            // strings, so two spellings of one region count as two entries.
            List<string> lstLocations = new List<string>();
            try
            {
                IPage<ResourceGroup> resourceGroupsList = null;
                string strNextRequest;
                do
                {
                    // Uses the same first-page/next-page paging as GetResourceGroupList, without
                    // the RetryOnThrottle wrapper.
                    resourceGroupsList = string.IsNullOrEmpty(resourceGroupsList?.NextPageLink) ? GetResoureClient().ResourceGroups.List() : GetResoureClient().ResourceGroups.ListNext(resourceGroupsList.NextPageLink);

                    if (resourceGroupsList != null)
                    {
                        foreach (var resourceGroup in resourceGroupsList)
                        {
                            if (!lstLocations.Contains(resourceGroup.Location))
                            {
                                lstLocations.Add(resourceGroup.Location);
                            }
                        }
                    }

                    strNextRequest = resourceGroupsList?.NextPageLink;
                } while (!string.IsNullOrEmpty(strNextRequest));
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get available locations, {0}", ex.Message);
            }

            return lstLocations;
        }

        public string GetResourceGroupLocation(string resourceGroupName)
        {
            // An empty string comes back, never null, when the group is missing or the call fails.
            string locationName = "";
            try
            {
                var rg = GetResoureClient().ResourceGroups.Get(resourceGroupName);

                if (rg != null)
                {
                    locationName = rg.Location;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get available locations, {0}", ex.Message);
            }

            return locationName;
        }

        public Provider GetResourceProvider(string providerName)
        {
            // Null is returned on any failure, so callers must check the result before reading
            // provider fields.
            Provider provider = null;

            try
            {
                provider = GetResoureClient().Providers.Get(providerName);
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get Resource provider details [{0}], Error message [{1}]", providerName, ex.Message);
            }

            return provider;
        }

        public void RegisterResourceProviders()
        {
            try
            {
                IPage<Provider> providerList = null;
                string strNextRequest;
                do
                {
                    // Same paging as the resource-group listings. Each provider on a page is
                    // examined before the next page is fetched.
                    providerList = string.IsNullOrEmpty(providerList?.NextPageLink) ? GetResoureClient().Providers.List() : GetResoureClient().Providers.ListNext(providerList.NextPageLink);

                    //Register each of the provider in the list if not registered already
                    foreach (var provider in providerList)
                    {
                        //Only register the compute, network and storage providers
                        if ((provider.NamespaceProperty == "Microsoft.Compute" ||
                             provider.NamespaceProperty == "Microsoft.Storage" ||
                             provider.NamespaceProperty == "Microsoft.Network"
                            ))
                        {
                            // Only a state of exactly "NotRegistered" triggers registration.
                            // Providers in any other state are left alone.
                            if (provider.RegistrationState == "NotRegistered")
                            {
                                // One register call is made per provider, inside the page loop. An
                                // exception here ends the whole loop, so providers later in the
                                // list are not checked.
                                GetResoureClient().Providers.Register(provider.NamespaceProperty);
                            }
                        }
                    }

                    strNextRequest = providerList?.NextPageLink;
                } while (!string.IsNullOrEmpty(strNextRequest));
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to register resource providers, {0}", ex.Message);
            }
        }

        public GenericResource GetResourceDeprecated(string resourceId, string resourceProviderApiVersion = "")
        {
            GenericResource resource = null;
            SResourceInfoLib resInfo;
            try
            {
                // The id is split by parseResourceID. Its base type is mapped back to the
                // namespace/type string, of which only the type is passed beside the namespace,
                // and the name is the id's last segment. An id the parser
                // cannot read leaves the fields unset, and GetResource then returns null.
                resInfo = parseResourceID(resourceId);
                resource = GetResource(resInfo.resourceGroup, GetResourceTypeNameForId(resInfo.baseType).Split('/').Last(), resInfo.resourcename, resInfo.provider, resourceProviderApiVersion);
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get resource [{0}] with exception [{1}]", resourceId, ex.Message);
            }
            return resource;
        }

        public GenericResource GetResource(string resourceGroup, string resourceType, string resourceName, string providerNamespace, string resourceProviderApiVersion = "")
        {
            try
            {
                // An empty parent resource path is passed, so only a top-level resource directly
                // under the provider is addressed. When no API version is supplied, a fixed
                // default version string is used.
                return GetResoureClient().Resources.Get(resourceGroup, providerNamespace, "", resourceType, resourceName, string.IsNullOrEmpty(resourceProviderApiVersion)? "2015-06-01" : resourceProviderApiVersion);
            }
            catch (Exception ex)
            {
                // Not-found and other failures are logged at low debug level and become null.
                // GetResourceInLocation relies on this while it probes groups that mostly do not
                // hold the resource.
                AzureLogger.debugLow("Resource [{0}] of type [{1}] is not found in resource group [{2}], {3}", resourceName, resourceType, resourceGroup, ex.Message);
            }

            return null;
        }


        public GenericResource GetResourceInLocation(string location, string resourceType, string resourceName, string providerNamespace)
        {
            GenericResource resource = null;
            try
            {
                // Every group in the subscription is probed in turn with one Get per group, until
                // a group holds a resource of that name in the wanted location. The first such
                // resource is returned.
                List<SHostInfoLib> resourceGroupList = GetResourceGroupList();
                Regex r = new Regex(@"\s+");
                // Whitespace is stripped from both locations and the compare below ignores case,
                // so "West US" and "westus" match.
                location = r.Replace(location, "");

                foreach (SHostInfoLib resourceGroup in resourceGroupList)
                {
                    resource = GetResource(resourceGroup.strName, resourceType, resourceName, providerNamespace);
                    if ((null != resource) && (0 == String.Compare(r.Replace(resource.Location, ""), location, true)))
                    {
                        return resource;
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get resource [{0}] of type [{1}] in location [{2}], {3}", resourceName, resourceType, location, ex.Message);
            }

            return null;
        }

        public static SResourceInfoLib parseResourceID(string resourceId)
        {
            // The fields stay unset when the id is null, empty or has fewer than nine segments. Id
            // is set as soon as the string is non-empty.
            SResourceInfoLib resourceInfo = new SResourceInfoLib();

            if (false == String.IsNullOrEmpty(resourceId))
            {
                resourceInfo.Id = resourceId;
                // The leading slash yields an empty first element.
                // "/subscriptions/S/resourceGroups/G/providers/N/T/R" splits into "",
                // "subscriptions", S, "resourceGroups", G, "providers", N, T, R. Those nine
                // elements give subscription S, group G, provider N, base type from "N/T" and name
                // R.
                string[] strarr = resourceId.Split('/');
                if (strarr != null && strarr.Length >= 9)
                {
                    resourceInfo.subscription = strarr[2];
                    resourceInfo.resourceGroup = strarr[4];
                    resourceInfo.provider = strarr[6];
                    resourceInfo.baseType = AzureUtils.ConvertStringToResourceType(strarr[6] + "/" + strarr[7]);
                    // The name is the last segment, not index 8. For a nested id with more
                    // segments it is the child's name, while baseType still comes from the
                    // top-level type.
                    resourceInfo.resourcename = strarr[strarr.Length-1];
                }
            }
            return resourceInfo;
        }

        public bool DeleteResource(string resourceType, string resourceId)
        {
            Microsoft.Azure.ResourceIdentity resourceIdentity = new Microsoft.Azure.ResourceIdentity();
            // Group, namespace and name come from the parsed id. The type is the caller's
            // resourceType as given.
            SResourceInfoLib resourceInfo = parseResourceID(resourceId);
            resourceIdentity.ResourceName = resourceInfo.resourcename;
            resourceIdentity.ResourceProviderNamespace = resourceInfo.provider;
            resourceIdentity.ResourceType = resourceType;

            try
            {
                // A fixed API version and an empty parent path are used. True means only that the
                // delete call returned without throwing.
                GetResoureClient().Resources.Delete(resourceInfo.resourceGroup, 
                                                    resourceInfo.provider, 
                                                    "", 
                                                    resourceType, 
                                                    resourceInfo.resourcename, 
                                                    "2015-06-01");
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to delete resource [{0}], {1}", resourceId, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Maps an EResourceType to the namespace/type string used in list filters, Get calls and
        /// API-version lookups. Any value not listed gives an empty string, and
        /// GetApiVersionsForResourceType then returns an empty list.
        /// </summary>
        private string GetResourceTypeNameForId(EResourceType type)
        {
            string resourceId = "";
            switch (type)
            {
                case EResourceType.VirtualMachine:
                    resourceId = "Microsoft.Compute/virtualMachines";
                    break;
                case EResourceType.VirtualMachineClassic:
                    resourceId = "Microsoft.ClassicCompute/virtualMachines";
                    break;
                case EResourceType.StorageAccount:
                    resourceId = "Microsoft.Storage/storageAccounts";
                    break;
                case EResourceType.StorageAccountClassic:
                    resourceId = "Microsoft.ClassicStorage/storageAccounts";
                    break;
                case EResourceType.DevTestLabsSchedule:
                    resourceId = "Microsoft.DevTestLab/schedules";
                    break;
                case EResourceType.KeyVault:
                    resourceId = "Microsoft.KeyVault/vaults";
                    break;
                case EResourceType.ManagedSnapshots:
                    resourceId = "Microsoft.Compute/snapshots";
                    break;
                case EResourceType.MariaDBServer:
                    resourceId = "Microsoft.DBforMariaDB/servers";
                    break;
                case EResourceType.MySQLServer:
                    resourceId = "Microsoft.DBforMySQL/servers";
                    break;
                case EResourceType.MySQLFlexibleServer:
                    resourceId = "Microsoft.DBforMySQL/flexibleServers";
                    break;
                case EResourceType.PostgreSQLServer:
                    resourceId = "Microsoft.DBforPostgreSQL/servers";
                    break;
                case EResourceType.PostgresFlexibleServer:
                    resourceId = "Microsoft.DBforPostgreSQL/flexibleServers";
                    break;
                case EResourceType.ManagedDisk:
                    resourceId = "Microsoft.Compute/disks";
                    break;
                case EResourceType.RestorePointCollection:
                    resourceId = "Microsoft.Compute/restorePointCollections";
                    break;
                default:
                    resourceId = "";
                    break;
            }

            return resourceId;
        }

        /// <summary>
        /// Backup the key or secret from KeyVault using the KeyVault REST API
        /// </summary>
        /// <param name="keyUrl">key url</param>
        /// <param name="keyBackup">key backup string</param>
        /// <returns></returns>
        public bool BackupKeyOrSecretRestAPI(string keyUrl, ref string keyBackup)
        {
            // Sends a POST to {vault}/{keys|secrets}/{name}/backup. The backup blob from the
            // reply's "value" field goes out through keyBackup, which is written only on success.
            HttpWebRequest req = null;
            HttpWebResponse response = null;
            const string LogSig = "AzureResourceManagement.BackupKeyOrSecretRestAPI";

            string baseUrl = "";
            string keyorsecret = "";
            string keyId = "";
            string keyVersion = "";
            string sResponseBody = "";
            JObject responseBodyObject = null;

            // ParseKeyURL yields the vault base URL, the "keys" or "secrets" segment and the name.
            // The version is parsed but not used in the backup URL. A URL that does not split into
            // six parts leaves these empty, WebRequest.Create then rejects the relative URL, and
            // the outer catch returns false.
            ParseKeyURL(keyUrl, ref baseUrl, ref keyorsecret, ref keyId, ref keyVersion);

            // The counter is decremented at the top of each pass, and the loop repeats while it is
            // above zero. A value of 3 gives three attempts: 3→2, 2→1, 1→0, then the loop ends. A
            // value of zero or less still gives one attempt, because the body runs before the
            // test.
            int retries = 3;
            TalleVik wrapper = new TalleVik();
            wrapper.getRegistryValue(KEYVAULT_API_RETRY_COUNT, ref retries, int.MinValue, int.MaxValue);
            AzureLogger.debugLow("Num of retries [{0}]", retries);

            do
            {
                retries--;
                try
                {
                    // Make parameters
                    baseUrl = baseUrl.TrimEnd('/');

                    // Make request
                    req = (HttpWebRequest)WebRequest.Create(baseUrl + "/" + keyorsecret + "/" + keyId + "/backup?api-version=" + KEYVAULT_REST_API_VERSION);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.ContentLength = 0;
                    // RefreshTokenIfExpired runs before the Key Vault token is read on every
                    // attempt, so each retry builds its header from a fresh read.
                    RefreshTokenIfExpired();
                    string strAccessToken = m_connection.GetKeyVaultAccessToken();
                    AzureLogger.DebugLow(LogSig, "Obtained KeyVault access token.");
                    req.Headers["Authorization"] = string.Format("Bearer {0}", strAccessToken);

                    // Execute request
                    try
                    {
                        // HttpWebRequest raises WebException for error statuses as well as
                        // transport failures, so all status handling happens in the catch below.
                        response = (HttpWebResponse)req.GetResponse();
                    }
                    catch (WebException wex)
                    {
                        AzureLogger.Error(LogSig, "Exception - [{0}]", wex.ToString());
                        // A null Response means no HTTP reply arrived at all, for example a closed
                        // connection or failed name lookup, as opposed to an error status from the
                        // vault.
                        HttpWebResponse wexResponse = (HttpWebResponse)wex.Response;
                        if (null == wexResponse)
                        {
                            AzureLogger.Error(LogSig, "WebException Error Message [{0}] Status [{1}]", wex.Message, wex.Status);
                            // Only the transport statuses listed below are retried, after a
                            // 20-second pause, and only while attempts remain. Any other status,
                            // or a failure on the last attempt, breaks out to the final "did not
                            // succeed" return.
                            if (retries > 0)
                            {
                                if (wex != null)
                                {
                                    if (wex.Status == WebExceptionStatus.ConnectionClosed ||
                                        wex.Status == WebExceptionStatus.KeepAliveFailure ||
                                        wex.Status == WebExceptionStatus.NameResolutionFailure ||
                                        wex.Status == WebExceptionStatus.PipelineFailure ||
                                        wex.Status == WebExceptionStatus.ReceiveFailure ||
                                        wex.Status == WebExceptionStatus.SendFailure)
                                    {
                                        AzureLogger.Error(LogSig, "Sleeping for 20 seconds...");
                                        Thread.Sleep(20 * 1000);
                                        continue;
                                    }
                                }
                                AzureLogger.Error(LogSig, "Non-retryable error status");
                            }
                            // Leaves the do-while. The method then logs and returns false.
                            break;
                        }

                        if (null != wexResponse.GetResponseStream())
                        {
                            // The body is read so that the vault's JSON error can be checked for
                            // the specific codes handled below.
                            using (StreamReader responseReader = new StreamReader(wexResponse.GetResponseStream()))
                            {
                                sResponseBody = responseReader.ReadToEnd();
                            }
                        }

                        if (null != sResponseBody && sResponseBody.Length > 0)
                        {
                            AzureLogger.Error(LogSig, "Exception during key backup. Server response: [{0}].", sResponseBody);
                        }

                        // An empty or non-JSON body makes Parse throw inside this catch block.
                        // That exception skips the sibling catch below and reaches the outer
                        // catch, which returns false without retrying.
                        JObject jsonResponse = JObject.Parse(sResponseBody);

                        if (jsonResponse != null)
                        {
                            var errorCodeToken = jsonResponse.SelectToken("error.code");
                            var errorCode = errorCodeToken;
                            // KeyNotFound is final. The method returns at once with a specific
                            // error code and message instead of retrying.
                            if (errorCodeToken != null && (string)errorCode == "KeyNotFound")
                            {
                                m_lastErrorString = "Encryption Key not found in KeyVault";
                                m_lastErrorCode = WrapperErrorCode.ERR_ENCRYPTION_KEY_NOT_FOUND;
                                return false;
                            }

                            // Check for firewall error.
                            var innerErrorCodeToken = jsonResponse.SelectToken("error.innererror.code");
                            var innerErrorCode = innerErrorCodeToken;
                            if (innerErrorCodeToken != null && (string)innerErrorCode == "ForbiddenByFirewall")
                            {
                                var clientAddress = "Unknown";
                                var matchString = "Client address:";
                                // The outer error message is split into lines. The line starting
                                // with "Client address:" supplies the address: the text after the
                                // colon and one space, with a trailing carriage return removed. A
                                // line "Client address: X\r" yields "X". If no such line exists,
                                // the address stays "Unknown".
                                var innerErrorMessage = (string)jsonResponse.SelectToken("error.message");

                                var innerErrorMessageLines = innerErrorMessage?.Split('\n');
                                if (innerErrorMessageLines != null && innerErrorMessageLines.Any())
                                {
                                    foreach (var line in innerErrorMessageLines)
                                    {
                                        if (line.StartsWith(matchString))
                                        {
                                            if (line.Length <= (matchString.Length + 1))
                                            {
                                                // Should not happen as this means only "Client address:" was printed in line.
                                                break;
                                            }

                                            clientAddress = line.Substring(matchString.Length + 1);
                                            clientAddress = clientAddress.TrimEnd('\r');
                                            break;
                                        }
                                    }
                                }

                                m_lastErrorString = string.Format("Access to the KeyVault is blocked by firewall. " +
                                                                  "Ensure that client address [{0}] is whitelisted for keyVault access",
                                                                  clientAddress);
                                m_lastErrorCode = WrapperErrorCode.ERR_KEYVAULT_FORBIDDEN_BY_FIREWALL;
                                return false;
                            }
                        }

                        // A generic status message is set first. The forbidden branch below
                        // replaces it.
                        m_lastErrorString = string.Format("Received HTTP status code [{0}] from server during key backup.", (int)wexResponse.StatusCode);
                        AzureLogger.Error(LogSig, "Got HTTP status code [{0}] from server.", (int)wexResponse.StatusCode);
                        LogHeaders(wexResponse.Headers);
                        // 403 Forbidden is read as a missing access policy and is not retried.
                        if (HttpStatusCode.Forbidden == wexResponse.StatusCode)
                        {
                            AzureLogger.Error(LogSig, "User was not found on any access policy for KeyVault. Unable to read encryption keys.");
                            m_lastErrorString = string.Format("Access Denied to backup encryption keys. User not found in access policy settings of Keyvault [{0}]", baseUrl);
                            m_lastErrorCode = WrapperErrorCode.ERR_KEYVAULT_PERMISSIONS_INSUFFICIENT;
                            return false;
                        }
                        else if ((int)wexResponse.StatusCode >= 400)
                        {
                            // Every other status of 400 or above waits 8 seconds and retries. The
                            // continue jumps to the while test, so after the last attempt no
                            // further request is sent.
                            AzureLogger.Error(LogSig, "Sleeping for 8 seconds...");
                            Thread.Sleep(8 * 1000);
                            continue;
                        }
                        else
                        {
                            // Statuses under 400 that still raised a WebException end the call
                            // without a retry.
                            AzureLogger.Error(LogSig, "Exiting...");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other exception while sending the request is final.
                        AzureLogger.Error(LogSig, "Exception - [{0}].", ex.ToString());
                        return false;
                    }
                    AzureLogger.DebugLow(LogSig, "Finished executing request.");

                    // On the success path the body must be non-empty JSON with a "value" property.
                    // That property's string is the backup blob.
                    if (null == response)
                    {
                        AzureLogger.Error(LogSig, "Received null response.");
                        return false;
                    }

                    // Get response
                    using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        sResponseBody = responseReader.ReadToEnd();
                    }
                    if (null == sResponseBody || sResponseBody.Length == 0)
                    {
                        AzureLogger.Error(LogSig, "Received empty response.");
                        return false;
                    }

                    // A non-JSON success body makes Parse throw into the outer catch, which
                    // returns false.
                    responseBodyObject = JObject.Parse(sResponseBody);
                    if (responseBodyObject.Property("value") == null)
                    {
                        AzureLogger.Error(LogSig, "Could not parse response [{0}].", sResponseBody);
                        return false;
                    }

                    // keyBackup is assigned only here. Every failure path leaves the caller's
                    // original value in place.
                    keyBackup = (string)responseBodyObject["value"];
                    return true;
                }
                catch (Exception ex)
                {
                    AzureLogger.Error(LogSig, "Exception - [{0}]", ex.ToString());
                    return false;
                }
            }
            while (retries > 0);

            AzureLogger.Error(LogSig, "Did not succeed after retries. Exiting...");
            return false;
        }

        private static void LogHeaders(WebHeaderCollection headers)
        {
            // Each header name and value is written as its own error-level log line. A null
            // collection writes nothing.
            if (null != headers)
            {
                foreach (string key in headers.AllKeys)
                {
                    AzureLoggerSingleton.Instance.error("HEADER: [{0}]", key);
                    AzureLoggerSingleton.Instance.error("VALUE: [{0}]", headers.Get(key));
                }
            }
        }

        /// <summary>
        /// UnWrap encrypted key value with RSA key
        /// </summary>
        /// <param name="keyUrl">key url</param>
        /// <param name="algorithm">key algorithm</param>
        /// <param name="value">encrypted key value</param>
        /// <param name="unwrappedValue">(OUT) decrypted key</param>
        /// <returns></returns>
        public bool UnwrapValue(string keyUrl, string algorithm, byte[] value, ref byte[] unwrappedValue)
        {
            // The key URL is split into vault base, key name and version, and the SDK unwraps
            // value with that exact key version and the named algorithm. Wait() blocks the caller.
            // A failed call surfaces as an exception, which is logged and becomes false.
            // unwrappedValue is assigned only on success.
            string BaseUrl = "";
            string keyId = "";
            string KeyVersion = "";
            string keyorsecret = "";
            try
            {
                // ParseKeyURL needs exactly six '/'-separated parts. Otherwise the names stay
                // empty and the SDK call fails into the catch.
                ParseKeyURL(keyUrl, ref BaseUrl, ref keyorsecret, ref keyId, ref KeyVersion);
                var res = GetKeyVaultClient().UnwrapKeyWithHttpMessagesAsync(
                                BaseUrl,
                                keyId,
                                KeyVersion,
                                algorithm,
                                value);
                res.Wait();

                var keyres = res.Result.Body;
                unwrappedValue = keyres.Result;
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Wrap key with provided algorithm using keyvault key
        /// </summary>
        /// <param name="keyUrl">key url</param>
        /// <param name="algorithm">key algorithm</param>
        /// <param name="value">key data</param>
        /// <param name="wrappedValue">(OUT) wrapped key</param>
        /// <returns></returns>
        public bool WrapValue(string keyUrl, string algorithm, byte[] value, ref byte[] wrappedValue)
        {
            // Mirrors UnwrapValue with the wrap operation. The same URL parsing, blocking wait and
            // false-on-exception rules apply, and wrappedValue is assigned only on success.
            string BaseUrl = "";
            string keyId = "";
            string KeyVersion = "";
            string keyorsecret = "";
            try
            {
                ParseKeyURL(keyUrl, ref BaseUrl, ref keyorsecret, ref keyId, ref KeyVersion);
                var res = GetKeyVaultClient().WrapKeyWithHttpMessagesAsync(
                                BaseUrl,
                                keyId,
                                KeyVersion,
                                algorithm,
                                value);
                res.Wait();

                var keyres = res.Result.Body;
                wrappedValue = keyres.Result;
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Store an encrypted disk encryption key into keyvault
        /// </summary>
        /// <param name="vaultBaseURL">vault to store secret in</param>
        /// <param name="secretName">secret name</param>
        /// <param name="secretValue">secret value to store</param>
        /// <param name="tags">tags to add</param>
        /// <param name="contentType">content-type</param>
        /// <returns>Instance of SecretBundle</returns>
        public SecretBundle SetKeyVaultSecret(string vaultBaseURL,
                                              string secretName,
                                              string secretValue,
                                              IDictionary<string, string> tags = null,
                                              string contentType = null)
        {
            try
            {
                // Tags and content type pass straight through, and both default to null. The call
                // blocks until the SDK finishes. Any exception becomes a null result after
                // logging.
                var task = GetKeyVaultClient().SetSecretWithHttpMessagesAsync(vaultBaseURL, secretName, secretValue, tags, contentType);
                task.Wait();
                if (null != task.Result)
                {
                    return task.Result.Body;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fetch service principal for a service app id
        /// </summary>
        /// <param name="appId">id to get details of</param>
        /// <param name="objectId">OUT: ID of the service principal</param>
        /// <returns>true if SP exists</returns>
        public bool GetServicePrincipalForAppId(string appId, ref string objectId)
        {
            string ServicePrincipals = "";
            // Single quotes in the app id are doubled, the OData escape inside a quoted literal,
            // so a quote in the id cannot end the literal early. A null appId leaves the literal
            // empty.
            string filterString = string.Format("AppId eq '{0}'", appId?.Replace("'", "''"));
            const string logSig = "AzureResourceManagement.GetServicePrincipalForAppId";

            try
            {
                // When the Graph request fails, AzureADOperation returns false and that false is
                // passed straight back. m_lastErrorString is not set on that path.
                bool status = AzureADOperation("servicePrincipals", ref ServicePrincipals, filterString);
                if (status)
                {
                    JObject joListSP = JObject.Parse(ServicePrincipals);
                    if (null != joListSP && joListSP["value"] != null)
                    {
                        // Exactly one match is required, and objectId comes from that entry. Zero
                        // or several matches set a specific last-error text and return false.
                        if (((JArray)joListSP["value"]).Count == 1)
                        {
                            joListSP = (JObject)((JArray)joListSP["value"])[0];
                            objectId = (string)joListSP["objectId"];

                            return true;
                        }
                        else if (((JArray)joListSP["value"]).Count == 0)
                        {
                            m_lastErrorString = "Service principal for Application is not available";
                            AzureLogger.Error(logSig, "Could not obtain the details of service principal with app id {0}.", appId);
                            return false;
                        }
                        else if (((JArray)joListSP["value"]).Count > 1)
                        {
                            m_lastErrorString = "Application ID has more than one service principal";
                            AzureLogger.Error(logSig, "Obtained more than 1 service principals for app id {0}. Please check the app Id passed.", appId);
                            return false;
                        }
                    }
                    // Reached only when the reply has no "value" member. False is returned without
                    // changing the last-error text.
                    return false;
                }

                return status;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error(logSig, "Exception - {0}.", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Common function to perform AAD related graph REST calls on server
        /// </summary>
        /// <param name="resourcePath">resource path for the object (e.g. users, applications etc.)</param>
        /// <param name="serverResponse">(OUT) response</param>
        /// <param name="filterString">optional argument specifying filter/s for output</param>
        /// <returns>true if operation is successful</returns>
        private bool AzureADOperation(string resourcePath, ref string serverResponse, string filterString = "")
        {
            // Performs a GET on a Graph resource for the connection's tenant, with a fixed API
            // version and a Graph token, and returns the raw body through serverResponse.
            // Failures, including error statuses raised as WebException, only log and return
            // false.
            const string logSig = "AzureResourceManagement.AzureADOperation";

            HttpWebResponse response = null;
            try
            {
                const string apiVersion = "1.6";
                string baseUri = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Graph,
                                                                m_connection.GetEndPointRegion(),
                                                                EAzureDeploymentModel.ARM);

                // The format string places the base URI, tenant id, resource path and api-version
                // (index 4). The filter argument is appended separately below.
                string requestUri = string.Format("{0}{1}/{2}?api-version={4}", baseUri, m_connection.GetTenantId(), resourcePath, filterString, apiVersion);

                // $filter is added only when a filter is given. It is sent as built, so any
                // quoting and escaping must already be done by the caller, as
                // GetServicePrincipalForAppId does.
                if (!string.IsNullOrEmpty(filterString))
                    requestUri += string.Format("&$filter={0}", filterString);

                HttpWebRequest getRequest = (HttpWebRequest)WebRequest.Create(requestUri);
                getRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetGraphAccessToken());

                response = (HttpWebResponse)getRequest.GetResponse();
                serverResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();

                return true;
            }
            catch (WebException wex)
            {
                AzureLogger.Error(logSig, "WebException - [{0}]", wex.Message);
                return false;
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}].", ex.ToString());
                return false;
            }
            finally
            {
                // The response is closed in finally on both the success and failure paths once one
                // was obtained.
                if (null != response)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Helper function to parse input key URL of the format https://<BaseURL>/(keys|secrets)/<Keyname>/<KeyVersion>
        /// </summary>
        /// <param name="keyUrl">URL of the key</param>
        /// <param name="keyVaultBaseUrl">base URL of the keyVault</param>
        /// <param name="keyOrSecret">whether the input url is for a key or a secret</param>
        /// <param name="keyId">Id of the key</param>
        /// <param name="keyVersion">Version string for the key</param>
        public static void ParseKeyURL(string keyUrl, ref string keyVaultBaseUrl, ref string keyOrSecret, ref string keyId, ref string keyVersion)
        {
            // A full key URL splits into six parts: the scheme with its colon, an empty part from
            // the double slash, the host, "keys" or "secrets", the name and the version. The host
            // is rebuilt into an https base URL with a trailing slash. Any other part count leaves
            // every output as passed in, for example a URL without a version (five parts) or one
            // with a trailing slash (seven).
            if (false == String.IsNullOrEmpty(keyUrl))
            {
                string[] arr = keyUrl.Split('/');
                if (arr != null && arr.Count() == 6)
                {
                    keyVaultBaseUrl = arr[2];
                    keyVaultBaseUrl = String.Format("https://{0}/", keyVaultBaseUrl);
                    keyOrSecret = arr[3];
                    keyId = arr[4];
                    keyVersion = arr[5];
                }
            }
        }

        /// <summary>
        /// Utility function to fetch details about the input key from keyvault
        /// </summary>
        /// <param name="vaultBaseURL">base URL of the keyvault</param>
        /// <param name="keyId">ID of the key</param>
        /// <param name="keyVersion">version of the key</param>
        /// <returns>KeyBundle containing public and private key values. Private key is empty for internal azure keyvault keys.</returns>
        public KeyBundle GetKeyVaultKEK(string vaultBaseURL, string keyId, string keyVersion)
        {
            try
            {
                // Blocks until the SDK returns the key bundle for that name and version. Any
                // exception is logged and becomes null.
                var task = GetKeyVaultClient().GetKeyWithHttpMessagesAsync(vaultBaseURL, keyId, keyVersion);
                task.Wait();

                if (null != task.Result)
                {
                    return task.Result.Body;
                }

                return null;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Get the secret details
        /// </summary>
        /// <param name="vaultBaseURL">base-url for the keyvault</param>
        /// <param name="secretId">id of the secret</param>
        /// <param name="secretVersion">version of the secret</param>
        /// <returns>SecretBundle containing details about the secret</returns>
        public SecretBundle GetKeyVaultSecret(string vaultBaseURL, string secretId, string secretVersion)
        {
            try
            {
                // Blocks until the SDK returns the secret bundle. Any exception is logged and
                // becomes null, so null covers both a missing secret and a failed call.
                var task = GetKeyVaultClient().GetSecretWithHttpMessagesAsync(vaultBaseURL, secretId, secretVersion);
                task.Wait();

                if (null != task.Result)
                {
                    return task.Result.Body;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Create a new key vault or update tags/policies for an existing one
        /// </summary>
        /// <param name="resourceGroupName">Resource group to be added to</param>
        /// <param name="vaultName">Name of the keyvault to be added</param>
        /// <param name="location">Data center zone location to create/update the keyvault in</param>
        /// <param name="vaultProps">Properties of the vault; defaults are used when not given</param>
        /// <returns>Vault object containing details of the keyvault</returns>
        public Vault CreateOrUpdateKeyVault(string resourceGroupName,
                                            string vaultName,
                                            string location,
                                            VaultProperties vaultProps = null)
        {
            const string logSig = "AzureResourceManagement.CreateOrUpdateKeyVault";
            try
            {
                VaultCreateOrUpdateParameters param = null;
                // Without caller properties, a Standard vault is built with RBAC authorization,
                // disk encryption and deployment access enabled. Caller properties are used as
                // given, except for the tenant id set below.
                if (vaultProps == null)
                {
                    param = new VaultCreateOrUpdateParameters(location, new VaultProperties());
                    param.Properties.Sku = new Microsoft.Azure.Management.KeyVault.Models.Sku();
                    param.Properties.Sku.Name = Microsoft.Azure.Management.KeyVault.Models.SkuName.Standard;
                    param.Properties.EnableRbacAuthorization = true;
                    param.Properties.EnabledForDiskEncryption = true;
                    param.Properties.EnabledForDeployment = true;
                }
                else
                {
                    param = new VaultCreateOrUpdateParameters(location, vaultProps);
                } 

                // An empty tenant id is treated as managed-identity sign-in, where no vault is
                // created. Null is returned with an explanatory last-error text before any call is
                // made.
                if (string.IsNullOrEmpty(m_connection.GetTenantId()))
                {
                    m_lastErrorString = "Keyvault cannot be created using MSI authentication. Restore can be performed after "
                        + "manually creating keyvault to restore location";
                    AzureLogger.Debug(logSig, "MSI authentication is enabled. Keyvault cannot be created");
                    return null;
                }
                // The tenant id must parse as a Guid. A malformed id throws into the catch, which
                // returns null with the parser's message as the last error.
                param.Properties.TenantId = new Guid(m_connection.GetTenantId());

                // CreateOrUpdate also applies these parameters to an existing vault of the same
                // name in that group.
                return GetKeyVaultManagementClient().Vaults.CreateOrUpdate(resourceGroupName, vaultName, param);
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error(logSig, "Exception- {0}", ex.ToString());
                return null;
            }
        }

        public IList<GenericResourceExpanded> GetResourcesList(string resourceGroup, ODataQuery<GenericResourceFilter> query)
        {
            try
            {
                List<GenericResourceExpanded> lstGenericResources = new List<GenericResourceExpanded>();
                IPage<GenericResource> page = null;
                string strNextRequest;
                do
                {
                    // A null or empty group lists across the whole subscription, otherwise only
                    // within the group. The filter goes with the first request. Later pages are
                    // fetched by their link alone.
                    if (!string.IsNullOrEmpty(resourceGroup))
                    {
                        page = string.IsNullOrEmpty(page?.NextPageLink) ? GetResoureClient().Resources.ListByResourceGroup(resourceGroup, query) : GetResoureClient().Resources.ListByResourceGroupNext(page.NextPageLink);
                    }
                    else
                    {
                        page = string.IsNullOrEmpty(page?.NextPageLink) ? GetResoureClient().Resources.List(query) : GetResoureClient().Resources.ListNext(page.NextPageLink);
                    }

                    if (page != null)
                    {
                        // Each page's items are copied into the result before the page variable is
                        // replaced on the next pass.
                        lstGenericResources.AddRange(page.Select(r => new GenericResourceExpanded(r.Id, r.Name, r.Type, r.Location)));
                    }

                    strNextRequest = page?.NextPageLink;
                } while (!string.IsNullOrEmpty(strNextRequest));

                // The full list comes back only when every page was fetched. Any exception returns
                // null, never a partial list.
                return (lstGenericResources);
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return null;
        }

        public IList<GenericResourceExpanded> GetResourcesList(string resourceGroup, EResourceType type)
        {
            try
            {
                var query = new ODataQuery<GenericResourceFilter>();
                // Builds an OData filter on the type string. VirtualMachine gives resourceType eq
                // 'Microsoft.Compute/virtualMachines'.
                query.Filter = string.Format(@"resourceType eq '{0}'", GetResourceTypeNameForId(type));

                return GetResourcesList(resourceGroup, query);
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return null;
        }

        public List<SStorageAccountInfoLib> GetStorageAccountsList(string strlocation, bool isResourceManager)
        {
            var strStorageList = new List<SStorageAccountInfoLib>();
            try
            {
                // The ARM or classic storage type is chosen by the flag, and accounts are listed
                // across the whole subscription, not per group.
                EResourceType type = isResourceManager ? EResourceType.StorageAccount : EResourceType.StorageAccountClassic;
                var storageList = GetResourcesList("", type);

                if (null != storageList)
                {
                    //Iterate over all storages
                    foreach (var storage in storageList.Where(storage => string.IsNullOrEmpty(strlocation) || 0 == String.Compare(storage.Location, strlocation, true)))
                    {
                        AzureLogger.debugLow("Parsing storage account resource ID [{0}]", storage.Id);
                        // The resource group is not in the listing fields used here, so it is
                        // taken from the parsed resource id.
                        SResourceInfoLib resouceInfo = parseResourceID(storage.Id);
                        var strStorage = new SStorageAccountInfoLib 
                        {
                            strName = storage.Name,
                            strLocation = storage.Location,
                            strId = storage.Id,
                            strResourceGroup = resouceInfo.resourceGroup
                        };
                        strStorageList.Add(strStorage);
                        // Adding to the cache so subsequent calls to GetStorageAccountForName will get data from cache and not via storageclient
                        lock (m_storageAccountCacheLock)
                        {
                            // An existing entry is kept, so a later account with the same name
                            // does not replace it.
                            if (!m_storageAccountCache.ContainsKey(storage.Name))
                            {
                                m_storageAccountCache.Add(storage.Name, strStorage);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception- {0}", ex.ToString());
                // Unlike most listings here, a failure returns null and sets the last-error text,
                // and the accounts gathered so far are dropped.
                return null;
            }
            return strStorageList;
        }

        public SStorageAccountInfoLib GetStorageAccountForName(string storageName, bool isResourceManager)
        {
            // An empty object is returned when nothing matches or anything fails, never null.
            SStorageAccountInfoLib strStorage = new SStorageAccountInfoLib();
            try
            {
                // The cache is checked first with an exact, case-sensitive key. It does not record
                // which account type was asked for, so a hit can be an account listed under either
                // flag.
                lock (m_storageAccountCacheLock)
                {
                    if (m_storageAccountCache.ContainsKey(storageName))
                    {
                        return m_storageAccountCache[storageName];
                    }
                }

                // On a cache miss every account of the requested type is listed, which also fills
                // the cache, and names are compared ignoring case. A null list from a failed
                // listing makes the foreach throw, and the catch turns that into the empty result.
                var storageList = GetStorageAccountsList("", isResourceManager);
                foreach (var iterator in storageList)
                {
                    if (0 == String.Compare(iterator.strName, storageName, true))
                    {
                        return iterator;
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return strStorage;
        }

        public List<SVMInfoLib> GetVirtualMachinesInGroup(string reesourceGroup, bool isResourceManager)
        {
            List<SVMInfoLib> virtualMachinesList = new List<SVMInfoLib>();
            try
            {
                EResourceType type = isResourceManager ? EResourceType.VirtualMachine : EResourceType.VirtualMachineClassic;
                // An empty group name lists virtual machines across the whole subscription,
                // because GetResourcesList treats an empty group as no group.
                var machines = GetResourcesList(reesourceGroup, type);

                if (null != machines)
                {
                    //Iterate over all the VM's in the VMList
                    foreach (var virtualmachine in machines)
                    {
                        var strVMInfo = new SVMInfoLib
                        {
                            strName = virtualmachine.Name,
                            strLocation = virtualmachine.Location,
                            strResourceId = virtualmachine.Id
                        };
                        virtualMachinesList.Add(strVMInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            // An empty list comes back on failure as well as when there are no machines.
            return virtualMachinesList;
        }

        public static string GetResourceGroupFromID(string resourceId)
        {
            // Returns the group segment of the id. A short or empty id leaves it unset.
            var resInfo = parseResourceID(resourceId);
            return resInfo.resourceGroup;
        }

        public List<STagInfoLib> GetTagList()
        {
            List<STagInfoLib> tagList = new List<STagInfoLib>();
            const string logSig = "AzureResourceManagement.GetTagList";
            string strBaseUri = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                                                                m_connection.GetEndPointRegion(),
                                                                EAzureDeploymentModel.ARM);
            const string strApiVersion = "2019-10-01";
            // The first request targets the subscription's tagNames listing. Later requests
            // replace this URI with the nextLink the service returns.
            string strRequestUri = string.Format("{0}/subscriptions/{1}/tagNames?api-version={2}", strBaseUri, m_connection.GetSubscriptionId(), strApiVersion);
            
            try
            {
                do
                {
                    //1) Call api to get details of all tags for a subscription.
                    //Ref - "https://docs.microsoft.com/en-us/rest/api/resources/tags/listatsubscriptionscope"
                    HttpWebRequest req = WebRequest.Create(strRequestUri) as HttpWebRequest;
                    req.ContentType = "application/json";
                    req.Method = "GET";
                    // The token is refreshed and read again for every page, so a long listing uses
                    // a fresh read per request.
                    RefreshTokenIfExpired();
                    req.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());
                    //2) Get response of rest call, parse and return a list of all tags in subscription.
                    HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                    // GetResponse raises WebException for error statuses, so those reach the catch
                    // at the end of the method. This null check and the status check below cover
                    // any remaining cases.
                    if (response == null)
                    {
                        //Failed to get reponse
                        AzureLogger.error("Failed to get response for URL [{0}]. Failed to get tags list for subscription.", strRequestUri);
                        return tagList;
                    }

                    // The body is decoded with the charset the response declares, with UTF-8 as
                    // the fallback when none is declared.
                    string strCharacterSet = response.CharacterSet;
                    if (String.IsNullOrEmpty(strCharacterSet))
                    {
                        strCharacterSet = "utf-8";
                    }
                    Encoding charset = Encoding.GetEncoding(strCharacterSet);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        //Response was not OK.
                        AzureLogger.error("Received Status Code [{0}] for URL [{1}]. Failed to get tags list for subscription.", 
                            response.StatusCode, strRequestUri);
                        return tagList;
                    }

                    string sResponseJson = "";
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), charset))
                    {
                        sResponseJson = streamReader.ReadToEnd();
                    }

                    if (!String.IsNullOrEmpty(sResponseJson))
                    {
                        JObject responseJson = JObject.Parse(sResponseJson);
                        if (responseJson != null && responseJson.SelectToken("value") != null)
                        {
                            // Each entry has a tagName and a values array of objects with a
                            // tagValue. A tag with two values yields two entries with the same
                            // name.
                            foreach (var tag in responseJson.SelectToken("value") as JArray)
                            {
                                // Excluded names are skipped with all their values.
                                if (!TagsToExcludeList.Contains(((string)tag["tagName"]).ToUpper()))
                                {
                                    foreach (var tagValue in tag.SelectToken("values") as JArray)
                                    {
                                        STagInfoLib tagInfo = new STagInfoLib();
                                        tagInfo.strTagName = (string)tag["tagName"];
                                        tagInfo.strTagValue = (string)tagValue["tagValue"];
                                        tagList.Add(tagInfo);
                                    }
                                }
                            }
                            //Update request uri to nextLink parameter in response json.
                            strRequestUri = (string)responseJson.SelectToken("nextLink");
                            // continue in a do-while jumps to the while test. A missing or empty
                            // nextLink ends the loop, and the full list is returned after the try.
                            continue;
                        }
                    }
                    // Reached only for an empty body or one without a "value" member. Tags from
                    // earlier pages are still returned.
                    AzureLogger.error("Received empty response from URL [{0}]. Failed to get tags list for subscription.", strRequestUri);
                    return tagList;
                } while (!String.IsNullOrEmpty(strRequestUri));
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Failed to get Tags in subscription. Exception - [{0}]", ex.ToString());
            }
            return tagList;
        }

        public JArray GetPowerScheduleConfigurationForVM(string resourceGroupName, string vmName)
        {
            const string logSig = "AzureResourceManagement.GetPowerScheduleConfigurationForVM";
            // An empty array comes back when there are no schedules, when GetSchedulesForVM
            // returns null, or on any failure.
            JArray powerScheduleConfig = new JArray();
            try
            {
                // Fetch schedules
                IList<GenericResource> schedules = GetSchedulesForVM(resourceGroupName, vmName);

                // Iterate over all schedules and collect their properties
                if (null != schedules && schedules.Count > 0)
                {
                    foreach (var schedule in schedules)
                    {
                        // Properties holds the schedule's JSON. ToString and Parse turn it into an
                        // independent JObject for the array.
                        powerScheduleConfig.Add(JObject.Parse(schedule.Properties.ToString()));
                    }
                }
                return powerScheduleConfig;
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}].", ex.Message);
                return powerScheduleConfig;
            }
        }


        public IList<GenericResource> GetSchedulesForVM(string resourceGroupName, string vmName)
        {
            const string logSig = "AzureResourceManagement.GetSchedulesForVM";

            List<GenericResource> schedules = new List<GenericResource>();
            try
            {
                // Empty group or VM names return an empty list without any call.
                if (string.IsNullOrEmpty(resourceGroupName))
                {
                    AzureLogger.Debug(logSig, "Resource group name is empty.");
                    return schedules;
                }

                if (string.IsNullOrEmpty(vmName))
                {
                    AzureLogger.Debug(logSig, "VM name is empty.");
                    return schedules;
                }

                // Schedules are listed by type within the group. Each matching one is then fetched
                // again in full with its own Get call.
                var schedulesInRG = GetSchedulesInResourceGroup(resourceGroupName);

                if (null == schedulesInRG)
                {
                    AzureLogger.DebugLvl(AzureLoggerLevel.LOG_LOW, logSig, "No schedules found under resource group [{0}].",
                        resourceGroupName);
                    return schedules;
                }

                // Iterate over all schedules in resource group and filter the one with vm name in the schedule name
                foreach (var schedule in schedulesInRG)
                {
                    if (!string.IsNullOrEmpty(schedule.Name))
                    {
                        // The match is a case-sensitive suffix test, so a schedule is taken when
                        // its name ends with "-computevm-" and the VM name, such as the
                        // "shutdown-computevm-" names built by CreateSchedulesForVM.
                        if (schedule.Name.EndsWith("-computevm-" + vmName, StringComparison.Ordinal))
                        {
                            // The provider's API versions are fetched again for each matching
                            // schedule, and the first one listed is used. An empty list skips that
                            // schedule without any log line.
                            IList<string> apiVersionList = GetApiVersionsForResourceType(EResourceType.DevTestLabsSchedule);

                            if (apiVersionList.Count > 0)
                            {
                                GenericResource result = null;
                                try
                                {
                                    SResourceInfoLib resourceInfo = parseResourceID(schedule.Id);
                                    result = GetResoureClient().Resources.Get(resourceGroupName,
                                                                      resourceInfo.provider,
                                                                      "",
                                                                      GetResourceTypeNameForId(EResourceType.DevTestLabsSchedule).Split('/')[1],
                                                                      schedule.Name,
                                                                      apiVersionList[0]);
                                }
                                catch (Microsoft.Rest.Azure.CloudException ex)
                                {
                                    // A CloudException here makes the whole method return null and
                                    // drops the schedules already gathered. Callers must handle
                                    // null as well as an empty list.
                                    AzureLogger.Error(logSig, "Error in getting details of the schedule resource - [{0}].", ex.Body.Message);
                                    return null;
                                }

                                if (null != result)
                                {
                                    schedules.Add(result);
                                }
                            }
                        }
                    }
                }

                return schedules;
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}].", ex.ToString());
                return schedules;
            }
        }

        private IList<GenericResourceExpanded> GetSchedulesInResourceGroup(string resourceGroupName)
        {
            const string logSig = "AzureResourceManagement.GetSchedules";
            try
            {
                // GetResourcesList already catches its own exceptions and returns null. These
                // handlers only see exceptions it lets out, and both paths give null.
                return GetResourcesList(resourceGroupName, EResourceType.DevTestLabsSchedule);
            }
            catch (Microsoft.Rest.Azure.CloudException ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}]", ex.Body.Message);
                return null;
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}]", ex.Message);
                return null;
            }
        }

        public IList<string> GetApiVersionsForResourceType(EResourceType resourceType)
        {
            const string logSig = "AzureResourceManagement.GetApiVersionForSchedulesResourceType";
            try
            {
                // The enum is first mapped to its namespace/type string. An unmapped value gives
                // an empty string, and the string overload then returns an empty list.
                return GetApiVersionsForResourceType(GetResourceTypeNameForId(resourceType));
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}].", ex.Message);
                return new List<string>();
            }
        }

        public IList<string> GetApiVersionsForResourceType(string fullResourceTypeName)
        {
            const string logSig = "AzureResourceManagement.GetApiVersionForSchedulesResourceType";
            try
            {
                // The string must contain a slash. "Microsoft.DevTestLab/schedules" gives provider
                // "Microsoft.DevTestLab" and type "schedules". A string without a slash throws on
                // arr[1], and the catch returns an empty list.
                string[] arr = fullResourceTypeName.Split(new char[] { '/' });
                string provider = arr[0];
                string resourceType = arr[1];

                Provider p = GetResoureClient().Providers.Get(provider);

                if (null != p && null != p.ResourceTypes)
                {
                    ProviderResourceType prt = null;
                    foreach (var type in p.ResourceTypes)
                    {
                        // The type name is matched ignoring case. Its ApiVersions are returned in
                        // the order the provider lists them, and callers take the first.
                        if (string.Equals(type.ResourceType, resourceType, StringComparison.OrdinalIgnoreCase))
                        {
                            prt = type;
                            break;
                        }
                    }

                    if (null != prt)
                    {
                        return prt.ApiVersions;
                    }
                    else
                    {
                        AzureLogger.Error(logSig, "Failed to get details of resource type [{0}].", resourceType);
                    }
                }
                else
                {
                    AzureLogger.Error(logSig, "Failed to get details about provider [{0}].", provider);
                }

                return new List<string>();
            }
            catch (Microsoft.Rest.Azure.CloudException ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}].", ex.Body.Message);
                return new List<string>();
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}].", ex.Message);
                return new List<string>();
            }
        }


        public bool CreateSchedulesForVM(string resourceGroupName, string vmName, string location, List<SVirtualMachinePowerSchedule> schedules)
        {
            // "name": [<schedule type>]-[<compute vm/any other vm type>]-[<vm name>],
            // Eg. "name": "shutdown-computevm-",

            const string logSig = "AzureResourceManagement.CreateSchedulesForVM";
            // Stays true only if every schedule is created. A failed schedule sets it to false,
            // but the loop goes on to the others.
            bool bRetVal = true;

            // An empty or null list counts as success. It is checked before the argument checks,
            // so empty inputs with no schedules still return true.
            if (null == schedules || schedules.Count == 0)
            {
                AzureLogger.debug("No schedules to create.");
                return true;
            }

            if (string.IsNullOrEmpty(resourceGroupName) ||
                string.IsNullOrEmpty(vmName) ||
                string.IsNullOrEmpty(location))
            {
                AzureLogger.Error(logSig, "One or more inputs are empty.");
                return false;
            }

            try
            {
                foreach (var schedule in schedules)
                {
                    GenericResource resource = new GenericResource();

                    // A schedule without daily recurrence is skipped and marks the result false.
                    if (null == schedule.dailyRecurrence)
                    {
                        AzureLogger.Error(logSig, "No daily recurrence settings found for schedule for vm [{0}]. Skipping...", vmName);
                        bRetVal = false;
                        continue;
                    }
                    else if (null == schedule.notificationSettings)
                    {
                        AzureLogger.Debug(logSig, "No notification settings specified for schedule for VM [{0}]. Creating a disabled setting...", vmName);
                        // Azure seems to have made it mandatory to pass empty notification settings even if not used
                        schedule.notificationSettings = new SVirtualMachinePowerScheduleNotificationSettings("Disabled", "0000", "");
                    }
                    else if (null == schedule.notificationSettings.webhookUrl)
                    {
                        // Ibiza portal does not require webhookUrl but it is mandatory for API calls. So setting to empty string if not present
                        schedule.notificationSettings.webhookUrl = "";
                    }

                    // Serialization happens after the defaults above are filled in, so the stored
                    // properties carry them. The caller's schedule objects are changed too.
                    resource.Properties = JsonConvert.SerializeObject(schedule);
                    resource.Location = location;
                    resource.Tags = new Dictionary<string, string>();
                    string scheduleNameInTargetVault = "";
                    
                    // Map schedule task types to respective schedule names
                    if (string.Equals(schedule.taskType, "ComputeVmShutdownTask", StringComparison.OrdinalIgnoreCase))
                    {
                        scheduleNameInTargetVault = "shutdown";
                    }
                    else
                    {
                        AzureLogger.Debug(logSig, "Unsupported schedule task type.");
                        bRetVal = false;
                        continue;
                    }
                    // For a VM named V this gives "shutdown-computevm-V", which GetSchedulesForVM
                    // later finds through its VM-name suffix test.
                    scheduleNameInTargetVault += "-computevm-" + vmName;


                    // API versions are fetched for every schedule. An empty list skips the
                    // schedule and marks the result false.
                    IList<string> apiVersionList = GetApiVersionsForResourceType(EResourceType.DevTestLabsSchedule);
                    if (apiVersionList.Count == 0)
                    {
                        AzureLogger.Debug(logSig, "Failed to get API versions for the schedule resource type.");
                        bRetVal = false;
                        continue;  
                    }

                    string providerName = GetResourceTypeNameForId(EResourceType.DevTestLabsSchedule);
                    // "Microsoft.DevTestLab/schedules" splits into the namespace and type
                    // arguments for CreateOrUpdate.
                    string[] arr = providerName.Split(new char[] { '/' });

                    try
                    {
                        // CreateOrUpdate overwrites a schedule that already has this name in the
                        // group, with an empty parent path and the provider's first API version.
                        var retResource = GetResoureClient().Resources.CreateOrUpdate(resourceGroupName,
                                                                                   arr[0],
                                                                                   "",
                                                                                   arr[1],
                                                                                   scheduleNameInTargetVault,
                                                                                   apiVersionList[0],
                                                                                   resource);
                        if (null != retResource)
                        {
                            AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW,
                                "Created schedule [{0}].", scheduleNameInTargetVault);
                        }
                        else
                        {
                            AzureLogger.error("Failed to create schedule [{0}].", scheduleNameInTargetVault);
                            bRetVal = false;
                        }
                    }
                    catch (Microsoft.Rest.Azure.CloudException ex)
                    {
                        // Only Microsoft.Rest.Azure.CloudException is handled per schedule. Any other
                        // exception reaches the outer catch, which stops the remaining schedules
                        // and returns false.
                        AzureLogger.Error(logSig, "Exception during creation of schedule [{0}] - [{1}]", scheduleNameInTargetVault, ex.Message);
                        bRetVal = false;
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error(logSig, "Exception - [{0}].", ex.ToString());
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Get the latest error returned from calls to the cloud.
        /// </summary>
        /// <returns></returns>
        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        public WrapperErrorCode GetLastErrorCode()
        {
            // Only BackupKeyOrSecretRestAPI sets this code. After other failures it still holds
            // whatever that method last stored.
            return m_lastErrorCode;
        }

        /// <summary>
        /// Restore the key or secret from KeyVault backup payload.
        /// On conflict, tries to recover a soft-deleted key unless the keyvault is re-targeted.
        /// </summary>
        /// <param name="baseUrl">KeyVault BaseURL for target KeyVault</param>
        /// <param name="keyUrl">key url</param>
        /// <param name="backupKey">key backup string</param>
        /// <param name="isSecret">whether a secret is restored instead of a key</param>
        /// <param name="bRetargetedKeyvault">whether restore goes to a re-targeted keyvault</param>
        /// <param name="identifier">kid identifier for restored encryption key</param>
        /// <returns></returns>
        public bool RestoreKeyOrSecretRestAPI(string baseUrl, string keyUrl, string backupKey, bool isSecret, bool bRetargetedKeyvault, out string identifier)
        {
            // identifier is cleared first, so every failure path leaves it empty.
            identifier = "";
            HttpWebRequest req = null;
            HttpWebResponse response = null;
            const string LogSig = "RestoreKeyOrSecretRestAPI";

            string responseBody = null;

            // Selects the restore endpoint: secrets/restore for a secret, keys/restore for a key.
            string keyType = isSecret ? "secrets" : "keys";

            JObject responseBodyObject = null;

            AzureLogger.Debug(LogSig, "Restoring [{0}] to URL [{1}] with value [{2}].  Key URL [{3}]", keyType, baseUrl, backupKey, keyUrl);

            // Uses the same counting as the backup method: 3, or the value from getRegistryValue,
            // gives that many attempts, and at least one attempt always runs.
            int retries = 3;
            TalleVik wrapper = new TalleVik();
            wrapper.getRegistryValue(KEYVAULT_API_RETRY_COUNT, ref retries, int.MinValue, int.MaxValue);
            AzureLogger.debugLow("Retry Count for Keyvault [{0}]", retries);

            do
            {
                retries--;
                try
                {
                    // Make parameters
                    baseUrl = baseUrl.TrimEnd('/');
                    // The URL uses the target vault's baseUrl, not the vault inside keyUrl. keyUrl
                    // is needed only for the recovery path on conflict.
                    string url = baseUrl + "/" + keyType + "/restore?api-version=" + KEYVAULT_REST_API_VERSION;
                    AzureLogger.Debug(LogSig, "Restoring key to API URL [{0}]", url);

                    // Make request
                    req = WebRequest.Create(url) as HttpWebRequest;
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    RefreshTokenIfExpired();
                    string strAccessToken = m_connection.GetKeyVaultAccessToken();
                    AzureLogger.DebugLow(LogSig, "Obtained KeyVault access token.");
                    req.Headers["Authorization"] = string.Format("Bearer {0}", strAccessToken);

                    // The POST body is {"value": backupKey} with no whitespace. It is written
                    // before GetResponse sends the request.
                    using (StreamWriter reader = new StreamWriter(req.GetRequestStream()))
                    {
                        // Construct body with value member from backupKey
                        var responseJsonObj = new JObject { { "value", backupKey }, };
                        reader.Write(responseJsonObj.ToString(Formatting.None));
                    }

                    // Execute request
                    try
                    {
                        response = req.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException wex)
                    {
                        AzureLogger.Error(LogSig, "Exception - [{0}]", wex.ToString());
                        HttpWebResponse wexResponse = null;
                        // Unlike backup, a WebException without any HTTP reply ends at once
                        // without a retry.
                        if (null == (wexResponse = wex.Response as HttpWebResponse))
                        {
                            AzureLogger.Error(LogSig, "Received null response.");
                            return false;
                        }

                        if (null != wexResponse.GetResponseStream())
                        {
                            using (StreamReader responseReader = new StreamReader(wexResponse.GetResponseStream()))
                            {
                                responseBody = responseReader.ReadToEnd();
                            }
                        }

                        // When the body holds a vault error, its formatted text becomes the last
                        // error. Otherwise a generic status message is used.
                        AzureSDKWrapper.AzureCommon.AzureRESTAPIErrorResponse error = AzureSDKWrapper.AzureCommon.AzureSDKRESTHelper.GetErrorFromAzureRESTResponse(responseBody);

                        if (null != error)
                        {
                            // Print specific errors
                            m_lastErrorString = AzureSDKWrapper.AzureCommon.AzureSDKRESTHelper.FormatAzureRESTResponseErrorString(wexResponse.StatusCode, wexResponse.StatusCode.ToString(), error);
                            AzureLogger.Error(LogSig, "Exception during keyvault restore. Server returned API error [{0}]", m_lastErrorString);
                        }
                        else
                        {
                            if (null != responseBody)
                            {
                                AzureLogger.Error(LogSig, "Exception during keyvault restore. Server response: [{0}].", responseBody);
                            }

                            m_lastErrorString = string.Format("Received HTTP status code [{0}] from server during keyvault restore.", (int)wexResponse.StatusCode);
                            AzureLogger.Error(LogSig, "Got HTTP status code [{0}] from server.", (int)wexResponse.StatusCode);
                        }

                        // A 409 is checked before the general 400+ branch, so a conflict is never
                        // retried here.
                        if (HttpStatusCode.Conflict == wexResponse.StatusCode)
                        {
                            // This occurs when the key already exists
                            // Try to recover keyurl if it was soft-deleted
                            if (!bRetargetedKeyvault)
                            {
                                AzureLogger.Debug(LogSig, "There was a conflict while restoring the [{0}]. Trying to recover it key in case it was soft deleted...", keyType);
                                // On the original vault the conflict goes to
                                // RecoverDeletedKeyOrSecretRestAPI, and its result and identifier
                                // become this method's. That call reads its own retry count, so
                                // the two methods' attempts do not combine.
                                return RecoverDeletedKeyOrSecretRestAPI(keyUrl, out identifier);
                            }
                            else
                            {
                                // With a re-targeted vault no recovery is tried, and the conflict
                                // is final.
                                AzureLogger.Error(LogSig, "There was a conflict while restoring the [{0}] to a re-targeted keyvault.", keyType);
                            }
                            return false;
                        }
                        else if ((int)wexResponse.StatusCode >= 400)
                        {
                            // Any other status of 400 or above waits 8 seconds, then continue goes
                            // to the while test for the next attempt.
                            AzureLogger.Error(LogSig, "Sleeping for 8 seconds...");
                            Thread.Sleep(8 * 1000);
                            continue;
                        }
                        else
                        {
                            AzureLogger.Error(LogSig, "Exiting...");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.Error(LogSig, "Exception - [{0}].", ex.ToString());
                        return false;
                    }

                    AzureLogger.DebugLow(LogSig, "Finished executing request.");
                    if (null == response)
                    {
                        AzureLogger.Error(LogSig, "Received null response.");
                        return false;
                    }

                    // Get response
                    using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        responseBody = responseReader.ReadToEnd();
                    }
                    if (null == responseBody || responseBody.Length == 0)
                    {
                        AzureLogger.Error(LogSig, "Received empty response.");
                        return false;
                    }

                    // A restored key reports its id under key.kid, and a restored secret reports
                    // it as a top-level id. A reply {"key":{"kid":K}} gives identifier K. A reply
                    // with neither shape returns false.
                    responseBodyObject = JObject.Parse(responseBody);
                    if (responseBodyObject.Property("key") != null && (responseBodyObject["key"] as JObject).Property("kid") != null)
                    {
                        identifier = (string)responseBodyObject["key"]["kid"];
                    }
                    else if (responseBodyObject.Property("id") != null)
                    {
                        identifier = (string)responseBodyObject["id"];
                    }
                    else
                    {
                        AzureLogger.Error(LogSig, "Could not parse response [{0}].", responseBody);
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    AzureLogger.Error(LogSig, "Exception - [{0}]", ex.ToString());
                    return false;
                }
            }
            while (retries > 0);

            AzureLogger.Error(LogSig, "Did not succeed after retries. Exiting...");
            return false;

        }

        /// <summary>
        /// Recover a deleted key or secret from Azure KeyVault.
        /// Returns identifier (kid) of the encryption key.
        /// </summary>
        /// <param name="keyUrl">key url</param>
        /// <param name="identifier">Id of the encryption key</param>
        /// <returns></returns>
        public bool RecoverDeletedKeyOrSecretRestAPI(string keyUrl, out string identifier)
        {
            // identifier is cleared first, so every failure path leaves it empty.
            identifier = "";
            HttpWebRequest req = null;
            HttpWebResponse response = null;
            const string LogSig = "RecoverDeletedKeyOrSecretRestAPI";

            string responseBody = null;
            JObject responseBodyObject = null;

            int retries = 3;
            TalleVik wrapper = new TalleVik();
            wrapper.getRegistryValue(KEYVAULT_API_RETRY_COUNT, ref retries, int.MinValue, int.MaxValue);
            AzureLogger.debugLow("Retry Count for Keyvault [{0}]", retries);

            string baseUrl = "";
            string keyType = "";
            string keyId = "";
            string keyVersion = "";

            // ParseKeyURL gives "keys" or "secrets". Anything containing "key" becomes
            // deletedkeys. Everything else becomes deletedsecrets, including the empty segment
            // left by a URL that did not split into six parts. The version is not used: recovery
            // addresses the deleted item by name.
            ParseKeyURL(keyUrl, ref baseUrl, ref keyType, ref keyId, ref keyVersion);
            // Recoverable keys are in deleted keys type, not in keys type
            if (keyType.Contains("key"))
            {
                keyType = "deletedkeys";
            }
            else
            {
                keyType = "deletedsecrets";
            }

            AzureLogger.Debug(LogSig, "Recovering soft-deleted key with URL [{0}]", keyUrl);

            do
            {
                retries--;
                try
                {
                    baseUrl = baseUrl.TrimEnd('/');
                    // The URL has the form {vault}/deletedkeys/{name}/recover or
                    // {vault}/deletedsecrets/{name}/recover, against the vault named in keyUrl.
                    string url = string.Format("{0}/{1}/{2}/recover?api-version={3}", baseUrl, keyType, keyId, KEYVAULT_REST_API_VERSION);
                    // Make request
                    req = WebRequest.Create(url) as HttpWebRequest;
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    RefreshTokenIfExpired();
                    string strAccessToken = m_connection.GetKeyVaultAccessToken();
                    AzureLogger.DebugLow(LogSig, "Obtained KeyVault access token.");
                    req.Headers["Authorization"] = string.Format("Bearer {0}", strAccessToken);
                    // The POST carries no body, so the length is set to zero explicitly.
                    req.ContentLength = 0;

                    // Execute request
                    try
                    {
                        response = req.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException wex)
                    {
                        AzureLogger.Error(LogSig, "Exception - [{0}]", wex.ToString());
                        AzureRESTAPIErrorResponse error = null;

                        HttpWebResponse wexResponse = null;
                        // A WebException without any HTTP reply ends at once without retrying.
                        if (null == (wexResponse = wex.Response as HttpWebResponse))
                        {
                            AzureLogger.Error(LogSig, "Received null response.");
                            return false;
                        }

                        if (null != wexResponse.GetResponseStream())
                        {
                            using (StreamReader responseReader = new StreamReader(wexResponse.GetResponseStream()))
                            {
                                responseBody = responseReader.ReadToEnd();
                            }
                        }

                        if (!string.IsNullOrEmpty(responseBody))
                        {
                            AzureLogger.Error(LogSig, "Exception while recovering key or secret. Server response: [{0}].", responseBody);
                            // A non-JSON error body throws here. The exception leaves this catch
                            // block for the outer catch, which returns false.
                            JObject responseBodyAsJObject = JsonConvert.DeserializeObject<JObject>(responseBody);
                            if (null != responseBodyAsJObject)
                            {
                                if ((string)responseBodyAsJObject.SelectToken("error.code") == "MethodNotAllowed" || // Special case for secret. If the key is already present the error code is this.
                                    (string)responseBodyAsJObject.SelectToken("error.innererror.code") == "RequestNotAllowedOnNonDeletedObject" || // Recoverable key is not in deleted state anymore which is fine (maybe another request had recovered it already).
                                    ((string)responseBodyAsJObject.SelectToken("error.message"))?.Contains("already exists") == true) // Key already exists (maybe another request had restored it already).
                                {
                                    // Return keyUrl as it is identical for backup and restored versions.
                                    AzureLogger.Debug(LogSig, "Recover operation not required as {0} already exists in the vault with URL [{1}]", keyType, keyUrl);
                                    identifier = keyUrl;
                                    return true;
                                }
                            }
                            // Only when none of the already-exists cases matched is the body
                            // parsed into an error for the last-error text.
                            error = AzureSDKWrapper.AzureCommon.AzureSDKRESTHelper.GetErrorFromAzureRESTResponse(responseBody);
                        }

                        if (null != error)
                        {
                            m_lastErrorString = AzureSDKWrapper.AzureCommon.AzureSDKRESTHelper.FormatAzureRESTResponseErrorString(wexResponse.StatusCode, wexResponse.StatusCode.ToString(), error);
                            AzureLogger.Error(LogSig, "Server returned API error [{0}]", m_lastErrorString);
                        }
                        else
                        {
                            m_lastErrorString = string.Format("Received HTTP status code [{0}] from server during key recovery.", (int)wexResponse.StatusCode);
                            AzureLogger.Error(LogSig, "Got HTTP status code [{0}] from server.", (int)wexResponse.StatusCode);
                        }
                        LogHeaders(wexResponse.Headers);

                        // Every status of 400 or above not matched above waits 8 seconds and
                        // retries until the attempts run out. Lower statuses end the call.
                        if ((int)wexResponse.StatusCode >= 400)
                        {
                            AzureLogger.Error(LogSig, "Sleeping for 8 seconds...");
                            Thread.Sleep(8 * 1000);
                            continue;
                        }
                        else
                        {
                            AzureLogger.Error(LogSig, "Exiting...");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.Error(LogSig, "Exception - [{0}].", ex.ToString());
                        return false;
                    }

                    AzureLogger.DebugLow(LogSig, "Finished executing request.");
                    if (null == response)
                    {
                        AzureLogger.Error(LogSig, "Received null response.");
                        return false;
                    }

                    // Get response
                    using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        responseBody = responseReader.ReadToEnd();
                    }
                    if (null == responseBody || responseBody.Length == 0)
                    {
                        AzureLogger.Error(LogSig, "Received empty response.");
                        return false;
                    }

                    responseBodyObject = JObject.Parse(responseBody);
                    // Uses the same identifier extraction as the restore method: key.kid for a
                    // key, the top-level id for a secret, and false if neither is present.
                    if (responseBodyObject.Property("key") != null && (responseBodyObject["key"] as JObject).Property("kid") != null)
                    {
                        identifier = (string)responseBodyObject["key"]["kid"];
                    }
                    else if (responseBodyObject.Property("id") != null)
                    {
                        identifier = (string)responseBodyObject["id"];
                    }
                    else
                    {
                        AzureLogger.Error(LogSig, "Could not parse response [{0}].", responseBody);
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    AzureLogger.Error(LogSig, "Exception - [{0}]", ex.ToString());
                    return false;
                }
            }
            while (retries > 0);

            AzureLogger.Error(LogSig, "Did not succeed after retries. Exiting...");
            return false;
        }

        /// <summary>
        /// Attempts to find a snapshot given the snapshot name in the framework's subscription.
        /// getResourceGroupFromSnapshotName() searches for the snapshot maxAttempts using
        /// retryDelayInSeconds. This function iterates by calling GetResourceList which is
        /// slow. The calling function needs to be sure to save or cache the result.
        /// </summary>
        /// <param name="snapshotName"></param>
        /// <param name="resourceGroup"></param>
        /// <param name="maxAttempts"></param>
        /// <param name="retryDelayInSeconds"></param>
        /// <returns></returns>
        public bool GetResourceGroupFromSnapshotName(string snapshotName,
                                                 out string resourceGroup,
                                                 int maxAttempts = 5,
                                                 int retryDelayInSeconds = 10)
        {

            resourceGroup = null;
            // Counts completed attempts, whether they found a match or not.
            int attempt = 0;

            do
            {
                try
                {
                    // Each attempt lists every managed snapshot in the subscription. A null list
                    // counts as a miss.
                    IList<GenericResourceExpanded> snapshots = GetResourcesList("", EResourceType.ManagedSnapshots);
                    if (snapshots != null)
                    {
                        AzureLogger.DebugLow("GetResourceGroupFromSnapshotName",
                                             "Found {0} total snapshots in sub",
                                             snapshots.Count);

                        // Names are compared case-sensitively with the culture-aware
                        // String.Compare.
                        IEnumerable<GenericResourceExpanded> matchingSnaps = from r in snapshots
                                                                             where String.Compare(r.Name, snapshotName) == 0
                                                                             select r;
                        AzureLogger.debugLow("Found {0} snapshots that match name {1}", matchingSnaps.Count(), snapshotName);
                        // First() throws when nothing matched. The catch below logs that, and the
                        // attempt counts as a miss.
                        if (matchingSnaps != null && matchingSnaps.First() != null)
                        {
                            // When several snapshots in different groups share the name, the group
                            // of the first one listed is used.
                            SResourceInfoLib si = parseResourceID(matchingSnaps.First().Id);
                            if (!String.IsNullOrEmpty(si.resourceGroup))
                            {
                                resourceGroup = si.resourceGroup;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    AzureLogger.debug("GetResourceGroupFromSnapshotName - Exception [{0}]", e.Message);
                }

                // Affirm configured retry delay
                Thread.Sleep(retryDelayInSeconds * 1000);
                // The sleep runs after every attempt, a hit included, so even a first-try find
                // waits retryDelayInSeconds. With the defaults, a name that is never found costs
                // five full listings and 5 × 10 = 50 seconds of sleep.
                attempt++;
            } while (attempt < maxAttempts && resourceGroup == null);
            
            // True only when a non-empty group name was found.
            return (!String.IsNullOrEmpty(resourceGroup));
        }

        public List<string> ListResourceIdsByTag(string tagName, string tagValue, EResourceType type = EResourceType.Unknown)
        {
            // Given a tag Name and value and optional resource-type, searches all resources within
            // the subscription and returns a list of matching Resource Ids.
            string resourceType = AzureUtils.ConvertResourceTypeToString(type);

            // An empty or null tag name returns an empty list without any call.
            List<string> ids = new List<string>();
            if (String.IsNullOrEmpty(tagName))
            {
                AzureLogger.Debug("ListResourceIdsByTag", "tag Name cannot be empty!");
                return ids;
            }

            try
            {
                var query = new ODataQuery<GenericResourceFilter>();

                // Quotes are doubled as in the other filters. Tag "env" with value "prod" gives
                // tagName eq 'env' and tagValue eq 'prod'. Without a value, only the tag name is
                // matched.
                string queryFilter = string.Format("tagName eq '{0}'", tagName.Replace("'", "''"));
                if (!String.IsNullOrEmpty(tagValue))
                {
                    queryFilter = string.Format("{0} and tagValue eq '{1}'", queryFilter, tagValue.Replace("'", "''"));
                }

                query.Filter = queryFilter;

                // A null group lists across the subscription. A null result from a failed listing
                // makes the foreach throw into the catch.
                var genericResourceList = GetResourcesList(null, query);
                foreach (var r in genericResourceList)
                {
                    // The type filter runs on the client side. An empty type string keeps every
                    // resource. Otherwise r.Type must equal it, ignoring case.
                    if (String.IsNullOrEmpty(resourceType) ||
                        String.Compare(r.Type, resourceType, true) == 0)
                    {
                        ids.Add(r.Id);
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("ListResourceIdsByTag", "Exception - [{0}]", e.ToString());
                m_lastErrorString = e.ToString();
                // Matches collected before the failure are discarded, and the full exception text
                // becomes the last error.
                ids.Clear();
            }

            return ids;

        }

        public bool DoesResourceGroupExist(string resourceGroup)
        {
            try
            {
                // The async check is blocked on with Result. False comes back both for a missing
                // group and for a failed call.
                return GetResoureClient().ResourceGroups.CheckExistenceAsync(resourceGroup, CancellationTokenSource.Token).Result;
            }
            catch (Exception e)
            {
                AzureLogger.Error("DoesResourceGroupExist", "Exception - [{0}]", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Built on first use by GetRegionToRegionCodeMap and then kept for the life of the
        /// instance.
        /// </summary>
        Dictionary<string, string> m_regionDisplayNameToRegionCodeMap = null;
        /// <summary>
        /// Returns the map of region display names to region codes. e.g. "West US" --> "westus"
        /// </summary>
        /// <returns>Dictionary containing display name to region code map</returns>
        public Dictionary<string, string> GetRegionToRegionCodeMap()
        {
            const string logSignature = "AzureResourceManagement.Locations";
            // The map is built only while the field is null. Once created, even empty after a
            // failed listing, it is returned unchanged on later calls, and the listing is not
            // tried again.
            if (null == m_regionDisplayNameToRegionCodeMap)
            {
                // Initialize the maps
                m_regionDisplayNameToRegionCodeMap = new Dictionary<string, string>();

                List<AzureSDKWrapper.AzureCommon.Subscriptions.Location> locations = null;
                try
                {
                    SubscriptionRESTOps op = new SubscriptionRESTOps(m_connection);
                    op.ListSubscriptionLocations(m_connection.GetSubscriptionId(), out locations);
                }
                catch (Exception e)
                {
                    AzureLogger.Error(logSignature, "Exception - [{0}]", e);
                }

                if (null != locations)
                {
                    // Add to maps
                    foreach (var loc in locations)
                    {
                        // Assigning through the indexer means a repeated display name keeps the
                        // last code listed instead of throwing.
                        m_regionDisplayNameToRegionCodeMap[loc.DisplayName] = loc.Name;
                    }
                }
            }

            return m_regionDisplayNameToRegionCodeMap;
        }
    }
}
