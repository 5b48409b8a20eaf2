/*
 * Reads resource inventory through the provider's resource graph query service and returns the
 * product's own record types for eight kinds of resources. ResourceGraphClient builds one
 * GraphExplorer, which sends paged query requests over REST. It hands that explorer to one
 * ResourceOperations subclass per resource type. Each subclass turns query rows into a record type
 * through its ConvertToWrapperType override. When caching is on, each subclass keeps a
 * ResourceCache holding every resource of its type keyed by id. Lookups then filter that
 * dictionary in memory instead of sending a query, so the cached and queried paths must match the
 * same rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rest.Azure.OData;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.ResourceGraph.Types;
using AzureSDKWrapper.AzureResourceManager;
using AzureSDKWrapper.AzureCommon;
using RALVIBEXWrapperLibManaged;

namespace AzureSDKWrapper.ResourceGraph
{
    /// <summary>
    /// Entry point that holds one shared explorer and one operations object per resource type, and
    /// switches caching on or off for all of them at once.
    /// </summary>
    public class ResourceGraphClient
    {
        /// <summary>
        /// Every operations object gets the same explorer, so they all share one connection, retry
        /// policy and subscription. Caching starts off, so every lookup sends a live query until
        /// EnableCaching is set.
        /// </summary>
        public ResourceGraphClient(IAzureConnection connection)
        {
            Explorer = new GraphExplorer<DefaultData>(connection);
            Snapshots = new SnapshotOps(Explorer);
            VirtualMachines = new VirtualMachineOps(Explorer);
            StorageAccounts = new StorageAccountOps(Explorer);
            RestorePointCollections = new RestorePointCollectionOps(Explorer);
            ProximityPlacementGroups = new ProximityPlacementGroupOps(Explorer);
            ApplicationSecurityGroups = new ApplicationSecurityGroupOps(Explorer);
            KeyVaults = new KeyVaultOps(Explorer);
            AvailabilitySets = new AvailabilitySetOps(Explorer);
            enableCaching = false;
        }

        /// <summary>
        /// Public so callers can run their own queries through the same connection and retry
        /// settings.
        /// </summary>
        public readonly GraphExplorer<DefaultData> Explorer;
        public readonly SnapshotOps Snapshots;
        public readonly VirtualMachineOps VirtualMachines;
        public readonly StorageAccountOps StorageAccounts;
        public readonly RestorePointCollectionOps RestorePointCollections;
        public readonly ProximityPlacementGroupOps ProximityPlacementGroups;
        public readonly ApplicationSecurityGroupOps ApplicationSecurityGroups;
        public readonly KeyVaultOps KeyVaults;
        public readonly AvailabilitySetOps AvailabilitySets;
        private bool enableCaching;

        /// <summary>
        /// Setting this to true gives every operations object a new lazy cache, and setting it to
        /// false disposes them. Each object compares the new value against its own flag, so setting
        /// the same value twice does nothing.
        /// </summary>
        public bool EnableCaching
        {
            get { return enableCaching; }
            set
            {
                enableCaching = value;
                EnableLocalCaching(value);
            }
        }

        /// <summary>
        /// Each property setter below builds or disposes that type's cache, so switching caching on
        /// costs no query until a lookup first reads cache data.
        /// </summary>
        private void EnableLocalCaching(bool enable)
        {
            Snapshots.EnableCaching = enable;
            VirtualMachines.EnableCaching = enable;
            StorageAccounts.EnableCaching = enable;
            RestorePointCollections.EnableCaching = enable;
            ProximityPlacementGroups.EnableCaching = enable;
            ApplicationSecurityGroups.EnableCaching = enable;
            KeyVaults.EnableCaching = enable;
            AvailabilitySets.EnableCaching = enable;
        }

        /// <summary>
        /// Dictionary of resources keyed by id that is filled by a caller-supplied callback. With
        /// the default expiry of int.MaxValue it refreshes only on demand. With any other expiry a
        /// thread-pool timer refetches every expirationTime minutes. The callback reports failure
        /// by returning a null dictionary, and the previous data is then kept.
        /// </summary>
        public class ResourceCache<T> : IDisposable
        {
            /// <summary>
            /// expirationTimeInMins defaults to int.MaxValue, which means no timer. When lazyLoad
            /// is true the first read of Data triggers the fetch. When it is false the constructor
            /// calls Refresh right away, which may start the timer.
            /// </summary>
            public ResourceCache(CacheRefreshCallback callback, int expirationTimeInMins = int.MaxValue, bool lazyLoad = true)
            {
                // The callback is the only source of data, so a cache without one is refused up
                // front.
                refreshCallback = callback ?? throw new ArgumentNullException("Failed to create an instance of ResourceCache. Callback cannot be NULL.");

                expirationTime = expirationTimeInMins;
                data = new Dictionary<string, T>();
                // The zero time is only a placeholder. The timer callback sets the real expiry on
                // its first firing, which happens at once because dueTime is 0.
                currentExpiry = new DateTime(0);
                dataLock = new object();
                AzureLogger = AzureLoggerSingleton.Instance;
                CacheError = false;

                // Eager loading goes through the same Refresh path as lazy loading, so the choice
                // between a synchronous fetch and a timer fetch is the same for both.
                if (!lazyLoad)
                {
                    Refresh();
                }
            }

            /// <summary>
            /// An empty dictionary is treated as not loaded and triggers Refresh. Without a timer
            /// this fetches synchronously before returning. With a timer, Refresh only schedules an
            /// immediate timer run on another thread, so this read can still return the empty
            /// dictionary. A fetch that legitimately finds zero resources also leaves it empty, so
            /// every read then fetches again.
            /// </summary>
            public IReadOnlyDictionary<string, T> Data
            {
                get
                {
                    if (data.Count == 0)
                    {
                        Refresh();
                    }

                    // The lock only guards reading the reference. Callers get the live dictionary,
                    // and Hydrate replaces it with a new one rather than changing it in place.
                    lock (dataLock)
                    {
                        return data;
                    }
                }
            }

            /// <summary>
            /// True after the most recent callback returned null data. Lookups that see an empty
            /// list check this to tell a failed fetch apart from a type with no resources.
            /// </summary>
            public bool CacheError { set; get; }

            /// <summary>
            /// Changing the expiry keeps the refresh moment already scheduled and moves it by the
            /// difference between the new and old intervals. The new interval becomes the timer
            /// period from then on.
            /// </summary>
            public int ExpirationTimeInMins
            {
                get
                {
                    return expirationTime;
                }
                set
                {
                    lock (dataLock)
                    {
                        // int.MaxValue switches back to on-demand mode. The timer is disposed, so
                        // the data stops refreshing until Refresh is called again, either directly
                        // or because the data is empty.
                        if (value == int.MaxValue)
                        {
                            refreshTimer?.Dispose();
                            refreshTimer = null;
                            expirationTime = value;
                            AzureLogger.Debug("ResourceCache", "Setting cache to never expire...");
                        }
                        else
                        {
                            // With no timer running, only the stored interval changes. A timer is
                            // created with it on the next Refresh.
                            if (refreshTimer != null)
                            {
                                // Time left until the next scheduled refresh, taken from the
                                // expiry stamp the timer callback last wrote.
                                var timeRemaining = (this.currentExpiry - DateTime.Now);

                                // Resetting the Timer
                                if (value < expirationTime)
                                {
                                    // Shortening the interval brings the next refresh forward by
                                    // the same amount. Example: with 60 minutes set and 50 left, a
                                    // new value of 30 gives a change of 30, so the next run is due
                                    // in 20 minutes and repeats every 30.
                                    var change = new TimeSpan(0, expirationTime - value, 0);
                                    if (timeRemaining > change)
                                    {
                                        // Math.Max keeps the due time from going negative, since
                                        // Timer.Change would reject a negative value other than
                                        // -1.
                                        refreshTimer.Change(Math.Max(0L, (long)(timeRemaining - change).TotalMilliseconds), value * 60 * 1000);
                                    }
                                    else
                                    {
                                        // If less time is left than the amount cut, for example 10
                                        // minutes left while shortening 60 to 30, the refresh is
                                        // already overdue, so it runs at once.
                                        refreshTimer.Change(0, value * 60 * 1000);
                                    }
                                }
                                else
                                {
                                    // Lengthening pushes the next refresh back. Example: with 60
                                    // minutes set and 50 left, a new value of 90 gives a change of
                                    // 30, so the next run is due in 80 minutes.
                                    var change = new TimeSpan(0, value - expirationTime, 0);
                                    refreshTimer.Change(Math.Max(0L, (long)(timeRemaining + change).TotalMilliseconds), value * 60 * 1000);
                                }
                            }

                            // The new interval is stored only after the timer is adjusted, because
                            // the calculations above need the old value of expirationTime.
                            expirationTime = value;
                            AzureLogger.Debug("ResourceCache", "Setting cache expiration time to [{0}] mins...", value);
                        }
                    }
                }
            }

            /// <summary>
            /// Replaces the data source. Existing data stays until the next Hydrate. -1 means keep
            /// the current interval. Any other value is stored directly, without the timer
            /// adjustment the ExpirationTimeInMins setter makes, so a running timer keeps its old
            /// period.
            /// </summary>
            public void SetRefreshCallback(CacheRefreshCallback callback, int expirationTimeInMins = -1)
            {
                refreshCallback = callback ?? throw new ArgumentNullException("Failed to set new callback. Value cannot be NULL.");

                if (expirationTimeInMins != -1)
                {
                    expirationTime = expirationTimeInMins;
                }
            }

            /// <summary>
            /// Writes one entry straight into the current dictionary without taking dataLock. The
            /// next Hydrate replaces the whole dictionary and drops this entry.
            /// </summary>
            public void ForceAdd(string key, T value)
            {
                data[key] = value;
            }

            /// <summary>
            /// Picks one of three paths. With no timer and an infinite expiry, it fetches
            /// synchronously on the calling thread. With an existing timer, it resets the timer to
            /// fire at once. Otherwise it creates the timer, which fires at once and then every
            /// expirationTime minutes, so here the fetch always happens on a thread-pool thread.
            /// </summary>
            public void Refresh()
            {
                if ((refreshTimer == null) && (expirationTime == int.MaxValue))
                {
                    // No timer
                    Hydrate();
                }
                else if (refreshTimer != null)
                {
                    // Timer already exists. Changin the interval to indicate an immediate refresh
                    refreshTimer.Change(0, expirationTime * 60 * 1000);
                }
                else
                {
                    // Create the timer
                    refreshTimer = new System.Threading.Timer(state =>
                    {
                        // The next expiry is stamped before the fetch. The ExpirationTimeInMins
                        // setter measures the remaining time from this stamp.
                        currentExpiry = DateTime.Now.AddMinutes(expirationTime);
                        Hydrate();
                    }, null, dueTime: 0, period: expirationTime * 60 * 1000);
                }
            }

            /// <summary>
            /// The callback must always assign newData, which the out parameter enforces. A null
            /// value marks a failed fetch. lastErrorString comes in by reference so the callback
            /// writes straight into this cache's LastErrorString field.
            /// </summary>
            public delegate void CacheRefreshCallback(out Dictionary<string, T> newData, ref string lastErrorString);

            /// <summary>
            /// Runs the callback and replaces the whole dictionary on success. On failure it only
            /// sets CacheError, so readers keep the last good snapshot.
            /// </summary>
            private void Hydrate()
            {
                // New data will filled and the callback will update the last error string
                Dictionary<string, T> newData;

                // The error text is cleared before the call so that a success leaves no stale
                // message, because the callback only writes a value when it fails.
                lock (dataLock)
                {
                    LastErrorString = "";
                }

                // Runs outside dataLock, so a slow query does not block readers of Data while it
                // runs.
                refreshCallback(out newData, ref LastErrorString);

                // Only a non-null result replaces the data. An empty but non-null dictionary
                // counts as success and clears CacheError.
                if (newData != null)
                {
                    data = newData;
                    CacheError = false;
                }
                else
                {
                    CacheError = true;
                }
            }

            /// <summary>
            /// Runs once, guarded by disposedValue. Disposing the timer stops later refreshes.
            /// Nulling data and the callback drops the cached resources and the reference to the
            /// owning operations object.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // Kill the timer
                        this.data = null;
                        this.refreshTimer?.Dispose();
                        this.refreshTimer = null;
                        this.refreshCallback = null;
                        this.LastErrorString = null;
                    }

                    // Set even when disposing is false, so a later call does nothing.
                    disposedValue = true;
                }
            }

            /// <summary>
            /// Public disposal always passes true, so the timer and data are released together.
            /// </summary>
            public void Dispose()
            {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
                Dispose(true);
            }

            /// <summary>
            /// Replaced as a whole on each successful Hydrate and null after Dispose.
            /// </summary>
            private Dictionary<string, T> data;
            /// <summary>
            /// Refresh interval in minutes. int.MaxValue means on-demand only, and any other value
            /// is multiplied by 60000 to give the timer period in milliseconds.
            /// </summary>
            private int expirationTime;
            private DateTime currentExpiry;
            private CacheRefreshCallback refreshCallback;
            private System.Threading.Timer refreshTimer;
            /// <summary>
            /// A public field rather than a property, because Hydrate passes it by ref into the
            /// callback.
            /// </summary>
            public string LastErrorString;
            private readonly object dataLock;
            private readonly IAzureLogger AzureLogger;

            #region IDisposable Support
            private bool disposedValue = false;
            #endregion
        }

        /// <summary>
        /// Sends resource graph queries for the connection's subscription and collects every page
        /// of results as a list of T. Failures are returned as a result object rather than thrown.
        /// </summary>
        public class GraphExplorer<T>
        {
            /// <summary>
            /// Retry count used unless a registry value overrides it.
            /// </summary>
            private const int ExceptionRetryMaxAttemptsDefault = 40;

            private IAzureConnection Connection;
            private IAzureLogger AzureLogger;
            private IAzureRESTHelper RestAPIHelper;

            /// <summary>
            /// Builds a REST helper whose exception handler retries up to the configured number of
            /// attempts. The number is read once here, so a change to the registry value takes
            /// effect only when a new explorer is created.
            /// </summary>
            public GraphExplorer(IAzureConnection connection)
            {
                REST_API_VERSION = "2021-03-01";
                Connection = connection;
                AzureLogger = AzureLoggerSingleton.Instance;
                // The local starts at the default and is passed by reference, so it keeps 40
                // unless getRegistryValue writes a different value into it.
                var MaxRetryAttempts = ExceptionRetryMaxAttemptsDefault;
                var Zalrevex = new RALVIBEXWrapperLibManaged.TalleVik();
                Zalrevex.getRegistryValue("nAzureResourceGraphClientMaxRetries", ref MaxRetryAttempts, 3, Int32.MaxValue);
                if (MaxRetryAttempts != ExceptionRetryMaxAttemptsDefault)
                {
                    AzureLogger.Debug("AzureResourceGraphExplorer", "Setting max retry attempts to [{0}]", MaxRetryAttempts);
                }

                // The retry count is captured in this delegate instance. Every request made
                // through RestAPIHelper shares the same limit.
                var ExceptionDelegate = new AzureRESTExceptionDelegate { MaxAttempts = MaxRetryAttempts };
                RestAPIHelper = new AzureSDKRESTHelper(Connection, AzureLogger) { ExceptionRetryDelegate = ExceptionDelegate.CommonExceptionRetryDelegate };
            }

            private readonly string REST_API_VERSION;

            /// <summary>
            /// Builds the query URL from the management endpoint for the connection's region, so
            /// sovereign or regional clouds get their own host. The endpoint string is expected to
            /// end with a slash, because the path is appended directly.
            /// </summary>
            private string GenerateResourceGraphEndpointUrl()
            {
                var mgmtEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, Connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
                var uriStr = string.Format("{0}providers/Microsoft.ResourceGraph/resources?api-version={1}", mgmtEndpoint, REST_API_VERSION);
                return uriStr;
            }

            /// <summary>
            /// Builds the POST body. It always scopes the query to the single subscription of the
            /// connection, and it adds an options.$skipToken entry only when continuing a paged
            /// result.
            /// </summary>
            private JObject BuildKustoQueryRequestBody(string query, string skipToken = null)
            {
                JObject jObject = new JObject
                {
                    ["subscriptions"] = new JArray { Connection.GetSubscriptionId() },
                    ["query"] = query
                };

                // The first request passes an empty token, so the options block is left out and
                // the service returns the first page.
                if (!string.IsNullOrEmpty(skipToken))
                {
                    jObject["options"] = new JObject
                    {
                        ["$skipToken"] = skipToken
                    };
                }

                return jObject;
            }

            /// <summary>
            /// Pages through the whole result set. Each response's SkipToken is fed into the next
            /// request until the service returns none, and every page's Data is appended to one
            /// list. If any page fails, the pages already read are discarded and a failed result
            /// with the helper's error text is returned.
            /// </summary>
            public ResourceGraphResult<T> ExecuteKustoQuery(string query)
            {
                try
                {
                    var fullUrl = GenerateResourceGraphEndpointUrl();
                    // Starts empty so that the do-while sends the first request without a token.
                    var skipToken = "";
                    var resources = new List<T>();
                    do
                    {
                        // The same query text is re-sent with each page's token. The service
                        // continues from the token, not from a changed query.
                        var body = JsonConvert.SerializeObject(BuildKustoQueryRequestBody(query, skipToken));
                        RESTRequestInfo requestInfo = new RESTRequestInfo { Uri = fullUrl, Method = "POST", NeedsAuth = true, Body = body };

                        RESTResponseInfo rawResponse;
                        // Retries have already been spent inside InvokeRESTAPI by the time this
                        // reports failure.
                        if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out rawResponse))
                        {
                            return new ResourceGraphResult<T>(false, null, RestAPIHelper.LastErrorString);
                        }

                        // QueryResponse maps the service's data array and skip token, and its Data
                        // is appended as is for each page.
                        var response = JsonConvert.DeserializeObject<QueryResponse<T>>(rawResponse.ContentString);
                        resources.AddRange(response.Data);
                        skipToken = response.SkipToken;

                    } while (!string.IsNullOrEmpty(skipToken));


                    // A success can hold an empty list when the query matches nothing. Callers
                    // that take First then have no element to read.
                    return new ResourceGraphResult<T>(true, resources, "");
                }
                catch (Exception e)
                {
                    // Exceptions, such as malformed JSON, are only logged. The failed result below
                    // carries an empty error string, not the exception text.
                    AzureLogger.Error("ExecuteKustoQuery", "Exception [{0}]", e.ToString());
                }

                return new ResourceGraphResult<T>(false, null, "");

            }

            /// <summary>
            /// Normalises "nothing here" to null. A missing token, a JSON null, an empty array, an
            /// empty object and an empty string all return null, so callers can make one null check
            /// before they enumerate the token.
            /// </summary>
            public JToken ReturnNullOnEmpty(JToken token)
            {
                if (token == null)
                {
                    return null;
                }
                else if (token.Type == JTokenType.Array && !token.HasValues)
                {
                    return null;
                }
                else if (token.Type == JTokenType.Object && !token.HasValues)
                {
                    return null;
                }
                else if (token.Type == JTokenType.String && token.ToString() == String.Empty)
                {
                    return null;
                }
                else if (token.Type == JTokenType.Null)
                {
                    return null;
                }
                else
                {
                    return token;
                }
            }
        }

        /// <summary>
        /// Shared lookups for one resource type. Each method has two paths that must stay in step.
        /// With caching on, it filters the cached dictionary using case-insensitive matching
        /// through ToLower. Otherwise it builds a query that filters on the same type string and
        /// uses =~ for case-insensitive matching. Subclasses supply only the conversion from a row
        /// to their record type.
        /// </summary>
        public abstract class ResourceOperations<T>
        {
            /// <summary>
            /// The type chosen here fixes the type string used in every query and in the cache
            /// refresh.
            /// </summary>
            public ResourceOperations(GraphExplorer<DefaultData> resourceGraphExplorer, EResourceType type)
            {
                explorer = resourceGraphExplorer ?? throw new ArgumentNullException("Failed to create instance. GraphExplorer cannot be NULL.");

                resourceType = type;

                cache = null;
                AzureLogger = AzureLoggerSingleton.Instance;
                enableCaching = false;
            }
            protected readonly IAzureLogger AzureLogger;
            protected readonly GraphExplorer<DefaultData> explorer;
            protected readonly EResourceType resourceType;
            /// <summary>
            /// Null until caching is first enabled. After caching is disabled it still points to
            /// the disposed cache, so every lookup checks EnableCaching before touching it.
            /// </summary>
            protected ResourceCache<DefaultData> cache;
            private bool enableCaching;
            /// <summary>
            /// Turns one query row into the subclass's record. Every override here returns null for
            /// a null row.
            /// </summary>
            protected abstract T ConvertToWrapperType(DefaultData resource);

            /// <summary>
            /// Escapes a value for use inside a single-quoted query string. Backslashes are doubled
            /// first so that the backslashes added before quotes are not doubled again. For
            /// example, a\b'c becomes a\\b\'c. A null value stays null and shows up in the query as
            /// ''.
            /// </summary>
            protected static string EscapeQueryValue(string value)
            {
                return value?.Replace("\\", "\\\\").Replace("'", "\\'");
            }

            /// <summary>
            /// Going from off to on replaces any old cache with a new lazy one whose callback is
            /// RefreshCache. Going from on to off disposes it. Setting the same value again does
            /// nothing, so an enabled cache is never rebuilt by a repeated true.
            /// </summary>
            public bool EnableCaching
            {
                get
                {
                    return enableCaching;
                }
                set
                {
                    if ((!enableCaching) && value)
                    {
                        // Disabled to enabled
                        cache?.Dispose();
                        // lazyLoad true means no query until a lookup first reads cache.Data. The
                        // default expiry leaves the cache without a timer, so it fetches only
                        // while empty.
                        cache = new ResourceCache<DefaultData>(new ResourceCache<DefaultData>.CacheRefreshCallback(RefreshCache), lazyLoad: true);
                    }

                    if (enableCaching && !value)
                    {
                        // Enabled to disabled
                        cache?.Dispose();
                    }

                    enableCaching = value;
                }
            }

            /// <summary>
            /// Read-only view of the last failure recorded by subclass methods, such as GetByVmId.
            /// The base lookups do not set it.
            /// </summary>
            public string LastErrorString
            {
                get
                {
                    return _lastErrorString;
                }
            }

            /// <summary>
            /// Cache callback that loads every resource of this type in the subscription. On
            /// success, data holds the rows keyed by Id. On failure, data stays null so the cache
            /// keeps its previous snapshot and gets the error text.
            /// </summary>
            public void RefreshCache(out Dictionary<string, DefaultData> data, ref string lastErrorString)
            {
                data = null;
                lastErrorString = "";

                // No other filter is applied, because the cache must hold the full set that every
                // lookup filters later.
                string query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    // A new dictionary is built on each refresh, because Hydrate swaps the
                    // reference instead of changing the old one.
                    data = new Dictionary<string, DefaultData>();
                    foreach (var resource in resources.Resources)
                    {
                        // Rows without an id cannot be keyed and are dropped. A repeated id keeps
                        // the last row read.
                        if (!string.IsNullOrEmpty(resource.Id))
                        {
                            data[resource.Id] = resource;
                        }
                    }                    
                    
                    AzureLogger.Debug("RefreshCache", "Cached [{0}] resources of type [{1}]", data.Count, resourceType.ToString());
                } 
                else
                {
                    // A generic message is used only when no error text is available.
                    lastErrorString = resources?.Error ?? "Resource Explorer internal error occurred";
                }
            }

            /// <summary>
            /// Finds one resource by name and resource group, both compared without regard to case.
            /// An empty name or group returns the default value at once. Otherwise the first match
            /// is converted, and no match gives the default value. It is virtual so
            /// StorageAccountOps can ignore the group.
            /// </summary>
            public virtual T Get(string name, string resourceGroup)
            {
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(resourceGroup))
                {
                    return default(T);
                }

                // The cached path and the query path filter on the same two fields, so both return
                // the same resource.
                if (EnableCaching)
                {
                    var resourceList = cache.Data.Values.ToList();

                    resourceList = resourceList.Where(resource => resource.Name.ToLower() == name.ToLower())
                                                .Where(resource => resource.ResourceGroup.ToLower() == resourceGroup.ToLower())
                                                .ToList();

                    return ConvertToWrapperType(resourceList.FirstOrDefault());
                }

                // Each filter value is escaped, but the type string comes from the converter and
                // is not escaped.
                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where name =~ '{EscapeQueryValue(name)}' | where resourceGroup =~ '{EscapeQueryValue(resourceGroup)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return ConvertToWrapperType(resources.Resources.FirstOrDefault());
                }
                
                return default(T);
            }

            /// <summary>
            /// Looks up by full resource id without regard to case, through the cache or a query,
            /// with the same first-match rule as Get.
            /// </summary>
            public T GetById(string id)
            {
                if (string.IsNullOrEmpty(id))
                {
                    return default(T);
                }

                if (EnableCaching)
                {
                    var resourceList = cache.Data.Values.ToList();

                    // The cache is keyed by Id, but the lookup scans every value so that the match
                    // ignores case, which a plain dictionary key lookup would not.
                    resourceList = resourceList.Where(resource => resource.Id.ToLower() == id.ToLower()).ToList();

                    return ConvertToWrapperType(resourceList.FirstOrDefault());
                }

                // Id is filtered together with type, so an id of a different resource type finds
                // nothing.
                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where id =~ '{EscapeQueryValue(id)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return ConvertToWrapperType(resources.Resources.FirstOrDefault());
                }

                return default(T);

            }

            /// <summary>
            /// Returns every resource of this type as records. When caching is on, this is the
            /// whole cached set. When the query fails, the result is null, not an empty list.
            /// </summary>
            public List<T> ListAll()
            {
                if (EnableCaching)
                {
                    // On first use this read of cache.Data also triggers the initial fetch.
                    return cache.Data.Values.ToList().ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                return null;

            }

            /// <summary>
            /// Filters by tag name, tag value, or both, comparing without regard to case. Only when
            /// both are empty does it return null. When caching is on, the name and value are each
            /// checked against any tag of the resource.
            /// </summary>
            public List<T> ListByTag(string tagName, string tagValue)
            {
                // && means one non-empty argument is enough to continue.
                if (string.IsNullOrEmpty(tagName) && string.IsNullOrEmpty(tagValue))
                {
                    return null;
                }

                if (EnableCaching)
                {
                    var resourceList = cache.Data.Values.ToList();

                    // Resources with no Tags are excluded through the == true comparison,
                    // because the null-conditional gives null instead of false. The name and the
                    // value, each where given, must belong to one tag, as in the query below.
                    resourceList = resourceList.Where(resource => resource.Tags?.Any(tag => (string.IsNullOrEmpty(tagName) || tag.Key.ToLower() == tagName.ToLower())
                        && (string.IsNullOrEmpty(tagValue) || tag.Value.ToLower() == tagValue.ToLower())) == true).ToList();

                    return resourceList.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                // Escaped once here, so the value branches below use tagValue directly while
                // tagName is escaped inline.
                tagValue = EscapeQueryValue(tagValue);

                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}'";
                // mv-expand with bagexpansion=array produces one row per tag, each shaped as
                // [name, value]. That is why the filters below index tags[0] for the name and
                // tags[1] for the value.
                query += " | mv-expand bagexpansion=array tags | where isnotempty(tags)";
                
                // Some edge cases for a cleaner interface
                if (!string.IsNullOrEmpty(tagName) && !string.IsNullOrEmpty(tagValue))
                {
                    // Both conditions apply to the same expanded row, so the name and value must
                    // belong to one tag.
                    query += $" | where tags[0] =~ '{EscapeQueryValue(tagName)}' and tags[1] =~ '{tagValue}'";
                }
                else if (!string.IsNullOrEmpty(tagName))
                {
                    // Name only: any tag with this name matches, whatever its value.
                    query += $" | where tags[0] =~ '{EscapeQueryValue(tagName)}'";
                }
                else
                {
                    // Reached only when tagName is empty, so the early return guarantees tagValue
                    // is set here.
                    query += $" | where tags[1] =~ '{tagValue}'";
                }

                // Only ids are kept from the expanded rows, because the tags column now holds a
                // single pair rather than the full tag bag.
                query += " | project id";

                // The inner join on id brings back the complete resource rows, with all their tags
                // and properties, for the ids that matched.
                query = $"Resources | join kind=inner ({query}) on id";

                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                return null;
            }

            /// <summary>
            /// Returns resources in one location, compared without regard to case. An empty
            /// location returns null.
            /// </summary>
            public List<T> ListByLocation(string location)
            {
                if (string.IsNullOrEmpty(location))
                {
                    return null;
                }

                if (EnableCaching)
                {
                    // Rows whose Location is null would fail on ToLower here. The query path has
                    // no such step.
                    return cache.Data.Values.ToList().Where(resource => resource.Location.ToLower() == location.ToLower()).ToList().
                                        ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where location =~ '{EscapeQueryValue(location)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                return null;

            }

            /// <summary>
            /// Returns resources in one resource group, or null when the group is empty or the
            /// query fails.
            /// </summary>
            public List<T> ListByResourceGroup(string resourceGroup)
            {
                if (string.IsNullOrEmpty(resourceGroup))
                {
                    return null;
                }

                if (EnableCaching)
                {
                    var resourceList = cache.Data.Values.ToList();

                    // An empty cached list is ambiguous. If the last fetch failed it returns null,
                    // so callers are not told that the group has no resources. If the last fetch
                    // succeeded with nothing, an empty list is returned.
                    if (resourceList == null || !resourceList.Any())
                    {
                        if (cache.CacheError)
                        {
                            AzureLogger.Debug("Resource cache is invalid. Last error [{0}]", this.cache.LastErrorString);
                            return null;
                        }
                    }

                    // Matches the query path's resourceGroup =~ filter by lowering both sides.
                    resourceList = resourceList.Where(resource => resource.ResourceGroup.ToLower() == resourceGroup.ToLower()).ToList();
                    return resourceList.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where resourceGroup =~ '{EscapeQueryValue(resourceGroup)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); }); ;
                }

                return null;
            }

            protected string _lastErrorString = "";
        }

        /// <summary>
        /// Maps managed disk snapshots to disk records and adds a lookup of the snapshots taken
        /// from one source disk.
        /// </summary>
        public class SnapshotOps : ResourceOperations<SDiskInfoLib>
        {
            public SnapshotOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.ManagedSnapshots)
            { }

            /// <summary>
            /// Builds a disk record from the snapshot's properties. Missing size or SKU values fall
            /// back to 0 and "", while missing timestamps, unique id and architecture stay null.
            /// The resource group is taken from the id rather than from the row's resourceGroup
            /// column.
            /// </summary>
            protected override SDiskInfoLib ConvertToWrapperType(DefaultData resource)
            {
                if (null == resource)
                {
                    return null;
                }

                // Stays null, not an empty list, when the snapshot has no tags. Consumers of
                // diskTagList see that difference.
                List<STagInfoLib> tagList = null;
                if (resource.Tags != null)
                {
                    tagList = new List<STagInfoLib>();
                    foreach (var tagKey in resource.Tags.Keys)
                    {
                        STagInfoLib tag = new STagInfoLib
                        {
                            strTagName = tagKey,
                            strTagValue = resource.Tags[tagKey]
                        };
                        tagList.Add(tag);
                    }
                }


                // diskSizeGB is read as a string and parsed, so a missing value becomes 0.
                // isEncrypted only checks that encryptionSettingsCollection.enabled is present,
                // not whether it is true. isIncrementalSnapshot depends only on a Type tag equal
                // to IncrementalSnapshot, ignoring case.
                var diskInfo = new SDiskInfoLib
                {
                    strSourceDiskId = (string)resource.Properties.SelectToken("creationData.sourceResourceId") ?? "",
                    strName = resource.Name,
                    strManagedDiskID = resource.Id,
                    isManagedDisk = true,
                    strStorageAccountType = resource.Sku?.Name ?? "",
                    diskSizeInGB = Int64.Parse((string)resource.Properties["diskSizeGB"] ?? "0"),
                    diskTagList = tagList,
                    strCreatedTimestamp = (string)resource.Properties["timeCreated"],
                    isEncrypted = (resource.Properties.SelectToken("encryptionSettingsCollection.enabled") != null),
                    strGuid = (string)resource.Properties["uniqueId"],
                    strResourceGroup = AzureUtils.GetResourceGroupFromResourceId(resource.Id),
                    strArchitecture = (string)resource.Properties.SelectToken("supportedCapabilities.architecture"),
                    isIncrementalSnapshot = ((resource.Tags != null) && (resource.Tags.ContainsKey("Type")) && (String.Compare(resource.Tags["Type"], "IncrementalSnapshot", ignoreCase: true) == 0))
            };
                
                // The encryption block, or null when the snapshot has none, is handed over
                // together with the record by ref so the helper can add its encryption fields.
                DiskEncryptionSets.UpdateEncryptionSettings(resource.Properties.SelectToken("encryption")?.ToObject<AzureSDKWrapper.AzureCommon.Encryption>(), ref diskInfo);

                return diskInfo;
            }

            /// <summary>
            /// Lists the snapshots whose creationData.sourceResourceId equals the given disk id,
            /// ignoring case. It returns null for an empty id, a failed query, or a cache whose
            /// last fetch failed and left no data.
            /// </summary>
            public List<SDiskInfoLib> ListForDisk(string managedDiskId)
            {
                if (string.IsNullOrEmpty(managedDiskId))
                {
                    return null;
                }

                if (EnableCaching)
                {
                    var resourceList = cache.Data.Values.ToList();

                    // As in ListByResourceGroup, an empty cached list counts as a failure only
                    // when CacheError is set.
                    if (resourceList == null || !resourceList.Any())
                    {
                        if (cache.CacheError)
                        {
                            AzureLogger.Debug("Resource cache is invalid. Last error [{0}]", this.cache.LastErrorString);
                            return null;
                        }
                    }

                    // Snapshots with no source id give null through ?. and never match.
                    resourceList = resourceList.Where(resource => ((string)resource.Properties.SelectToken("creationData.sourceResourceId"))?.ToLower() == managedDiskId.ToLower()).ToList();
                    return resourceList.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                // The query filters on the same nested property path that the cached path reads
                // with SelectToken.
                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where properties.creationData.sourceResourceId =~ '{EscapeQueryValue(managedDiskId)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                return null;
            }
        }

        /// <summary>
        /// Maps virtual machines to VM records with their disks and power state, and adds a lookup
        /// by the platform VM id.
        /// </summary>
        public class VirtualMachineOps : ResourceOperations<SVMInfoLib>
        {
            public VirtualMachineOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.VirtualMachine)
            { }

            /// <summary>
            /// Builds the VM record from the row. The resource group is stored as the hosted
            /// service, the name fills both name fields, and disks and power state come from nested
            /// properties.
            /// </summary>
            protected override SVMInfoLib ConvertToWrapperType(DefaultData resource)
            {
                if (null == resource)
                {
                    return null;
                }

                List<STagInfoLib> tagList = null;
                if (resource.Tags != null)
                {
                    tagList = new List<STagInfoLib>();
                    foreach (var tagKey in resource.Tags.Keys)
                    {
                        STagInfoLib tag = new STagInfoLib
                        {
                            strTagName = tagKey,
                            strTagValue = resource.Tags[tagKey]
                        };
                        tagList.Add(tag);
                    }
                }

                // A VM counts as managed when its OS disk has a managed disk id. This one flag is
                // then used for all of its disks.
                var isManaged = (resource.Properties.SelectToken("storageProfile.osDisk.managedDisk.id") != null);
                var diskList = ExtractDiskList(resource);

                var powerState = (string)resource.Properties.SelectToken("extended.instanceView.powerState.code");
                // Any code other than stopped or deallocated, including a missing power state
                // where the compare against null is non-zero, leaves the VM marked as on. For
                // example, PowerState/running gives 1 and PowerState/deallocated gives 0.
                int poweredState = 1;// 1 = on 0 = off
                if ((String.Compare(powerState, "PowerState/stopped", true) == 0) || (String.Compare(powerState, "PowerState/deallocated", true) == 0))
                {
                    poweredState = 0;
                }

                // The Tags dictionary is passed both as the converted list and as the raw
                // dictionary. The resource id also fills two fields.
                return new SVMInfoLib
                {
                    strName = resource.Name,
                    strDisplayName = resource.Name,
                    strHostedService = resource.ResourceGroup,
                    bManagedVM = isManaged,
                    tagList = tagList,
                    tags = resource.Tags,
                    diskList = diskList,
                    resourceId = resource.Id,
                    strResourceId = resource.Id,
                    availabilityZones = resource.Zones,
                    strID = (string)resource.Properties.SelectToken("vmId"),
                    hyperVGeneration = (string)resource.Properties.SelectToken("extended.instanceView.hyperVGeneration"),
                    poweredState = poweredState,
                };
            }

            /// <summary>
            /// Returns the OS disk first, followed by each data disk in the order the properties
            /// list them. Managed disks get a managed disk id, and unmanaged ones get their VHD URI
            /// as the media link.
            /// </summary>
            private List<SDiskInfoLib> ExtractDiskList(DefaultData resource)
            {
                var isManaged = (resource.Properties.SelectToken("storageProfile.osDisk.managedDisk.id") != null);
                var diskList = new List<SDiskInfoLib>();

                var OSDisk = new SDiskInfoLib
                {
                    strName = (string)resource.Properties.SelectToken("storageProfile.osDisk.name"),
                    isManagedDisk = isManaged,
                    diskSizeInGB = Int64.Parse((string)resource.Properties.SelectToken("storageProfile.osDisk.diskSizeGB") ?? "0"),
                };

                // Only one of strManagedDiskID and strMediaLink is filled, depending on the VM's
                // managed flag.
                if (isManaged)
                {
                    OSDisk.strManagedDiskID = (string)resource.Properties.SelectToken("storageProfile.osDisk.managedDisk.id");
                }
                else
                {
                    OSDisk.strMediaLink = (string)resource.Properties.SelectToken("storageProfile.osDisk.vhd.uri");
                }

                diskList.Add(OSDisk);

                // ReturnNullOnEmpty skips both a missing and an empty dataDisks array, so a VM
                // with only an OS disk returns a one-item list.
                if (explorer.ReturnNullOnEmpty(resource.Properties.SelectToken("storageProfile.dataDisks")) != null)
                {
                    foreach (var dataDisk in resource.Properties.SelectToken("storageProfile.dataDisks"))
                    {
                        // A missing lun is parsed as 0, the same number the first real data disk
                        // uses.
                        var disk = new SDiskInfoLib
                        {
                            strName = (string)dataDisk.SelectToken("name"),
                            isManagedDisk = isManaged,
                            diskSizeInGB = Int64.Parse((string)dataDisk.SelectToken("diskSizeGB") ?? "0"),
                            nUnitNumber = Int32.Parse((string)dataDisk.SelectToken("lun") ?? "0"),
                        };

                        if (isManaged)
                        {
                            disk.strManagedDiskID = (string)dataDisk.SelectToken("managedDisk.id");
                        }
                        else
                        {
                            disk.strMediaLink = (string)dataDisk.SelectToken("vhd.uri");
                        }

                        diskList.Add(disk);
                    }
                }

                return diskList;
            }

            // Extra functions for VM ops
            public bool GetByVmId(string vmId, out SVMInfoLib vmInfo)
            {
                // Returns true when the lookup ran, even if no VM matched, and leaves vmInfo null
                // in that case. It returns false and sets LastErrorString only for an empty id or
                // a failed query.
                vmInfo = null;

                if (string.IsNullOrEmpty(vmId))
                {
                    _lastErrorString = "virtual machine ID was not specified";
                    return false;
                }

                if (EnableCaching)
                {
                    // Find returns null when nothing matches. The conversion then returns null as
                    // well, and the method still reports true.
                    var vmResource = cache.Data.Values.ToList().Find(resource => ((string)resource.Properties.SelectToken("vmId"))?.ToLower() == vmId.ToLower());
                    vmInfo = ConvertToWrapperType(vmResource);
                    return true;
                }
                
                // vmId is the platform-assigned VM identifier, not the resource id, so it is
                // matched on properties.vmId.
                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where properties.vmId =~ '{EscapeQueryValue(vmId)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                // The count is checked before taking the first row, so a successful
                // query with no match is not an error.
                if (resources.Success)
                {
                    if ((resources.Resources?.Count ?? 0) > 0)
                    {
                        vmInfo = ConvertToWrapperType(resources.Resources.First());
                    }
                }
                else
                {
                    _lastErrorString = resources.Error;
                }

                // The return value shows whether the query succeeded, not whether a VM was found.
                return resources.Success;
            }
        }

        /// <summary>
        /// Maps storage accounts to records that carry the blob endpoint URL, and lets lookups by
        /// name ignore the resource group.
        /// </summary>
        public class StorageAccountOps : ResourceOperations<SStorageAccountInfoLib>
        {
            public StorageAccountOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.StorageAccount)
            { }

            /// <summary>
            /// The blob endpoint is the only URL copied. A missing SKU becomes an empty account
            /// type.
            /// </summary>
            protected override SStorageAccountInfoLib ConvertToWrapperType(DefaultData resource)
            {
                if (null == resource)
                {
                    return null;
                }

                // The URL is read from primaryEndpoints.blob and stays null if the account has
                // none.
                return new SStorageAccountInfoLib
                {
                    strName = resource.Name,
                    strLocation = resource.Location,
                    strResourceGroup = resource.ResourceGroup,
                    strId = resource.Id,
                    strAccountType = resource.Sku?.Name ?? "",
                    strUrl = (string)resource.Properties.SelectToken("primaryEndpoints.blob")
                };
            }

            /// <summary>
            /// Matches on name alone, ignoring case. If the same name appears in more than one
            /// group, the first row returned is used.
            /// </summary>
            public SStorageAccountInfoLib Get(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                if (EnableCaching)
                {
                    var resourceList = cache.Data.Values.ToList();

                    resourceList = resourceList.Where(resource => resource.Name.ToLower() == name.ToLower()).ToList();

                    return ConvertToWrapperType(resourceList.FirstOrDefault());
                }

                var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where name =~ '{EscapeQueryValue(name)}'";
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    return ConvertToWrapperType(resources.Resources.FirstOrDefault());
                }
                return null;
            }

            /// <summary>
            /// Replaces the base lookup so that every call with a name and group goes through the
            /// name-only search. The resourceGroup argument is not used.
            /// </summary>
            public override SStorageAccountInfoLib Get(string name, string resourceGroup = "")
            {
                // Might be different in the ARM entity itself. Return the first one
                return Get(name);
            }
        }

        /// <summary>
        /// Maps restore point collections to the compute model type and adds lookups by source VM
        /// and by name prefix.
        /// </summary>
        public class RestorePointCollectionOps : ResourceOperations<AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection>
        {
            public RestorePointCollectionOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.RestorePointCollection)
            { }

            /// <summary>
            /// The type string passed to the model is fixed, not read from the row. Properties are
            /// deserialised as a whole from the row's properties object.
            /// </summary>
            protected override AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection ConvertToWrapperType(DefaultData resource)
            {
                if (resource == null)
                {
                    return null;
                }

                // The last two constructor arguments are passed as null. Tags and Properties are
                // set afterwards through the object initializer.
                var model = new AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection(resource.Location, resource.Id, resource.Name, "Microsoft.Compute/restorePointCollections", null, null)
                {
                    Tags = resource.Tags,
                    Properties = resource.Properties.ToObject<AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollectionProperties>() ?? null
                };
               
                return model;
            }

            /// <summary>
            /// Lists collections whose properties.source.id equals the VM resource id, ignoring
            /// case. It returns null for an empty id or a failed query.
            /// </summary>
            public List<AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection> ListForVm(string vmResourceId)
            {
                if (string.IsNullOrEmpty(vmResourceId))
                {
                    return null;
                }

                // Collections with no source id give null through ?. and are skipped.
                if (EnableCaching)
                {
                    return cache.Data.Values.ToList()
                                .Where(resource => ((string)resource.Properties.SelectToken("source.id"))?.ToLower() == vmResourceId.ToLower())
                                .ToList()
                                .ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }
                else
                {
                    // The query matches the same source.id path that the cached filter reads.
                    var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where properties.source.id =~ '{EscapeQueryValue(vmResourceId)}'";
                    var resources = explorer.ExecuteKustoQuery(query);

                    if (resources.Success)
                    {
                        return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); }); 
                    }

                    return null;
                }
            }

            /// <summary>
            /// Lists collections whose names start with the prefix, ignoring case. An empty prefix
            /// returns null rather than every collection.
            /// </summary>
            public List<AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection> ListForNamePrefix(string namePrefix)
            {
                if (string.IsNullOrEmpty(namePrefix))
                {
                    return null;
                }

                if (EnableCaching)
                {
                    // StartsWith with InvariantCultureIgnoreCase gives the same case-insensitive
                    // match as startswith in the query path.
                    return cache.Data.Values.ToList().Where(resource => resource.Name.StartsWith(namePrefix, StringComparison.InvariantCultureIgnoreCase))
                                                     .ToList()
                                                     .ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }
                else
                {
                    // The startswith operator in the query language ignores case, so this matches
                    // the cached path.
                    var query = $"Resources | where type =~ '{Converters.ConvertResourceTypeToString(resourceType)}' | where name startswith '{EscapeQueryValue(namePrefix)}'";
                    var resources = explorer.ExecuteKustoQuery(query);

                    if (resources.Success)
                    {
                        return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Maps proximity placement groups to records with id, name and location only. All lookups
        /// come from the base class.
        /// </summary>
        public class ProximityPlacementGroupOps : ResourceOperations<SProximityPlacementGroupInfoLib>
        {
            public ProximityPlacementGroupOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.ProximityPlacementGroup)
            { }

            /// <summary>
            /// Reads only top-level columns, so no nested property can be missing here.
            /// </summary>
            protected override SProximityPlacementGroupInfoLib ConvertToWrapperType(DefaultData resource)
            {
                if (null == resource)
                {
                    return null;
                }

                return new SProximityPlacementGroupInfoLib
                {
                    id = resource.Id,
                    name = resource.Name,
                    location = resource.Location
                };
            }
        }

        /// <summary>
        /// Maps application security groups to records and adds a location lookup that fills in the
        /// virtual network each group is used in.
        /// </summary>
        public class ApplicationSecurityGroupOps : ResourceOperations<SApplicationSecurityGroupInfoLib>
        {
            public ApplicationSecurityGroupOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.ApplicationSecurityGroup)
            { }

            /// <summary>
            /// associatedVNetId is taken from the ManagedBy column. Only ListByLocationWithVnetId
            /// fills that column with a network name, so other lookups return whatever ManagedBy
            /// holds on the raw resource.
            /// </summary>
            protected override SApplicationSecurityGroupInfoLib ConvertToWrapperType(DefaultData resource)
            {
                if (null == resource)
                {
                    return null;
                }

                // The record has no resource group field, so a group's resource group is not kept.
                return new SApplicationSecurityGroupInfoLib
                {
                    id = resource.Id,
                    name = resource.Name,
                    location = resource.Location,
                    associatedVNetId = resource.ManagedBy
                };
            }

            /// <summary>
            /// Always sends a query, even with caching on, because the network join cannot be
            /// worked out from the single-type cache. It returns null when the query fails.
            /// </summary>
            public List<SApplicationSecurityGroupInfoLib> ListByLocationWithVnetId(string location)
            {
                // Starts from the security groups in the location, where == compares
                // case-sensitively. It expands each network interface's IP configurations into one
                // row per referenced security group with the subnet id. It joins subnets to
                // virtual networks to get the network name. It keeps distinct pairs of group id
                // and network name, and left-joins them back onto the groups. Finally it drops
                // managedBy and renames the network name to managedBy. A group used in two
                // networks therefore appears twice, and a group with no interfaces keeps an empty
                // network name.
                var query = $"resources | where type == 'microsoft.network/applicationsecuritygroups' | where location == '{EscapeQueryValue(location)}' "+
                    "|join kind=leftouter ( resources | where type == 'microsoft.network/networkinterfaces' | mv-expand ipconfigs = properties['ipConfigurations'] | extend ASGsCount=array_length(ipconfigs['properties']['applicationSecurityGroups']) | mv-expand ASGs=ipconfigs['properties']['applicationSecurityGroups'] | where ASGsCount > 0 | project id = tostring(ASGs.id), subnet_id = tostring(ipconfigs.properties.subnet.id) | join kind=leftouter (resources | where type == 'microsoft.network/virtualnetworks' | mv-expand subnets = properties['subnets'] | project vnetname = tostring(name), subnet_id = tostring(subnets.id) ) on subnet_id | distinct id, vnetname ) on id | project-away managedBy | project-rename managedBy = vnetname";

                // Goes through the same explorer as the other lookups, so paging and retries
                // apply.
                var resources = explorer.ExecuteKustoQuery(query);

                if (resources.Success)
                {
                    // Conversion reads the renamed managedBy column, so each record carries the
                    // network name, not a resource id.
                    return resources.Resources.ConvertAll(resource => { return ConvertToWrapperType(resource); });
                }

                return null;
            }
        }

        /// <summary>
        /// Maps key vaults to records with id, name, location and vault URI. All lookups come from
        /// the base class.
        /// </summary>
        public class KeyVaultOps : ResourceOperations<SKeyVaultInfoLib>
        {
            public KeyVaultOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.KeyVault)
            { }

            /// <summary>
            /// The URI comes from properties.vaultUri and stays null when that property is missing.
            /// </summary>
            protected override SKeyVaultInfoLib ConvertToWrapperType(DefaultData resource)
            {
                if (null == resource)
                {
                    return null;
                }

                return new SKeyVaultInfoLib
                {
                    id = resource.Id,
                    name = resource.Name,
                    location = resource.Location,
                    uri = (string)resource.Properties.SelectToken("vaultUri")
                };
            }
        }

        /// <summary>
        /// Maps availability sets to records that list their fault and update domain counts,
        /// placement group and member VM ids.
        /// </summary>
        public class AvailabilitySetOps : ResourceOperations<SAvailabilitySetInfoLib>
        {
            public AvailabilitySetOps(GraphExplorer<DefaultData> _resourceGraph) : base(_resourceGraph, EResourceType.AvailabilitySet)
            { }

            /// <summary>
            /// Missing domain counts become 0, a missing placement group stays null, and the VM
            /// list holds each member's id string.
            /// </summary>
            protected override SAvailabilitySetInfoLib ConvertToWrapperType(DefaultData resource)
            {
                if (null == resource)
                {
                    return null;
                }

                // The ?? 0 falls back to an integer token when the count is missing, so the int
                // cast never sees null. A missing virtualMachines array leaves the list null
                // instead of empty.
                var mapping = new SAvailabilitySetInfoLib
                {
                    Id = resource.Id,
                    Name = resource.Name,
                    Location = resource.Location,
                    Tags = resource.Tags,
                    ProximityPlacementGroupId = (string)resource.Properties.SelectToken("proximityPlacementGroup.id"),
                    PlatformFaultDomainCount = (int)(resource.Properties.SelectToken("platformFaultDomainCount") ?? 0),
                    PlatformUpdateDomainCount = (int)(resource.Properties.SelectToken("platformUpdateDomainCount") ?? 0),
                    VirtualMachines = resource.Properties.SelectToken("virtualMachines")?.Select(vm => (string)vm.SelectToken("id"))?.ToList()
                };

                if (mapping.VirtualMachines == null)
                {
                    mapping.VirtualMachines = null;
                }

                return mapping;
            }
        }
    }
}
