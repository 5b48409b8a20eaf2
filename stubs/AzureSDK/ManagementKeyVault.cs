/*
 * Stand-in for the Azure Key Vault management SDK (Microsoft.Azure.Management.KeyVault and
 * .Models, not served by any registry; the served Microsoft.Azure.KeyVault is the data-plane
 * client and stays as it is): the management client and the one operation the code calls,
 * Vaults.CreateOrUpdate, which PUTs the parameters to
 * subscriptions/{id}/resourceGroups/{rg}/providers/Microsoft.KeyVault/vaults/{name} under the
 * client's BaseUri and reads back the vault, and the vault models with the fields the code sets
 * and reads.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.KeyVault.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Azure.Management.KeyVault
{
    public class KeyVaultManagementClient : ServiceClient<KeyVaultManagementClient>
    {
        public Uri BaseUri { get; set; } = new Uri("https://management.azure.com");
        public ServiceClientCredentials Credentials { get; private set; }
        public string SubscriptionId { get; set; }
        public string ApiVersion { get; private set; } = "2019-09-01";
        public VaultsOperations Vaults { get; private set; }

        /// <summary>
        /// The generated SDK client throws ArgumentNullException for null credentials. This stub
        /// accepts null, and ArmRequest then sends each request unsigned.
        /// </summary>
        public KeyVaultManagementClient(ServiceClientCredentials credentials, HttpClient httpClient, bool disposeHttpClient)
            : base(httpClient, disposeHttpClient)
        {
            Credentials = credentials;
            Vaults = new VaultsOperations(this);
        }
    }

    public class VaultsOperations
    {
        public KeyVaultManagementClient Client { get; private set; }

        internal VaultsOperations(KeyVaultManagementClient client)
        {
            Client = client;
        }

        /// <summary>
        /// The SDK method also takes a customHeaders argument and throws ValidationException for a
        /// null resource group, vault name, parameters or subscription id. Here a null name or id
        /// throws ArgumentNullException from Uri.EscapeDataString, parameters are not validated,
        /// and any 2xx reply is taken as success.
        /// </summary>
        public Task<AzureOperationResponse<Vault>> CreateOrUpdateWithHttpMessagesAsync(string resourceGroupName, string vaultName,
                                                                                      VaultCreateOrUpdateParameters parameters,
                                                                                      CancellationToken cancellationToken = default(CancellationToken))
        {
            string path = string.Format("subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.KeyVault/vaults/{2}",
                                        Uri.EscapeDataString(Client.SubscriptionId), Uri.EscapeDataString(resourceGroupName), Uri.EscapeDataString(vaultName));
            return AzureSDKStubs.ArmRequest.SendAsync<Vault>(Client.HttpClient, Client.Credentials, Client.BaseUri, HttpMethod.Put,
                                                             path, Client.ApiVersion, parameters, cancellationToken);
        }
    }

    public static class VaultsOperationsExtensions
    {
        public static Vault CreateOrUpdate(this VaultsOperations operations, string resourceGroupName, string vaultName, VaultCreateOrUpdateParameters parameters)
        {
            return operations.CreateOrUpdateWithHttpMessagesAsync(resourceGroupName, vaultName, parameters).GetAwaiter().GetResult().Body;
        }
    }
}

namespace Microsoft.Azure.Management.KeyVault.Models
{
    public class Vault
    {
        public Vault()
        {
        }

        public Vault(VaultProperties properties, string id = null)
        {
            Properties = properties;
            Id = id;
        }

        [JsonProperty("id")]
        public string Id { get; private set; }

        [JsonProperty("properties")]
        public VaultProperties Properties { get; set; }
    }

    public class VaultCreateOrUpdateParameters
    {
        public VaultCreateOrUpdateParameters(string location, VaultProperties properties)
        {
            Location = location;
            Properties = properties;
        }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("properties")]
        public VaultProperties Properties { get; set; }
    }

    public class VaultProperties
    {
        [JsonProperty("tenantId")]
        public Guid TenantId { get; set; }

        [JsonProperty("sku")]
        public Sku Sku { get; set; }

        [JsonProperty("vaultUri")]
        public string VaultUri { get; set; }

        [JsonProperty("enabledForDeployment")]
        public bool? EnabledForDeployment { get; set; }

        [JsonProperty("enabledForDiskEncryption")]
        public bool? EnabledForDiskEncryption { get; set; }

        [JsonProperty("enableRbacAuthorization")]
        public bool? EnableRbacAuthorization { get; set; }
    }

    public class Sku
    {
        /// <summary>The only SKU family the service has; it is sent with every SKU.</summary>
        [JsonProperty("family")]
        public string Family => "A";

        [JsonProperty("name")]
        public SkuName Name { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SkuName
    {
        [EnumMember(Value = "standard")]
        Standard,
        [EnumMember(Value = "premium")]
        Premium
    }
}
