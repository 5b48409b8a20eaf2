/*
 * Wraps Azure database server operations: listing existing MariaDB, MySQL and PostgreSQL servers,
 * creating Postgres, MySQL or SQL Server servers, and adding firewall rules. Listing goes through
 * the resource-management SDK. RefreshDBInstanceInfoList picks the engines to query and calls
 * GetDatabaseInstances once per engine. That method fetches each resource's details and maps its
 * JSON properties into SDBInstanceInfoLib entries, cached in m_dbInstances for
 * GetDBInstanceInfoList. Creation and firewall rules build JSON bodies and send ARM REST calls
 * through the compute helper, using URLs built from getAzureEndpointAndAPIVersionAndProviderName.
 * Most operations describe failures in m_lastErrorString, so callers should read
 * GetLastErrorString right after the call it refers to.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;

using Microsoft.Azure.Management.Resources;
using Microsoft.Azure.Management.Resources.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper
{
    /// <summary>
    ///
    /// AzureResourceDatabase encapsulates Database Instances related operations.
    /// Database related tasks include:
    /// 1. Create database server instance
    /// 2. Create firewall rule.
    /// </summary>
    internal class AzureResourceDatabase : AzureResourceBase
    {
        /// <summary>
        /// Used only by GetDatabaseInstances, to list resources of a given wrapper resource type.
        /// </summary>
        private AzureResourceManagement m_resourceManagement;
        /// <summary>
        /// Supplies the subscription id and endpoint region used in every REST URL built here.
        /// </summary>
        private AzureResourceConnection m_connection;
        /// <summary>
        /// Performs the REST calls and async-operation polling; when they fail, its own last error
        /// text is copied into m_lastErrorString.
        /// </summary>
        private AzureResourceCompute m_compute;

        /// <summary>
        /// Cache filled by RefreshDBInstanceInfoList; it is null until the first refresh, so
        /// GetDBInstanceInfoList returns null before then.
        /// </summary>
        private List<SDBInstanceInfoLib> m_dbInstances = null;
        /// <summary>
        /// Status text: RefreshDBInstanceInfoList appends several messages to it, while the create
        /// methods overwrite it with a single message.
        /// </summary>
        private string m_lastErrorString = "";

        //---------------------------------------------
        public AzureResourceDatabase(AzureResourceConnection connection,AzureResourceManagement resourceManagement,AzureResourceCompute resourceCompute) :
                base(connection)
        {
            m_resourceManagement = resourceManagement;
            m_connection = connection;
            m_lastErrorString = "";
            m_dbInstances = null;
            m_compute = resourceCompute;
        }
        //---------------------------------------------
        public bool GetDatabaseInstances(List<SDBInstanceInfoLib> dbInstances, string location, string resourceGroup, EResourceType wrapperResourceType, string resourceProviderApiVersion)
        {
            // Appends to dbInstances and never clears it, adding one entry per resource whose
            // details can be fetched and whose location matches. An empty location matches every
            // resource, and the location comparison ignores case. Returns false only when listing
            // the resources throws. Per-resource failures are logged and skipped, so true can come
            // back with nothing added.
            string tag = "AzureResourceManagement.GetDatabaseInstances";

            IList<GenericResourceExtended> resources = null;

            try
            {
                resources = m_resourceManagement.GetResourcesList(resourceGroup, wrapperResourceType);
            }
            catch (Exception ex)
            {
                AzureLogger.Error(tag, "Exception [{0}]", ex.ToString());
                return false;
            }

            // A null list counts as nothing found, and the method still reports success.
            if (resources == null)
            {
                AzureLogger.Debug(tag, "No database resources were found in resource group [{0}] for wrapper resource type [{1}]", resourceGroup, wrapperResourceType);
                return true;
            }

            foreach (GenericResourceExtended resource in resources)
            {

                string rg = resourceGroup;

                // With no group given, the group for the per-resource Get is taken from each
                // resource's Id.
                if (string.IsNullOrEmpty(rg))
                {
                    rg = AzureResourceManagement.GetResourceGroupFromID(resource.Id);
                }

                GenericResourceExtended resourceDetails = null;

                try
                {
                    // First get the resource Object
                    Microsoft.Azure.ResourceIdentity resourceIdentity = new Microsoft.Azure.ResourceIdentity(resource.Name, resource.Type, resourceProviderApiVersion);

                    // The provider namespace comes from the resource type through the SDK helper,
                    // so the Get is sent to that provider with the API version the caller passed
                    // in.
                    resourceIdentity.ResourceProviderNamespace = Microsoft.Azure.ResourceIdentity.GetProviderFromResourceType(resource.Type);

                    // Location and Properties are read from this per-resource Get, not from the
                    // listed entry.
                    resourceDetails = this.GetResoureClient().Resources.Get(rg, resourceIdentity).Resource;
                }
                catch (Exception ex)
                {
                    AzureLogger.Error(tag, "Exception [{0}]", ex.ToString());
                }

                // A failed or empty Get only skips this resource; the loop carries on with the
                // rest.
                if (resourceDetails == null)
                {
                    AzureLogger.Debug(tag, "The details for database resource Id [{0}] were not returned", resource.Id);
                    continue;
                }

                if (string.IsNullOrEmpty(location) ||
                    string.Compare(resourceDetails.Location, location, true) == 0)
                {
                    // Properties is a JSON string deserialized into SDBInstanceInfoLibProperties;
                    // its nested storageProfile supplies backup retention, geo-redundancy and
                    // storage size.
                    SDBInstanceInfoLibProperties p = JsonConvert.DeserializeObject<SDBInstanceInfoLibProperties>(resourceDetails.Properties);
                    SDBInstanceInfoLib r = new SDBInstanceInfoLib(
                        resourceDetails.Id,
                        resourceDetails.Location,
                        resourceDetails.Name,
                        resourceDetails.Type,
                        p.administratorLogin,
                        p.version,
                        p.sslEnforcement,
                        p.userVisibleState,
                        p.fullyQualifiedDomainName,
                        p.earliestRestoreDate,
                        p.replicationRole,
                        p.masterServerId,
                        p.replicaCapacity,
                        p.storageProfile.backupRetentionDays,
                        p.storageProfile.geoRedundantBackup,
                        p.storageProfile.storageMB);
                    dbInstances.Add(r);
                    AzureLogger.Debug(tag, "Added a SDBInstanceInfoLib list entry for database resource Id [{0}]", resourceDetails.Id);
                }
                else
                {
                    AzureLogger.Debug(tag, "Database resource Id [{0}] is not in specified location [{1}]", resource.Id, location);
                }
            }

            return true;
        }
        //---------------------------------------------
        public int RefreshDBInstanceInfoList(UInt64 nBasicPropFlags, int nExPropFlags,
                                                String tagName, String tagValue, SDBInstanceFilterLib dbInstanceFilter)
        {
            // Clears the status text and replaces the cache with a new empty list, then queries
            // each selected engine with an empty group and location. Returns 1 when at least one
            // instance was found, otherwise 0. A failure for one engine is appended to the status
            // text but does not stop the engines after it.
            m_lastErrorString = "";

            // Free old list
            m_dbInstances = new List<SDBInstanceInfoLib>();

            // By default all three engines are queried. An enabled filter with a known engine
            // narrows this to that engine alone; for example, a MySQL filter leads to a single
            // GetDatabaseInstances call.
            List<SDBEngineLib> enginesToQuery = new List<SDBEngineLib>() { SDBEngineLib.MariaDB, SDBEngineLib.MySQL, SDBEngineLib.PostgreSQL };

            if (dbInstanceFilter.Enabled && dbInstanceFilter.DBEngineType != SDBEngineLib.DBEngine_Unknown)
            {
                enginesToQuery.Clear();
                enginesToQuery.Add(dbInstanceFilter.DBEngineType);
            }

            // Loop through all the engine types.
            foreach (SDBEngineLib engineType in enginesToQuery)
            {
                switch (engineType)
                {
                    case SDBEngineLib.MySQL:
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.MySQLServer, "2017-12-01"))
                        {
                            m_lastErrorString += "Error finding the MySQL database instances.  ";
                        }

                        break;
                    case SDBEngineLib.MariaDB:
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.MariaDBServer, "2018-06-01"))
                        {
                            m_lastErrorString += "Error finding the MariaDB database instances.  ";
                        }

                        break;
                    case SDBEngineLib.PostgreSQL:
                        if (!GetDatabaseInstances(m_dbInstances, "", "", EResourceType.PostgreSQLServer, "2017-12-01"))
                        {
                            m_lastErrorString += "Error finding the PostgreSQL database instances.  ";
                        }

                        break;
                    // Reached only when an enabled filter names an engine other than these three.
                    default:
                        m_lastErrorString += "Unknown engine type. ";
                        break;
                }


            }

            // Zero results return 0 whether the queries failed or simply found nothing; the
            // appended per-engine messages tell the two cases apart.
            if (m_dbInstances.Count < 1)
            {
                m_lastErrorString += "No Azure database instances were found.";
                return 0;
            }

            // On success the text still ends with this status message, so it is never empty after
            // a refresh.
            m_lastErrorString += "The Azure database instance list was refreshed.";
            return 1;
        }
        //---------------------------------------------
        public List<SDBInstanceInfoLib> GetDBInstanceInfoList(UInt64 nBasicPropFlags, int nExPropFlags)
        {

            // Returns the cached list itself, so changes a caller makes to it alter the cache
            // until the next refresh.
            return m_dbInstances;

        }

        //---------------------------------------------
        public String GetLastErrorString()
        {
            return m_lastErrorString;
        }

        //---------------------------------------------
        public bool CreateDBServer(SCreateDBServerReqLib req, out string dbServerHost) {
            // Sends a PUT to create the server, waits for the async operation to finish, then
            // looks up the host name. Once the creation succeeds the method returns true even if
            // the host lookup fails; in that case dbServerHost stays empty.
            string tag = "AzureResourceDatabase.CreateDBServer";
            dbServerHost = "";
            string strAzureEndpoint;
            string strAPIVersion;
            string strDBProvider;

            // An unsupported type fails before any body is built. The resolved provider and API
            // version also go into the URL below.
            if (!getAzureEndpointAndAPIVersionAndProviderName(req.serverType, out strAzureEndpoint, out strAPIVersion, out strDBProvider))
            {
                m_lastErrorString = String.Format("DBType {0} not supported",req.serverType);
                return false;
            }

            string strReqBody;
            // MySQL reuses the Postgres body builder; MSSql gets a smaller body with no sku or
            // storage section.
            if (req.serverType == EAzureDBServerTypeLib.Postgres)
            {
                if (!buildCreateDBReqBodyForPostgres(req, out strReqBody))
                {
                    AzureLogger.debugLow("buildCreateDBReqBodyForPostgres failed. [{0}]", m_lastErrorString);
                    return false;
                }
            }
            else if (req.serverType == EAzureDBServerTypeLib.Mysql)
            {
                if (!buildCreateDBReqBodyForMySQL(req, out strReqBody))
                {
                    AzureLogger.debugLow("buildCreateDBReqBodyForMySQL failed. [{0}]", m_lastErrorString);
                    return false;
                }
            }
            else if (req.serverType == EAzureDBServerTypeLib.MSSql)
            {
                if (!buildCreateDBReqBodyForSQL(req, out strReqBody))
                {
                    AzureLogger.debugLow("buildCreateDBReqBodyFoSQL failed. [{0}]", m_lastErrorString);
                    return false;
                }
            }
            else
            {
                m_lastErrorString = String.Format("DBType {0} not supported", req.serverType);
                return false;
            }
            // The endpoint is joined directly before "subscriptions/" with no separator, followed
            // by the group, provider namespace and server name, for example
            // .../providers/Microsoft.DBforMySQL/servers/name?api-version=....
            String strURL = String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/{3}/servers/{4}?api-version={5}",
                strAzureEndpoint, m_connection.GetSubscriptionId(), req.resourceGroup, strDBProvider, req.serverName, strAPIVersion);
            AzureLogger.debugLow("REST API URL : [{0}]", strURL);

            string strResponse = "";
            Dictionary<String, String> headers = null;
            bool bIgnoreCertificate = false;
            bool bCheckStatus = true;
            string strAsyncOperationURL = "";
            HttpStatusCode httpStatusCode = HttpStatusCode.OK;

            // Unlike the GET and firewall calls, this PUT runs with status checking on. It also
            // fills strAsyncOperationURL, which the wait below polls.
            if (!m_compute.InvokeRESTAPI_V2(strURL, "PUT", strReqBody, headers, ref strResponse, ref strAsyncOperationURL, ref httpStatusCode, bIgnoreCertificate, bCheckStatus, true, 1, 10))
            {
                // The error text prefers the compute helper's message and falls back to the raw
                // response body when that message is empty.
                m_lastErrorString = m_compute.GetLastErrorString();
                if (String.IsNullOrEmpty(m_lastErrorString))
                {
                    if (!string.IsNullOrEmpty(strResponse))
                    {
                        m_lastErrorString = strResponse;
                    }
                }

                // A 400 response gets its own prefix. Any other failure is prefixed with "Failed
                // to create server", joined to the detail text with no separator.
                if (httpStatusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.Error(tag, "Create Server failed. Internal Error: HttpStatusCode.BadRequest");
                    m_lastErrorString = "Create Server failed. Internal Error: HttpStatusCode.BadRequest." + m_lastErrorString;
                }
                else
                {
                    AzureLogger.Error(tag, "Failed to create server using REST API for [{0}]", req.serverName);
                    m_lastErrorString = "Failed to create server" + m_lastErrorString;
                }
                return false;
            }
            //check for Async Operation
            bool bFlag = false;
            // There are two separate failures here: the wait itself failing, and the operation
            // finishing without success (bFlag false). Both build the message the same way, with
            // different prefixes.
            if (!m_compute.WaitForAsyncOperation(strAsyncOperationURL, ref bFlag, ref strResponse, true, 5))
            {
                AzureLogger.Error(tag, "Failed to check the status of Azure Async Operation [{0}]", strAsyncOperationURL);
                m_lastErrorString = m_compute.GetLastErrorString();
                if (string.IsNullOrEmpty(m_lastErrorString))
                {
                    if (!string.IsNullOrEmpty(strResponse))
                    {
                        m_lastErrorString = strResponse;
                    }
                }
                m_lastErrorString = "Failed to check the status of Azure Async Operation:" + m_lastErrorString;
                return false;
            }
            if (!bFlag)
            {
                AzureLogger.Error(tag, "The Azure Async operation with URL [{0}] failed.", strAsyncOperationURL);
                m_lastErrorString = m_compute.GetLastErrorString();
                if (string.IsNullOrEmpty(m_lastErrorString))
                {
                    if (!string.IsNullOrEmpty(strResponse))
                    {
                        m_lastErrorString = strResponse;
                    }
                }
                m_lastErrorString = "The Azure Async operation failed." + m_lastErrorString;
                return false;
            }

            AzureLogger.debug("Server [{0}] created successfully ", req.serverName);

            // A failed host lookup is only logged. It can still overwrite m_lastErrorString even
            // though the method returns true.
            if (GetDBServerHostName(req,out dbServerHost))
            {
                AzureLogger.debug("Hostname = [{0}]", dbServerHost);
            }
            else
            {
                AzureLogger.Error(tag, "Filed in GetDBServerHostName. Ignore and continue");
            }

            return true;
        }
        //---------------------------------------------
        public bool GetDBServerHostName(SCreateDBServerReqLib req, out string dbServerHost) {
            // Sends a GET to the same server URL used for creation and reads
            // properties.fullyQualifiedDomainName from the response. Returns false with error text
            // set when the call fails or the field is missing or empty.
            string tag = "AzureResourceDatabase.GetDBServerHostName";
            dbServerHost = "";
            string strAzureEndpoint;
            string strAPIVersion;
            string strDBProvider;
            if (!getAzureEndpointAndAPIVersionAndProviderName(req.serverType, out strAzureEndpoint, out strAPIVersion, out strDBProvider))
            {
                m_lastErrorString = String.Format("DBType {0} not supported", req.serverType);
                return false;
            }
            String strURL = String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/{3}/servers/{4}?api-version={5}",
                strAzureEndpoint, m_connection.GetSubscriptionId(), req.resourceGroup, strDBProvider, req.serverName, strAPIVersion);
            AzureLogger.debugLow("REST API URL : [{0}]", strURL);

            string strResponse = "";
            Dictionary<String, String> headers = null;
            bool bIgnoreCertificate = false;
            // Status checking is off for this GET, the same as for the firewall rule PUT.
            bool bCheckStatus = false;
            string strAsyncOperationURL = "";
            HttpStatusCode httpStatusCode = HttpStatusCode.OK;
            string strBody = "";

            if (!m_compute.InvokeRESTAPI_V2(strURL, "GET", strBody, headers, ref strResponse, ref strAsyncOperationURL, ref httpStatusCode, bIgnoreCertificate, bCheckStatus, true, 1, 10))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                if (String.IsNullOrEmpty(m_lastErrorString))
                {
                    if (!string.IsNullOrEmpty(strResponse))
                    {
                        m_lastErrorString = strResponse;
                    }
                }

                if (httpStatusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.Error(tag, "Create Server failed. Internal Error: HttpStatusCode.BadRequest");
                    m_lastErrorString = "Create Server failed. Internal Error: HttpStatusCode.BadRequest." + m_lastErrorString;
                }
                else
                {
                    AzureLogger.Error(tag, "Failed to create server using REST API for [{0}]", req.serverName);
                    m_lastErrorString = "Failed to create server" + m_lastErrorString;
                }
                return false;
            }
            AzureLogger.debug("Server GET response : [{0}]", strResponse);

            if (!String.IsNullOrEmpty(strResponse))
            {
                // JObject.Parse throws on text that is not a JSON object, and nothing here catches
                // that exception, so it propagates to the caller.
                JObject json = JObject.Parse(strResponse);
                if ((json != null) && (json["properties"] != null))
                {
                    // A missing fullyQualifiedDomainName casts to null, which the empty check
                    // below treats as a failure.
                    dbServerHost = (string)json["properties"]["fullyQualifiedDomainName"];
                }
            }

            if (String.IsNullOrEmpty(dbServerHost))
            {
                m_lastErrorString = "Failed to get the status of server:";
                return false;
            }
            AzureLogger.debug("Server [{0}] hostname = [{1}]", req.serverName, dbServerHost);

            return true;
        }
        //---------------------------------------------
        private bool buildCreateDBReqBodyForPostgres(SCreateDBServerReqLib req, out string strBody) {
            // Builds the ARM create body: location, admin credentials, SSL enforced with TLS 1.2
            // as the minimum, storage size with geo-redundant backup off, default create mode,
            // server version, sku, and a marker tag. It always returns true.
            strBody = "";
            JObject json = new JObject();
            json["location"] = req.region;
            json["properties"] = new JObject();
            json["properties"]["administratorLogin"] = req.adminUser;
            json["properties"]["administratorLoginPassword"] = req.adminPassword;
            json["properties"]["sslEnforcement"] = "Enabled";//ENUM : "Enabled or Disabled"
            json["properties"]["minimalTlsVersion"] = "TLS1_2";//ENUM : "TLS1_0 or TLS1_1 or TLS1_2"
            json["properties"]["storageProfile"] = new JObject();
            json["properties"]["storageProfile"]["storageMB"] = req.storageSize;
            json["properties"]["storageProfile"]["geoRedundantBackup"] = "Disabled";//Enum "Enabled or Disabled"
            json["properties"]["createMode"] = "Default";//Just add default
            json["properties"]["version"] = req.dbVersion;
            json["sku"] = new JObject();
            string skuTier = req.skuTier;
            // The sku name joins the tier's capital letters, the compute class and the vCore count
            // with underscores; for example, tier GeneralPurpose, class Gen5 and 4 vCores give
            // GP_Gen5_4. skuTier must be non-null, because ToCharArray is called on it.
            json["sku"]["name"] = new string(Array.FindAll(skuTier.ToCharArray(), char.IsUpper)) + "_" + req.computeClass + "_" + req.vCores;
            json["sku"]["tier"] = skuTier;
            json["sku"]["capacity"] = req.vCores;
            json["sku"]["family"] = req.computeClass;//Hardware Generation 

            // Add a tag to identify the resource to Elastic
            json["tags"] = new JObject();
            json["tags"]["ElasticServer"] = "1";

            strBody = JsonConvert.SerializeObject(json);
            // Logging works on a deep copy with the password masked, so the body that is sent
            // keeps the real password while this log line shows only asterisks.
            JObject logJson = (JObject)json.DeepClone();
            logJson["properties"]["administratorLoginPassword"] = "****";
            AzureLogger.debugLow("Constructed request body Json: [{0}]", JsonConvert.SerializeObject(logJson));
            return true;
        }
        //---------------------------------------------
        private bool buildCreateDBReqBodyForMySQL(SCreateDBServerReqLib req, out string strBody) {
            // MySQL servers get exactly the same body, including the Postgres TLS, storage and sku
            // settings.
            return buildCreateDBReqBodyForPostgres(req, out strBody);
        }
        //---------------------------------------------
        private bool buildCreateDBReqBodyForSQL(SCreateDBServerReqLib req, out string strBody) {
            // The SQL Server body holds only location, admin credentials, SSL, TLS and public
            // network access. It has no sku, storage, version or tags.
            strBody = "";
            JObject json = new JObject();
            json["location"] = req.region;
            json["properties"] = new JObject();
            json["properties"]["administratorLogin"] = req.adminUser;
            json["properties"]["administratorLoginPassword"] = req.adminPassword;
            json["properties"]["sslEnforcement"] = "Enabled";//ENUM : "Enabled or Disabled"
            // Here the TLS version is written as 1.2, unlike the TLS1_2 form used in the Postgres
            // and MySQL body.
            json["properties"]["minimalTlsVersion"] = "1.2";
            json["properties"]["publicNetworkAccess"] = "Enabled";

            strBody = JsonConvert.SerializeObject(json);
            JObject logJson = (JObject)json.DeepClone();
            logJson["properties"]["administratorLoginPassword"] = "****";
            AzureLogger.debugLow("Constructed request body Json: [{0}]", JsonConvert.SerializeObject(logJson));
            return true;
        }
        //---------------------------------------------
        public virtual bool CreateDBServerFirewallRule(SCreateDBServerFirewallRuleReqLib req)
        {
            // Creates a named firewall rule covering the IP range from start to end with a single
            // PUT. There is no async wait, so true means only that the call itself succeeded. The
            // status text is cleared first; on failure it holds the compute helper's message or
            // the response body, with no prefix added.
            string tag = "AzureResourceDatabse.CreateDBServerFirewallRule";
            m_lastErrorString = "";

            // An unsupported type is rejected with only a log entry, so m_lastErrorString stays
            // empty in that case.
            if (req.serverType != EAzureDBServerTypeLib.Postgres &&
                req.serverType != EAzureDBServerTypeLib.Mysql &&
                req.serverType != EAzureDBServerTypeLib.MSSql)
            {
                AzureLogger.Error(tag, "AzureResourceDatabase.cs: Unsupported database server type [{0}]", req.serverType);
                return false;
            }

            string strAzureEndpoint;
            string strAPIVersion;
            string strDBProvider;

            if (!getAzureEndpointAndAPIVersionAndProviderName(req.serverType,out strAzureEndpoint,out strAPIVersion,out strDBProvider))
            {
                AzureLogger.Debug(tag, "Failed to get API version or Azure mamagement endpoint or Provider name.");
                return false;
            }

            // Uses the same server path as creation, extended with firewallRules/ and the rule
            // name.
            string strURL = String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/{3}/servers/{4}/firewallRules/{5}?api-version={6}",
                                           strAzureEndpoint, m_connection.GetSubscriptionId(), req.resourceGroup, strDBProvider, req.serverName, req.firewallRuleName, strAPIVersion);
            AzureLogger.debugLow("REST API URL : [{0}]", strURL);

            JObject json = new JObject();

            json["properties"] = new JObject();
            json["properties"]["startIpAddress"] = req.startIpAddress;
            json["properties"]["endIpAddress"] = req.endIpAddress;

            string requestBodyJson = JsonConvert.SerializeObject(json);

            // The body holds only the two IP addresses, so it is logged as is, with nothing
            // masked.
            AzureLogger.debugLow("Constructed request body Json: [{0}]", requestBodyJson);

            string strResponse = "";
            Dictionary<String, String> headers = null;
            bool bIgnoreCertificate = false;
            bool bCheckStatus = false;
            string strAsyncOperationURL = "";
            HttpStatusCode httpStatusCode = HttpStatusCode.OK;

            if (!m_compute.InvokeRESTAPI_V2(strURL, "PUT", requestBodyJson, headers, ref strResponse, ref strAsyncOperationURL, ref httpStatusCode, bIgnoreCertificate, bCheckStatus, true, 1, 10))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                if (String.IsNullOrEmpty(m_lastErrorString))
                {
                    if (!string.IsNullOrEmpty(strResponse))
                    {
                        m_lastErrorString = strResponse;
                    }
                }

                // A 400 response is logged only at low debug level; any other failure is logged as
                // an error together with the response body.
                if (httpStatusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.debugLow("Create Server firewall rule failed. Internal Error: HttpStatusCode.BadRequest");
                }
                else
                {
                    AzureLogger.Error(tag, "Error returned when creating firewall rule [{0}].[{1}]", req.firewallRuleName, strResponse);
                    AzureLogger.Error(tag, m_lastErrorString);
                }
                return false;
            }

            AzureLogger.Debug(tag, "Status [{0}]. Firewall rule [{1}] created", httpStatusCode, req.firewallRuleName);

            return true;
        }
        //---------------------------------------------
        private bool getAzureEndpointAndAPIVersionAndProviderName(
            EAzureDBServerTypeLib eServerType,
            out string sAzureManagementEndpoint,
            out string sAPIVersion,
            out string sProviderName)
        {
            // Resolves the ARM management endpoint for the connection's region, then maps the
            // server type to its resource provider namespace and API version. Only Postgres, Mysql
            // and MSSql are mapped. For any other type the endpoint is still set, provider and
            // version stay empty, and false is returned.
            string tag = "AzureResourceDatabse.getAzureEndpointAndAPIVersionAndProviderName";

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
                    AzureLogger.Debug(tag, "Azure DB server [{0}] type is not supported.", eServerType);
                    return false;
            }

            return true;
        }
    }
}
