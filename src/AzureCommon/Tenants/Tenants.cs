/*
 * Lists the directory tenants that the connection can see. TenantRESTOps builds the tenants URL
 * from the connection's management endpoint and its own API version, then fetches it through the
 * base class's GET. It unwraps the "value" array of the reply into Tenant objects. Tenant maps the
 * camelCase keys of one entry and can be read from or written to JSON on its own.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Tenants
{
    public class Tenant
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("tenantId")]
        public string TenantId { get; set; }
        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("domains")]
        public List<string> Domains { get; set; }
        [JsonProperty("tenantCategory")]
        public string TenantCategory { get; set; }
        [JsonProperty("defaultDomain")]
        public string DefaultDomain { get; set; }
        [JsonProperty("tenantType")]
        public string TenantType { get; set; }
        [JsonProperty("tenantBrandingLogoUrl")]
        public string TenantBrandingLogoUrl { get; set; }

        // functions
        public static Tenant FromJSON(string jsonString)
        {
            // JObject.Parse throws on text that is not a JSON object, so bad input ends in an
            // exception rather than a null result.
            JObject jo = JObject.Parse(jsonString);
            return jo?.ToObject<Tenant>();
        }

        public string ToJSON()
        {
            var jsonToSerialize = this;

            // With DefaultValueHandling.Ignore, unset string and list properties (which are null)
            // are left out of the output instead of being written as null.
            var jsonSerializeSettings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return JsonConvert.SerializeObject(jsonToSerialize, jsonSerializeSettings);
        }

    }

    /// <summary>
    /// Wrapper for the list reply, whose tenants sit under a "value" array. It is internal and used
    /// only to unwrap that array.
    /// </summary>
    class Tenants
    {
        [JsonProperty("value")]
        public List<Tenant> TenantList { get; set; }

        // functions
        public static Tenants FromJSON(string jsonString)
        {
            JObject jo = JObject.Parse(jsonString);
            return jo?.ToObject<Tenants>();
        }
    }

    public class TenantRESTOps : ARMRESTOpsBase
    {
        // override RESTAPIVersion
        public override string RESTAPIVersion { get; set; } = "2019-07-01";

        // public constructor
        public TenantRESTOps(IAzureConnection connection, IAzureLogger logger = null, ILastErrorInfoCallback lastErrorInfoCallback = null, CancellationTokenSource cancellationTokenSource = null) :
            base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }

        /// <summary>
        /// The cast selects the base constructor overload that takes a CancellationTokenSource; no
        /// logger or error callback is passed.
        /// </summary>
        public TenantRESTOps(IAzureConnection connection) :
            base(connection, null)
        {
        }

        // internal functions
        internal string GenerateListURL()
        {
            // e.g. https://management.azure.com/tenants?api-version=2019-07-01
            return string.Format("{0}tenants?api-version={1}", AzConnection.GetManagementEndPoint(), RESTAPIVersion);
        }

        // public functions
        public bool GetTenants(out List<Tenant> tenants)
        {
            AzureRESTAPIErrorResponse errorResponse;
            // Convenience overload that throws away the service's error response and keeps only
            // the success flag and the list.
            return GetTenants(out tenants, out errorResponse);
        }

        /// <summary>
        /// Returns true with the tenant list on success. On failure the list is null, and
        /// errorResponse carries whatever the base GET returned. Exceptions, including a reply that
        /// will not parse, are caught and reported as false with LastErrorString set.
        /// </summary>
        public bool GetTenants(out List<Tenant> tenants, out AzureRESTAPIErrorResponse errorResponse)
        {
            tenants = null;
            errorResponse = null;
            bool bRet = false;

            try
            {
                // generate the url
                string urlToPOST = GenerateListURL();

                // invoke the GET operation
                string strResultJSON;
                // On failure, the log below reports LastErrorString as it stands after this call.
                bRet = ARMRESTOps.GetResource(urlToPOST, out strResultJSON, out errorResponse);
                if (bRet)
                {
                    // If the reply has no "value" key, TenantList is null. The method then still
                    // returns true, with a null list and a logged count of 0.
                    tenants = Tenants.FromJSON(strResultJSON).TenantList;
                    AzureLogger.Debug(nameof(GetTenants), "Successfully got [{0}] tenants", tenants?.Count ?? 0);
                }
                else
                {
                    AzureLogger.Error(nameof(GetTenants), "Failed to get tenants list.  Error [{0}]", LastErrorString);
                }
            }
            catch (System.Exception ex)
            {
                // Only the message is kept in LastErrorString; the full exception text goes to the
                // log.
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetTenants), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }
            return bRet;
        }
    }
}
