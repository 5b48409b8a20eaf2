/*
 * Wraps the classic storage management client to list storage accounts, optionally filtered by
 * region, to fetch one account, and to build a CloudStorageAccount from the account's keys. Each
 * query flattens the service's StorageAccount into an SStorageAccountInfoLib through
 * FillStorageAccountInfo, which asks AzureManagement for a location when an account only names an
 * affinity group. Failures are mostly caught inside each method: the exception message is logged
 * and stored in m_lastErrorString, and the method returns an empty, partial or null result, so
 * callers read GetLastErrorString to learn why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using System.Threading;

using Microsoft.WindowsAzure.Storage;

using System.Globalization;

namespace AzureSDKWrapper
{
    // Wrapper class for Azure Storage Service
    internal class AzureServiceStorage
    {
        StorageManagementClient m_storageClient;
        AzureManagement m_management;
        AzureConnection m_connection;

        private AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        /// <summary>
        /// Holds the message of the most recent caught failure from any method; successful calls
        /// never reset it, so an old message can still be there after a later success.
        /// </summary>
        String m_lastErrorString = "";

        public AzureServiceStorage(AzureConnection connection, AzureManagement management)
        {
            // Create Azure Management client
            if (string.IsNullOrEmpty(connection.GetEndPoint()))
            {
                // With no endpoint configured, the client keeps its default base URI; otherwise
                // the endpoint string must parse as an absolute Uri or the constructor throws.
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

        // Get list of all storage accounts.
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            List<SStorageAccountInfoLib> storageAccountInfoList = new List<SStorageAccountInfoLib>();
            // A failure partway through the list leaves the accounts already filled in, so the
            // caller can get a partial list rather than null; the flag arguments are not read.
            try
            {
                StorageAccountListResponse response
                  = m_storageClient.StorageAccounts.List();

                foreach (StorageAccount storageAccount in response.StorageAccounts)
                {
                    SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();
                    FillStorageAccountInfo(ref storageAccountInfo, storageAccount);
                    storageAccountInfoList.Add(storageAccountInfo);
                }
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception- {0}", exp.ToString());
            }

            return storageAccountInfoList;
        }

        // Get list of storage accounts in an affinity group/location.
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(String region, ulong nBasicPropFlags, int nExPropFlags)
        {
            List<SStorageAccountInfoLib> storageAccountInfoList = new List<SStorageAccountInfoLib>();
            try
            {
                StorageAccountListResponse response
                  = m_storageClient.StorageAccounts.List();

                foreach (StorageAccount storageAccount in response.StorageAccounts)
                {
                    // Resolves an account's location the same way FillStorageAccountInfo does: an
                    // explicit Location wins, otherwise the affinity group's location, otherwise
                    // an empty string.
                    String location = "";
                    if (storageAccount.Properties != null)
                    {
                        if (storageAccount.Properties.Location != null)
                        {
                            location = storageAccount.Properties.Location;
                        }
                        else if (!String.IsNullOrEmpty(storageAccount.Properties.AffinityGroup))
                        {
                            location = m_management.GetLocationForAffinityGroup(storageAccount.Properties.AffinityGroup);
                        }
                    }

                    // An empty or null region matches every account; otherwise the comparison is
                    // an exact, case-sensitive string match, so "West US" does not match "west
                    // us".
                    if (string.IsNullOrEmpty(region) || location == region)
                    {
                        SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();
                        FillStorageAccountInfo(ref storageAccountInfo, storageAccount);
                        storageAccountInfoList.Add(storageAccountInfo);
                    }
                }
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception- {0}", exp.ToString());
                // Unlike the unfiltered overload, this one returns null on failure, so callers
                // must check for null before using the list.
                return null;
            }

            return storageAccountInfoList;
        }

        // Get a certain storage account by ID.
        public SStorageAccountInfoLib GetStorageAccountInfo(string storageAccountName, ulong nBasicPropFlags, int nExPropFlags)
        {
            // If Get or the fill step throws, the caller still gets this object, possibly only
            // partly filled, and must consult GetLastErrorString to tell it apart from a real
            // result.
            SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();
            try
            {
                StorageAccountGetResponse response = m_storageClient.StorageAccounts.Get(storageAccountName);
                FillStorageAccountInfo(ref storageAccountInfo, response.StorageAccount);
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception- {0}", exp.ToString());
            }

            return storageAccountInfo;
        }

        // Fill the storage account information/state.
        private void FillStorageAccountInfo(ref SStorageAccountInfoLib storageAccountInfo, StorageAccount storageAccount)
        {
            /////////////////
            // Basic
            storageAccountInfo.strName = storageAccount.Name;
            storageAccountInfo.strUrl = storageAccount.Uri.ToString();
            storageAccountInfo.strAccountType = storageAccount.Properties.AccountType;

            // Each field is written as soon as it is known, so an exception after this point
            // leaves name, URL and account type set but later fields unset.
            String location = "";
            if (storageAccount.Properties != null)
            {
                if (storageAccount.Properties.Location != null)
                {
                    location = storageAccount.Properties.Location;
                }
                else if (!String.IsNullOrEmpty(storageAccount.Properties.AffinityGroup))
                {
                    location = m_management.GetLocationForAffinityGroup(storageAccount.Properties.AffinityGroup);
                }
            }
            storageAccountInfo.strLocation = location;


            // Get storage endpoints and blob url
            foreach (var endpoint in storageAccount.Properties.Endpoints)
            {
                // Picks the endpoint whose host contains ".blob."; if several match, the last one
                // wins, and if none match strBlobUrl keeps its previous value.
                if (endpoint.Host.Contains(".blob."))
                {
                    storageAccountInfo.strBlobUrl = endpoint.ToString();
                }
            }
        }

        public CloudStorageAccount GetCloudStorageAccount(string storageAccountName)
        {
            // The endpoint suffix is looked up for the ARM deployment model in the connection's
            // region, and is computed once outside the retry loop.
            string storageEndpointSuffix = AzureUtils.GetAzureEndpointURI(
                                    EAzureEndpointType.StorageSuffix,
                                    m_connection.GetEndPointRegion(),
                                    EAzureDeploymentModel.ARM);

            CloudStorageAccount cloudStorageAccount = null;

            int retry = 0;
            do
            {
                // Keys are fetched again on every round outside any try block, so an exception
                // from GetKeys ends the method and reaches the caller instead of being retried.
                var listKeysResponse = m_storageClient.StorageAccounts.GetKeys(storageAccountName);
                // Both connection strings differ only in AccountKey; invariant culture keeps the
                // formatting independent of the thread's locale.
                string storageAccountKeyPrimary = String.Format(CultureInfo.InvariantCulture, "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix={2}",
                                                    storageAccountName,
                                                    listKeysResponse.PrimaryKey,
                                                    storageEndpointSuffix);

                string storageAccountKeySecondary = String.Format(CultureInfo.InvariantCulture, "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix={2}",
                                                    storageAccountName,
                                                    listKeysResponse.SecondaryKey,
                                                    storageEndpointSuffix);
                // Reset so a leftover value from a previous round cannot end the loop early.
                cloudStorageAccount = null;
                try
                {
                    cloudStorageAccount = CloudStorageAccount.Parse(storageAccountKeyPrimary);
                }
                catch (Exception exp)
                {
                    m_lastErrorString = exp.Message;
                    AzureLogger.error("Exception using primary key - {0}", exp.ToString());
                }

                // The secondary key is tried only after the primary parse has thrown, after a
                // fixed 2 second wait.
                if (cloudStorageAccount == null)
                {
                    AzureLogger.error("Failed to get storage account with primary key. Retry after 2 seconds using secondary key..");
                    Thread.Sleep(2000);
                    try
                    {
                        cloudStorageAccount = CloudStorageAccount.Parse(storageAccountKeySecondary);
                    }
                    catch (Exception exp)
                    {
                        m_lastErrorString = exp.Message;
                        AzureLogger.error("Exception using secondary key- {0}", exp.ToString());
                        AzureLogger.error("Retry again after 10 seconds as we failed to get storage account with secondary key.");
                        // Worst case per round is 2 s plus 10 s of sleeping, so 12 failed rounds
                        // sleep about 144 s in total before giving up.
                        Thread.Sleep(10000);
                    }
                }
                // The counter rises once per round whatever happened, and the loop stops as soon
                // as either key produces an account.
                retry++;
            } while (cloudStorageAccount == null && retry < 12); // retry for 2 minutes

            if (cloudStorageAccount == null)
            {
                AzureLogger.error("Ran out of retries. Failed to get storage account.");
                // Prefixes the last recorded exception message, so the caller sees both the
                // overall failure and the most recent cause.
                m_lastErrorString = "Failed to get storage account. " + m_lastErrorString;
            }

            return cloudStorageAccount;
        }

    }
}
