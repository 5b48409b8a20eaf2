/*
 * Lists database servers of several engines in a subscription and creates database servers and
 * firewall rules through the management REST interface. RefreshDBInstanceInfoList picks the
 * engines from the filter and calls GetDatabaseInstances once per server kind. Those calls fill
 * m_dbInstances, which GetDBInstanceInfoList then hands out. CreateDBServer resolves the endpoint,
 * provider and api version, builds a JSON body, sends a PUT through the compute helper, waits on
 * the returned async operation, and finally reads the host name with GetDBServerHostName. Most
 * failure paths record their detail in m_lastErrorString, so callers read GetLastErrorString after
 * a false or zero result.
 */
using Microsoft.Azure;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Keeps one listing result and one error text per instance, so successive calls on the same
    /// object overwrite each other's state.
    /// </summary>
    internal class AzureResourceDatabase : AzureResourceBase
    {
        /// <summary>
        /// Supplies the resource listing, the api-version lookups and the region code map used
        /// while listing.
        /// </summary>
        private AzureResourceManagement m_resourceManagement = null;
        /// <summary>
        /// Carries every REST call and async-operation wait made here; its own last error text is
        /// copied into m_lastErrorString when a call fails.
        /// </summary>
        private AzureResourceCompute m_compute = null;
        /// <summary>
        /// Null until the first RefreshDBInstanceInfoList call; each refresh replaces it with a new
        /// list.
        /// </summary>
        private List<SDBInstanceInfoLib> m_dbInstances = null;
        /// <summary>
        /// Built up by appending during a refresh and replaced outright by the create paths; read
        /// through GetLastErrorString.
        /// </summary>
        private string m_lastErrorString = "";

        /// <summary>
        /// ctr
        /// </summary>
        public AzureResourceDatabase(AzureResourceConnection connection, AzureResourceManagement resourceManagement, AzureResourceCompute resourceCompute)
            : base(connection)
        {
            m_resourceManagement = resourceManagement;
            m_connection = connection;
            m_lastErrorString = "";
            m_dbInstances = null;
            m_compute = resourceCompute;
        }

        /// <summary>
        /// Fill the database instance list
        /// </summary>
        public bool GetDatabaseInstances(List<SDBInstanceInfoLib> dbInstances, string location, string resourceGroup, EResourceType wrapperResourceType, string resourceProviderApiVersion)
        {
            // Appends to the caller's list rather than clearing it, so RefreshDBInstanceInfoList
            // can gather several server kinds into one list. Returns false only when the resource
            // listing itself throws. A resource whose details can't be fetched, or whose location
            // differs, is skipped with a debug log instead.
            string strMethodName = "AzureResourceManagement.GetDatabaseInstances";

            //get a list of resources
            IList<GenericResourceExpanded> lstResources = null;
            try
            {
                lstResources = m_resourceManagement.GetResourcesList(resourceGroup, wrapperResourceType);
            }
            catch (Exception ex)
            {
                AzureLogger.Error(strMethodName, "Exception [{0}]", ex.ToString());
                return false;
            }

            if (lstResources == null)
            {
                AzureLogger.Debug(strMethodName, "No database resources were found in resource group [{0}] for wrapper resource type [{1}]", resourceGroup, wrapperResourceType);
                return true; //no items were found is not an error condition
            }

            //enumerate resources
            foreach (GenericResourceExpanded resource in lstResources)
            {
                // RefreshDBInstanceInfoList always passes an empty group, so in that case each
                // resource is looked up in the group its own ID names.
                string resourceGroupFromResourceDetailsXML = resourceGroup;
                //If caller does not give resource group information, construct it from ID
                if (string.IsNullOrEmpty(resourceGroupFromResourceDetailsXML))
                {
                    resourceGroupFromResourceDetailsXML = AzureResourceManagement.GetResourceGroupFromID(resource.Id);
                }

                //get resource details
                GenericResource resourceSingle = null;
                try
                {
                    ResourceIdentity identity = new ResourceIdentity(resource.Name, resource.Type, resourceProviderApiVersion);
                    identity.ResourceProviderNamespace = ResourceIdentity.GetProviderFromResourceType(resource.Type);
                    string apiVersion = "";
                    // If the lookup by resource.Type returns an empty list, both count checks fail
                    // and apiVersion stays empty. Otherwise the list for wrapperResourceType
                    // replaces it, and that list's first entry is used when it has one.
                    IList<string> apiVersorList = m_resourceManagement.GetApiVersionsForResourceType(resource.Type);
                    if (apiVersorList.Count > 0)
                    {
                        apiVersorList = m_resourceManagement.GetApiVersionsForResourceType(wrapperResourceType);
                    }
                    if (apiVersorList.Count > 0)
                    {
                        apiVersion = apiVersorList[0];
                    }
                      
                    // The provider namespace and the type segment are both split from
                    // resource.Type, with an empty parent path. A throw is logged and leaves
                    // resourceSingle null, so the resource is skipped below rather than ending the
                    // loop.
                    resourceSingle = GetResoureClient()
                            .Resources.Get(resourceGroupFromResourceDetailsXML,
                            ResourceIdentity.GetProviderFromResourceType(resource.Type), "",
                            ResourceIdentity.GetTypeFromResourceType(resource.Type),
                            resource.Name, apiVersion);
                }
                catch (Exception ex)
                {
                    AzureLogger.Error(strMethodName, "Exception [{0}]", ex.ToString());
                }
                if (resourceSingle == null)
                {
                    AzureLogger.Debug(strMethodName, "The details for database resource Id [{0}] were not returned", resource.Id);
                    continue;
                }
                //check location (null location matches any, else case insensitive compare)
                if (!string.IsNullOrEmpty(location) && string.Compare(resourceSingle.Location, location, true) != 0)
                {
                    AzureLogger.Debug(strMethodName, "Database resource Id [{0}] is not in specified location [{1}]", resource.Id, location);
                    continue;
                }

                // One properties class serves every engine. Flexible servers read backup and
                // storage from it; the other server kinds read storageProfile and the top-level
                // earliestRestoreDate.
                SDBInstanceInfoLibProperties resourceDetailsMariaDB = JsonConvert.DeserializeObject<SDBInstanceInfoLibProperties>(resourceSingle.Properties.ToString());

                SDBInstanceInfoLib dbInst = null;
                switch (wrapperResourceType)
                {
                    case EResourceType.PostgresFlexibleServer:
                    case EResourceType.MySQLFlexibleServer:
                        // A flexible server's location is replaced by its region code only when
                        // the map has that exact key; an unmapped location is kept unchanged.
                        Dictionary<string, string> dicLocationMap = m_resourceManagement.GetRegionToRegionCodeMap();
                        if (dicLocationMap.ContainsKey(resourceSingle.Location))
                        {
                            resourceSingle.Location = dicLocationMap[resourceSingle.Location];
                        }
                        // storageSizeGB is multiplied by 1024 so this branch passes size in the
                        // same unit the default branch takes from storageMB; for example, 32 GB
                        // becomes 32768.
                        dbInst = new SDBInstanceInfoLib(
                           resourceSingle.Id,
                           resourceSingle.Location,
                           resourceSingle.Name,
                           resourceSingle.Type,
                           resourceDetailsMariaDB.administratorLogin,
                           resourceDetailsMariaDB.version,
                           resourceDetailsMariaDB.sslEnforcement,
                           resourceDetailsMariaDB.userVisibleState,
                           resourceDetailsMariaDB.fullyQualifiedDomainName,
                           resourceDetailsMariaDB.backup.earliestRestoreDate,
                           resourceDetailsMariaDB.replicationRole,
                           resourceDetailsMariaDB.masterServerId,
                           resourceDetailsMariaDB.replicaCapacity,
                           resourceDetailsMariaDB.backup.backupRetentionDays,
                           resourceDetailsMariaDB.backup.geoRedundantBackup,
                           resourceDetailsMariaDB.storage.storageSizeGB * 1024  //Flexible server is in GB
                        );
                        break;
                    // Covers the single-server kinds, whose backup and storage settings sit under
                    // storageProfile.
                    default:
                    dbInst = new SDBInstanceInfoLib(
                           resourceSingle.Id,
                           resourceSingle.Location,
                           resourceSingle.Name,
                           resourceSingle.Type,
                           resourceDetailsMariaDB.administratorLogin,
                           resourceDetailsMariaDB.version,
                           resourceDetailsMariaDB.sslEnforcement,
                           resourceDetailsMariaDB.userVisibleState,
                           resourceDetailsMariaDB.fullyQualifiedDomainName,
                           resourceDetailsMariaDB.earliestRestoreDate,
                           resourceDetailsMariaDB.replicationRole,
                           resourceDetailsMariaDB.masterServerId,
                           resourceDetailsMariaDB.replicaCapacity,
                           resourceDetailsMariaDB.storageProfile.backupRetentionDays,
                           resourceDetailsMariaDB.storageProfile.geoRedundantBackup,
                           resourceDetailsMariaDB.storageProfile.storageMB
                        );
                        break;
                }
                // Each resource that gets past the detail and location checks adds exactly one
                // entry, since both switch branches construct dbInst.
                dbInstances.Add(dbInst);
                AzureLogger.Debug(strMethodName, "Added a SDBInstanceInfoLib list entry for database resource Id [{0}]", resourceSingle.Id);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds m_dbInstances from scratch and returns 1 when at least one instance was found,
        /// 0 otherwise. A failing server kind only appends a message to m_lastErrorString while the
        /// other kinds are still queried, so 1 can come back together with error text.
        /// </summary>
        public int RefreshDBInstanceInfoList(UInt64 nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, SDBInstanceFilterLib dbInstanceFilter)
        {
            m_lastErrorString = "";

            // Assigned before any query, so a refresh that finds nothing leaves an empty list
            // rather than the previous result.
            m_dbInstances = new List<SDBInstanceInfoLib>();

            // One api version per server kind, passed to GetDatabaseInstances alongside the
            // matching resource type.
            string apiVersionPostgre = "2017-12-01";
            string apiVersionMySQL = "2017-12-01";
            string apiVersionMySQLFlexible = "2021-12-01-preview";
            string apiVersionMariaDB = "2018-06-01";
            string apiVersionPostgreFlexible = "2021-06-01";

            List<SDBEngineLib> dbEngines = new List<SDBEngineLib>();
            // A single engine is queried only when the filter is enabled and names an engine other
            // than the enum's default value. For example, a disabled filter, or an enabled one
            // left at the default, queries all three engines.
            if (dbInstanceFilter.Enabled && dbInstanceFilter.DBEngineType != default(SDBEngineLib))
            {
                dbEngines.Add(dbInstanceFilter.DBEngineType);
            } else
            {
                dbEngines.Add(SDBEngineLib.MariaDB);
                dbEngines.Add(SDBEngineLib.MySQL);
                dbEngines.Add(SDBEngineLib.PostgreSQL);
            }

            foreach (SDBEngineLib engine in dbEngines)
            {

                // MySQL and PostgreSQL each cover two server kinds, single and flexible, so one
                // engine can add entries from two listings and append two separate error messages.
                switch (engine)
                {
                    case SDBEngineLib.MariaDB:
                        //MariaDB
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.MariaDBServer, apiVersionMariaDB))
                        {
                            m_lastErrorString += "Error finding the MariaDB database instances.  ";
                        }
                        break;
                    case SDBEngineLib.MySQL:
                        //MySQL
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.MySQLServer, apiVersionMySQL))
                        {
                            m_lastErrorString += "Error finding the MySQL database instances.  ";
                        }
                        //MySQL Flexible
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.MySQLFlexibleServer, apiVersionMySQLFlexible))
                        {
                            m_lastErrorString += "Error finding the MySQLFlexible database instances.  ";
                        }
                        break;
                    case SDBEngineLib.PostgreSQL:
                        //PostgreSql
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.PostgreSQLServer, apiVersionPostgre))
                        {
                            m_lastErrorString += "Error finding the PostgreSQL database instances.  ";
                        }
                        //PostgreSqlFlexible
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.PostgresFlexibleServer, apiVersionPostgreFlexible))
                        {
                            m_lastErrorString += "Error finding the PostgreSQLFlexible database instances.  ";
                        }
                        break;
                    // Reached only for an engine value outside the three handled above; the loop
                    // goes on with the remaining engines.
                    default:
                        m_lastErrorString += "Unknown engine type. ";
                        break;
                }
            }

            // The count alone decides the return value, whatever errors were collected; the
            // closing sentence is appended after any failure messages already present.
            if (m_dbInstances.Count < 1)
            {
                m_lastErrorString += "No Azure database instances were found.";
                return 0;
            }
            else
                m_lastErrorString += "The Azure database instance list was refreshed.";

            return 1;
        }

        /// <summary>
        /// Returns list of azure database entities 
        /// </summary>
        public List<SDBInstanceInfoLib> GetDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            // Returns the stored list itself. It is null before the first refresh, and the flag
            // arguments don't change the result.
            return m_dbInstances;
        }

        /// <summary>
        /// Returns the last error string
        /// </summary>
        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Returns true once the async operation reports success, even if the host name lookup
        /// afterwards fails, in which case dbServerHost is left empty. Returns false, with
        /// m_lastErrorString set, on an unsupported type, a body-building failure, a rejected PUT,
        /// a failed status check or a failed operation.
        /// </summary>
        public bool CreateDBServer(SCreateDBServerReqLib req, out string dbServerHost)
        {
            string METHOD = "AzureResourceDatabase.CreateDBServer";
            dbServerHost = "";

            string azureEndPoint = "";
            string providerName = "";
            string apiVersion = "";
            // Rejects unsupported types before any body is built. The same lookup supplies the
            // management endpoint, provider namespace and api version that make up the URL.
            if (!getAzureEndpointAndAPIVersionAndProviderName(req.serverType, out azureEndPoint, out apiVersion, out providerName))
            {
                m_lastErrorString = string.Format("DBType {0} not supported", req.serverType);
                return false;
            }

            string reqBody;
            // MySQL reuses the Postgres body, while MSSql gets a smaller body without sku or
            // storage settings.
            if (req.serverType == EAzureDBServerTypeLib.Postgres)
            {
                if (!buildCreateDBReqBodyForPostgres(req, out reqBody))
                {
                    AzureLogger.debugLow("buildCreateDBReqBodyForPostgres failed. [{0}]", m_lastErrorString);
                    return false;
                }
            }
            else if (req.serverType == EAzureDBServerTypeLib.Mysql)
            {
                if (!buildCreateDBReqBodyForMySQL(req, out reqBody))
                {
                    AzureLogger.debugLow("buildCreateDBReqBodyForMySQL failed. [{0}]", m_lastErrorString);
                    return false;
                }
            }
            else if (req.serverType == EAzureDBServerTypeLib.MSSql)
            {
                if (!buildCreateDBReqBodyForSQL(req, out reqBody))
                {
                    AzureLogger.debugLow("buildCreateDBReqBodyFoSQL failed. [{0}]", m_lastErrorString);
                    return false;
                }
            }
            else
            {
                m_lastErrorString = string.Format("DBType {0} not supported", req.serverType);
                return false;
            }


            // The endpoint is joined directly to "subscriptions/...", so it must end with a slash
            // for the path to come out right. The same URL shape is rebuilt in
            // GetDBServerHostName.
            string restApiEndPoint = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/{3}/servers/{4}?api-version={5}", azureEndPoint, m_connection.GetSubscriptionId(), req.resourceGroup, providerName, req.serverName, apiVersion);
            AzureLogger.debugLow("REST API URL : [{0}]", restApiEndPoint);

            string strResponse = "";
            Dictionary<string, string> additionalResponseHeaders = null;
            bool bVerifySSLCert = true;
            // True only on this PUT; the azureAsyncOperation value filled by the call is what
            // WaitForAsyncOperation receives below.
            bool bPopulateAzureAsyncOperationResponse = true;
            string azureAsyncOperation = "";

            // Additional parameters to check the errors
            HttpStatusCode statusCode = HttpStatusCode.OK;

            if (!m_compute.InvokeRESTAPI_V2(restApiEndPoint, "PUT", reqBody, additionalResponseHeaders, ref strResponse, ref azureAsyncOperation, ref statusCode, bVerifySSLCert, bPopulateAzureAsyncOperationResponse, true, 1, 10))
            {
                // The compute helper's own error text takes precedence, and the raw response body
                // is used only when that text is empty. Prefixes are joined without a separator,
                // so the result reads "Failed to create server" directly followed by the detail.
                m_lastErrorString = m_compute.GetLastErrorString();
                if(string.IsNullOrEmpty(m_lastErrorString) && !string.IsNullOrEmpty(strResponse))
                {
                    m_lastErrorString = strResponse;
                }
                // Handle the case of 400 Bad Request
                if (statusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.Error(METHOD, "Create Server failed. Internal Error: HttpStatusCode.BadRequest");
                    m_lastErrorString = "Create Server failed. Internal Error: HttpStatusCode.BadRequest." + m_lastErrorString;
                }
                else
                {
                    AzureLogger.Error(METHOD, "Failed to create server using REST API for [{0}]", req.serverName);
                    m_lastErrorString = "Failed to create server" + m_lastErrorString;
                }
                return false;
            }

            // Wait for the Async operation to complete
            bool operationSucceeded = false;
            // A false return means the status couldn't be checked at all, while operationSucceeded
            // being false means the operation finished and failed; the two cases get different
            // prefixes.
            if (!m_compute.WaitForAsyncOperation(azureAsyncOperation, ref operationSucceeded, ref strResponse, true, 5))
            {
                AzureLogger.Error(METHOD, "Failed to check the status of Azure Async Operation [{0}]", azureAsyncOperation);
                // As in the branch below, the helper's error text is read first, and the response
                // body is used only when it is empty.
                m_lastErrorString = m_compute.GetLastErrorString();
                if (string.IsNullOrEmpty(m_lastErrorString) && !string.IsNullOrEmpty(strResponse))
                    m_lastErrorString = strResponse;
                m_lastErrorString = "Failed to check the status of Azure Async Operation:" + m_lastErrorString;
                return false;
            }
            if (!operationSucceeded)
            {
                AzureLogger.Error(METHOD, "The Azure Async operation with URL [{0}] failed.", azureAsyncOperation);
                m_lastErrorString = m_compute.GetLastErrorString();
                if (String.IsNullOrEmpty(m_lastErrorString) && !string.IsNullOrEmpty(strResponse))
                {
                    m_lastErrorString = strResponse;
                }
                m_lastErrorString = "The Azure Async operation failed." + m_lastErrorString;
                return false;
            }

            AzureLogger.debug("Server [{0}] created successfully ", req.serverName);

            // Get Hostname of the DB Server
            if (GetDBServerHostName(req, out dbServerHost))
            {
                AzureLogger.debug("Hostname = [{0}]", dbServerHost);
            }
            else
            {
                AzureLogger.Error(METHOD, "Filed in GetDBServerHostName. Ignore and continue");
            }

            return true;
        }

        /// <summary>
        /// Reads the server back with a GET on the same URL CreateDBServer uses, and takes
        /// properties.fullyQualifiedDomainName from the JSON reply. Returns false when the type is
        /// unsupported, the call fails, or the reply has no host name.
        /// </summary>
        public bool GetDBServerHostName(SCreateDBServerReqLib req, out string dbServerHost)
        {
            string METHOD = "AzureResourceDatabase.GetDBServerHostName";
            dbServerHost = "";

            string azureEndPoint = "";
            string providerName = "";
            string apiVersion = "";
            if (!getAzureEndpointAndAPIVersionAndProviderName(req.serverType, out azureEndPoint, out apiVersion, out providerName))
            {
                m_lastErrorString = string.Format("DBType {0} not supported", req.serverType);
                return false;
            }

            string restApiEndPoint = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/{3}/servers/{4}?api-version={5}", azureEndPoint, m_connection.GetSubscriptionId(), req.resourceGroup, providerName, req.serverName, apiVersion);
            AzureLogger.debugLow("REST API URL : [{0}]", restApiEndPoint);

            string strResponse = "";
            Dictionary<string, string> additionalResponseHeaders = null;
            bool bVerifySSLCert = true;
            bool bPopulateAzureAsyncOperationResponse = false;
            string azureAsyncOperation = "";

            // Additional parameters to check the errors
            HttpStatusCode statusCode = HttpStatusCode.OK;

            // The GET sends an empty body, and it passes false so that no async operation is
            // requested.
            string reqBody = "";

            // Error handling mirrors the PUT in CreateDBServer, including its message prefixes.
            if (!m_compute.InvokeRESTAPI_V2(restApiEndPoint, "GET", reqBody, additionalResponseHeaders, ref strResponse, ref azureAsyncOperation, ref statusCode, bVerifySSLCert, bPopulateAzureAsyncOperationResponse, true, 1, 10))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                if (string.IsNullOrEmpty(m_lastErrorString) && !string.IsNullOrEmpty(strResponse))
                {
                    m_lastErrorString = strResponse;
                }
                // Handle the case of 400 Bad Request
                if (statusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.Error(METHOD, "Create Server failed. Internal Error: HttpStatusCode.BadRequest");
                    m_lastErrorString = "Create Server failed. Internal Error: HttpStatusCode.BadRequest." + m_lastErrorString;
                }
                else
                {
                    AzureLogger.Error(METHOD, "Failed to create server using REST API for [{0}]", req.serverName);
                    m_lastErrorString = "Failed to create server" + m_lastErrorString;
                }
                return false;
            }

            AzureLogger.debug("Server GET response : [{0}]", strResponse);

            // extract Hostname
            if (!string.IsNullOrEmpty(strResponse))
            {
                // JObject.Parse throws on a reply that isn't JSON, and that exception reaches the
                // caller. A reply without properties leaves dbServerHost empty, which the check
                // below turns into false.
                JObject connectionInfoResponse = JObject.Parse(strResponse);
                if (connectionInfoResponse != null)
                {
                    if (connectionInfoResponse["properties"] != null)
                    {
                        dbServerHost = (string)connectionInfoResponse["properties"]["fullyQualifiedDomainName"];
                    }
                }
            }
            if (string.IsNullOrEmpty(dbServerHost))
            {
                m_lastErrorString = "Failed to get the status of server:";
                return false;
            }

            AzureLogger.debug("Server [{0}] hostname = [{1}]", req.serverName, dbServerHost);
            return true;
        }

        // Helpers for Create DB Server
        private bool buildCreateDBReqBodyForPostgres(SCreateDBServerReqLib req, out string strBody)
        {
            strBody = "";

            JObject requestObj = new JObject();
            requestObj["location"] = req.region;

            requestObj["properties"] = new JObject();
            requestObj["properties"]["administratorLogin"] = req.adminUser;
            requestObj["properties"]["administratorLoginPassword"] = req.adminPassword;
            requestObj["properties"]["sslEnforcement"] = "Enabled";
            requestObj["properties"]["minimalTlsVersion"] = "TLS1_2";

            requestObj["properties"]["storageProfile"] = new JObject();
            // req.storageSize is sent unchanged under storageMB; geo-redundant backup is always
            // requested as Disabled.
            requestObj["properties"]["storageProfile"]["storageMB"] = req.storageSize;
            requestObj["properties"]["storageProfile"]["geoRedundantBackup"] = "Disabled";

            requestObj["properties"]["createMode"] = "Default";
            requestObj["properties"]["version"] = req.dbVersion;

            requestObj["sku"] = new JObject();
            string skuTmp = req.skuTier;
            requestObj["sku"]["name"] = new string(skuTmp.Where(char.IsUpper).ToArray()) + "_" + req.computeClass + "_" + req.vCores;
            requestObj["sku"]["tier"] = skuTmp;
            requestObj["sku"]["capacity"] = req.vCores;
            requestObj["sku"]["family"] = req.computeClass;

            requestObj["tags"] = new JObject();
            requestObj["tags"]["ElasticServer"] = "1";

            strBody = JsonConvert.SerializeObject(requestObj);
            // The password is masked only in a deep copy, so the logged JSON hides it while
            // strBody, already serialized, still carries it.
            JObject logObj = (JObject)requestObj.DeepClone();
            logObj["properties"]["administratorLoginPassword"] = "****";
            AzureLogger.debugLow("Constructed request body Json: [{0}]", JsonConvert.SerializeObject(logObj));
            return true;
        }

        /// <summary>
        /// MySQL servers are created with exactly the same body shape and sku naming as Postgres.
        /// </summary>
        private bool buildCreateDBReqBodyForMySQL(SCreateDBServerReqLib req, out string strBody)
        {
            return buildCreateDBReqBodyForPostgres(req, out strBody);
        }

        /// <summary>
        /// Sends only location, credentials, TLS and public access, with no sku, storage or
        /// version. Here minimalTlsVersion takes the form 1.2 rather than TLS1_2.
        /// </summary>
        private bool buildCreateDBReqBodyForSQL(SCreateDBServerReqLib req, out string strBody)
        {
            strBody = "";

            JObject requestObj = new JObject();
            requestObj["location"] = req.region;

            requestObj["properties"] = new JObject();
            requestObj["properties"]["administratorLogin"] = req.adminUser;
            requestObj["properties"]["administratorLoginPassword"] = req.adminPassword;
            requestObj["properties"]["sslEnforcement"] = "Enabled";
            requestObj["properties"]["minimalTlsVersion"] = "1.2";
            requestObj["properties"]["publicNetworkAccess"] = "Enabled";

            strBody = JsonConvert.SerializeObject(requestObj);
            JObject logObj = (JObject)requestObj.DeepClone();
            logObj["properties"]["administratorLoginPassword"] = "****";
            AzureLogger.debugLow("Constructed request body Json: [{0}]", JsonConvert.SerializeObject(logObj));
            return true;
        }

        /// <summary>
        /// Creates one firewall rule with a single PUT and no async wait. m_lastErrorString is
        /// cleared first, so an unsupported type returns false with that text left empty.
        /// </summary>
        public virtual bool CreateDBServerFirewallRule(SCreateDBServerFirewallRuleReqLib req)
        {
            string METHOD = "AzureResourceDatabse.CreateDBServerFirewallRule";
            m_lastErrorString = "";

            if (req.serverType != EAzureDBServerTypeLib.Postgres && req.serverType != EAzureDBServerTypeLib.Mysql && req.serverType != EAzureDBServerTypeLib.MSSql)
            {
                AzureLogger.Error(METHOD, "AzureResourceDatabase.cs: Unsupported database server type [{0}]", req.serverType);
                return false;
            }

            // Get API version
            string strApiVersion;
            string AzureManagementEndpoint;
            string strProviderName;
            // The second argument receives the management endpoint and the third the api version.
            // That is why strApiVersion leads the URL below and AzureManagementEndpoint follows
            // api-version=.
            if (!getAzureEndpointAndAPIVersionAndProviderName(req.serverType, out strApiVersion, out AzureManagementEndpoint, out strProviderName))
            {
                AzureLogger.Debug(METHOD, "Failed to get API version or Azure mamagement endpoint or Provider name.");
                return false;
            }

            // Same server path as CreateDBServer, extended with firewallRules/{rule name}; the
            // endpoint again has to end with a slash.
            string restApiEndPoint = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/{3}/servers/{4}/firewallRules/{5}?api-version={6}", strApiVersion, m_connection.GetSubscriptionId(), req.resourceGroup, strProviderName, req.serverName, req.firewallRuleName, AzureManagementEndpoint);
            AzureLogger.debugLow("REST API URL : [{0}]", restApiEndPoint);


            // Prepare body
            JObject requestObj = new JObject();
            // Only the start and end addresses are sent; the body holds no credentials, so it is
            // logged as is.
            requestObj["properties"] = new JObject();
            requestObj["properties"]["startIpAddress"] = req.startIpAddress;
            requestObj["properties"]["endIpAddress"] = req.endIpAddress;
            string reqBody = JsonConvert.SerializeObject(requestObj);
            AzureLogger.debugLow("Constructed request body Json: [{0}]", reqBody);

            string strResponse = "";
            Dictionary<string, string> additionalResponseHeaders = null;
            bool bVerifySSLCert = true;
            bool bPopulateAzureAsyncOperationResponse = false;
            string azureAsyncOperation = "";

            // Additional parameters to check the errors
            HttpStatusCode statusCode = HttpStatusCode.OK;

            if (!m_compute.InvokeRESTAPI_V2(restApiEndPoint, "PUT", reqBody, additionalResponseHeaders, ref strResponse, ref azureAsyncOperation, ref statusCode, bVerifySSLCert, bPopulateAzureAsyncOperationResponse, true, 1, 10))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                if (string.IsNullOrEmpty(m_lastErrorString) && !string.IsNullOrEmpty(strResponse))
                {
                    m_lastErrorString = strResponse;
                }
                // A 400 is only logged at low level, while other failures log both the response
                // and the error text. Either way the caller gets false and reads the detail from
                // m_lastErrorString.
                if (statusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.debugLow("Create Server firewall rule failed. Internal Error: HttpStatusCode.BadRequest");
                }
                else
                {
                    AzureLogger.Error(METHOD, "Error returned when creating firewall rule [{0}].[{1}]", req.firewallRuleName, strResponse);
                    AzureLogger.Error(METHOD, m_lastErrorString);
                }

                return false;
            }
            AzureLogger.Debug(METHOD, "Status [{0}]. Firewall rule [{1}] created", statusCode, req.firewallRuleName);
            return true;
        }

        /// <summary>
        /// Resolves the management endpoint for the connection's region and maps each supported
        /// server type to its provider namespace and api version. The endpoint is assigned before
        /// the switch, so it is set even when the type is unsupported and false is returned.
        /// </summary>
        private bool getAzureEndpointAndAPIVersionAndProviderName(EAzureDBServerTypeLib eServerType, out string sAzureManagementEndpoint, out string sAPIVersion, out string sProviderName)
        {
            string strMethod = "AzureResourceDatabse.getAzureEndpointAndAPIVersionAndProviderName";
            sAzureManagementEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
            sAPIVersion = "";
            sProviderName = "";

            switch (eServerType)
            {
                case EAzureDBServerTypeLib.Postgres:
                    sProviderName = "Microsoft.DBforPostgreSQL";
                    sAPIVersion = "2017-12-01";
                    break;
                case EAzureDBServerTypeLib.Mysql:
                    sProviderName = "Microsoft.DBforMySQL";
                    sAPIVersion = "2017-12-01";
                    break;
                case EAzureDBServerTypeLib.MSSql:
                    sProviderName = "Microsoft.Sql";
                    sAPIVersion = "2019-06-01-preview";
                    break;
                default:
                    AzureLogger.Debug(strMethod, "Azure DB server [{0}] type is not supported.", eServerType);
                    return false;
            }
            return true;
        }
    }


    
}
