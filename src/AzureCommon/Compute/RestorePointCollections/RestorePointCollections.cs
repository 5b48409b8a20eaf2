/*
 * Reads, lists, creates and deletes restore point collections through the resource management
 * service, using the shared ARMRESTOps helper for each request. One URL builder addresses a single
 * collection by group and name and serves get, create and delete alike. The list builder targets
 * either one group or the whole subscription. Creation first serializes a small body of location,
 * optional tags and source resource id, leaving out empty members. Listing is paged as with
 * images: a first call returns a nextLink, which GetNextRestorePointCollections follows until it
 * is empty. Every public operation returns a success flag and records exceptions in
 * LastErrorString.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections
{
    /// <summary>
    /// Maps the "value" array of a list response onto a list of collections.
    /// </summary>
    class RestorePointCollections
    {
        [JsonProperty("value")]
        public List<RestorePointCollection> RestorePointCollectionList { get; set; }

        public static RestorePointCollections FromJSON(string jsonString)
        {
            // JObject.Parse throws on text that is not a JSON object, so bad input yields an
            // exception rather than a null result.
            JObject jsonObject = JObject.Parse(jsonString);
            return jsonObject?.ToObject<RestorePointCollections>();
        }
    }

    /// <summary>
    /// Source of a new collection. ComposeCreateBody sets only Id, so Location stays null and the
    /// ignore-defaults setting drops it from the JSON.
    /// </summary>
    class CreateBodySource
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }
    }

    class CreateBodyProperties
    {
        [JsonProperty("source")]
        public CreateBodySource Source { get; set; }
    }

    /// <summary>
    /// Top-level body of the create request: the collection's location, optional tags and
    /// properties.source.
    /// </summary>
    class CreateBody
    {
        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("tags")]
        public Dictionary<string, string> Tags { get; set; }

        /// <summary>
        /// Created up front so ComposeCreateBody can set Properties.Source without a null check. As
        /// a result, "properties" is always serialized.
        /// </summary>
        [JsonProperty("properties")]
        public CreateBodyProperties Properties { get; set; } = new CreateBodyProperties();

        public static CreateBody FromJSON(string jsonString)
        {
            JObject jsonObject = JObject.Parse(jsonString);
            return jsonObject?.ToObject<CreateBody>();
        }

        /// <summary>
        /// DefaultValueHandling.Ignore leaves out every member that holds its default, which is
        /// null for these string, dictionary and object members. For example, location "eastus"
        /// with source id "S" and no tags gives
        /// {"location":"eastus","properties":{"source":{"id":"S"}}}.
        /// </summary>
        public string ToJSON()
        {
            JsonSerializerSettings jsonSettings = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(this, jsonSettings);
        }
    }

    public class RestorePointCollectionRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Created on the first read of RPOps, which passes this instance to it, and reused on
        /// every later read.
        /// </summary>
        private RestorePoints.RestorePointRESTOps _rpOps = null;
        internal RestorePoints.RestorePointRESTOps RPOps
        {
            get
            {
                if (_rpOps == null)
                {
                    _rpOps = new RestorePoints.RestorePointRESTOps(this);
                }

                return _rpOps;
            }
        }

        private RestorePoints.DiskRestorePoints.DiskRestorePointRESTOps _drpOps = null;
        private RestorePoints.DiskRestorePoints.DiskRestorePointRESTOps DRPOps
        {
            get
            {
                if (_drpOps == null)
                {
                    _drpOps = new RestorePoints.DiskRestorePoints.DiskRestorePointRESTOps(this);
                }

                return _drpOps;
            }
        }

        /// <summary>
        /// Sent as the api-version query parameter by every URL built in this class.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-08-01";

        public RestorePointCollectionRESTOps(IAzureConnection connection, IAzureLogger logger, ILastErrorInfoCallback lastErrorInfoCallback, System.Threading.CancellationTokenSource cancellationTokenSource) : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }

        internal string GenerateRPCollectionURL(string resourceGroup, string collectionName, bool bExpand)
        {
            // The trailing ampersand is why this text goes before api-version. With bExpand true,
            // collection c1 ends in
            // "restorePointCollections/c1?$expand=restorePoints&api-version=...". With false, it
            // ends in "c1?api-version=...". Create and delete always pass false.
            string expandParm = bExpand ? "$expand=restorePoints&" : "";
            return String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/restorePointCollections/{3}?{4}api-version={5}",
                                 AzConnection.GetManagementEndPoint(),          //{0}
                                 AzConnection.GetSubscriptionId(),              //{1}
                                 resourceGroup,                                 //{2}
                                 collectionName,                                //{3}
                                 expandParm,                                    //{4}
                                 RESTAPIVersion);                               //{5}
        }

        /// <summary>
        /// Either resource group, or all restore point collections in subscription
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <returns></returns>
        internal string GenerateListURL(string resourceGroup)
        {
            // A null or empty resource group selects the subscription-wide list.
            if (String.IsNullOrEmpty(resourceGroup))
            {
                return String.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/restorePointCollections?api-version={2}",
                                     AzConnection.GetManagementEndPoint(),      //{0}
                                     AzConnection.GetSubscriptionId(),          //{1}
                                     RESTAPIVersion);                           //{2}
            }
            else
            {
                return String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/restorePointCollections?api-version={3}",
                                     AzConnection.GetManagementEndPoint(),        //{0}
                                     AzConnection.GetSubscriptionId(),            //{1}
                                     resourceGroup,                               //{2}
                                     RESTAPIVersion);                             //{3}
            }
        }

        public bool GetRestorePointCollection(string resourceGroup, string restorePointCollectionName, bool bIncludeChildren, out RestorePointCollection restorePointCollection)
        {
            restorePointCollection = null;

            bool bSuccess = false;
            try
            {
                // These checks throw inside the try. An empty group or name therefore ends as a
                // false return with the argument message in LastErrorString, not as an exception
                // to the caller. bIncludeChildren turns on the expand query in the URL.
                if (string.IsNullOrEmpty(resourceGroup))
                {
                    throw new ArgumentException("Cannot Be Null or Empty", "resourceGroup");
                }

                if (string.IsNullOrEmpty(restorePointCollectionName))
                {
                    throw new ArgumentException("Cannot Be Null or Empty", "restorePointCollectionName");
                }

                string url = GenerateRPCollectionURL(resourceGroup, restorePointCollectionName, bIncludeChildren);

                bSuccess = ARMRESTOps.GetResource(url, out string jsonRestorePointCollection, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    restorePointCollection = RestorePointCollection.FromJSON(jsonRestorePointCollection);
                    AzureLogger.Debug("GetRestorePointCollection", "Successfully got restore point collection [{0}] from resource group [{1}]", restorePointCollectionName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("GetRestorePointCollection", "Failed to get restore point collection [{0}] in resource group [{1}].  Error [{2}]", restorePointCollectionName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetRestorePointCollection", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// resourceGroup may be null or empty to list across the whole subscription. Only the first
        /// page is returned, with nextLink set when more pages exist. Both out values stay null on
        /// failure.
        /// </summary>
        public bool GetRestorePointCollections(string resourceGroup, out List<RestorePointCollection> restorePointCollections, out string nextLink)
        {
            restorePointCollections = null;
            nextLink = null;

            bool bSuccess = false;
            try
            {
                // Used only for log text; the URL builder receives the original value.
                string resourceGroupText = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug("GetRestorePointCollections", "Getting restorePointCollections in resource group [{0}]", resourceGroupText);

                string url = GenerateListURL(resourceGroup);

                bSuccess = ARMRESTOps.ListResources(url, out string json, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    // ResponseList may be null for an empty page, so the logged count falls back
                    // to 0.
                    ListResponse<RestorePointCollection> listResponseInfo = ListResponse<RestorePointCollection>.FromJSON(json);

                    restorePointCollections = listResponseInfo.ResponseList;
                    nextLink = listResponseInfo.NextLink;
                    AzureLogger.Debug("GetRestorePointCollections", "Successfully got [{0}] restorePointCollections in resource group [{1}].  NextLink=[{2}]", restorePointCollections?.Count ?? 0, resourceGroupText, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetRestorePointCollections", "Failed to get restorePointCollections in resource group [{0}].  Error [{1}]", resourceGroupText, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetRestorePointCollections", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// This assumes nextLink is set by previous call on this instance and the query parms were identical
        /// </summary>
        public bool GetNextRestorePointCollections(string resourceGroup, ref string nextLink, out List<RestorePointCollection> restorePointCollections)
        {
            // nextLink must be the link returned by the previous page call and is requested as is.
            // resourceGroup only feeds the log text. On success nextLink is overwritten with the
            // next page's link, which is empty on the last page, so callers loop until it is
            // empty. On failure it is left unchanged.
            restorePointCollections = null;

            bool bSuccess = false;
            try
            {
                string resourceGroupText = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug("GetNextRestorePointCollections", "Getting next page of restorePointCollections in resource group [{0}]", resourceGroupText);

                bSuccess = ARMRESTOps.ListResources(nextLink, out string json, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    ListResponse<RestorePointCollection> listResponseInfo = ListResponse<RestorePointCollection>.FromJSON(json);

                    restorePointCollections = listResponseInfo.ResponseList;
                    nextLink = listResponseInfo.NextLink;
                    AzureLogger.Debug("GetNextRestorePointCollections", "Successfully got [{0}] restorePointCollections in resource group [{1}].  NextLink=[{2}]", restorePointCollections?.Count ?? 0, resourceGroupText, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextRestorePointCollections", "Failed to get restorePointCollections in resource group [{0}].  Error [{1}]", resourceGroupText, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetNextRestorePointCollections", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Tags are copied into a new dictionary, so later changes to the caller's dictionary do
        /// not alter the body. A null or empty tag set leaves Tags null, which removes "tags" from
        /// the output. Any location attached to the source is never set here.
        /// </summary>
        internal string ComposeCreateBody(string location, string sourceResourceId, IDictionary<string, string> tags)
        {
            CreateBody createBody = new CreateBody();

            createBody.Location = location;
            createBody.Properties.Source = new CreateBodySource { Id = sourceResourceId };

            if (tags != null && tags.Count > 0)
            {
                createBody.Tags = new Dictionary<string, string>(tags);
            }

            return createBody.ToJSON();
        }

        /// <summary>
        /// Uses the same URL as a get, without expansion, and sends the composed body through
        /// ARMRESTOps.CreateResource. newRestorePointCollection stays null on failure or on an
        /// exception.
        /// </summary>
        internal bool CreateRestorePointCollection(string location, string resourceGroup, string restorePointCollectionName, string sourceResourceId, IDictionary<string, string> tags, out RestorePointCollection newRestorePointCollection)
        {
            newRestorePointCollection = null;

            bool bSuccess = false;
            try
            {
                string url = GenerateRPCollectionURL(resourceGroup, restorePointCollectionName, false);
                string body = ComposeCreateBody(location, sourceResourceId, tags);

                bSuccess = ARMRESTOps.CreateResource(url, body, out string jsonRestorePointCollection, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    // When the create response has no body, the new collection is read back with a
                    // separate get, without its restore points. Otherwise it is parsed from the
                    // response text.
                    if (String.IsNullOrEmpty(jsonRestorePointCollection))
                    {
                        bSuccess = GetRestorePointCollection(resourceGroup, restorePointCollectionName, false, out newRestorePointCollection);
                    }
                    else
                    {
                        newRestorePointCollection = RestorePointCollection.FromJSON(jsonRestorePointCollection);
                    }

                    AzureLogger.Debug("CreateRestorePointCollection", "Created restore point collection [{0}] in resource group [{1}] with source ID [{2}]", restorePointCollectionName, resourceGroup, sourceResourceId);
                }
                else
                {
                    AzureLogger.Error("CreateRestorePointCollection", "Error creating restore point collection [{0}] in resource group [{1}] with source ID [{2}]", restorePointCollectionName, resourceGroup, sourceResourceId);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("CreateRestorePointCollection", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Targets the same single-collection URL, without expansion. bSkipAsyncPoll is passed to
        /// ARMRESTOps.DeleteResource unchanged and echoed in the success log.
        /// </summary>
        public bool DeleteRestorePointCollection(string resourceGroup, string restorePointCollectionName, bool bSkipAsyncPoll = false)
        {
            bool bSuccess = false;
            try
            {
                string url = GenerateRPCollectionURL(resourceGroup, restorePointCollectionName, false);

                bSuccess = ARMRESTOps.DeleteResource(url, bSkipAsyncPoll, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    AzureLogger.Debug("DeleteRestorePointCollection", "Deleted restore point collection [{0}] in resourceGroup [{1}], SkipAsyncPoll = [{2}]", restorePointCollectionName, resourceGroup, bSkipAsyncPoll);
                }
                else
                {
                    AzureLogger.Error("DeleteRestorePointCollection", "Error deleting restore point collection [{0}] in resourceGroup [{1}].  Error [{2}]", restorePointCollectionName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("DeleteRestorePointCollection", "Exception - [{0}]", e.ToString());
            }

            return bSuccess;
        }
    }
}
