/*
 * Finds which users and groups hold owner-style roles on one virtual machine and whether each has
 * full or read-only access. LoadOwnerRoles first turns the configured role names into role
 * definition IDs for the subscription and keeps them in static sets. GetVMOwners then fetches the
 * VM's role assignments and hands the JSON to ProcessRoleAssignmentsFromJSON. That method resolves
 * each principal ID through GetVMOwnerDetails against Microsoft Graph and grades its access by
 * role ID. The role sets and the resolved principals live in static fields that every instance
 * shares under c_lock, so they persist for the life of the process.
 */
using CVVSWrapperLibManaged;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;
using System.Net;
using System.Net.Http;


namespace AzureSDKWrapper.AzureCommon
{
    public class AzureVMOwnerUtils
    {
        // Static/class level members
        private static bool c_ownerRolesLoaded = false;
        /// <summary>
        /// These sets hold full role definition IDs (the id property of each definition), not role
        /// names. LoadOwnerRoles fills them, and they are compared case-sensitively with each
        /// assignment's roleDefinitionId.
        /// </summary>
        private static HashSet<string> c_adminOwnerRoles = new HashSet<string>();
        private static HashSet<string> c_readOnlyOwnerRoles = new HashSet<string>();
        // Base roles
        private static string c_adminRoles = "Owner;Contributor";
        /// <summary>
        /// Semicolon-separated role names, matched ignoring case. Because they are static, the
        /// first constructor overwrites them for every instance. The change only counts if it
        /// happens before LoadOwnerRoles has succeeded once.
        /// </summary>
        private static string c_readerRoles = "Reader";
        /// <summary>
        /// A process-wide cache of resolved principals keyed by principal ID. This class only ever
        /// adds to it, so a principal found here is not looked up in Graph again.
        /// </summary>
        private static Dictionary<string, SVMOwnerInfoLib> c_ownerMap = new Dictionary<string, SVMOwnerInfoLib>();
        /// <summary>
        /// Guards all of the static fields above. LoadOwnerRoles holds it for its entire REST call,
        /// so other threads that need the role sets or the owner cache wait until that call
        /// finishes.
        /// </summary>
        private static object c_lock = new object();

        // Instance level
        public IAzureConnection AzConnection { get; set; }
        public IAzureLogger AzureLogger { get; set; }
        public IAzureRESTHelper RestAPIHelper { get; }
        private string _lastErrorString = "";
        public string LastErrorString { get => _lastErrorString; set => _lastErrorString = value; }
        public RESTAPIExceptionRetryDelegate ExceptionRetryDelegate { get; set; }

        // Constants
        private const string REST_API_URL_TEMPLATE = "{0}subscriptions/{1}/{2}?api-version={3}";
        private const string REST_API_RELATIVE_URL_ROLEASSIGNMENTS = "resourceGroups/{0}/providers/Microsoft.Compute/virtualMachines/{1}/providers/Microsoft.Authorization/roleAssignments";
        private const string REST_API_RELATIVE_URL_ROLEDEFINITIONS = "providers/Microsoft.Authorization/roleDefinitions";

        /// <summary>
        /// Builds the REST helper from the connection and points the retry delegate at
        /// RESTAPIExceptionRetryDelegate, so Graph lookup errors are logged through this instance's
        /// logger.
        /// </summary>
        public AzureVMOwnerUtils(IAzureConnection connection, IAzureLogger logger)
        {
            AzConnection = connection;
            AzureLogger = logger;
            RestAPIHelper = new AzureSDKRESTHelper(AzConnection, AzureLogger);
            ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(RESTAPIExceptionRetryDelegate);

            // Read roles from registry
            TalleVik reg = new TalleVik();
            // Both role lists are overwritten on every construction through this constructor. Once
            // LoadOwnerRoles has succeeded, later values no longer affect the cached role IDs.
            c_adminRoles = reg.getRegistryValue("VMOwnerAdminRoles", c_adminRoles);
            c_readerRoles = reg.getRegistryValue("VMOwnerReaderRoles", c_readerRoles);
        }

        /// <summary>
        /// Uses the injected REST helper and leaves the static role lists as they are, without
        /// reading the registry.
        /// </summary>
        public AzureVMOwnerUtils(IAzureConnection connection, IAzureLogger logger, IAzureRESTHelper restHelper)
        {
            AzConnection = connection;
            AzureLogger = logger;
            RestAPIHelper = restHelper;
            ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(RESTAPIExceptionRetryDelegate);
        }

        /// <summary>
        /// vmOwners is always assigned. It starts empty and is replaced only when the assignments
        /// parse successfully. A failed role load, a failed REST call or any exception therefore
        /// leaves the caller with an empty list.
        /// </summary>
        public void GetVMOwners(string vmName, string resourceGroup, out List<SVMOwnerInfoLib> vmOwners, string REST_API_VERSION_ROLE_ASSIGN = "2020-04-01-preview")
        {
            string functionName = "GetVMOwners";

            vmOwners = new List<SVMOwnerInfoLib>();
            
            try
            {
                // make sure the caches are loaded
                if (!LoadOwnerRoles())
                {
                    AzureLogger.Error(functionName, "Failed to load owner roles");
                    return;
                }

                // A per-call map, so one VM's owners are never mixed with another's. Only the
                // resolved principal details are shared, through c_ownerMap.
                var ownerMap = new Dictionary<string, SVMOwnerInfoLib>();

                // Construct the role assignment REST API path for the given VM
                string strRelativePathOpt = string.Format(REST_API_RELATIVE_URL_ROLEASSIGNMENTS, resourceGroup, vmName);

                // Example: for resource group rg1, VM vm1 and the default version, the URL is the
                // management endpoint followed by
                // subscriptions/{subscription}/resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1/providers/Microsoft.Authorization/roleAssignments?api-version=2020-04-01-preview.
                // The template adds no slash after the endpoint, so GetManagementEndPoint must
                // return a value ending in a slash.
                string strFinalURL = string.Format(REST_API_URL_TEMPLATE,
                    AzConnection.GetManagementEndPoint(),
                    AzConnection.GetSubscriptionId(),
                    strRelativePathOpt,
                    REST_API_VERSION_ROLE_ASSIGN);

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "GET",
                    Uri = strFinalURL,
                    NeedsAuth = true
                };
                RESTResponseInfo responseInfo;
                // No retry delegate is passed here, unlike the Graph lookups in GetVMOwnerDetails.
                if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo))
                {
                    LastErrorString = "GetVMOwners:  Failed to get role assignments";
                    AzureLogger.error(LastErrorString);

                    return;
                }

                // At this point role assignment responses are in the form of JSON that just need parsing
                if (ProcessRoleAssignmentsFromJSON(responseInfo.ContentString, ref ownerMap))
                {
                    // At this point ownerMap holds one entry for each principal that has a name
                    // and a recognised role.
                    vmOwners = ownerMap.Values.ToList();
                    LogVMOwners(vmName, vmOwners);
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error(functionName, "Exception - [{0}].", new object[] { ex.ToString() });
            }
        }

        /// <summary>
        /// Adds each principal from the assignment list in strJSON to ownerMap along with its
        /// access flags, then returns true. It returns false when the JSON has no value array; a
        /// principal with a stated type that cannot be resolved is skipped. Malformed JSON, or an
        /// assignment without properties, throws to the caller.
        /// </summary>
        public bool ProcessRoleAssignmentsFromJSON(string strJSON, ref Dictionary<string, SVMOwnerInfoLib> ownerMap)
        {
            string functionName = "ProcessRoleAssignmentsFromJSON";
            // JObject.Parse throws on malformed text rather than returning null, so the else
            // branch below is reached when the value array is missing.
            JObject o = JObject.Parse(strJSON);
            if (o != null && o["value"] != null)
            {
                foreach (JToken jRoleAssignment in o["value"])
                {
                    // Extract the attributes
                    string strRoleDefinitionId = (string)jRoleAssignment["properties"]["roleDefinitionId"];
                    string strUserOrGroupId = (string)jRoleAssignment["properties"]["principalId"];
                    string strRoleAssignID = (string)jRoleAssignment["id"];
                    string strUserType = ""; // This may or may not exist
                    if(jRoleAssignment["properties"]["principalType"] != null)
                    {
                        strUserType = (string)jRoleAssignment["properties"]["principalType"];
                    }
                 
                    AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "Found Role Assignment: RoleAssignment {0}, UserOrGroup {1}, strUserType {2}, RoleDefinition {3} ", new object[] { strRoleAssignID, strUserOrGroupId, strUserType, strRoleDefinitionId });
                    
                    // Create a new owner struct and determine the type if possible
                    SVMOwnerInfoLib owner = new SVMOwnerInfoLib();

                    // See if this owner info has already been determined
                    if (ownerMap.Keys.Contains(strUserOrGroupId))
                    {
                        // A principal already in ownerMap keeps the entry from its earlier
                        // assignment; a later admin assignment raises it to full access.
                        owner = ownerMap[strUserOrGroupId];
                        lock (c_lock)
                        {
                            if (c_adminOwnerRoles.Contains(strRoleDefinitionId))
                            {
                                owner.fullAccess = true;
                                owner.readAccess = true;
                            }
                        }
                        ownerMap[strUserOrGroupId] = owner;
                    }
                    else
                    {
                        // See if it is already available in the cache
                        bool boolInCache = false;
                        // The lock is released before any Graph call, so a slow lookup does not
                        // block other threads that use the cache.
                        lock (c_lock)
                        {
                            if (c_ownerMap.Keys.Contains(strUserOrGroupId))
                            {
                                owner = c_ownerMap[strUserOrGroupId];
                                boolInCache = true;
                            }
                        }
                        // At this point role assignments are in the form of _IDs_.  No details are provided in this response
                        // about what the given ID is, so a _hopefully_ temporary connection to graph is required to determine the type
                        if (!boolInCache)
                        {
                            // With no principalType, the ID is tried first as a user and then as a
                            // group. If both lookups fail, the owner keeps only its ID, is not
                            // cached, and is skipped below because it has no name.
                            if (string.IsNullOrEmpty(strUserType))
                            {
                                if (!GetVMOwnerDetails(strUserOrGroupId, "User", ref owner))
                                {
                                    AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "Failed to get VM Owner details as User for {0}", new object[] { strUserOrGroupId });
                                    if (!GetVMOwnerDetails(strUserOrGroupId, "Group", ref owner))
                                    {
                                        AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "Failed to get VM Owner details as Group for {0}", new object[] { strUserOrGroupId });
                                    }
                                }
                            }
                            else
                            {
                                // If a stated type fails to resolve, that principal is skipped and
                                // not cached. Types other than User or Group resolve to true with
                                // no name.
                                if (!GetVMOwnerDetails(strUserOrGroupId, strUserType, ref owner))
                                {
                                    AzureLogger.Error(functionName, "Failed to get VM Owner details for {0}", new object[] { strUserOrGroupId });
                                    continue;
                                }
                            }
                            
                            // Add it to the cache
                            lock (c_lock)
                            {
                                // The entry is stored before the access flags are set, and only
                                // with a name, so an unresolved ID is looked up again next time.
                                if (!string.IsNullOrEmpty(owner.name))
                                {
                                    c_ownerMap[strUserOrGroupId] = owner;
                                }
                            }
                        }

                        // Principals without a name, such as service principals or IDs the lookup
                        // could not find, are left out of the result.
                        if (string.IsNullOrEmpty(owner.name))
                        {
                            continue;
                        }

                        lock (c_lock) // Since these static maps might be being written by other threads lock them during access.
                        {
                            // Check the role
                            if (c_adminOwnerRoles.Contains(strRoleDefinitionId))
                            {
                                // An admin role grants read access as well, so LogVMOwners reports
                                // such an owner as full.
                                owner.fullAccess = true;
                                owner.readAccess = true;
                            }
                            else if (c_readOnlyOwnerRoles.Contains(strRoleDefinitionId))
                            {
                                owner.readAccess = true;
                            }
                            else
                            {
                                // Role isn't in our list, skip it
                                continue;
                            }
                        }
                    
                        // Update the owner list
                        ownerMap[strUserOrGroupId] = owner;
                    }
                }
            }
            else
            {
                AzureLogger.error("Failed to get response.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills owner.name and owner.group from Microsoft Graph for a User or Group principal. For
        /// any other type it returns true without a lookup and leaves the name unset. It returns
        /// false when the REST call fails or throws. owner.id is set first, so even a failed lookup
        /// leaves the ID on the owner.
        /// </summary>
        protected bool GetVMOwnerDetails(string strUserOrGroupId, string strUserType, ref SVMOwnerInfoLib owner)
        {
            string functionName = "GetVMOwnerDetails";

            // Start with an empty object but with the ID set
            owner.id = strUserOrGroupId;
            try
            {
                // The Graph endpoint is chosen from the connection's region.
                Uri cloudEndpoint = new Uri(AzureUtils.GetAzureEndpointURI(EAzureEndpointType.MicrosoftGraph, AzConnection.GetEndPointRegion(), EAzureDeploymentModel.ARM));

                string strTargetUri = "";
                // Type names must match exactly, including case: "user" falls through to the
                // unsupported branch and returns true with no name.
                if (strUserType.CompareTo("User") == 0)
                {
                    strTargetUri = cloudEndpoint + "/v1.0/users/";
                }
                else if (strUserType.CompareTo("Group") == 0)
                {
                    strTargetUri = cloudEndpoint + "/v1.0/groups/";
                }
                else
                {
                    // Can't handle these yet..Service Principal,..
                    return true;
                }
                // For a user the request path ends in /v1.0/users/{id}, and for a group in
                // /v1.0/groups/{id}.
                strTargetUri += strUserOrGroupId;

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "GET",
                    Uri = strTargetUri,
                    NeedsAuth = true,
                    AzureEndpointType = EAzureEndpointType.MicrosoftGraph
                };

                RESTResponseInfo responseInfo;

                // The retry delegate logs a 404 only at trace level. An ID tried as a user that
                // turns out to be a group therefore fails quietly before the group attempt.
                bool boolToken = RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo, ExceptionRetryDelegate);

                if (!boolToken)
                {
                    return false;
                }
                JObject o = JObject.Parse(responseInfo.ContentString);
                if (o != null)
                {
                    string strDisplayName = (string)o["displayName"];
                    string strEmail = (string)o["mail"];

                    // Both types take their name from the mail property, or from the display
                    // name when the Graph record has no mail, as security groups usually do.
                    if (strUserType.CompareTo("User") == 0)
                    {
                        owner.name = strEmail ?? strDisplayName;
                        owner.group = false;
                    }
                    else if (strUserType.CompareTo("Group") == 0)
                    {
                        owner.name = strEmail ?? strDisplayName;
                        owner.group = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.ToString();
                AzureLogger.Error(functionName, "Exception - [{0}].", new object[] { ex.ToString() });
                return false;
            }

            return true;
        }
        /// <summary>
        /// Writes each owner at trace level as its name, User or Group, and full, read or no
        /// access. fullAccess is checked before readAccess.
        /// </summary>
        protected void LogVMOwners(string vmName, List<SVMOwnerInfoLib> vmOwners)
        {
            string functionName = "LogVMOwners";
            if (vmOwners == null || vmOwners.Count == 0)
            {
                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "No owners were identified for VM [{0}]", new object[] { vmName });
                return;
            }

            AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "Owners identified for VM [{0}]:", new object[] { vmName });
            foreach (SVMOwnerInfoLib vmOwner in vmOwners)
            {
                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "\t[{0}] {1} with {2} access]", new object[] { vmOwner.name, (vmOwner.group ? "Group" : "User"), (vmOwner.fullAccess ? "full" : (vmOwner.readAccess ? "read" : "no")) });
            }
        }

        // Attempts to load the roles mapping from the Azure role values to our "generic" roles that we care about.
        // If the roles have already been cached then this function becomes a no-op and simply returns true
        public bool LoadOwnerRoles()
        {
            string functionName = "LoadOwnerRoles";
            try
            {
                // The whole load, including the REST call, runs under c_lock, so concurrent first
                // callers wait for a single load instead of each fetching the definitions. A
                // failed or thrown load leaves c_ownerRolesLoaded false, and the next call tries
                // again.
                lock (c_lock)
                {
                    if (c_ownerRolesLoaded)
                    {
                        // Already loaded
                        return true;
                    }
                    // The configuration strings are parsed only here, so the values in place at
                    // the first successful load are the ones that count.
                    List<string> adminRoles = ParseRoles(c_adminRoles);
                    List<string> readerRoles = ParseRoles(c_readerRoles);

                    // Load the definitions from ARM
                    string strFinalURL = string.Format(REST_API_URL_TEMPLATE,
                        AzConnection.GetManagementEndPoint(),
                        AzConnection.GetSubscriptionId(),
                        REST_API_RELATIVE_URL_ROLEDEFINITIONS,
                        "2015-07-01");

                    // Uses the same URL template as the role assignments, with the
                    // subscription-wide roleDefinitions path and api-version 2015-07-01.
                    RESTRequestInfo requestInfo = new RESTRequestInfo
                    {
                        Method = "GET",
                        Uri = strFinalURL,
                        NeedsAuth = true
                    };
                    RESTResponseInfo responseInfo;
                    if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo))
                    {
                        LastErrorString = "GetVMOwners:  Failed to get role definitions";
                        AzureLogger.error(LastErrorString);

                        return false;
                    }

                    // Parse out the admin and Reader roles
                    JObject o = JObject.Parse(responseInfo.ContentString);
                    if (o != null && o["value"] != null)
                    {
                        foreach (JToken jRole in o["value"])
                        {
                            string strRoleName = (string)jRole["properties"]["roleName"];
                            string strRoleId = (string)jRole["id"];
                            string strRoleDescription = (string)jRole["properties"]["description"];
                            // Admin is checked first, so a name that appears in both configured
                            // lists counts as admin only. Example: with the default lists, the
                            // definitions named Owner and Contributor go to c_adminOwnerRoles and
                            // Reader goes to c_readOnlyOwnerRoles, each stored by its full
                            // definition id.
                            if (CheckRoleExist(strRoleName, adminRoles))
                            {
                                // Found it
                                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "Found Admin owner Role: {0},{1},{2} ", new object[] { strRoleName, strRoleDescription, strRoleId });
                                // A HashSet ignores duplicates, so retrying after a partly
                                // completed load adds nothing twice.
                                c_adminOwnerRoles.Add(strRoleId);
                            }
                            else if (CheckRoleExist(strRoleName, readerRoles))
                            {
                                // Found it
                                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, functionName, "Found Read only owner Role: {0},{1},{2} ", new object[] { strRoleName, strRoleDescription, strRoleId });
                                c_readOnlyOwnerRoles.Add(strRoleId);
                            }
                        }
                    }
                    // Mark that the known owner roles has been loaded so there is 
                    // no need to reload them.  These keys will stick around for the lifetype of the process
                    // which will be fine unless the user kills the watcher process and then restarts it while the user
                    // is messing with the registry
                    c_ownerRolesLoaded = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.ToString();
                AzureLogger.Error(functionName, "Exception - [{0}].", new object[] { ex.ToString() });
                return false;
            }
        }

        /// <summary>
        /// Splits on semicolons and drops empty pieces but does not trim. "Owner;;Contributor;"
        /// gives [Owner, Contributor], while "Owner; Reader" gives " Reader", which CheckRoleExist
        /// will not match to Reader. A null argument throws.
        /// </summary>
        public static List<string> ParseRoles(string strRoles)
        {
            return strRoles.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// A linear, case-insensitive comparison against each entry, so "owner" matches Owner. An
        /// empty list or no match returns false.
        /// </summary>
        public static bool CheckRoleExist(string inRoleName, List<string> roleList)
        {
            foreach (string roleName in roleList)
            {
                if (string.Compare(roleName, inRoleName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Used by the Graph lookups. It stores an HttpRequestException on the response and logs a
        /// 404 at trace level. Any other status or exception is logged as an error together with
        /// the request URL. It always returns false.
        /// </summary>
        internal bool RESTAPIExceptionRetryDelegate(Exception ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt, CancellationToken cancellationToken)
        {
            if (ex is HttpRequestException)
            {
                HttpRequestException requestException = ex as HttpRequestException;

                if (responseInfo != null)
                {
                    responseInfo.RequestException = requestException;
                }

                if (responseInfo != null && responseInfo.StatusCode == HttpStatusCode.NotFound)
                {
                    AzureLogger.debugLvl(AzureLoggerLevel.LOG_TRACE, "Resource not found exception has thrown for the object, ignoring it");
                }
                else
                {
                    AzureLogger.error("InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", new object[] { requestException.ToString(), requestInfo?.Uri ?? "" });
                    AzureLogger.error("Error Message [{0}]", new object[] { requestException.Message });
                }
            }
            else
            {
                AzureLogger.error("InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", new object[] { ex.ToString(), requestInfo?.Uri ?? "" });
            }

            return false;
        }
    }
}
