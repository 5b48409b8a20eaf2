/*
 * Looks up Azure Resource Manager storage accounts and turns them into the wrapper's info records,
 * table-storage credentials or a CloudStorageAccount. The resource-management object finds an
 * account by name and supplies its resource group. The storage management client then reads the
 * account's properties. The account key is fetched by a direct REST POST to the listKeys endpoint,
 * using a bearer token from the connection. Account-name-to-resource-group pairs are cached in a
 * concurrent dictionary, so later key lookups can skip the name search, and many failures are both
 * logged and recorded in m_lastErrorString.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Collections.Concurrent;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Azure.Management.Storage;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Shares the connection with AzureResourceBase and uses it for the endpoint region,
    /// subscription id and token in every key request.
    /// </summary>
    class AzureResourceStorage : AzureResourceBase
    {
        /// <summary>
        /// Message of the most recent failure; each failing path overwrites it and successful calls
        /// leave it unchanged.
        /// </summary>
        String m_lastErrorString = "";
        private AzureResourceManagement m_resourceManagement;
        private AzureResourceConnection m_connection;
        /// <summary>
        /// Storage account name to resource group; TryAdd keeps the first group recorded for a
        /// name, so a later value for the same name is ignored.
        /// </summary>
        ConcurrentDictionary<string, string> m_storageToResourcegroupMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Filled as {0} management endpoint, {1} subscription id, {2} resource group, {3} account
        /// name, {4} API version; {0} is placed directly before "subscriptions", so the endpoint
        /// must end with a slash.
        /// </summary>
        const string REST_API_STORAGE_URL_VM_INFO = "{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Storage/storageAccounts/{3}/listKeys?api-version={4}";
        const string REST_API_VERSION = "2015-06-15";
        /// <summary>
        /// Sent as the User-Agent header of every listKeys request.
        /// </summary>
        const string REST_API_STORAGE_USER_CLIENT = "Microsoft.Azure.Management.Storage.StorageManagementClient/3.0.0.0";

        public AzureResourceStorage(AzureResourceConnection connection,
            AzureResourceManagement resourceManagement) :
            base(connection)
        {
            m_resourceManagement = resourceManagement;
            m_connection = connection;
        }

        /// <summary>
        /// Delegates the whole listing to the resource-management object, passing the location and
        /// true.
        /// </summary>
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(string location,
            ulong nBasicPropFlags,
            int nExPropFlags)
        {
            return m_resourceManagement.GetStorageAccountsList(location, true);
        }

        public SStorageAccountInfoLib GetStorageAccountInfo(string storageAccountName,
            ulong nBasicPropFlags, int nExPropFlags)
        {
            SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();

            try
            {
                // The new record is replaced by the lookup result, so a null from the lookup falls
                // to the else branch and null is returned.
                storageAccountInfo = m_resourceManagement.GetStorageAccountForName(storageAccountName, true);

                if (storageAccountInfo != null &&
                    !string.IsNullOrEmpty(storageAccountInfo.strResourceGroup))
                {
                    // The resource group is needed because the management client addresses an
                    // account by group and name, not by name alone.
                    StorageAccount account = GetStorageClient().StorageAccounts.GetProperties(
                        storageAccountInfo.strResourceGroup,
                        storageAccountName
                        );

                    // Blob-only accounts yield null instead of a partial record, so callers cannot
                    // tell an unsupported account from a failed lookup by the return value alone.
                    if (account.Kind == Kind.BlobStorage)
                    {
                        return null; // blob storage accounts are not supported
                    }

                    // Copies name, location, SKU and blob URL into the record and caches its
                    // resource group for GetCloudStorageAccount.
                    FillStorageAccountInfo(ref storageAccountInfo, account);
                }
                else
                {
                    m_lastErrorString = "Failed to get resource group of Storage Account";
                    AzureLogger.error("Failed to get resourcegroup of storage account [{0}]", storageAccountName);
                }
            }
            catch (Exception e)
            {
                // After an exception a record is still returned: the empty one created above if
                // the lookup threw, otherwise the lookup result as far as it was filled.
                m_lastErrorString = "Failed to get Storage Accounts info";
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return storageAccountInfo;
        }

        /// <summary>
        /// Returns true only when both the table URL and an account key were obtained; on false the
        /// ref outputs may already hold partial values.
        /// </summary>
        public bool GetTableStorageAuthenticationInfo(string storageAccountName, ref string tableStorageUrl, 
            ref string accessKey)
        {
            SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();

            try
            {
                storageAccountInfo = m_resourceManagement.GetStorageAccountForName(storageAccountName, true);

                if (storageAccountInfo != null &&
                    !string.IsNullOrEmpty(storageAccountInfo.strResourceGroup))
                {
                    StorageAccount account = GetStorageClient().StorageAccounts.GetProperties(
                        storageAccountInfo.strResourceGroup,
                        storageAccountName
                        );
                    if(account == null || 
                        account.Kind == Kind.BlobStorage)
                    {
                        return false; // blob storage accounts are not supported
                    }

                    
                    // The primary table endpoint is preferred; the secondary one is used only when
                    // the primary is absent.
                    if (account.PrimaryEndpoints != null && 
                        account.PrimaryEndpoints.Table != null)
                    {
                        tableStorageUrl = account.PrimaryEndpoints.Table.ToString();
                    }
                    else if (account.SecondaryEndpoints != null && 
                        account.SecondaryEndpoints.Table != null)
                    {
                        tableStorageUrl = account.SecondaryEndpoints.Table.ToString();
                    }
                    else
                    {
                        m_lastErrorString = "Failed to get Table storage URL for Storage Account.";
                        AzureLogger.Error("Failed to get table storage URL for storage account [{0}]", storageAccountName);
                        return false;
                    }

                    // Uses the REST listKeys call, which can block for a long time while Azure
                    // throttles it; the out argument resets accessKey to an empty string before
                    // the request is made.
                    if (!GetStorageAccountKey(storageAccountInfo.strResourceGroup,
                        storageAccountName, out accessKey))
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
            catch (Exception e)
            {
                m_lastErrorString = "Failed to get Table storage authentication info";
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects strResourceGroup to be set already by the name lookup and only reads it;
        /// strBlobUrl is left unchanged when neither endpoint set has a blob URL.
        /// </summary>
        private void FillStorageAccountInfo(ref SStorageAccountInfoLib storageAccountInfo, StorageAccount storageAccount)
        {
            storageAccountInfo.strName = storageAccount.Name;
            storageAccountInfo.strLocation = storageAccount.Location;
            storageAccountInfo.strAccountType = storageAccount.Sku.Name.ToString();

            if (storageAccount.PrimaryEndpoints != null && 
                storageAccount.PrimaryEndpoints.Blob != null)
            {
                storageAccountInfo.strBlobUrl = storageAccount.PrimaryEndpoints.Blob.ToString();
            }
            else if (storageAccount.SecondaryEndpoints != null && 
                storageAccount.SecondaryEndpoints.Blob != null)
            {
                storageAccountInfo.strBlobUrl = storageAccount.SecondaryEndpoints.Blob.ToString();
            }

            // Caching here lets GetCloudStorageAccount skip the name lookup for accounts already
            // read through GetStorageAccountInfo.
            if (!string.IsNullOrEmpty(storageAccountInfo.strResourceGroup))
            {
                m_storageToResourcegroupMap.TryAdd(storageAccount.Name, storageAccountInfo.strResourceGroup);
            }
        }

        /// <summary>
        /// Builds a client-side account from its name, its key and the region's storage endpoint
        /// suffix, and returns null on any failure.
        /// </summary>
        public CloudStorageAccount GetCloudStorageAccount(string storageAccountName)
        {
            try
            {
                string resourceGroupName = "";
                // The cache is tried first. On a miss, the group comes from the name lookup and is
                // cached only if it is non-empty.
                if (!m_storageToResourcegroupMap.TryGetValue(storageAccountName, out resourceGroupName))
                {
                    SStorageAccountInfoLib storageAccountInfo = m_resourceManagement.GetStorageAccountForName(storageAccountName, true);
                    if (!string.IsNullOrEmpty(storageAccountInfo.strResourceGroup))
                    {
                        resourceGroupName = storageAccountInfo.strResourceGroup;
                        m_storageToResourcegroupMap.TryAdd(storageAccountName, resourceGroupName);
                    }
                }

                // Reached with no group when both the cache and the lookup came up empty.
                if (string.IsNullOrEmpty(resourceGroupName))
                {
                    AzureLogger.error("Resource group name for storage account {0} is not available", storageAccountName);
                    return null;
                }

                string storageAccountKey = "";
                if (!GetStorageAccountKey(resourceGroupName, storageAccountName, out storageAccountKey))
                {
                    AzureLogger.error("Failed to get storage account keys");
                    return null;
                }

                // The suffix depends on the connection's endpoint region, so the same account name
                // resolves to different storage hosts in different Azure clouds.
                String downloadEndpointSuffix = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.StorageSuffix,
                    m_connection.GetEndPointRegion(),
                    EAzureDeploymentModel.ARM);

                // With name "acct", key K and suffix S this yields
                // "DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=K;EndpointSuffix=S".
                // The invariant culture keeps the formatting independent of the thread culture,
                // and a string that Parse rejects ends in the catch below as null.
                return CloudStorageAccount.Parse(
                    String.Format(System.Globalization.CultureInfo.InvariantCulture,
                                      "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix={2}",
                                      storageAccountName,
                                      storageAccountKey,
                                      downloadEndpointSuffix));
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads key1 from the listKeys response into storagekey. A true result means the HTTP call
        /// succeeded; if the body lacks key1, storagekey stays empty.
        /// </summary>
        private bool GetStorageAccountKey(string resourceGroup, string storageAccount,
            out string storagekey)
        {
            storagekey = "";

            try
            {
                String downloadEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                    m_connection.GetEndPointRegion(),
                    EAzureDeploymentModel.ARM);

                int nTryCount = 0;
                HttpWebResponse rep = null;
                bool bSuccess = false;

                // Allows up to 12 attempts, and only HTTP 429 leads to another one. Each throttled
                // reply sleeps 10 seconds, so a call throttled every time blocks about 120 seconds
                // before giving up.
                while (nTryCount < 12)
                {
                    // A new HttpWebRequest is built on each attempt because one cannot be sent
                    // twice; the bearer token is also read again each time.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(
                        REST_API_STORAGE_URL_VM_INFO,
                      downloadEndpoint,
                      m_connection.GetSubscriptionId(),
                      resourceGroup,
                      storageAccount,
                      REST_API_VERSION
                        ));

                    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());
                    request.KeepAlive = true;
                    request.Method = "POST";
                    request.ContentLength = 0;
                    request.ContentType = "application/json";
                    request.UserAgent = REST_API_STORAGE_USER_CLIENT;

                    try
                    {
                        // For non-success statuses GetResponse throws a WebException. The response
                        // is taken from the exception so the status checks below also see error
                        // codes such as 401 or 429.
                        rep = (HttpWebResponse)request.GetResponse();
                    }
                    catch (Exception e)
                    {
                        AzureLogger.error("Exception- {0}", e.ToString());

                        WebException webException = e as WebException;
                        if (webException != null && webException.Response != null)
                        {
                            rep = webException.Response as HttpWebResponse;
                        }
                    }

                    //401 and 403 for missing permissions, 429 for too many requests
                    if (rep.StatusCode == HttpStatusCode.Unauthorized || rep.StatusCode == HttpStatusCode.Forbidden)
                    {
                        m_lastErrorString = string.Format("Insufficient permissions to access keys of storage account [{0}]", storageAccount);
                        AzureLogger.error("Insufficient permissions to access keys of storage account [{0}]", storageAccount);
                        rep.Close();
                        return false;
                    }
                    else if ((int)rep.StatusCode >= 200 && (int)rep.StatusCode < 300)
                    {
                        // Leaves the loop with rep still holding the successful response, whose
                        // body is read below.
                        bSuccess = true;
                        break;
                    }
                    else if ((int)rep.StatusCode != 429)
                    {
                        // Any other status that is not throttling ends the method, putting the
                        // numeric code into the error string.
                        m_lastErrorString = string.Format("Failed to get storage account keys, status {0}", (int)rep.StatusCode);
                        AzureLogger.error("Failed to get keys of storage account [{0}], status {1}", storageAccount, (int)rep.StatusCode);
                        rep.Close();
                        return false;
                    }
                    else
                    {
                        // The throttled response is closed before waiting, so its connection is
                        // released during the sleep.
                        rep.Close();
                        AzureLogger.debug("Request is throttled in Azure. Request will be retried after 10 seconds");
                        System.Threading.Thread.Sleep(10000);
                    }

                    nTryCount++;
                }

                if (!bSuccess)
                {
                    // Reached only when every one of the 12 attempts was throttled.
                    AzureLogger.error("Request is throttled in Azure. Failed to get storage accounts keys");
                    return false;
                }

                Encoding enc = null;

                try
                {
                    // Uses the charset the response declares; if Encoding does not recognize that
                    // name, GetEncoding throws and UTF-8 is used instead.
                    enc = System.Text.Encoding.GetEncoding(rep.CharacterSet);
                }
                catch (Exception)
                {
                    /* Fallback to default */
                    enc = System.Text.Encoding.GetEncoding("utf-8");
                }

                using (var reader = new StreamReader(rep.GetResponseStream(), enc))
                {
                    // The whole body is parsed as one JSON object, and only its top-level key1
                    // property is read.
                    JObject storagejson = JObject.Parse(reader.ReadToEnd());

                    if (storagejson != null && storagejson["key1"] != null)
                    {
                        storagekey = (string)storagejson["key1"];
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures outside the per-request catch, such as the endpoint lookup,
                // reading the body or parsing the JSON.
                m_lastErrorString = string.Format("Failed to get storage account keys, {0}", e.Message);
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

            return true;
        }
    } // end of AzureResourceStorage 
}
