/*
 * Each request first turns an account name into its resource group through the resource-management
 * object, then reads account properties through the storage management client. Resource groups
 * found along the way are kept in a concurrent name-to-group map, so GetCloudStorageAccount can
 * skip the lookup later. Key retrieval is a hand-built POST to the listKeys endpoint, used by both
 * the table-credentials path and the connection-string path. A registry flag read once in the
 * constructor chooses whether account lists come from the resource graph client or from resource
 * management. Failure paths record a message in m_lastErrorString.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Newtonsoft.Json.Linq;

using Microsoft.WindowsAzure.Storage;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;

using CVVSWrapperLibManaged;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Methods that build results return empty objects, null or false on failure rather than
    /// throwing, because every public method catches its own exceptions.
    /// </summary>
    class AzureResourceStorage : AzureResourceBase
    {
        /// <summary>
        /// Resolves an account name to its resource group and serves account lists when the graph
        /// client is turned off.
        /// </summary>
        AzureResourceManagement m_resourceManagement = null;
        /// <summary>
        /// Holds the message from the most recent failure; successful calls in this class never
        /// reset it.
        /// </summary>
        string m_lastErrorString = "";
        /// <summary>
        /// Maps account name to resource group; TryAdd keeps the first group stored for a name, so
        /// a later different group for the same name is not recorded.
        /// </summary>
        ConcurrentDictionary<string, string> m_storageToResourcegroupMap = null;

        // REST API constants
        private const string REST_API_STORAGE_URL_VM_INFO = "{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Storage/storageAccounts/{3}/listKeys?api-version={4}";
        /// <summary>
        /// Fills the last placeholder of the listKeys URL as its api-version query value.
        /// </summary>
        private const string REST_API_VERSION = "2015-06-15";
        /// <summary>
        /// Sent as the User-Agent header of the listKeys request.
        /// </summary>
        private const string REST_API_STORAGE_USER_CLIENT = "Microsoft.Azure.Management.Storage.StorageManagementClient/3.0.0.0";

        /// <summary>
        /// Registry value name read in the constructor to switch the resource graph client on or
        /// off.
        /// </summary>
        private const string AZURE_USE_RESOURCE_GRAPH_CLIENT = "bUseAzureResourceGraphClient";
        /// <summary>
        /// Starts true, so the graph client is used unless the registry read in the constructor
        /// sets it to false; readonly still allows the constructor to pass it by ref.
        /// </summary>
        readonly bool m_UseResourceGraphClient = true;

        public AzureResourceStorage(AzureResourceConnection connection, AzureResourceManagement resourceManagement, CancellationTokenSource cancellationTokenSource)
            : base(connection)
        {
            m_resourceManagement = resourceManagement;
            m_connection = connection;
            CancellationTokenSource = cancellationTokenSource;
            
            // The cache is per instance and starts empty, so the first lookup of each account
            // always goes through resource management.
            m_storageToResourcegroupMap = new ConcurrentDictionary<string, string>();

            // Reg key (bUseAzureResourceGraphClient) to enable/disable ARG client for discovery 
            new TalleVik().getRegistryValue(AZURE_USE_RESOURCE_GRAPH_CLIENT, ref m_UseResourceGraphClient);
            // The flag is only logged here; GetStorageAccountInfoList reads it on every call.
            if (!m_UseResourceGraphClient)
            {
                AzureLogger.debug("AzureResourceStorage: Disabling Resource Graph Client based on registry settings...");
            }
        }

        /// <summary>
        /// A null or empty location means all regions on the graph path (ListAll); on the
        /// resource-management path the location is passed through unchanged.
        /// </summary>
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(string location, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            if (m_UseResourceGraphClient)
            {
                if (string.IsNullOrEmpty(location))
                {
                    return GetResourceGraphClient().StorageAccounts.ListAll();
                }
                else
                {
                    return GetResourceGraphClient().StorageAccounts.ListByLocation(location);
                }
            }
            else
            {
                return m_resourceManagement.GetStorageAccountsList(location, true);
            }
        }

        /// <summary>
        /// Returns a filled record on success, and on every failure an empty SStorageAccountInfoLib
        /// instead of null, so callers detect failure by its empty fields and by m_lastErrorString.
        /// </summary>
        public SStorageAccountInfoLib GetStorageAccountInfo(string storageAccountName, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            try
            {
                SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();
                storageAccountInfo = m_resourceManagement.GetStorageAccountForName(storageAccountName, true);

                // Properties can only be fetched with a resource group, so a null record or empty
                // group stops here.
                if (storageAccountInfo != null && !string.IsNullOrEmpty(storageAccountInfo.strResourceGroup))
                {
                    var storageAccount = GetStorageClient().StorageAccounts.GetProperties(storageAccountInfo.strResourceGroup, storageAccountName);

                    // Accounts of kind BlobStorage are rejected; control then falls through to the
                    // empty record returned at the end.
                    if (storageAccount.Kind == "BlobStorage")
                    {
                        m_lastErrorString = string.Format("invalid storage account kind [{0}] for storage account [{1}]", storageAccount.Kind, storageAccountName);
                        AzureLogger.error("{0}", m_lastErrorString);
                    }
                    else
                    {
                        // Filling also caches the resource group, which lets a later
                        // GetCloudStorageAccount for this name skip the resource-management
                        // lookup.
                        FillStorageAccountInfo(ref storageAccountInfo, storageAccount);
                        return storageAccountInfo;
                    }
                }
                else
                {
                    m_lastErrorString = "Failed to get resource group of Storage Account";
                    AzureLogger.error("Failed to get resourcegroup of storage account [{0}]", storageAccountName);
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = "Failed to get Storage Accounts info";
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return new SStorageAccountInfoLib();
        }

        // Get Table storage URL and primary key.
        public Boolean GetTableStorageAuthenticationInfo(string storageAccountName, ref string tableStorageUrl, ref string accessKey)
        {
            SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();

            try
            {
                // Same name-to-group resolution as GetStorageAccountInfo; any exception from it or
                // from GetProperties ends in the catch and returns false.
                storageAccountInfo = m_resourceManagement.GetStorageAccountForName(storageAccountName, true);

                if (storageAccountInfo != null && !string.IsNullOrEmpty(storageAccountInfo.strResourceGroup))
                {
                    var storageAccount = GetStorageClient().StorageAccounts.GetProperties(storageAccountInfo.strResourceGroup, storageAccountName);

                    // A null account or BlobStorage kind returns false without setting
                    // m_lastErrorString; otherwise the primary table endpoint is preferred and the
                    // secondary is the fallback.
                    if (storageAccount == null ||
                        storageAccount.Kind == "BlobStorage")
                    {
                        return false;
                    }
                    else if (storageAccount.PrimaryEndpoints != null &&
                             storageAccount.PrimaryEndpoints.Table != null)
                    {
                        tableStorageUrl = storageAccount.PrimaryEndpoints.Table.ToString();
                    }
                    else if (storageAccount.SecondaryEndpoints != null &&
                             storageAccount.SecondaryEndpoints.Table != null)
                    {
                        tableStorageUrl = storageAccount.SecondaryEndpoints.Table.ToString();
                    }
                    else
                    {
                        m_lastErrorString = "Failed to get Table storage URL for Storage Account.";
                        AzureLogger.Error("Failed to get table storage URL for storage account [{0}]", storageAccountName);
                        return false;
                    }

                    // accessKey receives the key1 value through GetStorageAccountKey.
                    if (!GetStorageAccountKey(storageAccountInfo.strResourceGroup, storageAccountName, out accessKey))
                    {
                        return false;
                    }
                }
                else
                {
                    m_lastErrorString = "Failed to get resource group of Storage Account";
                    AzureLogger.error("Failed to get resourcegroup of storage account [{0}]", storageAccountName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = "Failed to get Table storage authentication info";
                AzureLogger.error("Exception- {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies name, location and SKU name into the record; strBlobUrl takes the primary blob
        /// endpoint, else the secondary, and is left unchanged when neither exists.
        /// </summary>
        private void FillStorageAccountInfo(ref SStorageAccountInfoLib storageAccountInfo, StorageAccount storageAccount)
        {
            storageAccountInfo.strName = storageAccount.Name;
            storageAccountInfo.strLocation = storageAccount.Location;
            storageAccountInfo.strAccountType = storageAccount.Sku.Name.ToString();
            if(storageAccount.PrimaryEndpoints != null &&
               storageAccount.PrimaryEndpoints.Blob != null)
            {
                storageAccountInfo.strBlobUrl = storageAccount.PrimaryEndpoints.Blob.ToString();
            }
            else if (storageAccount.SecondaryEndpoints != null &&
                     storageAccount.SecondaryEndpoints.Blob != null)
            {
                storageAccountInfo.strBlobUrl = storageAccount.SecondaryEndpoints.Blob.ToString();
            }
            // Caches only when the record already carries a resource group, which
            // GetStorageAccountForName supplied earlier.
            if (!string.IsNullOrEmpty(storageAccountInfo.strResourceGroup))
            {
                m_storageToResourcegroupMap.TryAdd(storageAccount.Name, storageAccountInfo.strResourceGroup);
            }
        }

        /// <summary>
        /// Returns null on any failure, including a missing resource group, a failed key request or
        /// a connection string that CloudStorageAccount.Parse rejects.
        /// </summary>
        public CloudStorageAccount GetCloudStorageAccount(string storageAccountName)
        {
            try
            {
                string resourceGroup = null;
                // Cache hit skips the resource-management call; on a miss the group found there is
                // stored for the next call.
                if (!m_storageToResourcegroupMap.TryGetValue(storageAccountName, out resourceGroup))
                {
                    var storageAccountInfoLib = m_resourceManagement.GetStorageAccountForName(storageAccountName, true);

                    if (!string.IsNullOrEmpty(storageAccountInfoLib.strResourceGroup))
                    {
                        resourceGroup = storageAccountInfoLib.strResourceGroup;
                        m_storageToResourcegroupMap.TryAdd(storageAccountName, resourceGroup);
                    }
                }
                if(string.IsNullOrEmpty(resourceGroup))
                {
                    AzureLogger.error("Resource group name for storage account {0} is not available", storageAccountName);
                    return null;
                }
                string accountKey = "";
                // A false result covers network failure, 401 or 403, repeated throttling,
                // cancellation and parsing errors.
                if(!GetStorageAccountKey(resourceGroup, storageAccountName, out accountKey))
                {
                    AzureLogger.error("Failed to get storage account keys");
                    return null;
                }
                // The suffix depends on the connection's region, so the same account name gives
                // different endpoints in different clouds.
                string endpointSuffix = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.StorageSuffix, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
                // The account of the connection string
                // DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=key;EndpointSuffix=suffix,
                // built without parsing one, which would refuse a suffix with a port.
                return new CloudStorageAccount(new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials(storageAccountName, accountKey), endpointSuffix, true);
            }
            catch(Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns true once a success (2xx) response arrives and its body parses,
        /// even when key1 is missing and storagekey stays empty.
        /// </summary>
        private bool GetStorageAccountKey(string resourceGroup, string storageAccount, out string storagekey)
        {
            storagekey = "";
            try
            {
                // The format string puts "subscriptions/" directly after this endpoint, so for
                // endpoint E, subscription S, group G and account A the URL is E followed by
                // subscriptions/S/resourceGroups/G/providers/Microsoft.Storage/storageAccounts/A/listKeys
                // and the api-version query.
                string azureManagementEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
                int retry = 0;
                HttpWebResponse response = null;
                bool success = false;
                // Only throttled responses increment retry, so at most 12 throttled attempts are
                // made; if TimeToQuit is already true, no request is sent and the method returns
                // false.
                while (retry < 12 && !TimeToQuit)
                {
                    HttpWebRequest restRequest = (HttpWebRequest)WebRequest.Create(
                        string.Format(
                            REST_API_STORAGE_URL_VM_INFO,
                            azureManagementEndpoint,
                            m_connection.GetSubscriptionId(),
                            resourceGroup,
                            storageAccount,
                            REST_API_VERSION));

                    restRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());
                    restRequest.KeepAlive = true;
                    restRequest.Method = "POST";
                    // The POST carries no body, so the content length is set to zero explicitly.
                    restRequest.ContentLength = 0;
                    restRequest.ContentType = "application/json";
                    restRequest.UserAgent = REST_API_STORAGE_USER_CLIENT;

                    try
                    {
                        response = (HttpWebResponse)restRequest.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        // Error statuses arrive as a WebException that carries the response.
                        response = ex.Response as HttpWebResponse;
                        if (response == null)
                        {
                            AzureLogger.error("Exception- {0}", ex.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.error("Exception- {0}", ex.ToString());
                    }

                    // response is null in case of network failure
                    if (response == null)
                    {
                        return false;
                    }

                    // 403 and 401 status code signifies insufficient permissions
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        m_lastErrorString = string.Format("Insufficient permissions to access keys of storage account [{0}]", storageAccount);
                        AzureLogger.error("Insufficient permissions to access keys of storage account [{0}]", storageAccount);
                        response.Close();
                        return false;
                    }

                    // Hit the throttle limit. Retry after 10 seconds
                    // https://docs.microsoft.com/en-us/azure/azure-portal/supportability/azure-portal-error-throttling?toc=/azure/azure-resource-manager/resource-manager-troubleshoot-tags-toc
                    else if (response.StatusCode == (HttpStatusCode)429)
                    {
                        response.Close();
                        AzureLogger.debug("Request is throttled in Azure. Request will be retried after 10 seconds");
                        // Twelve throttled attempts with a 10-second sleep after each can block
                        // the calling thread for about 120 seconds plus request time.
                        Thread.Sleep(10000);
                        retry++;
                    }
                    else if ((int)response.StatusCode >= 300)
                    {
                        m_lastErrorString = string.Format("Failed to get keys of storage account [{0}], status {1}", storageAccount, (int)response.StatusCode);
                        AzureLogger.error(m_lastErrorString);
                        response.Close();
                        return false;
                    }
                    else
                    {
                        // Only a success status reaches here, and its body is parsed below.
                        success = true;
                        break;
                    }
                }

                // Reached when all 12 attempts were throttled or TimeToQuit stopped the loop.
                if (!success)
                {
                    AzureLogger.error("Request is throttled in Azure. Failed to get storage accounts keys");
                    return false;
                }

                Encoding encoding = null;
                try
                {
                    // CharacterSet can be empty or name an unknown encoding, which makes
                    // GetEncoding throw; UTF-8 is then used instead.
                    encoding = Encoding.GetEncoding(response.CharacterSet);
                }
                catch (Exception)
                {
                    encoding = Encoding.GetEncoding("utf-8");
                }

                using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    // The key is read from a top-level key1 property; a body that is not valid
                    // JSON throws into the outer catch, which returns false.
                    JObject o = JObject.Parse(reader.ReadToEnd());
                    if(o != null && o["key1"] != null)
                    {
                        storagekey = (string)o["key1"];
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch also covers URL creation, token retrieval and header setup, so
                // any of these failing sets this message.
                m_lastErrorString = string.Format("Failed to get storage account keys, {0}", ex.Message);
                AzureLogger.error("Exception- {0}", ex.ToString());
                return false;
            }

            return true;
        }
    }
}
