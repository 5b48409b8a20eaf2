/*
 * Lists classic storage accounts and reads their details through a storage management client built
 * from the connection's credentials and optional endpoint, and builds a storage connection from an
 * account's keys. Both the listing and the single-account lookup go through
 * FillStorageAccountInfo, which copies name, address, type, location and blob address into
 * SStorageAccountInfoLib. Where an account has no location, it is taken from the account's
 * affinity group via the management object. Failures are caught, logged and kept as a last-error
 * message, which callers read with GetLastErrorString after getting back an empty list, null or an
 * unfilled object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.WindowsAzure.Management;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using System.Threading;
using System.Xml.XPath;
using System.Xml.Serialization;
using Newtonsoft.Json;

using static System.String;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Azure.KeyVault;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.File;


namespace AzureSDKWrapper
{
    class AzureServiceStorage
    {
        private AzureLoggerSingleton AzureLogger = AzureLoggerSingleton.Instance;
        private StorageManagementClient m_storageClient;
        /// <summary>
        /// Overwritten by every failing call and never cleared on success, so after a successful
        /// call it may still describe an earlier failure.
        /// </summary>
        private String m_lastErrorString = "";
        AzureManagement m_management;
        AzureConnection m_connection;

        /// <summary>
        /// An empty or null endpoint uses the client's default management address; otherwise the
        /// endpoint string must parse as a Uri. The connection must not be null.
        /// </summary>
        public AzureServiceStorage(AzureConnection connection, AzureManagement management)
        {
            if (string.IsNullOrEmpty(connection.GetEndPoint()))
            {
                m_storageClient = new StorageManagementClient(connection.GetCredentials());
            }
            else
            {
                m_storageClient = new StorageManagementClient(connection.GetCredentials(),
                    new Uri(connection.GetEndPoint()));
            }

            m_management = management;
            m_connection = connection;
        }

        public String GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// The two flag parameters are not read, so every account is returned. On an exception the
        /// method returns whatever was added before it, so the list may be partial rather than
        /// null.
        /// </summary>
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            var result = new List<SStorageAccountInfoLib>();

            try
            {
                var storageAccountListResponse = m_storageClient.StorageAccounts.List();
                foreach (var storageAccount in storageAccountListResponse.StorageAccounts)
                {
                    SStorageAccountInfoLib storageInfo = new SStorageAccountInfoLib();
                    FillStorageAccountInfo(ref storageInfo, storageAccount);
                    result.Add(storageInfo);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return result;
            }

            return result;
        }

        /// <summary>
        /// A null or empty region disables filtering. Unlike the overload without a region, this
        /// one returns null on any exception. Accounts with neither a location nor an affinity
        /// group get an empty location, so they are returned only when no region is given.
        /// </summary>
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(
            String region, ulong nBasicPropFlags, int nExPropFlags)
        {
            var result = new List<SStorageAccountInfoLib>();

            try
            {
                var storageAccountListResponse = m_storageClient.StorageAccounts.List();
                foreach (var storageAccount in storageAccountListResponse.StorageAccounts)
                {
                    string storageAccLocation = "";
                    // Location comes first from the account's own Location. Only when that is null
                    // is the affinity group resolved, which is a further management call per
                    // account.
                    if (storageAccount.Properties != null)
                    {
                        if (storageAccount.Properties.Location != null)
                        {
                            storageAccLocation = storageAccount.Properties.Location;
                        }
                        else if (!string.IsNullOrEmpty(storageAccount.Properties.AffinityGroup))
                        {
                            storageAccLocation = m_management.GetLocationForAffinityGroup(storageAccount.Properties.AffinityGroup);
                        }
                    }
                    // Plain string equality, so the match is ordinal and case-sensitive. For
                    // example, "West US" does not match "west us".
                    if (string.IsNullOrEmpty(region) || storageAccLocation == region)
                    {
                        SStorageAccountInfoLib storageInfo = new SStorageAccountInfoLib();
                        FillStorageAccountInfo(ref storageInfo, storageAccount);
                        result.Add(storageInfo);
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }

            return result;
        }

        /// <summary>
        /// Never returns null. On failure the caller gets a new object, which is empty if Get threw
        /// or partly filled if FillStorageAccountInfo threw midway, and must check
        /// GetLastErrorString.
        /// </summary>
        public SStorageAccountInfoLib GetStorageAccountInfo(
            String storageAccountName,
            ulong nBasicPropFlags, int nExPropFlags)
        {
            SStorageAccountInfoLib storageAccInfo = new SStorageAccountInfoLib();

            try
            {
                var result = m_storageClient.StorageAccounts.Get(storageAccountName);
                FillStorageAccountInfo(ref storageAccInfo, result.StorageAccount);
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return storageAccInfo;
        }


        /// <summary>
        /// Shared by both listing overloads and GetStorageAccountInfo, so changes here affect all
        /// three. The location rule repeats the one in the region filter, and both must stay in
        /// step for filtering and reported location to agree.
        /// </summary>
        void FillStorageAccountInfo(ref SStorageAccountInfoLib storageAccountInfo,
            StorageAccount storageAccount)
        {
            storageAccountInfo.strName = storageAccount.Name;
            storageAccountInfo.strUrl = storageAccount.Uri.ToString();
            storageAccountInfo.strAccountType = storageAccount.Properties.AccountType;

            string storageAccLocation = "";
            if (storageAccount.Properties != null)
            {
                if (storageAccount.Properties.Location != null)
                {
                    storageAccLocation = storageAccount.Properties.Location;
                }
                else if (!string.IsNullOrEmpty(storageAccount.Properties.AffinityGroup))
                {
                    storageAccLocation = m_management.GetLocationForAffinityGroup(storageAccount.Properties.AffinityGroup);
                }
            }
            storageAccountInfo.strLocation = storageAccLocation;

            // Every endpoint is checked and the last one whose host contains ".blob." wins. If
            // none matches, strBlobUrl keeps its previous value.
            foreach (var endpointUri in storageAccount.Properties.Endpoints)
            {
                if (endpointUri.Host.Contains(".blob."))
                {
                    storageAccountInfo.strBlobUrl = endpointUri.ToString();
                }
            }
        }

        /// <summary>
        /// Returns null after 12 failed attempts. Exceptions from GetKeys are not caught here and
        /// leave the method at once, skipping any remaining retries.
        /// </summary>
        public Microsoft.WindowsAzure.Storage.CloudStorageAccount GetCloudStorageAccount(
            string storageAccountName)
        {
            Microsoft.WindowsAzure.Storage.CloudStorageAccount cloudStorageAccount = null;
            // The suffix is looked up for the connection's region using the ARM deployment model,
            // even though the keys come from the classic management client.
            string endpointSuffix = AzureUtils.GetAzureEndpointURI( EAzureEndpointType.StorageSuffix,
                                    m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
            int numRetry = 0;
            do
            {
                // Keys are fetched again on each attempt, so a key regenerated between attempts is
                // picked up.
                var accessKeys = m_storageClient.StorageAccounts.GetKeys(storageAccountName);

                // Reset so that the null checks below reflect only this attempt's parse.
                cloudStorageAccount = null;
                try
                {
                    // The account of the connection string
                    // DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=key;EndpointSuffix=suffix,
                    // built without parsing one, which would refuse a suffix with a port. This does
                    // not contact the service, so a failure here means the key could not be read.
                    cloudStorageAccount = new Microsoft.WindowsAzure.Storage.CloudStorageAccount(
                        new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials(storageAccountName, accessKeys.PrimaryKey), endpointSuffix, true);
                }
                catch (Exception e)
                {
                    m_lastErrorString = e.Message;
                    AzureLogger.error("Exception using primary key - {0}", e.ToString());
                }

                // Each failed attempt waits 2 seconds before trying the secondary key, then a
                // further 10 seconds if that also fails. Twelve full failures therefore sleep 12 ×
                // 12 = 144 seconds before giving up.
                if (cloudStorageAccount == null)
                {
                    AzureLogger.error("Failed to get storage account with primary key. Retry after 2 seconds using secondary key..");
                    Thread.Sleep(2000);
                    try
                    {
                        cloudStorageAccount = new Microsoft.WindowsAzure.Storage.CloudStorageAccount(
                            new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials(storageAccountName, accessKeys.SecondaryKey), endpointSuffix, true);
                    }
                    catch (Exception e)
                    {
                        m_lastErrorString = e.Message;
                        AzureLogger.error("Exception using secondary key- {0}", e.ToString());
                        AzureLogger.error("Retry again after 10 seconds as we failed to get storage account with secondary key.");
                        Thread.Sleep(10000);
                    }
                }
                numRetry++;
            } while (cloudStorageAccount == null && numRetry < 12);

            if (cloudStorageAccount == null)
            {
                AzureLogger.error("Ran out of retries. Failed to get storage account.");
                // Prefixes the message of the last recorded exception, which may come from an
                // earlier attempt's primary or secondary key.
                m_lastErrorString = "Failed to get storage account. " + m_lastErrorString;
            }

            return cloudStorageAccount;
        }
    }
}
