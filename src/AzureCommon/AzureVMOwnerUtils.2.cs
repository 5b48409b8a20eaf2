/*
 * Finds the users and groups that hold access-granting roles on an Azure VM and reports each one
 * with full or read access. GetVMOwners first calls LoadOwnerRoles, which fetches the
 * subscription's role definitions once per process and keeps the ids of roles whose names match
 * the configured admin and reader lists. It then fetches the VM's role assignments from the
 * management API and passes the JSON to ProcessRoleAssignmentsFromJSON. That method resolves each
 * principal's name through Microsoft Graph with GetVMOwnerDetails, caches the result, and sets
 * access by matching the assignment's role id against the loaded sets. The role sets, the loaded
 * flag, the role-name lists and the principal cache are static, so all instances share them, and
 * one lock guards them.
 */
using System;
using System.Linq;
using Microsoft.Azure.Common;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;

using Microsoft.Azure;  // CloudConfigurationManager
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure.Management.ResourceManager.Models;
using Newtonsoft.Json.Linq;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Collections.Generic;


namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// The static caches below are shared by every instance, so owners resolved by one instance are
    /// reused by the others. Per instance there is only the connection, logger, REST helper, retry
    /// delegate and last error text.
    /// </summary>
    public class AzureVMOwnerUtils
    {
        /**
          * REST API URL templates.
          */
        private const string REST_API_URL_TEMPLATE = "{0}subscriptions/{1}/{2}?api-version={3}";
        /// <summary>
        /// Filled with the resource group and then the VM name, and inserted as {2} of
        /// REST_API_URL_TEMPLATE. For example, "rg1" and "vm1" give
        /// resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1/providers/Microsoft.Authorization/roleAssignments.
        /// </summary>
        private const string REST_API_RELATIVE_URL_ROLEASSIGNMENTS = "resourceGroups/{0}/providers/Microsoft.Compute/virtualMachines/{1}/providers/Microsoft.Authorization/roleAssignments";

        /// <summary>
        /// Subscription-wide role definitions path, used by LoadOwnerRoles with api-version
        /// 2015-07-01.
        /// </summary>
        private const string REST_API_RELATIVE_URL_ROLEDEFINITIONS = "providers/Microsoft.Authorization/roleDefinitions";

        /**
          * Azure connection 
          */
        public IAzureConnection AzConnection { get; set; }

        /**
          * Logger.
          */
        public IAzureLogger AzureLogger { get; set; }

        /**
          * REST API helper.
          */
        public IAzureRESTHelper RestAPIHelper { get; }


        private string _lastErrorString = "";
        /// <summary>
        /// Holds the text of the latest failure from GetVMOwners' role-assignment request,
        /// LoadOwnerRoles or GetVMOwnerDetails. A successful call does not clear it, so it can
        /// describe an earlier call.
        /// </summary>
        public string LastErrorString 
        { 
          get 
          { 
            return _lastErrorString; 
          }

          set 
          { 
            _lastErrorString = value; 
          } 
        }

        /**
          * Exception retry delegate used for REST API calls.
          */
        public RESTAPIExceptionRetryDelegate ExceptionRetryDelegate { get; set; }


        // Constructor
        public AzureVMOwnerUtils(IAzureConnection connection,
            IAzureLogger logger)
        {
          // Save parameters.
          this.AzConnection = connection;
          this.AzureLogger = logger;

          // Initialize Helper 
          this.RestAPIHelper = new AzureSDKRESTHelper(this.AzConnection, this.AzureLogger);

          /*
           * Initialize the exception retry delegate to this class member function, so that operations will
           * retry with the same delegate 
           */
          this.ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(this.RESTAPIExceptionRetryDelegate);

          // The helper's values replace the static role-name lists, with the current list passed
          // as the second argument. Because the lists are static, the result affects every
          // instance. Once LoadOwnerRoles has loaded the role sets, later changes here no longer
          // affect them.
          CVVSWrapperLibManaged.TalleVik helper = new CVVSWrapperLibManaged.TalleVik();
          c_adminRoles = helper.getRegistryValue("VMOwnerAdminRoles", c_adminRoles);
          c_readerRoles = helper.getRegistryValue("VMOwnerReaderRoles", c_readerRoles);
        }


        // Constructor  
        public AzureVMOwnerUtils(IAzureConnection connection,
            IAzureLogger logger,
            IAzureRESTHelper restHelper)
        {
          // Save parameters.
          this.AzConnection = connection;
          this.AzureLogger = logger;

          // Initialize Helper 
          this.RestAPIHelper = restHelper;

          /*
           * Initialize the exception retry delegate to this class member function, so that operations will
           * retry with the same delegate 
           */
          this.ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(this.RESTAPIExceptionRetryDelegate);
        }


        // Method to get list of VM Owners 
        public void GetVMOwners(string vmName, string resourceGroup, out List<SVMOwnerInfoLib> vmOwners, string REST_API_VERSION_ROLE_ASSIGN = "2020-04-01-preview")
        {
          string MethodName = "GetVMOwners";
          // Assigned before anything can fail, so callers always get a non-null list, which stays
          // empty when role loading, the request or parsing fails.
          vmOwners = new List<SVMOwnerInfoLib>();
          try
          {
             // The role ids must be loaded before processing. Without them no assignment matches,
             // and every principal would be dropped.
             if (!LoadOwnerRoles())
             {
                 AzureLogger.Error(MethodName, "Failed to load owner roles");
                 return;
             }

             // Initialize list of VM owners.
             Dictionary<string, SVMOwnerInfoLib> ownerUserOrGroupMap = new Dictionary<string, SVMOwnerInfoLib>();

             // Build the relative URI for the REST API call.
             string strRelativeURI = string.Format(REST_API_RELATIVE_URL_ROLEASSIGNMENTS, resourceGroup, vmName);

             string strURI = string.Format(REST_API_URL_TEMPLATE,
                                           AzConnection.GetManagementEndPoint(),
                                           AzConnection.GetSubscriptionId(),
                                           strRelativeURI, 
                                           REST_API_VERSION_ROLE_ASSIGN);

                // Create Rest Request Information
                RESTRequestInfo requestInfo = new RESTRequestInfo()
                {
                     Method = "GET",
                     Uri = strURI,
                     NeedsAuth = true,
                     LogOutput = true
                };

                // Create Rest Response Information 
                RESTResponseInfo rspInfo = null;
                // Uses the overload without the retry delegate.
                if (!this.RestAPIHelper.InvokeRESTAPI(requestInfo, out rspInfo))
                {
                    LastErrorString = String.Format("GetVMOwners:  Failed to get role assignments");
                    AzureLogger.error(LastErrorString);
                    return ;
                }

                // Process the role assingments
                if (ProcessRoleAssignmentsFromJSON(rspInfo.ContentString, ref ownerUserOrGroupMap ))
                {
                   // The map holds only principals that ended up with an admin or reader role,
                   // with one entry per principal id even when that principal has several
                   // assignments.
                   vmOwners = ownerUserOrGroupMap.Values.ToList();
                   LogVMOwners(vmName, vmOwners);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here, including invalid JSON thrown by
                // ProcessRoleAssignmentsFromJSON, and vmOwners keeps its last assigned list.
                AzureLogger.Error(MethodName, "Exception - [{0}].", ex.ToString());
            }
        }


        // Method process the role assignments of VM 
        public bool ProcessRoleAssignmentsFromJSON(string strJSON, ref Dictionary<string, SVMOwnerInfoLib> ownerMap  )
        {

            string MethodName = "ProcessRoleAssignmentsFromJSON";
            // Returns false only when the response has no "value" array. Invalid JSON throws to
            // the caller instead.
            JObject o = JObject.Parse(strJSON);
            if (o != null && o["value"] != null)
            {
                foreach (var roleAssignment in o["value"])
                {
                    string roleDefinitionId = (string)roleAssignment["properties"]["roleDefinitionId"];
                    string principalOrGroupId = (string)roleAssignment["properties"]["principalId"];
                    string roleAssignmentId = (string)roleAssignment["id"];
                    string userType = "";
                    // principalType is optional. When it is absent, userType stays empty and the
                    // principal is tried as User and then as Group.
                    if (roleAssignment["properties"]["principalType"] != null)
                    {
                        userType = (string)roleAssignment["properties"]["principalType"];
                    }

                    AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName, "Found Role Assignment: RoleAssignment {0}, UserOrGroup {1}, strUserType {2}, RoleDefinition {3} ",
                        roleAssignmentId, principalOrGroupId, userType, roleDefinitionId);


                    SVMOwnerInfoLib owner = new SVMOwnerInfoLib();
                    // A principal already seen in this response is reused, so access flags from an
                    // earlier assignment carry over and can only be raised.
                    if (ownerMap.Keys.Contains( principalOrGroupId) )
                    {
                        owner = ownerMap[principalOrGroupId];
                    }
                    else
                    {
                        bool CachedData = false;

                        // Otherwise the process-wide cache is checked under the lock before any
                        // Graph call is made.
                        lock (c_lock)
                        {
                            if (c_ownerMap.Keys.Contains(principalOrGroupId ))
                            {
                                owner = c_ownerMap[principalOrGroupId];
                                CachedData = true;
                            }
                        }


                        if (!CachedData)
                        {
                            if (string.IsNullOrEmpty(userType))
                            {
                                // Without a type, the principal is tried as a User first, and a
                                // failure falls back to Group. A 404 is logged by the retry
                                // delegate only at trace level. If both lookups fail, the name
                                // stays unset and the check below drops this assignment.
                                if (!GetVMOwnerDetails(principalOrGroupId, "User", ref owner ))
                                {
                                    AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName,
                                    "Failed to get VM Owner details as User for {0}",
                                    principalOrGroupId);
                                    if (!GetVMOwnerDetails(principalOrGroupId, "Group", ref owner))
                                    {
                                        AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName,
                                        "Failed to get VM Owner details as Group for {0}",
                                        principalOrGroupId);
                                    }
                                }
                            }
                            else
                            {
                                // With a known type, a failed lookup skips this assignment
                                // entirely.
                                if (!GetVMOwnerDetails(principalOrGroupId, userType, ref owner ))
                                {
                                    AzureLogger.Error(MethodName,
                                        "Failed to get VM Owner details for {0}",
                                        principalOrGroupId);
                                    continue;
                                }
                            }
                            // Only principals that got a non-empty name are cached, so failed ones
                            // are looked up again on the next assignment or call.
                            if (!string.IsNullOrEmpty(owner.name))
                            {
                                lock (c_lock)
                                {
                                    c_ownerMap[principalOrGroupId] = owner;
                                }
                            }
                       }

                    }
                    if (!string.IsNullOrEmpty(owner.name))
                    {
                        lock (c_lock)
                        {
                            // Role ids match only exactly, since these HashSets use default
                            // ordinal string comparison. An admin role sets both flags and a
                            // reader role sets readAccess only. Any other role skips the
                            // assignment, so a principal holding only unrelated roles never enters
                            // ownerMap.
                            if (c_adminOwnerRoles.Contains(roleDefinitionId))
                            {
                                owner.fullAccess = true;
                                owner.readAccess = true;
                            }
                            else if (c_readOnlyOwnerRoles.Contains(roleDefinitionId))
                            {
                                owner.readAccess = true;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // For example, a user with a Reader assignment and then an Owner
                        // assignment ends with both fullAccess and readAccess true.
                        ownerMap[principalOrGroupId] = owner;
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
        /// Looks up a principal in Microsoft Graph and fills in its id, name and group flag. It
        /// also returns true, with no request, for a type other than "User" or "Group", and then
        /// the name is not filled in.
        /// </summary>
        protected bool GetVMOwnerDetails(string strUserOrGroupId, string strUserType, ref SVMOwnerInfoLib owner )
        {
            string MethodName = "GetVMOwnerDetails";
            // Set first, so the id is filled in even when the lookup fails.
            owner.id = strUserOrGroupId;
            try
            {

                Uri graphEndpoint = new Uri (AzureUtils.GetAzureEndpointURI(EAzureEndpointType.MicrosoftGraph,
                   AzConnection.GetEndPointRegion(),
                   EAzureDeploymentModel.ARM));

                string strURI = "";
                // CompareTo is case-sensitive here. Only exactly "User" or "Group" builds a
                // request; any other principalType takes the return-true branch.
                if (strUserType.CompareTo("User") == 0)
                {
                    strURI = graphEndpoint + "/v1.0/users/";
                }
                else if (strUserType.CompareTo("Group") == 0)
                {                                
                    strURI = graphEndpoint + "/v1.0/groups/";
                }
                else
                {
                    return true;
                }
                strURI += strUserOrGroupId;
                // Create Rest Request Information
                RESTRequestInfo requestInfo = new RESTRequestInfo()
                {
                    Method = "GET",
                    Uri = strURI ,
                    NeedsAuth = true,
                    LogOutput = true,
                    AzureEndpointType = EAzureEndpointType.MicrosoftGraph
                };

                // Create Rest Response Information 
                RESTResponseInfo rspInfo = null;
                // Passes the retry delegate, so HTTP failures are recorded and logged by
                // RESTAPIExceptionRetryDelegate. That delegate always returns false.
                if (!this.RestAPIHelper.InvokeRESTAPI(requestInfo, out rspInfo, ExceptionRetryDelegate))
                {
                    return false;
                }
                JObject o = JObject.Parse(rspInfo.ContentString);
                if (o != null)
                {
                    string displayName = (string)o["displayName"];
                    string principalEmail = (string)o["mail"];
                    if (strUserType.CompareTo("User") == 0)
                    {
                        // The mail address is preferred. When Graph returns no mail, the display
                        // name is used instead.
                        owner.name = principalEmail ?? displayName; 
                        owner.group = false;
                    }
                    else if (strUserType.CompareTo("Group") == 0)
                    {
                        owner.name = principalEmail ?? displayName; 
                        owner.group = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.ToString();
                AzureLogger.Error(MethodName, "Exception - [{0}].", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs at trace level, one line per owner, showing the access as "full", "read" or "no".
        /// </summary>
        protected void LogVMOwners(string vmName, List<SVMOwnerInfoLib> vmOwners)
        {
            string MethodName = "LogVMOwners";

            if (vmOwners == null || vmOwners.Count == 0)
            {
                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName, "No owners were identified for VM [{0}]", vmName);
                return;
            }

            AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName, "Owners identified for VM [{0}]:", vmName);
            foreach (SVMOwnerInfoLib owner in vmOwners)
            {
                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName, "\t[{0}] {1} with {2} access]",
                    owner.name,
                    owner.group ? "Group" : "User",
                    owner.fullAccess ? "full" : (owner.readAccess ? "read" : "no"));
            }
        }

        public bool LoadOwnerRoles()
        {
            string MethodName = "LoadOwnerRoles";

            try
            {
                // The whole load, including the REST call, runs under c_lock. Concurrent first
                // callers therefore wait for a single fetch, and later calls return at once.
                lock (c_lock)
                {
                    if (c_ownerRolesLoaded)
                    {
                        return true;
                    }

                    // For example, the default "Owner;Contributor" gives ["Owner","Contributor"]
                    // and "Reader" gives ["Reader"].
                    List<string> allAdminRoles = ParseRoles(c_adminRoles);
                    List<string> allReaderRoles = ParseRoles(c_readerRoles);

                    string strURI = string.Format(REST_API_URL_TEMPLATE,
                                                  AzConnection.GetManagementEndPoint(),
                                                  AzConnection.GetSubscriptionId(),
                                                  REST_API_RELATIVE_URL_ROLEDEFINITIONS,
                                                  "2015-07-01");

                    // Create Rest Request Information
                    RESTRequestInfo requestInfo = new RESTRequestInfo()
                    {
                        Method = "GET",
                        Uri = strURI,
                        NeedsAuth = true,
                        LogOutput = true
                    };

                    // Create Rest Response Information 
                    RESTResponseInfo rspInfo = null;
                    if (!this.RestAPIHelper.InvokeRESTAPI(requestInfo, out rspInfo))
                    {
                        LastErrorString = String.Format("GetVMOwners:  Failed to get role definitions");
                        AzureLogger.error(LastErrorString);
                        return false;
                    }

                    JObject o = JObject.Parse(rspInfo.ContentString);
                    // If the response has no "value" array, the sets stay empty but the flag below
                    // is still set. No assignment is then classified until the process restarts.
                    if (o != null && o["value"] != null)
                    {
                        foreach (var roleDefinition in o["value"])
                        {                       
                            string roleName = (string)roleDefinition["properties"]["roleName"];
                            string roleDefinitionId = (string)roleDefinition["id"];
                            string strDescription = (string)roleDefinition["properties"]["description"];

                            // The admin list is checked first, so a name in both lists counts as
                            // admin. Names are compared ignoring case.
                            if (CheckRoleExist(roleName, allAdminRoles))
                            {
                                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName, 
                                    "Found Admin owner Role: {0},{1},{2} ", 
                                    roleName , strDescription, roleDefinitionId);
                                // The full definition id is stored, because role assignments refer
                                // to a role by its properties.roleDefinitionId.
                                c_adminOwnerRoles.Add(roleDefinitionId);
                            }
                            else if (CheckRoleExist(roleName, allReaderRoles))
                            {
                                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_TRACE, MethodName, 
                                    "Found Read only owner Role: {0},{1},{2} ", 
                                        roleName, strDescription, roleDefinitionId);
                                c_readOnlyOwnerRoles.Add(roleDefinitionId);
                            }
                            
                        }
                    }
                    // Any failure above returns before this line, so the flag stays false and the
                    // next call loads again. The HashSets ignore ids that a partial earlier
                    // attempt already added.
                    c_ownerRolesLoaded = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.ToString();
                AzureLogger.Error(MethodName, "Exception - [{0}].", ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Splits on ';' and drops empty entries, so "Reader;;" gives ["Reader"]. Entries are not
        /// trimmed, so " Reader" would not match "Reader".
        /// </summary>
        public static List<string> ParseRoles(string strRoles)
        {
            return strRoles.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Linear scan that ignores case, so "owner" matches "Owner". An empty list returns false.
        /// </summary>
        public static bool CheckRoleExist(string inRoleName, List<string> roleList)
        {
            foreach (string roleName in roleList)
            {
                if (String.Compare(roleName, inRoleName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The REST helper calls this with the exception from a failed call. It stores an
        /// HttpRequestException on responseInfo when one is given, logs a 404 only at trace level
        /// and other failures as errors. It always returns false, which under the delegate's
        /// contract means the call does not warrant another attempt.
        /// </summary>
        public bool RESTAPIExceptionRetryDelegate(Exception ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt)
        {
            // Input Exception is HttpRequestException retrieve the HttpResponseMessage
            if (ex is System.Net.Http.HttpRequestException)
            {
                System.Net.Http.HttpRequestException reqEx = ex as System.Net.Http.HttpRequestException ;
                if (responseInfo != null)
                {
                    responseInfo.RequestException = reqEx;
                }

                // Handling for NOT FOUND Error
                if (responseInfo != null && responseInfo.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    AzureLogger.debugLvl(AzureLoggerLevel.LOG_TRACE, "Resource not found exception has thrown for the object, ignoring it");
                }
                else
                {
                    AzureLogger.error("InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", reqEx.ToString(),
                                            requestInfo?.Uri ?? "" );
                    AzureLogger.error("Error Message [{0}]", reqEx.Message);
                }
            }
            else
            {
                AzureLogger.error("InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", ex.ToString(),
                                        requestInfo?.Uri ?? "");
            }        
            return false;
        }

        /// <summary>
        /// Process-wide state. The methods above read and write the role sets, the loaded flag and
        /// the owner cache only while holding c_lock.
        /// </summary>
        static bool c_ownerRolesLoaded = false;
        static HashSet<string> c_adminOwnerRoles = new HashSet<string>();
        static HashSet<string> c_readOnlyOwnerRoles = new HashSet<string>();

        /// <summary>
        /// Default semicolon-separated role names, which the first constructor replaces with the
        /// helper's values.
        /// </summary>
        static string c_adminRoles = "Owner;Contributor";
        static string c_readerRoles = "Reader";

        /// <summary>
        /// Maps a principal id to its resolved owner and is shared across VMs and calls. Nothing
        /// here removes entries.
        /// </summary>
        static Dictionary<string, SVMOwnerInfoLib> c_ownerMap = new Dictionary<string, SVMOwnerInfoLib>();
        static object c_lock = new object();

    }
}
