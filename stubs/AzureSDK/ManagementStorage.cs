/*
 * Stand-in for the Azure Storage Resource Provider SDK (Microsoft.Azure.Management.Storage and
 * .Models, not served by any registry): the management client and the one operation the code
 * calls, StorageAccounts.GetProperties, which reads
 * subscriptions/{id}/resourceGroups/{rg}/providers/Microsoft.Storage/storageAccounts/{name}
 * from the client's BaseUri, and the StorageAccount fields the code reads.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;

namespace Microsoft.Azure.Management.Storage
{
    public class StorageManagementClient : ServiceClient<StorageManagementClient>
    {
        public Uri BaseUri { get; set; } = new Uri("https://management.azure.com");
        public ServiceClientCredentials Credentials { get; private set; }
        public string SubscriptionId { get; set; }
        public string ApiVersion { get; private set; } = "2019-06-01";
        public StorageAccountsOperations StorageAccounts { get; private set; }

        /// <summary>
        /// Unlike the SDK client, which throws ArgumentNullException for null credentials, this
        /// stub accepts null, and requests then go out unsigned.
        /// </summary>
        public StorageManagementClient(ServiceClientCredentials credentials, HttpClient httpClient, bool disposeHttpClient)
            : base(httpClient, disposeHttpClient)
        {
            Credentials = credentials;
            StorageAccounts = new StorageAccountsOperations(this);
        }
    }

    public class StorageAccountsOperations
    {
        public StorageManagementClient Client { get; private set; }

        internal StorageAccountsOperations(StorageManagementClient client)
        {
            Client = client;
        }

        /// <summary>
        /// The SDK method also takes expand and customHeaders arguments, and it throws
        /// ValidationException for bad arguments, such as an accountName shorter than 3 or longer
        /// than 24 characters. This stub checks nothing, so a null name or subscription id throws
        /// ArgumentNullException from Uri.EscapeDataString.
        /// </summary>
        public Task<AzureOperationResponse<StorageAccount>> GetPropertiesWithHttpMessagesAsync(string resourceGroupName, string accountName,
                                                                                              CancellationToken cancellationToken = default(CancellationToken))
        {
            string path = string.Format("subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.Storage/storageAccounts/{2}",
                                        Uri.EscapeDataString(Client.SubscriptionId), Uri.EscapeDataString(resourceGroupName), Uri.EscapeDataString(accountName));
            return AzureSDKStubs.ArmRequest.SendAsync<StorageAccount>(Client.HttpClient, Client.Credentials, Client.BaseUri, HttpMethod.Get,
                                                                      path, Client.ApiVersion, null, cancellationToken);
        }
    }

    public static class StorageAccountsOperationsExtensions
    {
        public static StorageAccount GetProperties(this StorageAccountsOperations operations, string resourceGroupName, string accountName)
        {
            return operations.GetPropertiesWithHttpMessagesAsync(resourceGroupName, accountName).GetAwaiter().GetResult().Body;
        }
    }
}

namespace Microsoft.Azure.Management.Storage.Models
{
    [JsonTransformation]
    public class StorageAccount
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("sku")]
        public Sku Sku { get; set; }

        [JsonProperty("properties.primaryEndpoints")]
        public Endpoints PrimaryEndpoints { get; set; }

        [JsonProperty("properties.secondaryEndpoints")]
        public Endpoints SecondaryEndpoints { get; set; }
    }

    public class Sku
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class Endpoints
    {
        [JsonProperty("blob")]
        public string Blob { get; set; }

        [JsonProperty("table")]
        public string Table { get; set; }
    }
}
