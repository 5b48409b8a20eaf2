/*
 * Reads subscriptions and their regions from the management API. SubscriptionRESTOps builds three
 * URL shapes on the connection's management endpoint, all using its own API version: one
 * subscription by id, every subscription the caller can reach, and the locations of one
 * subscription. Each call goes through the base class's GET. List replies are unwrapped from their
 * "value" array by the internal Subscriptions and Locations wrappers, while a single subscription
 * maps straight onto Subscription. Every public method returns a bool, fills its out values only
 * on success, and records exceptions in LastErrorString instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Subscriptions
{
    /// <summary>
    /// Policy details nested under a subscription's subscriptionPolicies key. All three values are
    /// kept as plain strings.
    /// </summary>
    public class SubscriptionPolicies
    {
        [JsonProperty("locationPlacementId")]
        public string LocationPlacementId { get; set; }
        [JsonProperty("quotaId")]
        public string QuotaId { get; set; }
        [JsonProperty("spendingLimit")]
        public string SpendingLimit { get; set; }
    }

    /// <summary>
    /// One entry of a subscription's managedByTenants list; only the tenant id is mapped.
    /// </summary>
    public class ManagedByTenant
    {
        [JsonProperty("tenantId")]
        public string TenantId { get; set; }
    }

    public class Subscription
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("subscriptionId")]
        public string SubscriptionId { get; set; }
        [JsonProperty("tenantId")]
        public string TenantId { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("subscriptionPolicies")]
        public SubscriptionPolicies SubscriptionPolicies { get; set; }
        [JsonProperty("authorizationSource")]
        public string AuthorizationSource { get; set; }
        [JsonProperty("managedByTenants")]
        public List<ManagedByTenant> ManagedByTenants { get; set; }
        /// <summary>
        /// NullValueHandling.Ignore leaves Tags out of the output when it is null, and a JSON null
        /// on input is skipped, so the property stays null either way.
        /// </summary>
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Tags { get; set; }

        // functions
        public static Subscription FromJSON(string jsonString)
        {
            // Throws on text that is not a JSON object; GetSubscription relies on catching that
            // exception.
            JObject jo = JObject.Parse(jsonString);
            return jo?.ToObject<Subscription>();
        }

        public string ToJSON()
        {
            var jsonToSerialize = this;

            // DefaultValueHandling.Ignore drops properties that are null, so a partly filled
            // subscription serializes to only the keys that were set.
            var jsonSerializeSettings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return JsonConvert.SerializeObject(jsonToSerialize, jsonSerializeSettings);
        }

    }

    /// <summary>
    /// Wrapper for the list reply, whose subscriptions sit under a "value" array; internal to this
    /// assembly.
    /// </summary>
    class Subscriptions
    {
        [JsonProperty("value")]
        public List<Subscription> SubscriptionList { get; set; }

        // functions
        public static Subscriptions FromJSON(string jsonString)
        {
            JObject jo = JObject.Parse(jsonString);
            return jo?.ToObject<Subscriptions>();
        }
    }

    /// <summary>
    /// One paired region of a location, kept as its name and id.
    /// </summary>
    public class PairedRegion
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }

        // functions
        public string ToJSON()
        {
            var jsonToSerialize = this;

            var jsonSerializeSettings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return JsonConvert.SerializeObject(jsonToSerialize, jsonSerializeSettings);
        }

    }

    /// <summary>
    /// Region details nested under a location's metaData key. Longitude and latitude are strings,
    /// so no numeric parsing happens on read.
    /// </summary>
    public class LocationMetaData
    {
        [JsonProperty("regionType")]
        public string RegionType { get; set; }
        [JsonProperty("regionCategory")]
        public string RegionCategory { get; set; }
        [JsonProperty("geographyGroup")]
        public string GeographyGroup { get; set; }
        [JsonProperty("longitude")]
        public string Longitude { get; set; }
        [JsonProperty("latitude")]
        public string Latitude { get; set; }
        [JsonProperty("physicalLocation")]
        public string PhysicalLocation { get; set; }
        /// <summary>
        /// The JSON key is singular but holds a list, so one location can name several paired
        /// regions.
        /// </summary>
        [JsonProperty("pairedRegion")]
        public List<PairedRegion> PairedRegion { get; set; }

        // functions
        public string ToJSON()
        {
            var jsonToSerialize = this;

            var jsonSerializeSettings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return JsonConvert.SerializeObject(jsonToSerialize, jsonSerializeSettings);
        }

    }

    /// <summary>
    /// One region available to a subscription. MetaData holds its type, category, geography and
    /// pairing.
    /// </summary>
    public class Location
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("regionalDisplayName")]
        public string RegionalDisplayName { get; set; }
        [JsonProperty("metaData")]
        public LocationMetaData MetaData { get; set; }

        // functions
        public string ToJSON()
        {
            var jsonToSerialize = this;

            var jsonSerializeSettings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return JsonConvert.SerializeObject(jsonToSerialize, jsonSerializeSettings);
        }

    }

    /// <summary>
    /// Wrapper for the locations reply, whose entries sit under a "value" array.
    /// </summary>
    class Locations
    {
        [JsonProperty("value")]
        public List<Location> LocationList { get; set; }

        // functions
        public static Locations FromJSON(string jsonString)
        {
            JObject jo = JObject.Parse(jsonString);
            return jo?.ToObject<Locations>();
        }
    }

    /// <summary>
    /// Its RESTAPIVersion override is used by all three URL builders below, so changing it moves
    /// every call to the new version together.
    /// </summary>
    public class SubscriptionRESTOps : ARMRESTOpsBase
    {
        // override RESTAPIVersion
        public override string RESTAPIVersion { get; set; } = "2020-01-01";

        public SubscriptionRESTOps(IAzureConnection connection, IAzureLogger logger = null, ILastErrorInfoCallback lastErrorInfoCallback = null, CancellationTokenSource cancellationTokenSource = null) :
            base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        { }

        /// <summary>
        /// The cast selects the base constructor overload that takes a CancellationTokenSource; no
        /// logger or error callback is passed.
        /// </summary>
        public SubscriptionRESTOps(IAzureConnection connection) :
            base(connection, null)
        { }

        // GET: /subscriptions/{subscriptionId}?api-version=2020-01-01

        protected internal string GenerateGetSubscriptonURL(string subscriptionId)
        {
            //e.g. https://management.azure.com/subscriptions/{subscriptionId}?api-version=2020-01-01
            return string.Format("{0}subscriptions/{1}?api-version={2}", AzConnection.GetManagementEndPoint(), subscriptionId, RESTAPIVersion);
        }

        /// <summary>
        /// Returns the raw JSON of one subscription without parsing it. The service's error
        /// response is received but not passed out, so on failure only LastErrorString and the log
        /// describe what went wrong.
        /// </summary>
        public bool GetSubscriptionJSON(string subscriptionId, out string subscriptionJSON)
        {
            subscriptionJSON = null;
            bool bRet = false;

            try
            {
                // generate the url
                string urlToPOST = GenerateGetSubscriptonURL(subscriptionId);

                string strResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                // invoke the GET operation
                bRet = ARMRESTOps.GetResource(urlToPOST, out strResultJSON, out errorResponse);
                // subscriptionJSON is set only on success; on failure it stays null.
                if (bRet)
                {
                    subscriptionJSON = strResultJSON;
                    AzureLogger.Debug(nameof(GetSubscriptionJSON), "Successfully got subscription ID [{0}]", subscriptionId);
                }
                else
                {
                    AzureLogger.Error(nameof(GetSubscriptionJSON), "Failed to get subscription ID [{0}].  Error [{1}]", subscriptionId, LastErrorString);
                }
            }
            catch (System.Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetSubscriptionJSON), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Fetches through GetSubscriptionJSON and then parses the reply. If the reply is not a
        /// JSON object, FromJSON throws; that exception is caught and reported as false. A true
        /// result therefore means the subscription parsed.
        /// </summary>
        public bool GetSubscription(string subscriptionId, out Subscription subscription)
        {
            subscription = null;
            bool bRet = false;
            try
            {
                string strSubscriptionJSON;
                bRet = GetSubscriptionJSON(subscriptionId, out strSubscriptionJSON);
                if (bRet)
                {
                    subscription = Subscription.FromJSON(strSubscriptionJSON);
                }
            }
            catch (System.Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetSubscription), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }
            return bRet;
        }

        // List subscriptions for a tenant

        internal string GenerateListURL()
        {
            // e.g. https://management.azure.com/subscriptions?api-version=2020-01-01
            return string.Format("{0}subscriptions?api-version={1}", AzConnection.GetManagementEndPoint(), RESTAPIVersion);
        }

        public bool GetSubscriptions(out List<Subscription> subscriptions)
        {
            AzureRESTAPIErrorResponse errorResponse;
            // Convenience overload that throws away the service's error response.
            return GetSubscriptions(out subscriptions, out errorResponse);
        }

        /// <summary>
        /// Returns true with every subscription the connection can list. On failure the list is
        /// null and errorResponse carries the service error when there is one.
        /// </summary>
        public bool GetSubscriptions(out List<Subscription> subscriptions, out AzureRESTAPIErrorResponse errorResponse)
        {
            subscriptions = null;
            errorResponse = null;
            bool bRet = false;

            try
            {
                // generate the url
                string urlToPOST = GenerateListURL();

                // invoke the GET operation
                string strResultJSON;
                bRet = ARMRESTOps.GetResource(urlToPOST, out strResultJSON, out errorResponse);
                if (bRet)
                {
                    // If the reply has no "value" key, the list is null while the method still
                    // returns true; the logged count is then 0.
                    subscriptions = Subscriptions.FromJSON(strResultJSON).SubscriptionList;
                    AzureLogger.Debug(nameof(GetSubscriptions), "Successfully got [{0}] subscriptions", subscriptions?.Count ?? 0);
                }
                else
                {
                    AzureLogger.Error(nameof(GetSubscriptions), "Failed to get subscriptions list.  Error [{0}]", LastErrorString);
                }
            }
            catch (System.Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetSubscriptions), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }
            return bRet;
        }

        // List all locations for a subscription

        internal string GenerateLocationsURL(string subscriptionId)
        {
            // e.g. https://management.azure.com/subscriptions/{subscriptionId}/locations?api-version=2020-01-01
            return string.Format("{0}subscriptions/{1}/locations?api-version={2}", AzConnection.GetManagementEndPoint(), subscriptionId, RESTAPIVersion);
        }

        /// <summary>
        /// Convenience overload that throws away the service's error response.
        /// </summary>
        public bool ListSubscriptionLocations(string subscriptionId, out List<Location> locations)
        {
            AzureRESTAPIErrorResponse errorResponse;
            return ListSubscriptionLocations(subscriptionId, out locations, out errorResponse);
        }

        /// <summary>
        /// Returns true with the regions available to subscriptionId. The list is null on failure,
        /// and also when the reply has no "value" key.
        /// </summary>
        public bool ListSubscriptionLocations(string subscriptionId, out List<Location> locations, out AzureRESTAPIErrorResponse errorResponse)
        {
            locations = null;
            errorResponse = null;
            bool bRet = false;

            try
            {
                // generate the url
                string urlToPOST = GenerateLocationsURL(subscriptionId);

                // invoke the GET operation
                string strResultJSON;
                bRet = ARMRESTOps.GetResource(urlToPOST, out strResultJSON, out errorResponse);
                if (bRet)
                {
                    locations = Locations.FromJSON(strResultJSON).LocationList;
                    // Entries from this method are logged under the tag "GetLocations" rather than
                    // under the method's own name, so search the logs for that tag.
                    AzureLogger.Debug("GetLocations", "Successfully got [{0}] locations", locations?.Count ?? 0);
                }
                else
                {
                    AzureLogger.Error("GetLocations", "Failed to get locations list.  Error [{0}]", LastErrorString);
                }
            }
            catch (System.Exception ex)
            {
                LastErrorString = ex.Message;
                // Only the message is kept in LastErrorString; the full exception goes to the log.
                AzureLogger.Error("GetLocations", "Exception - [{0}]", ex.ToString());
                bRet = false;
            }
            return bRet;
        }

    }
}
