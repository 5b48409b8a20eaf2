/*
 * Wraps Azure Resource Manager, Key Vault and Azure AD Graph calls behind methods that mostly
 * catch their own exceptions and return library structs, null, empty collections or booleans.
 * Resource lookups use the inherited resource client, map an EResourceType to a 'Namespace/type'
 * name and split ARM ids on '/' with parseResourceID. Key Vault backup, restore and recovery are
 * hand-built REST POSTs with a bearer token, a retry count read through TalleVik and an
 * eight-second pause after most 4xx or 5xx replies; a restore that conflicts is handed to
 * recovery. Several failures are recorded in m_lastErrorString and m_lastErrorCode, which callers
 * read afterward through GetLastErrorString and GetLastErrorCode. Storage account lookups share a
 * per-instance name cache, and VM power schedules are created and found by a
 * 'shutdown-computevm-<vm>' naming pattern.
 */
using Microsoft.Azure;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Microsoft.Azure.Management.Resources;
using Microsoft.Azure.Management.Resources.Models;
using Microsoft.Rest.Azure.OData;

using AzureSDKWrapper.AzureCommon;
using CVVSWrapperLibManaged;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Collections.Concurrent;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Implements IAzureResource on top of AzureResourceBase and inherits from it GetResoureClient,
    /// GetKeyVaultClient, GetKeyVaultManagementClient, RefreshTokenIfExpired and RetryOnThrottle,
    /// which the methods below call.
    /// </summary>
    class AzureResourceManagement : AzureResourceBase, IAzureResource
    {
        // Azure connection and token management object.
        private AzureResourceConnection m_connection;
        /// <summary>
        /// Message from the most recent failure that recorded one; nothing in this class clears it,
        /// so it is only meaningful right after a method reports failure.
        /// </summary>
        private string m_lastErrorString = "";
        // Last error code.
        private WrapperErrorCode m_lastErrorCode;
        /// <summary>
        /// Key Vault REST API version appended to every hand-built backup, restore and recover URL.
        /// </summary>
        private const string KEYVAULT_REST_API_VERSION = "7.0";
        /// <summary>
        /// Name of the setting read through TalleVik.getRegistryValue that replaces the default of
        /// three attempts in the Key Vault REST methods.
        /// </summary>
        private const string KEYVAULT_API_RETRY_COUNT = "nNumOfKeyVaultRetries";
        /// <summary>
        /// Per-instance cache of storage accounts keyed by account name with the default
        /// case-sensitive comparer; GetStorageAccountsList adds entries and nothing removes or
        /// refreshes them.
        /// </summary>
        IDictionary<string, SStorageAccountInfoLib> storageAccountCache = new ConcurrentDictionary<string, SStorageAccountInfoLib>();

        /// <summary>
        /// Tag names skipped by GetTagList; each is compared against the upper-cased tag name, so
        /// an entry only ever matches if it is written in upper case.
        /// </summary>
        private HashSet<string> tagsToExcludeList = new HashSet<string>() { "_PELVEVEL_GXMD_SNAP_", "COMMSERVE", "BACKUP_JOB_ID" };        

        /// <summary>
        /// Initializes a new instance of the AzureResourceManagement class.
        /// </summary>
        /// <param name="connection">Azure resource connection</param>
        public AzureResourceManagement(AzureResourceConnection connection)
            : base(connection)
        {
            // The connection is kept here as well as in the base so this class can read tenant,
            // subscription, app id, endpoint region and tokens directly.
            m_connection = connection;
        }

        /// <summary>
        /// Lists every resource group in the subscription as name and location. An exception that
        /// escapes RetryOnThrottle is logged and the list built so far is returned, so callers
        /// cannot tell failure from an empty subscription.
        /// </summary>
        public List<SHostInfoLib> GetResourceGroupList()
        {
            List<SHostInfoLib> hostList = new List<SHostInfoLib>();
            try
            {
                // The listing and the filling of hostList both run inside RetryOnThrottle.
                RetryOnThrottle(() => 
                {
                    ResourceGroupListResult rgListResult
                        = GetResoureClient().ResourceGroups.List(null);

                    if (rgListResult != null)
                    {
                        foreach (var rg in rgListResult.ResourceGroups)
                        {
                            SHostInfoLib h = new SHostInfoLib();
                            h.strName = rg.Name;
                            h.strLocation = rg.Location;
                            hostList.Add(h);
                        }
                    }
                });                
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get Resource groups list. Exception - {0}", e.ToString());
            }
            return hostList;
        }
        /// <summary>
        /// Fetches one resource group with its tags. On failure or a missing group the returned
        /// object is still non-null with its fields at their defaults, so callers must check
        /// strName rather than null.
        /// </summary>
        public SHostInfoLib GetResourceGroupInfo(string resourceGroup)
        {
            SHostInfoLib hostInfo = new SHostInfoLib();
            try
            {
                ResourceGroupGetResult rgListResult
                    = GetResoureClient().ResourceGroups.Get(resourceGroup);

                if(rgListResult!=null && rgListResult.ResourceGroup!= null)
                {
                    hostInfo.strName = rgListResult.ResourceGroup.Name;
                    hostInfo.strLocation = rgListResult.ResourceGroup.Location;

                    // A group without tags keeps whatever tagList the new object starts with.
                    if(rgListResult.ResourceGroup.Tags != null)
                    {
                        foreach (var tag in rgListResult.ResourceGroup.Tags)
                        {
                            STagInfoLib tagInfo = new STagInfoLib();
                            tagInfo.strTagName = tag.Key;
                            tagInfo.strTagValue = tag.Value;
                            hostInfo.tagList.Add(tagInfo);
                        }
                    }
                }
                    
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get Resource groups in subscription, {0}", e.ToString());
            }
            return hostInfo;
        }

        /// <summary>
        /// Derives locations from existing resource groups, not from the regions the subscription
        /// could use, so a subscription with no groups yields an empty list. Duplicates are dropped
        /// by a case-sensitive Contains, so 'eastus' and 'EastUS' would both be kept.
        /// </summary>
        public List<string> GetAvailableLocations()
        {
            List<string> locationList = new List<string>();
            try
            {
                ResourceGroupListResult rgListResult
                    = GetResoureClient().ResourceGroups.List(null);

                if (rgListResult != null)
                {
                    foreach (var rg in rgListResult.ResourceGroups)
                    {
                        if(!locationList.Contains(rg.Location))
                        {
                            locationList.Add(rg.Location);
                        }                        
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get available locations, {0}", e.Message);
            }
            return locationList;
        }

        /// <summary>
        /// Returns the group's location, or an empty string when the group is missing or the call
        /// throws.
        /// </summary>
        public string GetResourceGroupLocation(string resourceGroupName)
        {
            string resourceGroupLocation = "";
            try
            {
                ResourceGroupGetResult rgGetResult
                    = GetResoureClient().ResourceGroups.Get(resourceGroupName);

                if (rgGetResult != null)
                {
                    if(rgGetResult.ResourceGroup!=null)
                    {
                        resourceGroupLocation = rgGetResult.ResourceGroup.Location;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get available locations, {0}", e.Message);
            }
            return resourceGroupLocation;
        }
        /// <summary>
        /// Returns the provider record for a namespace such as Microsoft.Compute, or null if the
        /// lookup throws.
        /// </summary>
        public Provider GetResourceProvider(string providerName)
        {
            Provider provider = null;

            try
            {
                ProviderGetResult providerGetResult = GetResoureClient().Providers.Get(providerName);
                if (providerGetResult != null)
                {
                    provider = providerGetResult.Provider;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get Resource provider details [{0}], Error message [{1}]", providerName, e.Message);
            }

            return provider;
        }

        /// <summary>
        /// Registers Microsoft.Compute, Microsoft.Storage and Microsoft.Network only when their
        /// state string is exactly NotRegistered; any other state is left alone, and the state
        /// after Register is not checked.
        /// </summary>
        public void RegisterResourceProviders()
        {
            ProviderListParameters providerListParams = new ProviderListParameters();
            try
            {
                ProviderListResult providerListResult = GetResoureClient().Providers.List(providerListParams);

                foreach (var resourceProvider in providerListResult.Providers)
                {
                    if (
                        (resourceProvider.Namespace == "Microsoft.Compute")
                        || (resourceProvider.Namespace == "Microsoft.Storage")
                        || (resourceProvider.Namespace == "Microsoft.Network")
                        )
                    {
                        if (resourceProvider.RegistrationState == "NotRegistered")
                        {
                            GetResoureClient().Providers.Register(resourceProvider.Namespace);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to register resource providers, {0}", e.Message);
            }

        }
        /// <summary>
        /// Resolves a full resource id into the group, type, name and provider overload below.
        /// Example:
        /// '/subscriptions/S/resourceGroups/RG/providers/Microsoft.Compute/virtualMachines/vm1'
        /// splits into nine parts, giving group part 4 'RG', provider part 6 'Microsoft.Compute',
        /// type part 7 'virtualMachines' and name 'vm1'.
        /// </summary>
        public GenericResourceExtended GetResource(string resourceId, string resourceProviderApiVersion = "")
        {
            try
            {
                SResourceInfoLib resourceInfo = parseResourceID(resourceId);
                // The id is split again here because parseResourceID keeps no type segment; ids
                // with fewer than nine parts fall back to the type name mapped from
                // resourceInfo.type.
                string[] idParts = resourceId.Split(new char[] { '/' });

                return this.GetResource(resourceInfo.resourceGroup,
                    idParts.Length >= 9 ? idParts[7] : GetResourceTypeNameForId(resourceInfo.type),
                    resourceInfo.resourcename,
                    resourceInfo.provider,
                    resourceProviderApiVersion);

            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get resource [{0}] with exception [{1}]", resourceId, e.Message);
            }
            return null;
        }

        /// <summaryGEN
        /// API to fetch generic resource
        /// </summaryGEN>
        /// <param name="resourceGroup"></param>
        /// <param name="resourceType"></param>
        /// <param name="resourceName"></param>
        /// <param name="providerNamespace"></param>
        /// <param name="resourceProviderApiVersion"></param>
        /// <returns></returns>
        public GenericResourceExtended GetResource(string resourceGroup, string resourceType, string resourceName, string providerNamespace, string resourceProviderApiVersion = "")
        {
            try
            {
                ResourceIdentity resourceId = new ResourceIdentity();
                resourceId.ResourceType = resourceType;
                resourceId.ResourceName = resourceName;
                resourceId.ResourceProviderNamespace = providerNamespace;
                // The version must be one the provider supports for this type;
                // GetApiVersionsForResourceType can supply valid values when the fixed default
                // does not fit.
                resourceId.ResourceProviderApiVersion = string.IsNullOrEmpty(resourceProviderApiVersion) ? "2015-06-01" : resourceProviderApiVersion;
                return GetResoureClient().Resources.Get(resourceGroup, resourceId).Resource;
            }
            catch (Exception e)
            {
                // Logged at debug level only, so probing callers such as GetResourceInLocation,
                // which try every group, add no error entries for the groups that lack the
                // resource.
                AzureLogger.debugLow("Resource [{0}] of type [{1}] is not found in resource group [{2}], {3}",
                    resourceName,
                    resourceType,
                    resourceGroup,
                    e.Message);
            }

            return null;
        }

        /// <summary>
        /// Searches every resource group for a resource of the given name and type whose location
        /// matches and returns the first hit, costing one GET per group. Whitespace is removed from
        /// both locations and the compare ignores case, so 'East US' matches 'eastus'.
        /// </summary>
        public GenericResourceExtended GetResourceInLocation(string location, string resourceType, string resourceName, string providerNamespace)
        {
            try
            {
                Regex regex = new Regex(@"\s+");
                location = regex.Replace(location, @"");

                foreach (var rg in GetResourceGroupList())
                {
                    GenericResourceExtended resource = GetResource(rg.strName, resourceType, resourceName, providerNamespace);
                    if (resource!=null && string.Compare(regex.Replace(resource.Location, @""), location, true) == 0)
                    {
                        return resource;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get resource [{0}] of type [{1}] in location [{2}], {3}", resourceName, resourceType, location, e.Message);
            }
            return null;
        }
            

        /// <summary>
        /// Fills subscription, group, provider and name only when the id has at least nine '/'
        /// parts; otherwise only Id is set. The leading '/' produces an empty first part, which is
        /// why the subscription is part 2. For nested ids the name is the last part, so
        /// '.../virtualMachines/vm1/extensions/ext' yields 'ext'.
        /// </summary>
        public static SResourceInfoLib parseResourceID(string resourceId)
        {
            SResourceInfoLib resourceInfo = new SResourceInfoLib();
            if (!string.IsNullOrEmpty(resourceId))
            {
                resourceInfo.Id = resourceId;
                string[] splitAry = resourceId.Split(new char[] { '/' });
                if (splitAry != null && splitAry.Length>= 9)
                {
                    resourceInfo.subscription = splitAry[2];
                    resourceInfo.resourceGroup = splitAry[4];
                    resourceInfo.provider = splitAry[6];
                    resourceInfo.resourcename = splitAry[splitAry.Length - 1];
                }
            }
            return resourceInfo;
        }
        /// <summary>
        /// Deletes a resource whose type the caller supplies, then reads its long-running operation
        /// status once by request id. It returns true only when that status is exactly 'Succeeded',
        /// so an operation still in progress reports false.
        /// </summary>
        public bool DeleteResource(string resourceType, string resourceId)
        {
            ResourceIdentity rid = new ResourceIdentity();
            SResourceInfoLib resourceInfo = parseResourceID(resourceId);
            rid.ResourceName = resourceInfo.resourcename;
            rid.ResourceProviderNamespace = resourceInfo.provider;            
            rid.ResourceType = resourceType;

            try
            {
                var ret = (GetResoureClient().Resources.Delete(resourceInfo.resourceGroup, rid));
                var resultLRO = GetResoureClient().GetLongRunningOperationStatus(ret.RequestId);
                if (resultLRO.Status.Equals("Succeeded"))
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to delete resource [{0}], {1}", resourceId, e.Message);
            }
            return false;
        }
        /// <summary>
        /// Maps an EResourceType to its 'Namespace/type' name; unmapped values give an empty
        /// string, which GetApiVersionsForResourceType cannot split into two parts.
        /// </summary>
        private string GetResourceTypeNameForId(EResourceType type)
        {
            string resourceTypeName = "";
            switch (type)
            {
                case EResourceType.VirtualMachine:
                    resourceTypeName = "Microsoft.Compute/virtualMachines";
                    break;
                case EResourceType.VirtualMachineClassic:
                    resourceTypeName = "Microsoft.ClassicCompute/virtualMachines";
                    break;
                case EResourceType.StorageAccount:
                    resourceTypeName = "Microsoft.Storage/storageAccounts";
                    break;
                case EResourceType.StorageAccountClassic:
                    resourceTypeName = "Microsoft.ClassicStorage/storageAccounts";
                    break;
                case EResourceType.DevTestLabsSchedule:
                    resourceTypeName = "Microsoft.DevTestLab/schedules";
                    break;
                case EResourceType.KeyVault:
                    resourceTypeName = "Microsoft.KeyVault/vaults";
                    break;
                case EResourceType.ManagedSnapshots:
                    resourceTypeName = "Microsoft.Compute/snapshots";
                    break;
                case EResourceType.MariaDBServer:
                    resourceTypeName = "Microsoft.DBforMariaDB/servers";
                    break;
                case EResourceType.MySQLServer:
                    resourceTypeName = "Microsoft.DBforMySQL/servers";
                    break;
                case EResourceType.PostgreSQLServer:
                    resourceTypeName = "Microsoft.DBforPostgreSQL/servers";
                    break;
                case EResourceType.ManagedDisk:
                    resourceTypeName = "Microsoft.Compute/disks";
                    break;
                default:
                    resourceTypeName = "";
                    break;
            }
            return resourceTypeName;
        }

        public bool BackupKeyOrSecretRestAPI(string keyUrl, ref string keyBackup)
        {
            //https://docs.microsoft.com/en-us/rest/api/keyvault/backupkey
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            string context = "AzureResourceManagement.BackupKeyOrSecretRestAPI";

            string baseUrl = "";
            string keyVaultBaseUrl = "";
            string keyName = "";
            string keyVersion = "";

            string responseString = "";
            JObject responseObject = null;

            // The URL must be in format https://{keyvault-name}.vault.azure.net/{object-type}/{object-name}

            ParseKeyURL(keyUrl, ref baseUrl, ref keyVaultBaseUrl, ref keyName, ref keyVersion);

            // Three attempts by default; the setting may replace it with any int. The counter is
            // decremented before each attempt and tested after it, so 3 gives three attempts and
            // any value of 1 or less gives exactly one.
            int numOfRetries = 3;
            CVVSWrapperLibManaged.TalleVik wrapper = new CVVSWrapperLibManaged.TalleVik();
            wrapper.getRegistryValue(KEYVAULT_API_RETRY_COUNT, ref numOfRetries, int.MinValue, int.MaxValue);
            AzureLogger.debugLow("Num of retries [{0}]", numOfRetries);

            do
            {
                numOfRetries--;

                try
                {
                    // Trimming keeps the URL free of a doubled '/' whether or not the parsed base
                    // ends with one.
                    baseUrl = baseUrl.TrimEnd(new char[] { '/' });
                    string url = baseUrl + "/" + keyVaultBaseUrl + "/" + keyName + "/backup?api-version=" + KEYVAULT_REST_API_VERSION;
                    httpRequest = WebRequest.Create(url) as HttpWebRequest;
                    httpRequest.Method = "POST";
                    httpRequest.ContentType = "application/json";
                    // Backup sends no body, so ContentLength is set to zero explicitly for the
                    // POST.
                    httpRequest.ContentLength = 0;

                    // RefreshTokenIfExpired runs on every attempt, ahead of reading the Key Vault
                    // token, so each retry builds a new request with the token read at that
                    // moment.
                    RefreshTokenIfExpired();
                    string token = m_connection.GetKeyVaultAccessToken();
                    AzureLogger.DebugLow(context, "Obtained access token for KeyVault request.");
                    httpRequest.Headers["Authorization"] = string.Format("Bearer {0}", token);

                    try
                    {
                        httpResponse = httpRequest.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException webEx)
                    {
                        AzureLogger.Error(context, "Exception - [{0}]", webEx.ToString());
                        // HttpWebRequest throws WebException for non-success statuses; status and
                        // body are then read from webEx.Response. No response at all, as with a
                        // connection failure, ends the call at once.
                        var httpWebResponse = webEx.Response as HttpWebResponse;
                        if (httpWebResponse == null)
                        {
                            AzureLogger.Error(context, "Received null response.");
                            return false;
                        }

                        if (httpWebResponse.GetResponseStream() != null)
                        {
                            using (var reader = new StreamReader(httpWebResponse.GetResponseStream())) { responseString = reader.ReadToEnd(); }
                        }
                        if (responseString != null && responseString.Length > 0)
                        {
                            AzureLogger.Error(context, "Exception during key backup. Server response: [{0}].", responseString);
                        }

                        // error.code 'KeyNotFound' is recorded with its own error code, which
                        // callers can tell apart from other failures through GetLastErrorCode.
                        JObject errorResponse = JObject.Parse(responseString);
                        if (errorResponse != null)
                        {
                            JToken errorCode = errorResponse.SelectToken("error.code");

                            if (errorCode != null && (string)errorCode == "KeyNotFound")
                            {
                                m_lastErrorString = "Encryption Key not found in KeyVault";
                                m_lastErrorCode = WrapperErrorCode.ERR_ENCRYPTION_KEY_NOT_FOUND;
                                return false;
                            }
                        }

                        m_lastErrorString = string.Format("Received HTTP status code [{0}] from server during key backup.", (int)httpWebResponse.StatusCode);
                        AzureLogger.Error(context, "Got HTTP status code [{0}] from server.", (int)httpWebResponse.StatusCode);
                        LogHeaders(httpWebResponse.Headers);
                        // A 403 reply ends the call at once with
                        // ERR_KEYVAULT_PERMISSIONS_INSUFFICIENT and a message naming the vault,
                        // without retrying.
                        if (httpWebResponse.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            AzureLogger.Error(context, "User was not found on any access policy for KeyVault. Unable to read encryption keys.");
                            m_lastErrorString = string.Format("Access Denied to backup encryption keys. User not found in access policy settings of Keyvault [{0}]", baseUrl);
                            m_lastErrorCode = WrapperErrorCode.ERR_KEYVAULT_PERMISSIONS_INSUFFICIENT;
                            return false;
                        }
                        else if ((int)httpWebResponse.StatusCode >= 400) //client errors
                        {
                            AzureLogger.Error(context, "Sleeping for 8 seconds...");
                            Thread.Sleep(8 * 1000);
                            continue;
                        }
                        else
                        {
                            AzureLogger.Error(context, "Exiting...");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.Error(context, "Exception - [{0}].", ex.ToString());
                        return false;
                    }

                    AzureLogger.DebugLow(context, "Finished executing request.");
                    if (httpResponse != null)
                    {
                        using (var reader = new StreamReader(httpResponse.GetResponseStream())) { responseString = reader.ReadToEnd(); }
                        if (responseString == null || responseString.Length == 0)
                        {
                            AzureLogger.Error(context, "Received empty response.");
                            return false;
                        }
                        else
                        {
                            // A success body carries the backup in 'value'; a body without it
                            // counts as failure despite the HTTP success.
                            responseObject = JObject.Parse(responseString);
                            if (responseObject.Property("value") != null)
                            {
                                keyBackup = (string)responseObject["value"];
                                return true;
                            }
                            else
                            {
                                AzureLogger.Error(context, "Could not parse response [{0}].", responseString);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        AzureLogger.Error(context, "Received null response.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    AzureLogger.Error(context, "Exception - [{0}]", e.ToString());
                    return false;
                }
            } while (numOfRetries > 0);

            //if control comes here, we definitely did not succeed.
            AzureLogger.Error(context, "Did not succeed after retries. Exiting...");
            return false;
        }

        /// <summary>
        /// Writes every response header name and value at error level, used after failed Key Vault
        /// calls to capture details the body may not carry.
        /// </summary>
        private static void LogHeaders(WebHeaderCollection headers)
        {
            if (headers != null)
            {
                foreach (var headerKey in headers.AllKeys)
                {
                    AzureLoggerSingleton.Instance.error("HEADER: [{0}]", headerKey);
                    AzureLoggerSingleton.Instance.error("VALUE: [{0}]", headers.Get(headerKey));
                }
            }
        }

        public bool UnwrapValue(string keyUrl, string algorithm, byte[] value, ref byte[] unwrappedValue)
        {
            string keyVaultBaseUrl = "";
            string keyName = "";
            string keyId = "";
            string keyVersion = "";

            try
            {
                ParseKeyURL(keyUrl, ref keyVaultBaseUrl, ref keyId, ref keyName, ref keyVersion);

                AzureOperationResponse<KeyOperationResult> unwrapResp = GetKeyVaultClient().UnwrapKeyWithHttpMessagesAsync(keyVaultBaseUrl, keyName, keyVersion, algorithm, value, null).Result;

                KeyOperationResult result = unwrapResp.Body;
                unwrappedValue = result.Result;

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception - {0}", e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Mirror of UnwrapValue for the wrap direction: same URL binding, same blocking call and
        /// false on any exception, with the wrapped bytes returned in wrappedValue.
        /// </summary>
        public bool WrapValue(string keyUrl, string algorithm, byte[] value, ref byte[] wrappedValue)
        {
            string keyVaultBaseUrl = "";
            string keyName = "";
            string keyId = "";
            string keyVersion = "";

            try
            {
                ParseKeyURL(keyUrl, ref keyVaultBaseUrl, ref keyId, ref keyName, ref keyVersion);

                AzureOperationResponse<KeyOperationResult> wrapResp = GetKeyVaultClient().WrapKeyWithHttpMessagesAsync(keyVaultBaseUrl, keyName, keyVersion, algorithm, value, null).Result;

                KeyOperationResult result = wrapResp.Body;
                wrappedValue = result.Result;

                return true;
            }
            catch(Exception e)
            {
                AzureLogger.error("Exception - {0}", e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Creates or updates a secret and returns the stored bundle, or null on any exception;
        /// tags and contentType pass straight to the SDK and may be null.
        /// </summary>
        public SecretBundle SetKeyVaultSecret(string vaultBaseURL, string secretName, string secretValue, IDictionary<string, string> tags = null, string contentType = null)
        {
            try
            {
                var secretResp = GetKeyVaultClient().SetSecretWithHttpMessagesAsync(vaultBaseURL, secretName, secretValue, tags, contentType).Result;

                if (secretResp != null)
                {
                    return secretResp.Body;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Looks up the service principal object id for an application id through the Graph
        /// servicePrincipals endpoint. Exactly one match sets objectId and returns true; zero or
        /// several matches and exceptions return false with m_lastErrorString set, while a failed
        /// request or a body without 'value' returns false without a message.
        /// </summary>
        public bool GetServicePrincipalForAppId(string appId, ref string objectId)
        {
            string serverResponse = "";
            string resourcePath = "servicePrincipals";
            // Single quotes are doubled, the OData way of escaping a quote inside a string
            // literal, so an id a'b becomes AppId eq 'a''b'. A null appId yields AppId eq ''.
            string filterString = $"AppId eq '{appId?.Replace("'", "''")}'";
            string context = "AzureResourceManagement.GetServicePrincipalForAppId";
            try
            {
                bool ret = AzureADOperation(resourcePath, ref serverResponse, filterString);
                if (ret)
                {
                    JObject result = JObject.Parse(serverResponse);
                    if ((result != null) && (result["value"] != null))
                    {
                        if (((JArray)result["value"]).Count == 1)
                        {
                            result = (JObject)(((JArray)result["value"])[0]);
                            objectId = (string)result["objectId"];
                            return true;
                        }
                        else if (((JArray)result["value"]).Count == 0)
                        {
                            m_lastErrorString = "Service principal for Application is not available";
                            AzureLogger.Error(context, "Could not obtain the details of service principal with app id {0}.", appId);
                            return false;
                        }
                        else if (((JArray)result["value"]).Count > 1)
                        {
                            m_lastErrorString = "Application ID has more than one service principal";
                            AzureLogger.Error(context, "Obtained more than 1 service principals for app id {0}. Please check the app Id passed.", appId);
                        }
                    }
                    return false;
                }

                return ret;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(context, "Exception - {0}.", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sends a GET to the Azure AD Graph endpoint for the connection's region and tenant with
        /// the Graph token and returns the raw body in serverResponse. A WebException, which
        /// includes error statuses, is logged by message only and returns false; the response is
        /// closed in finally either way.
        /// </summary>
        private bool AzureADOperation(string resourcePath, ref string serverResponse, string filterString = "")
        {
            string context = "AzureResourceManagement.AzureADOperation";
            HttpWebResponse response = null;
            
            try
            {
                string apiVersion = "1.6";
                string graphURI = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Graph, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
                // Produces Graph URI + tenant + '/' + resourcePath + '?api-version=1.6'; the
                // filter is appended separately below as $filter.
                string requestUri = string.Format("{0}{1}/{2}?api-version={4}", graphURI, m_connection.GetTenantId(), resourcePath, filterString, apiVersion);
                if (!string.IsNullOrEmpty(filterString))
                {
                    requestUri += $"&$filter={filterString}";
                }
                
                var request = (HttpWebRequest)WebRequest.Create(requestUri);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetGraphAccessToken());
                response = (HttpWebResponse)request.GetResponse();
                serverResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                return true;
            }
            catch (System.Net.WebException webEx)
            {
                AzureLogger.Error(context, "WebException - [{0}]", webEx.Message);
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.Error(context, "Exception - [{0}].", e.ToString());
                return false;
            }
            finally
            { 
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        public static void ParseKeyURL(string keyUrl, ref string keyVaultBaseUrl, ref string keyOrSecret, ref string keyId, ref string keyVersion)
        {
            if (!String.IsNullOrEmpty(keyUrl))
            {
                string[] splitAry = keyUrl.Split(new char[] { '/' });

                if (splitAry != null && splitAry.Count() == 6)
                {
                    keyVaultBaseUrl = splitAry[2];
                    keyVaultBaseUrl = string.Format("https://{0}/", keyVaultBaseUrl);
                    keyOrSecret = splitAry[3];
                    keyId = splitAry[4];
                    keyVersion = splitAry[5];
                }
            }
        }

        /// <summary>
        /// Fetches a key, optionally at a given version, and returns its bundle, or null on any
        /// exception.
        /// </summary>
        public KeyBundle GetKeyVaultKEK(string vaultBaseURL, string keyId, string keyVersion)
        {
            try
            {
                var keyResp = GetKeyVaultClient().GetKeyWithHttpMessagesAsync(vaultBaseURL, keyId, keyVersion).Result;

                if (keyResp != null)
                {
                    return keyResp.Body;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fetches a secret bundle, optionally at a given version, or null on any exception.
        /// </summary>
        public SecretBundle GetKeyVaultSecret(string vaultBaseURL, string secretId, string secretVersion)
        {
            try
            {
                var response = GetKeyVaultClient().GetSecretWithHttpMessagesAsync(vaultBaseURL, secretId, secretVersion).Result;

                if (response != null)
                {
                    return response.Body;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Creates or updates a vault. With no properties supplied it builds a standard-SKU vault
        /// whose single access policy grants this application's service principal key and secret
        /// rights; caller-supplied properties are used as given. In both cases the tenant id is
        /// then overwritten from the connection, and an exception returns null with its message in
        /// m_lastErrorString.
        /// </summary>
        public VaultGetResponse CreateOrUpdateKeyVault(string resourceGroupName, string vaultName, string location, VaultProperties vaultProps = null)
        {
            var context = "AzureResourceManagement.CreateOrUpdateKeyVault";
            try
            {
                VaultCreateOrUpdateParameters parameters = null;

                if (vaultProps == null)
                {
                    parameters = new VaultCreateOrUpdateParameters(
                    new VaultProperties(), location);
                    parameters.Properties.Sku = new Microsoft.Azure.Management.KeyVault.Sku();
                    parameters.Properties.Sku.Family = "A";
                    // This is to use a Software backed key. There is no Hardware security module available, at least on all base SKUs
                    parameters.Properties.Sku.Name = "standard";

                    AccessPolicyEntry ap = new AccessPolicyEntry();
                    string objectId = "";
                    // Vault creation stops if the principal cannot be resolved, since the access
                    // policy needs its object id; Guid.Parse throws into the catch below if the
                    // returned id is not a GUID.
                    if(!GetServicePrincipalForAppId(m_connection.GetAppId(), ref objectId))
                    {
                        AzureLogger.Error(context, "Failed to obtain the service principal for the application. KeyVault creation cannot proceed.");
                        return null;
                    }
                    ap.ObjectId = Guid.Parse(objectId);
                    // Key rights include WrapKey and UnwrapKey, used by WrapValue and UnwrapValue,
                    // and Backup and Restore, used by the REST backup and restore methods.
                    ap.PermissionsToKeys = new string[] { "Get", "List", "Update", "Create", "WrapKey", "UnwrapKey", "Backup", "Restore" };
                    ap.PermissionsToSecrets = new string[] { "Get", "List", "Set", "Backup", "Restore" };
                    ap.TenantId = Guid.Parse(m_connection.GetTenantId());
                    parameters.Properties.AccessPolicies = new List<AccessPolicyEntry>();
                    parameters.Properties.AccessPolicies.Add(ap);
                    // These flags let Azure disk encryption and VM deployment read secrets from
                    // this vault.
                    parameters.Properties.EnabledForDiskEncryption = true;
                    parameters.Properties.EnabledForDeployment = true;
                }
                else
                {
                    parameters = new VaultCreateOrUpdateParameters(vaultProps, location);
                }

                // An empty tenant id is taken as managed-identity sign-in; the vault is then not
                // created and the message tells the user to create it by hand before restoring.
                if(string.IsNullOrEmpty(m_connection.GetTenantId()))
                {
                    m_lastErrorString = "Keyvault cannot be created using MSI authentication. Restore can be performed after manually creating keyvault to restore location";
                    AzureLogger.debug("MSI authentication is enabled. Keyvault cannot be created");
                    return null;
                }
                parameters.Properties.TenantId = Guid.Parse(m_connection.GetTenantId());
                return GetKeyVaultManagementClient().Vaults.CreateOrUpdate(resourceGroupName, vaultName, parameters);
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Get Resource List for a given resource group for a resource type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public IList<GenericResourceExtended> GetResourcesList(string resourceGroup, EResourceType type)
        {
            try
            {
                // Lists resources of one mapped type, scoped to a resource group only when one is
                // given, so an empty group name lists the whole subscription. Returns null on an
                // exception or a null result, which the callers below treat as none found.
                ResourceListParameters param = new ResourceListParameters();
                param.ResourceType = GetResourceTypeNameForId(type);
                if(!string.IsNullOrEmpty(resourceGroup))
                {
                    param.ResourceGroupName = resourceGroup;
                }

                var resourceListResult = GetResoureClient().Resources.List(param);

                if (resourceListResult != null)
                {
                    return resourceListResult.Resources;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Lists Resource Manager or classic storage accounts in the subscription, optionally
        /// filtered to one location with a case-insensitive compare, and seeds storageAccountCache
        /// with each name not already there. An exception returns null, but a failed listing
        /// returns an empty list because GetResourcesList reports it as null.
        /// </summary>
        public List<SStorageAccountInfoLib> GetStorageAccountsList(string strlocation, bool isResourceManager)
        {
            List<SStorageAccountInfoLib> storageAccountList = new List<SStorageAccountInfoLib>();
            try
            {                
                EResourceType resourceType = isResourceManager 
                    ? EResourceType.StorageAccount 
                    : EResourceType.StorageAccountClassic;

                var storageAccountResources = GetResourcesList("", resourceType);
                if(storageAccountResources != null)
                {
                    // if location is null we need to check for storage accounts in all locations
                    // else we are filtering list to include accounts in the same resource locations
                    var storageAccounts = storageAccountResources
                        .Where(storage =>
                            string.IsNullOrEmpty(strlocation)
                            || string.Compare(storage.Location, strlocation, true) == 0);

                    foreach (var storageAccount in storageAccounts)
                    {
                        AzureLogger.debugLow("Parsing storage account resource ID [{0}]", storageAccount.Id);
                        // The resource group comes from part 4 of the id; an id with fewer than
                        // nine parts leaves it unset.
                        SResourceInfoLib resourceInfo = parseResourceID(storageAccount.Id);
                        SStorageAccountInfoLib sAccount = new SStorageAccountInfoLib
                        {
                            strName = storageAccount.Name,
                            strLocation = storageAccount.Location,
                            strId = storageAccount.Id,
                            strResourceGroup = resourceInfo.resourceGroup
                        };
                        storageAccountList.Add(sAccount);
                        // The first account cached for a name stays; later listings, including a
                        // classic listing with the same name, do not replace it.
                        if(!storageAccountCache.ContainsKey(storageAccount.Name))
                        {
                            storageAccountCache.Add(storageAccount.Name, sAccount);
                        }                        
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
            return storageAccountList;
        }


        /// <summary>
        /// Returns a storage account by name, trying the cache first and then a full subscription
        /// listing. The cache compare is case-sensitive but the fallback ignores case, so 'MyAcct'
        /// misses a cached 'myacct' yet is found by the listing. A cache hit ignores
        /// isResourceManager. With no match, or when the listing returns null and the foreach
        /// throws into the catch, an empty SStorageAccountInfoLib comes back rather than null.
        /// </summary>
        public SStorageAccountInfoLib GetStorageAccountForName(string storageName, bool isResourceManager)
        {
            SStorageAccountInfoLib retAZSA = new SStorageAccountInfoLib();

            try
            {
                if (storageAccountCache.ContainsKey(storageName))
                {
                    return storageAccountCache[storageName];
                }
                var accounts = GetStorageAccountsList("", isResourceManager);
                foreach(var account in accounts)
                {
                    if(string.Compare(account.strName, storageName, true) == 0)
                    {
                        return account;
                    }
                }
            }
            catch(Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return retAZSA;
        }
        /// <summary>
        /// Get the virtual machines in a given resource group
        /// </summary>
        /// <param name="reesourceGroup"></param>
        /// <returns></returns>
        public List<SVMInfoLib> GetVirtualMachinesInGroup(String reesourceGroup, bool isResourceManager)
        {
            // An empty or null group name lists VMs across the whole subscription, because
            // GetResourcesList sets the group only when it is non-empty; any failure yields an
            // empty list.
            List<SVMInfoLib> vmList = new List<SVMInfoLib>();
            try
            {
                EResourceType resourceType
                    = isResourceManager ? EResourceType.VirtualMachine : EResourceType.VirtualMachineClassic;

                var virtualMachines = GetResourcesList(reesourceGroup, resourceType );
                if (virtualMachines != null)
                {
                    foreach (GenericResourceExtended vm in virtualMachines)
                    {
                        vmList.Add(new SVMInfoLib
                        {
                            strName = vm.Name,
                            strLocation = vm.Location,
                            strResourceId = vm.Id,
                        });
                    }

                }

            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return vmList;
        }
        /// <summary>
        /// Returns part 4 of an ARM id, or the struct's default group value when the id has fewer
        /// than nine parts.
        /// </summary>
        public static string GetResourceGroupFromID(string resourceId)
        {
            SResourceInfoLib resourceInfo = parseResourceID(resourceId);
            return resourceInfo.resourceGroup;
        }

        /// <summary>
        /// Lists the subscription's tag names and values through the ARM tagNames REST endpoint,
        /// following nextLink pages until none is left, and flattens each name with each of its
        /// values into one STagInfoLib. A name with three values yields three entries; a name with
        /// no values yields none. Names in tagsToExcludeList are skipped.
        /// </summary>
        public List<STagInfoLib> GetTagList()
        {
            List<STagInfoLib> retTags = new List<STagInfoLib>();
            string context = "AzureResourceManagement.GetTagList";
            string mgmtUri = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
            string apiVersion = "2019-10-01";
            string url  = string.Format("{0}/subscriptions/{1}/tagNames?api-version={2}", mgmtUri, m_connection.GetSubscriptionId(), apiVersion);
            try
            {
                do
                {
                    var tagRequest = WebRequest.Create(url) as HttpWebRequest;
                    tagRequest.ContentType = "application/json";
                    tagRequest.Method = "GET";
                    // RefreshTokenIfExpired is called before every page request, ahead of reading
                    // the management token.
                    RefreshTokenIfExpired();
                    tagRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());
                    // GetResponse throws WebException for error statuses, so those reach the outer
                    // catch and return the tags gathered from earlier pages.
                    var tagResponse = (HttpWebResponse)tagRequest.GetResponse();
                    if (tagResponse == null)
                    {
                        AzureLogger.error("Failed to get response for URL [{0}]. Failed to get tags list for subscription.", url);
                        return retTags;
                    }

                    string encodingName = tagResponse.CharacterSet;

                    if (string.IsNullOrEmpty(encodingName))
                    {
                        // A response without a charset is read as UTF-8.
                        encodingName = "utf-8";
                    }

                    // An unknown charset name makes GetEncoding throw, which ends the listing
                    // through the outer catch.
                    Encoding encode = Encoding.GetEncoding(encodingName);

                    if (tagResponse.StatusCode != HttpStatusCode.OK)
                    {
                        AzureLogger.error("Received Status Code [{0}] for URL [{1}]. Failed to get tags list for subscription.", 
                            tagResponse.StatusCode, url);
                        return retTags;
                    }

                    string responseString = "";

                    using (StreamReader reader = new System.IO.StreamReader(tagResponse.GetResponseStream(), encode))
                    {
                        responseString = reader.ReadToEnd();
                    }

                    JObject responseObject = null;

                    if (!string.IsNullOrEmpty(responseString))
                    {
                        responseObject = JObject.Parse(responseString);
                        if (responseObject != null && responseObject.SelectToken("value") != null)
                        {
                            foreach (JToken tagsList in responseObject.SelectToken("value") as JArray)
                            {
                                // Upper-casing the name makes the exclusion check
                                // case-insensitive, given upper-case entries in tagsToExcludeList.
                                if (!tagsToExcludeList.Contains(((string)tagsList["tagName"]).ToUpper()))
                                {
                                    foreach (JToken tagValuePair in tagsList.SelectToken("values") as JArray)
                                    {
                                        STagInfoLib tag = new STagInfoLib
                                        {
                                            strTagName = (string)tagsList["tagName"],
                                            strTagValue = (string)tagValuePair["tagValue"]
                                        };

                                        retTags.Add(tag);
                                    }
                                }
                            }

                            // A missing nextLink casts to null, which ends the do-while after this
                            // page.
                            url = (string)responseObject.SelectToken("nextLink");

                            // continue in a do-while goes to the while test, so the next page is
                            // fetched only when nextLink is non-empty.
                            continue;
                        }
                    }

                    // Reached only for an empty body or one without 'value'; tags from earlier
                    // pages are still returned.
                    AzureLogger.error("Received empty response from URL [{0}]. Failed to get tags list for subscription.", url);
                    return retTags;
                }
                while (!string.IsNullOrEmpty(url));
            }
            catch (Exception ex)
            {
                AzureLogger.Error(context, "Failed to get Tags in subscription. Exception - [{0}]", ex.ToString());
            }

            return retTags;
        }

        /// <summary>
        /// Returns the properties JSON of each DevTest Labs schedule attached to the VM as a
        /// JArray. When GetSchedulesForVM returns null, Count throws and the catch returns the
        /// empty array.
        /// </summary>
        public JArray GetPowerScheduleConfigurationForVM(string resourceGroupName, string vmName)
        {
            string context = "AzureResourceManagement.GetPowerScheduleConfigurationForVM";
            JArray retSchedules = new JArray();

            try
            {
                var schedules = GetSchedulesForVM(resourceGroupName, vmName);

                if (schedules.Count > 0)
                {
                    foreach(GenericResourceExtended schedule in schedules)
                    {
                        retSchedules.Add(JObject.Parse(schedule.Properties));
                    }
                }

                return retSchedules;
            }
            catch (Exception ex)
            {
                AzureLogger.Error(context, "Exception - [{0}].", ex.Message);
                return retSchedules;
            }
        }
        /// <summary>
        /// Finds schedules in the group whose names end with '-computevm-' plus the VM name, the
        /// pattern CreateSchedulesForVM uses, and fetches each in full. The leading '-computevm-'
        /// keeps 'vm1' from matching 'shutdown-computevm-prodvm1'. Empty inputs or a failed listing
        /// give an empty list, but a CloudException on any single GET returns null and drops
        /// matches found so far.
        /// </summary>
        public IList<GenericResourceExtended> GetSchedulesForVM(string resourceGroupName, string vmName)
        {
            string context = "AzureResourceManagement.GetScheduleForVM";
            List<GenericResourceExtended> powerscheduleList = new List<GenericResourceExtended>();

            try
            {
                if (string.IsNullOrEmpty(resourceGroupName))
                {
                    AzureLogger.Debug(context, "Resource group name is empty.");
                    return powerscheduleList;
                }
                if (string.IsNullOrEmpty(vmName))
                {
                    AzureLogger.Debug(context, "VM name is empty.");
                    return powerscheduleList;
                }

                var schedules = GetSchedulesInResourceGroup(resourceGroupName);
                if(schedules==null)
                {
                    AzureLogger.DebugLvl(AzureLoggerLevel.LOG_LOW, context, "No schedules found under resource group [{0}].", resourceGroupName);
                    return powerscheduleList;
                }
                
                foreach(var sched in schedules)
                {
                    if (!string.IsNullOrEmpty(sched.Name) 
                        && (sched.Name).EndsWith("-computevm-" + vmName, StringComparison.Ordinal)
                        )
                    {
                        // API versions are looked up again for each matching schedule, and the
                        // first version the provider lists is used for the GET.
                        var ApiVersions = GetApiVersionsForResourceType(EResourceType.DevTestLabsSchedule);
                        if(ApiVersions.Count > 0)
                        {
                            ResourceGetResult getResult = null;
                            try
                            {
                                getResult = GetResoureClient().Resources.Get(resourceGroupName, new ResourceIdentity(sched.Name, GetResourceTypeNameForId(EResourceType.DevTestLabsSchedule),  ApiVersions[0]));
                            }
                            catch (Microsoft.Rest.Azure.CloudException ce)
                            {
                                AzureLogger.Error(context, "Error in getting details of the schedule resource - [{0}].", ce.Body.Message);
                                return null;
                            }

                            if (getResult != null)
                            {
                                powerscheduleList.Add(getResult.Resource);
                            }
                        }
                    }
                }
                return powerscheduleList;
            }
            catch (Exception ex)
            {
                AzureLogger.Error(context, "Exception - [{0}].", ex.ToString());
                return powerscheduleList;
            }
        }

        /// <summary>
        /// Lists the DevTest Labs schedule resources in one group, or returns null on any
        /// exception, logging the service's error message for a CloudException.
        /// </summary>
        private IList<GenericResourceExtended> GetSchedulesInResourceGroup(string resourceGroupName)
        {
            string context = "AzureResourceManagement.GetSchedules";

            try
            {
                ResourceListParameters rlp = new ResourceListParameters();
                rlp.ResourceGroupName = resourceGroupName;
                rlp.ResourceType = GetResourceTypeNameForId(EResourceType.DevTestLabsSchedule);


                var schedules =  GetResoureClient().Resources.List(rlp).Resources;
                return schedules;
            }
            catch (Microsoft.Rest.Azure.CloudException e)
            {
                AzureLogger.Error(context, "Exception - [{0}]", e.Body.Message);
                return null;
            }
            catch (Exception e)
            {
                AzureLogger.Error(context, "Exception - [{0}]", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds the API versions a provider offers for a mapped type by splitting its name, e.g.
        /// 'Microsoft.DevTestLab/schedules' into provider 'Microsoft.DevTestLab' and type
        /// 'schedules', then matching the type name ignoring case. Every failure returns an empty
        /// list, never null; an unmapped type gives an empty name whose split has one part, so
        /// indexing part 1 throws into the general catch.
        /// </summary>
        public IList<string> GetApiVersionsForResourceType(EResourceType resourceType)
        {
            string context = "AzureResourceManagement.GetApiVersionForSchedulesResourceType";

            try
            {
                string[] splitStr = GetResourceTypeNameForId(resourceType).Split(new char[] { '/' });
                string resourceProvider = splitStr[0];
                string resourceTypeString = splitStr[1];
                ProviderGetResult getResult = GetResoureClient().Providers.Get(resourceProvider);
                if (getResult != null && getResult.Provider != null && getResult.Provider.ResourceTypes !=null)
                {
                    ProviderResourceType schedResourceType = null;
                    foreach(var res in getResult.Provider.ResourceTypes)
                    {
                        if (string.Equals(res.Name, resourceTypeString, StringComparison.OrdinalIgnoreCase))
                        {
                            schedResourceType = res;
                            break;
                        }
                    }
                    if (schedResourceType != null)
                    {
                        return schedResourceType.ApiVersions;
                    }
                    else
                    {
                        AzureLogger.Error(context, "Failed to get details of resource type [{0}].", resourceTypeString);
                    }
                }
                else
                {
                    AzureLogger.Error(context, "Failed to get details about provider [{0}].", resourceProvider);
                }

                return new List<string>();
            }
            catch (Microsoft.Rest.Azure.CloudException e)
            {
                AzureLogger.Error(context, "Exception - [{0}].", e.Body.Message);
                return new List<string>();
            }
            catch (Exception e)
            {
                AzureLogger.Error(context, "Exception - [{0}].", e.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Creates one DevTest Labs schedule resource per supported entry for the VM and returns
        /// false if any entry was skipped or failed, while still trying the rest. A null or empty
        /// list counts as success. Only ComputeVmShutdownTask entries are supported; each becomes
        /// 'shutdown-computevm-&lt;vmName&gt;' with the whole schedule object serialized as its
        /// properties.
        /// </summary>
        public bool CreateSchedulesForVM(string resourceGroupName, string vmName, string location, List<SVirtualMachinePowerSchedule> schedules)
        {
            string context = "AzureResourceCompute.CreateSchedulesForVM";
            bool retStatus = true;

            if (schedules == null || schedules.Count == 0)
            {
                AzureLogger.debug("No schedules to create.");
                return true;
            }

            if (string.IsNullOrEmpty(resourceGroupName) || string.IsNullOrEmpty(vmName) || string.IsNullOrEmpty(location))
            {
                AzureLogger.Error(context, "One or more inputs are empty.");
                return false;
            }

            try
            {
                foreach (SVirtualMachinePowerSchedule schedule in schedules)
                {
                    GenericResource scheduleResource = new GenericResource();

                    // A schedule without daily recurrence is skipped and marks the overall result
                    // as failed.
                    if(schedule.dailyRecurrence == null)
                    {
                        AzureLogger.Error(context, "No daily recurrence settings found for schedule for vm [{0}]. Skipping...", vmName);
                        retStatus = false;
                        continue;
                    }

                    if (schedule.notificationSettings == null)
                    {
                        AzureLogger.Debug(context, "No notification settings specified for schedule for VM [{0}]. Creating a disabled setting...", vmName);
                        // The caller's schedule objects are changed in place before serialization:
                        // missing notification settings become a disabled setting and a null
                        // webhook URL becomes empty.
                        schedule.notificationSettings = new SVirtualMachinePowerScheduleNotificationSettings("Disabled", "0000", "");
                    }
                    else if(schedule.notificationSettings.webhookUrl==null)
                    {
                        schedule.notificationSettings.webhookUrl = "";
                    }

                    // The serialized schedule becomes the resource's properties JSON as-is, so its
                    // serialized member names must match what the schedule resource type expects.
                    scheduleResource.Properties = JsonConvert.SerializeObject(schedule);
                    scheduleResource.Location = location;
                    scheduleResource.Tags = new Dictionary<string, string>();

                    string powerScheduleName = "";

                    if (string.Equals(schedule.taskType, "ComputeVmShutdownTask", StringComparison.OrdinalIgnoreCase))
                        powerScheduleName = "shutdown";
                    else
                    {
                        AzureLogger.Debug(context, "Unsupported schedule task type.");
                        retStatus = false;
                        continue;
                    }

                    // Two shutdown entries for the same VM map to the same name, so the later one
                    // overwrites the earlier through CreateOrUpdate.
                    powerScheduleName = powerScheduleName + "-computevm-" + vmName;
                    var ApiVersions = GetApiVersionsForResourceType(EResourceType.DevTestLabsSchedule);
                    if (ApiVersions.Count == 0)
                    {
                        AzureLogger.Debug(context, "Failed to get API versions for the schedule resource type.");
                        retStatus = false;
                        continue;
                    }

                    // The mapped name is split so namespace and type go into the identity
                    // separately; the empty parent path makes the schedule a top-level resource in
                    // the group.
                    string[] splitAry = GetResourceTypeNameForId(EResourceType.DevTestLabsSchedule).Split(new char[] { '/' });
                    ResourceIdentity rId = new ResourceIdentity(powerScheduleName, splitAry[1], ApiVersions[0]);
                    rId.ResourceType = splitAry[1];
                    rId.ResourceProviderNamespace = splitAry[0];
                    rId.ParentResourcePath = "";

                    try
                    {
                        var createResult = GetResoureClient().Resources.CreateOrUpdate(resourceGroupName, rId, scheduleResource);

                        // Both 201 Created and 200 OK count as success, covering a new schedule
                        // and an update of an existing one.
                        if (createResult != null && (createResult.StatusCode == HttpStatusCode.Created || createResult.StatusCode == HttpStatusCode.OK))
                        {
                            AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW, "Created schedule [{0}].", powerScheduleName);
                            continue;
                        }
                        else
                        {
                            AzureLogger.error("Failed to create schedule [{0}].", powerScheduleName);
                            retStatus = false;
                        }
                    }
                    catch (Hyak.Common.CloudException ce)
                    {
                        AzureLogger.Error(context, "Exception during creation of schedule [{0}] - [{1}]", powerScheduleName, ce.Message);
                        retStatus = false;
                    }
                }

            }
            catch (Exception ex)
            {
                AzureLogger.Error(context, "Exception - [{0}].", ex.ToString());
                retStatus = false;
            }

            return retStatus;
        }

        /// <summary>
        /// Returns the message stored by the most recent failure that set one.
        /// </summary>
        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Returns the code stored by BackupKeyOrSecretRestAPI; it keeps its default until that
        /// method records one.
        /// </summary>
        public WrapperErrorCode GetLastErrorCode()
        {
            return m_lastErrorCode;
        }

        /// <summary>
        /// Restores a key or secret from a backup blob by POSTing a JSON body with a single 'value'
        /// field to baseUrl plus '/keys/restore' or '/secrets/restore', and returns the new
        /// object's identifier. A 409 Conflict hands the call to RecoverDeletedKeyOrSecretRestAPI
        /// with keyUrl, whose result is returned as is. Other error statuses follow the same retry
        /// rules as backup.
        /// </summary>
        public bool RestoreKeyOrSecretRestAPI(string baseUrl, string keyUrl, string backupKey, bool isSecret, out string identifier)
        {
            identifier = "";
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            string context = "AzureResourceManagement.RestoreKeyOrSecretRestAPI";
            string responseString = "";
            string secretOrKey = (isSecret)?"secrets":"keys";
            JObject responseObject = null;

            AzureLogger.Debug(context, "Restoring [{0}] to URL [{1}]", secretOrKey, baseUrl);

            int numOfRetries = 3;
            CVVSWrapperLibManaged.TalleVik wrapper = new CVVSWrapperLibManaged.TalleVik();
            wrapper.getRegistryValue(KEYVAULT_API_RETRY_COUNT, ref numOfRetries, int.MinValue, int.MaxValue);
            AzureLogger.debugLow("Retry Count for Keyvault [{0}]", numOfRetries);

            do
            {
                numOfRetries--;

                try
                {
                    // baseUrl is a parameter, so the trim persists into later attempts; repeating
                    // it changes nothing.
                    baseUrl = baseUrl.TrimEnd(new char[] { '/' });
                    string uri = baseUrl + "/"  + secretOrKey  + "/restore?api-version=" + KEYVAULT_REST_API_VERSION;

                    AzureLogger.Debug(context, "Restoring key to API URL [{0}]", uri);

                    httpRequest = WebRequest.Create(uri) as HttpWebRequest;
                    httpRequest.Method = "POST";
                    httpRequest.ContentType = "application/json";

                    RefreshTokenIfExpired();
                    string token = m_connection.GetKeyVaultAccessToken();
                    AzureLogger.DebugLow(context, "Obtained access token for KeyVault request.");
                    httpRequest.Headers["Authorization"] = string.Format("Bearer {0}", token);

                    // The body is written before GetResponse on every attempt, because each retry
                    // builds a fresh HttpWebRequest.
                    using (var writer = new StreamWriter(httpRequest.GetRequestStream()))
                    {
                        JObject json = new JObject
                        {
                            { "value", backupKey }
                        };
                        writer.Write(json.ToString(Newtonsoft.Json.Formatting.None));
                    }

                    try
                    {
                        httpResponse = httpRequest.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException webEx)
                    {
                        AzureLogger.Error(context, "Exception - [{0}]", webEx.ToString());
                        var httpWebResponse = webEx.Response as HttpWebResponse;
                        if (httpWebResponse == null)
                        {
                            AzureLogger.Error(context, "Received null response.");
                            return false;
                        }

                        // 409 is checked before the body is read, so a conflict body is never
                        // logged.
                        if (httpWebResponse.StatusCode == HttpStatusCode.Conflict)
                        {
                            AzureLogger.error("There was a conflict while restoring the [{0}]. Trying to recover it since it was soft deleted...", secretOrKey);
                            // The error response is closed before the recovery call opens its own
                            // requests.
                            httpWebResponse.Close();
                            // Recovery returns directly, so remaining restore attempts are not
                            // used after a conflict.
                            return RecoverDeletedKeyOrSecretRestAPI(keyUrl, out identifier);
                        }

                        if (httpWebResponse.GetResponseStream() != null)
                        {
                            using (var reader = new StreamReader(httpWebResponse.GetResponseStream())) { responseString = reader.ReadToEnd(); }
                        }
                        if (responseString != null && responseString.Length > 0)
                        {
                            AzureLogger.Error(context, "Exception during keyvault restore. Server response: [{0}].", responseString);
                        }

                        m_lastErrorString = string.Format("Received HTTP status code [{0}] from server during keyvault restore.", (int)httpWebResponse.StatusCode);
                        AzureLogger.Error(context, "Got HTTP status code [{0}] from server.", (int)httpWebResponse.StatusCode);
                        LogHeaders(httpWebResponse.Headers);                        
                        if ((int)httpWebResponse.StatusCode >= 400) //client errors
                        {
                            AzureLogger.Error(context, "Sleeping for 8 seconds...");
                            Thread.Sleep(8 * 1000);
                            continue;
                        }
                        else
                        {
                            AzureLogger.Error(context, "Exiting...");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.Error(context, "Exception - [{0}].", ex.ToString());
                        return false;
                    }

                    AzureLogger.DebugLow(context, "Finished executing request.");
                    if (httpResponse != null)
                    {

                        using (var reader = new StreamReader(httpResponse.GetResponseStream())) { responseString = reader.ReadToEnd(); }
                        if (responseString == null || responseString.Length == 0)
                        {
                            AzureLogger.Error(context, "Received empty response.");
                            return false;
                        }
                        else
                        {
                            responseObject = JObject.Parse(responseString);
                            // Keys report their identifier as key.kid and secrets as a top-level
                            // id; kid is checked first.
                            if (responseObject.Property("key") != null && (responseObject["key"] as JObject).Property("kid") != null)
                            {
                                identifier = (string)responseObject["key"]["kid"];
                            }
                            else if (responseObject.Property("id") != null)
                            {
                                identifier = (string)responseObject["id"];
                            }
                            else
                            {
                                AzureLogger.Error(context, "Could not parse response [{0}].", responseString);
                                return false;
                            }
                            return true;
                        }
                    }
                    else
                    {
                        AzureLogger.Error(context, "Received null response.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    AzureLogger.Error(context, "Exception - [{0}]", e.ToString());
                    return false;
                }
            } while (numOfRetries > 0);

            //if control comes here, we definitely did not succeed.
            AzureLogger.Error(context, "Did not succeed after retries. Exiting...");
            return false;
        }

        /// <summary>
        /// Recovers a soft-deleted key or secret named by keyUrl and returns its identifier. The
        /// object type part picks the collection: any type containing 'key', such as 'keys', uses
        /// deletedkeys, and everything else, including an empty type from an unparsable URL, uses
        /// deletedsecrets. Errors meaning the object is not deleted or already exists count as
        /// success with identifier set to keyUrl unchanged.
        /// </summary>
        public bool RecoverDeletedKeyOrSecretRestAPI(string keyUrl, out string identifier)
        {
            identifier = "";
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            string context = "AzureResourceManagement.RecoverDeletedKeyOrSecretRestAPI";
            string responseString = "";
            
            JObject responseObject = null;

            int numOfRetries = 3;
            TalleVik wrapper = new TalleVik();
            wrapper.getRegistryValue(KEYVAULT_API_RETRY_COUNT, ref numOfRetries, int.MinValue, int.MaxValue);
            AzureLogger.debugLow("Retry Count for Keyvault [{0}]", numOfRetries);

            string keyVaultBaseUrl = "";
            string secretOrKey = "";
            string keyName = "";
            string keyVersion = "";
            ParseKeyURL(keyUrl, ref keyVaultBaseUrl, ref secretOrKey, ref keyName, ref keyVersion);

            if (secretOrKey.Contains("key"))
            {
                secretOrKey = "deletedkeys";
            }
            else
            {
                secretOrKey = "deletedsecrets";
            }

            AzureLogger.Debug(context, "Recovering soft-deleted key with URL [{0}]", keyUrl);

            do
            {
                numOfRetries--;

                try /* main try/catch block */
                {
                    keyVaultBaseUrl = keyVaultBaseUrl.TrimEnd(new char[] { '/' });

                    /* Form URL: BASEURL/keys(secrets)/{keyname}/recover?api-version=7.0 */
                    httpRequest = WebRequest.Create(string.Format("{0}/{1}/{2}/recover?api-version={3}",
                                                                    keyVaultBaseUrl,
                                                                    secretOrKey,
                                                                    keyName,
                                                                    KEYVAULT_REST_API_VERSION)
                        ) as HttpWebRequest;
                    
                    httpRequest.Method = "POST";
                    httpRequest.ContentType = "application/json";

                    RefreshTokenIfExpired();
                    var token = m_connection.GetKeyVaultAccessToken();
                    AzureLogger.DebugLow(context, "Obtained access token for KeyVault request.");
                    httpRequest.Headers["Authorization"] = string.Format("Bearer {0}", token );
                    // Recover sends no body, so ContentLength is zero.
                    httpRequest.ContentLength = 0;

                    try
                    {
                        httpResponse = httpRequest.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException webEx)
                    {
                        AzureLogger.Error(context, "Exception - [{0}]", webEx.ToString());
                        var httpWebResponse = webEx.Response as HttpWebResponse;
                        if (httpWebResponse == null)
                        {
                            AzureLogger.Error(context, "Received null response.");
                            return false;
                        }

                        if (httpWebResponse.GetResponseStream() != null)
                        {
                            using (var reader = new StreamReader(httpWebResponse.GetResponseStream())) { responseString = reader.ReadToEnd(); }
                        }

                        if (responseString != null && responseString.Length > 0)
                        {
                            AzureLogger.Error(context, "Exception while recoverying key or secret. Server response: [{0}].", responseString);
                            // Any of these codes, or a message containing 'already exists', is
                            // treated as an object that is already live; every other error falls
                            // through to the status handling below.
                            JObject errorResponse = JsonConvert.DeserializeObject<JObject>(responseString);
                            if (errorResponse != null)
                            {
                                //      {"error":{"code":"MethodNotAllowed","message":"Operation not allowed on this provider."}}
                                //or
                                //      {"error":{"code":"BadParameter","message":"The request URI contains an invalid name: <ENC VAL>-k1\/2ecebce0cfbc49d198e06325aa95010b.","inner
                                //error":{"code":"RequestNotAllowedOnNonDeletedObject"}}}
                                //or
                                //      {"error":{"code":"Conflict","message":"A key with (name/id) <name> already exists..."}}
                                if ((string)errorResponse.SelectToken("error.code") == "MethodNotAllowed" ||
                                    (string)errorResponse.SelectToken("error.innererror.code") == "RequestNotAllowedOnNonDeletedObject" ||
                                    (((string)errorResponse.SelectToken("error.message")) ?.Contains("already exists") ?? false))
                                {
                                    AzureLogger.Debug(context, $"Recover operation not required as {secretOrKey} already exists in the vault with URL [{keyUrl}]");
                                    identifier = keyUrl;
                                    return true;
                                }
                            }
                        }

                        m_lastErrorString = string.Format("Received HTTP status code [{0}] from server during key recovery.", (int)httpWebResponse.StatusCode);
                        AzureLogger.Error(context, "Got HTTP status code [{0}] from server.", (int)httpWebResponse.StatusCode);
                        LogHeaders(httpWebResponse.Headers);
                        if ((int)httpWebResponse.StatusCode >= 400) //client errors
                        {
                            AzureLogger.Error(context, "Sleeping for 8 seconds...");
                            Thread.Sleep(8 * 1000);
                            continue;
                        }
                        else
                        {
                            AzureLogger.Error(context, "Exiting...");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.Error(context, "Exception - [{0}].", ex.ToString());
                        return false;
                    }

                    AzureLogger.DebugLow(context, "Finished executing request.");
                    if (httpResponse != null)
                    {
                        using (var reader = new StreamReader(httpResponse.GetResponseStream())) { responseString = reader.ReadToEnd(); }
                        if (responseString == null || responseString.Length == 0)
                        {
                            AzureLogger.Error(context, "Received empty response.");
                            return false;
                        }
                        else
                        {
                            responseObject = JObject.Parse(responseString);
                            // Same identifier extraction as in RestoreKeyOrSecretRestAPI: key.kid
                            // first, then id.
                            if (responseObject.Property("key") != null && (responseObject["key"] as JObject).Property("kid") != null)
                            {
                                identifier = (string)responseObject["key"]["kid"];
                            }
                            else if(responseObject.Property("id") != null)
                            {
                                identifier = (string)responseObject["id"];
                            }
                            else
                            {
                                AzureLogger.Error(context, "Could not parse response [{0}].", responseString);
                                return false;
                            }
                            return true;
                        }
                    }
                    else
                    {
                        AzureLogger.Error(context, "Received null response.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    AzureLogger.Error(context, "Exception - [{0}]", e.ToString());
                    return false;
                }
            } while (numOfRetries > 0);

            //if control comes here, we definitely did not succeed.
            AzureLogger.Error(context, "Did not succeed after retries. Exiting...");
            return false;
        }

        /// <summary>
        /// Finds the resource group of a managed snapshot by exact, case-sensitive name across the
        /// subscription, retrying until found or maxAttempts is reached. The delay runs after every
        /// attempt, including the successful one, so with the defaults a hit costs ten seconds and
        /// a miss five attempts and fifty seconds.
        /// </summary>
        public bool GetResourceGroupFromSnapshotName(string snapshotName, out string resourceGroup, int maxAttempts = 5, int retryDelayInSeconds=10)
        {
            resourceGroup = null;
            int attempt = 0;

            do
            {
                try
                {
                    var resources = GetResourcesList("", EResourceType.ManagedSnapshots);
                    if (resources != null)
                    {
                        AzureLogger.DebugLow("GetResourceGroupFromSnapshotName", "Found {0} total snapshots in sub", resources.Count);
                        var snapshots = resources.Where(r => string.Compare(r.Name, snapshotName)==0);
                        AzureLogger.debugLow("Found {0} snapshots that match name {1}", snapshots.Count(), snapshotName);
                        // First throws InvalidOperationException when no name matches, which the
                        // catch logs before the next attempt; with several matches the first
                        // listed snapshot wins.
                        if(snapshots != null && snapshots.First() != null) // only 1 should be present
                        {
                            SResourceInfoLib    snapRes = parseResourceID(snapshots.First().Id);
                            if (!string.IsNullOrEmpty(snapRes.resourceGroup))
                            {
                                resourceGroup = snapRes.resourceGroup;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    AzureLogger.debug("GetResourceGroupFromSnapshotName - Exception [{0}]", e.Message);
                }
                System.Threading.Thread.Sleep(retryDelayInSeconds*1000);
                attempt++;
            } while (attempt < maxAttempts && resourceGroup == null);

            // True only when a non-empty group was found; resourceGroup stays null otherwise.
            return !string.IsNullOrEmpty(resourceGroup);
        }
    }
}
