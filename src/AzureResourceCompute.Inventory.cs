/*
 * Builds the browse tree that a backup client walks to pick cloud VMs. Each Browse entry point
 * reads the parent node's child chain into parameters. With no parameter it lists top-level nodes,
 * such as storage accounts or tag categories with their values; otherwise it lists the VMs under
 * one node. VM lists come from per-resource-group host queries, a by-location VM query or Resource
 * Graph, and one shared converter turns each VM into an inventory node. Two REST helpers send
 * bearer-token requests; the second also supports custom methods, bodies, headers, async-operation
 * headers and retries on HTTP 429. Most listing helpers catch exceptions, store the message in
 * m_lastErrorString and return whatever they collected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AzureSDKWrapper.AzureCommon;
using CVVSWrapperLibManaged;
using System.IO;
using System.Net;
using System.Web;
using System.Web.UI.WebControls;
using System.Security.Policy;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Threading;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.ResourceGraph.Types;
using static AzureSDKWrapper.ResourceGraph.ResourceGraphClient;
using AzureSDKWrapper.AzureCommon.Network.VirtualNetworks;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        /// <summary>
        /// Builds the full URL as management base + "subscriptions/{subscription}/" +
        /// strRelativeURL + "?api-version=" + version. For example,
        /// "resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines" with version V yields
        /// ".../subscriptions/{sub}/resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines?api-version=V".
        /// strRelativeURL therefore needs no leading slash and no query string of its own. There is
        /// a single attempt with no retry, and any exception, including the WebException that
        /// GetResponse raises for an error status, returns false with strOutput left as the caller
        /// passed it.
        /// </summary>
        bool InvokeRESTAPI(string strRelativeURL, string strRESTAPIVersion, ref string strOutput, bool bLogOutput = true)
        {
            // Declared outside the try so the catch can still log the URL; it stays empty if
            // building the URL failed.
            string strRESTAPIURL = "";
            try
            {
                string baseUrl = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
                strRESTAPIURL = baseUrl + string.Format("subscriptions/{0}/{1}?api-version={2}", m_connection.GetSubscriptionId(), strRelativeURL, strRESTAPIVersion);

                AzureLogger.debugLow("REST API URL : [{0}]", strRESTAPIURL);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strRESTAPIURL);
                request.ContentType = "application/json";
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Decodes the body with the charset the server declared in the response, or UTF-8 when none is declared.
                    Encoding encoding = Encoding.GetEncoding(string.IsNullOrEmpty(response.CharacterSet) ? "utf-8" : response.CharacterSet);
                    using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        strOutput = reader.ReadToEnd();
                    }
                }
                // When bLogOutput is false, only the body is left out of the log; the URL is still
                // logged above.
                if (bLogOutput == true)
                {
                    AzureLogger.debugLow("ContentString [{0}]", strOutput != null ? strOutput.Replace(Environment.NewLine, "") : "");
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("InvokeRESTAPI Exception- {0}, URL [{1}]", ex.ToString(), strRESTAPIURL);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one request to a complete URL and retries only on HTTP 429, up to maxAttempts
        /// attempts in total. Any other HTTP error, a missing response or any other exception
        /// returns false at once. On failure, strOutput and responseStatusCode still hold the last
        /// error body and status, so callers can inspect them. Example: maxAttempts=3,
        /// retryWaitInSeconds=10, every attempt returning 429 gives attempts 1, 2 and 3 with two
        /// 10-second sleeps, then false. With the default maxAttempts of 1, a 429 returns false
        /// without sleeping.
        /// </summary>
        public bool InvokeRESTAPI_V2(string strURL, string strRequestMethod, string strBody, Dictionary<string, string> dictAdditionalHeaders, ref string strOutput, ref string strAsyncOperationHeader, ref HttpStatusCode responseStatusCode, bool bLogOutput = true, bool bAsyncOperation = false, bool bNeedsAuth = true, int maxAttempts = 1, int retryWaitInSeconds = 10)
        {
            int requestAttempt = 1;
            bool InvokeSucceeded = false;
            // The body always runs at least once; TimeToQuit is checked only after an attempt that
            // neither succeeded nor used up its attempts, so setting it stops further retries.
            do
            {
                try
                {
                    // Log whether this is a retry
                    if (requestAttempt > 1)
                    {
                        AzureLogger.Debug("InvokeRESTAPI_V2", "Sleeping {0} seconds before attempt {1}",
                            retryWaitInSeconds, requestAttempt);
                        // The sleep comes before each retry rather than after each failure, so no
                        // time is spent waiting after the final attempt.
                        Thread.Sleep(retryWaitInSeconds * 1000);
                    }

                    string strRESTAPIURL = strURL;

                    AzureLogger.debugLow("InvokeRESTAPI_V2 REST API URL : [{0}]", strRESTAPIURL);
                    if (string.IsNullOrEmpty(strRequestMethod))
                    {
                        // An empty or null method becomes GET. A body requires another method,
                        // because HttpWebRequest refuses a request stream for GET and the general
                        // catch would then return false.
                        strRequestMethod = "GET";
                    }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strRESTAPIURL);
                    request.ContentType = "application/json";
                    request.Method = strRequestMethod;
                    if (bNeedsAuth)
                    {
                        // The token is fetched on every attempt, so a retry uses whatever token
                        // m_connection returns at that moment.
                        request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());
                    }
                    if (dictAdditionalHeaders != null)
                    {
                        foreach (string strKey in dictAdditionalHeaders.Keys)
                        {
                            // Headers that WebHeaderCollection restricts, such as Content-Type,
                            // throw here, and the general catch turns that into a false result;
                            // ContentType is set through its property above instead.
                            request.Headers.Add(strKey, dictAdditionalHeaders[strKey]);
                        }
                    }
                    if (string.IsNullOrEmpty(strBody) == false)
                    {
                        AzureLogger.debugLow("Request Body [{0}]", strBody);
                        // The body must be fully written and the stream closed before GetResponse
                        // is called; the StreamWriter's default UTF-8 encoding is used.
                        using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            streamWriter.Write(strBody);
                        }
                    }
                    // GetResponse throws WebException for 4xx and 5xx statuses, so this block only
                    // sees success codes; error statuses are handled in the WebException catch.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response == null)
                        {
                            AzureLogger.error("Failed to get response for URL [{0}] within the expected time.", strRESTAPIURL);
                            LogDict(dictAdditionalHeaders, AzureLoggerLevel.LOG_NORMAL);
                            return false;
                        }

                        // Like InvokeRESTAPI, this path falls back to UTF-8 when the server
                        // names no charset, since Encoding.GetEncoding needs a name.
                        string characterSet = response.CharacterSet;
                        if (string.IsNullOrEmpty(characterSet))
                        {
                            AzureLogger.debug("No character set specified in HTTP response.  Assuming UTF-8");
                            characterSet = "utf-8";
                        }
                        Encoding encoding = Encoding.GetEncoding(characterSet);

                        // In async mode the headers are always logged, even when bLogOutput is
                        // false. The Azure-AsyncOperation header is handed back for the caller to
                        // poll, and it is null when the server sends none.
                        if (bAsyncOperation)
                        {
                            LogResponseHeaders(response.Headers);
                            strAsyncOperationHeader = response.Headers["Azure-AsyncOperation"];
                        }
                        using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                        {
                            strOutput = reader.ReadToEnd();
                        }
                        if (bLogOutput == true)
                        {
                            AzureLogger.debugLow("Server Response Status [{0}-{1}]", (int)response.StatusCode, response.StatusCode);
                            // The bAsyncOperation check keeps headers that were already logged in
                            // async mode from being logged a second time.
                            if (response.Headers?.Count > 0 && bAsyncOperation == false)
                            {
                                AzureLogger.debugLow("Response Headers:");
                                LogResponseHeaders(response.Headers);
                            }
                            AzureLogger.debugLow("JSON Response [{0}]", strOutput != null ? strOutput.Replace(Environment.NewLine, "") : "");
                        }

                        if (response?.Headers != null)
                        {
                            bool logRemainingReads = false;
                            // The registry switch is read on every call, so turning it on takes
                            // effect for the next request without a restart.
                            PIWrapper.getRegistryValue(AZURE_LOG_REMAINING_SUBSCRIPTION_READS, ref logRemainingReads);
                            if (logRemainingReads)
                            {
                                // Failures while logging the rate-limit header are swallowed so
                                // they cannot turn a successful call into a failure.
                                try
                                {
                                    AzureLogger.debug("Remaining API reads in subscription [{0}] is [{1}]", 
                                        m_connection.GetSubscriptionId(), response.Headers.Get("x-ms-ratelimit-remaining-subscription-reads"));
                                }
                                catch (Exception)
                                {
                                    // Ignore errors logging remaining subscription reads
                                }
                            }
                        }
                        // The status is recorded only after the body has been read; on success
                        // this is a 2xx value.
                        responseStatusCode = response.StatusCode;
                    }
                    InvokeSucceeded = true;
                }
                catch (WebException wex)
                {
                    // wex.Response is null for transport failures such as name resolution,
                    // connection or timeout errors; these are never retried.
                    using (HttpWebResponse response = (HttpWebResponse)wex.Response)
                    {
                        if (response == null)
                        {
                            AzureLogger.error("InvokeRESTAPI_V2 Failed {0}", wex.Message.ToString());
                            return false;
                        }

                        // The status and error body are captured before the 429 decision, so the
                        // caller receives them whether or not a retry follows.
                        responseStatusCode = response.StatusCode;
                        using (Stream stream = wex.Response.GetResponseStream())
                        using (var reader = new StreamReader(stream))
                        {
                            strOutput = reader.ReadToEnd();
                            AzureLogger.error("InvokeRESTAPI_V2 Exception- [{0}], URL [{1}]", wex.ToString(), strURL);
                            AzureLogger.error("Error Message [{0}]", strOutput);
                            // Only status 429 leaves InvokeSucceeded false and falls through to
                            // the retry check below; every other status ends the call.
                            if (response.StatusCode == (HttpStatusCode)429)
                            {
                                AzureLogger.error("Attempt {0} of {1}", requestAttempt, maxAttempts);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AzureLogger.error("InvokeRESTAPI_V2 Exception- [{0}], URL [{1}]", ex.ToString(), strURL);
                    return false;
                }

                // After a 429, requestAttempt is incremented here, so with maxAttempts=2 the
                // second 429 raises it to 3 and the loop ends with false.
                if (InvokeSucceeded)
                {
                    break;
                }
                else if (++requestAttempt > maxAttempts)
                {
                    break;
                }

            } while (!TimeToQuit);

            return InvokeSucceeded;
        }

        /// <summary>
        /// Writes each key/value pair at the given level; a null dictionary writes nothing.
        /// </summary>
        static void LogDict(Dictionary<string, string> dict, AzureLoggerLevel debugLevel)
        {
            if (dict != null)
            {
                foreach (string strKey in dict.Keys)
                {
                    AzureLoggerSingleton.Instance.debugLvl(debugLevel, "[{0}] : [{1}]", strKey, dict[strKey]);
                }
            }
        }

        /// <summary>
        /// Logs every header name and value at the low debug level; a null collection logs nothing.
        /// </summary>
        static void LogResponseHeaders(WebHeaderCollection headers)
        {
            if (headers != null)
            {
                foreach (string key in headers.AllKeys)
                {
                    AzureLoggerSingleton.Instance.debugLow("[{0}] : [{1}]", key, headers.Get(key));
                }
            }
        }

        /// <summary>
        /// Turns every VM in the region into a VM inventory node, passing zero property flags for
        /// the lookup. It returns an empty list both when no VMs exist and when the lookup throws.
        /// </summary>
        List<SInventoryInfoLib> _GetVMInventoryListForLocation(string strLocation)
        {
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                List<SVMInfoLib> vmInfoList = GetVMInfoListForRegion(strLocation, /* nBasicPropFlags */ 0, /* nExPropFlags */ 0);
                if (vmInfoList != null)
                {
                    foreach (var oneVMInfo in vmInfoList)
                    {
                        SInventoryInfoLib oneInventory = _GetVMInventoryInfoFromVMInfo(oneVMInfo);
                        outputList.Add(oneInventory);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetVMInventoryListForLocation - {0}", ex.ToString());
            }
            return outputList;
        }

        /// <summary>
        /// Fetches every resource group as a host and keeps those whose location equals strLocation
        /// ignoring case, so "EastUS" matches "eastus". Each node uses the group name for both Id
        /// and name, which later browse calls use to look the group up again.
        /// </summary>
        List<SInventoryInfoLib> _GetResourceGroupInventoryListForLocation(string strLocation)
        {
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                List<SHostInfoLib> hostInfoList;
                if (GetHostInfoList( /* nBasicPropFlags */0, /* nExPropFlags */ 0, out hostInfoList) == true)
                {
                    if (hostInfoList != null && hostInfoList.Any() == true)
                    {
                        foreach (SHostInfoLib oneHostInfo in hostInfoList)
                        {
                            if (string.Compare(oneHostInfo.strLocation, strLocation, true) == 0)
                            {
                                // Check if Location of ResourceGroup matches location requested in UI
                                outputList.Add(new SInventoryInfoLib { Id = oneHostInfo.strName, name = oneHostInfo.strName, type = EInventoryTypeLib.Host });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }
            return outputList;
        }

        /// <summary>
        /// Loads one resource group with basic flag 0x20000000, the same flag the tag and
        /// storage-account paths pass before they read vmInfoList, and converts each of its VMs. A
        /// null host gives an empty list.
        /// </summary>
        List<SInventoryInfoLib> _GetVMInventoryListForResourceGroup(string strLocation, string strResourceGroup)
        {
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                ulong nBasicPropFlags = 0x20000000;

                SHostInfoLib hostInfo = GetHostInfoForHost(strResourceGroup, nBasicPropFlags, /* nExPropFlags */ 0);
                if (hostInfo != null)
                {
                    foreach (var oneVMInfo in hostInfo.vmInfoList)
                    {
                        SInventoryInfoLib oneInventory = _GetVMInventoryInfoFromVMInfo(oneVMInfo);
                        outputList.Add(oneInventory);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }
            return outputList;
        }

        /// <summary>
        /// Asks VMOps for all VMs in the location and fills one SVMInfoLib per VM, using the VM's
        /// own resource group as the host name. A failed lookup and an empty region both end in the
        /// same error log and an empty list, so the return value alone cannot tell them apart.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForRegion(string strLocation, ulong nBasicPropFlags, int nExPropFlags)
        {
            var vmInfoListForRegion = new List<SVMInfoLib>();

            try
            {
                List<VirtualMachine> vmList;
                if (VMOps.GetAllVirtualMachinesByLocation(strLocation, out vmList) == false)
                {
                    AzureLogger.Error("GetVMInfoListForRegion", "Error getting all virtual machines in location [{0}]", strLocation);
                }
                else if (vmList != null)
                {
                    foreach (var vm in vmList)
                    {
                        SVMInfoLib vmInfo;
                        FillVMInfo(out vmInfo, vm, vm.ResourceGroup, nBasicPropFlags, nExPropFlags);
                        AzureLogger.DebugLow("GetVMInfoListForRegion", "Discovered VM [{0}] in Resource Group [{1}]", vm.Name, vm.ResourceGroup);

                        vmInfoListForRegion.Add(vmInfo);
                    }

                    if (vmInfoListForRegion.Count > 0)
                    {
                        AzureLogger.Debug("GetVMInfoListForRegion", "Adding [{0}] VMs in Location [{1}]", vmInfoListForRegion.Count, strLocation);
                    }
                }

                if (vmInfoListForRegion.Count == 0)
                {
                    AzureLogger.Error("GetVMInfoListForRegion", "Unable to fetch VMs or no VMs found in location");
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("GetVMInfoListForRegion", "Exception - [{0}]", ex.ToString());
            }
            return vmInfoListForRegion;
        }

        // Storage Account
        public List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            // A null parent, or one with no child, leaves the name empty. That selects the list of
            // all storage accounts; otherwise the VMs whose OS-disk account matches the name are
            // listed.
            string strStorageAccount = "";
            _ParseInventoryToStorageAccountParams(parent, ref strStorageAccount);

            AzureLogger.debugLow("StorageAccount : [{0}]", strStorageAccount);
            if (string.IsNullOrEmpty(strStorageAccount))
            {
                // Get list of all Storage Accounts
                return _GetStorageAccountInventoryList();
            }
            else
            {
                return _GetVMInventoryListForStorageAccount(strStorageAccount);
            }
        }

        /// <summary>
        /// Reads the storage-account name from the first child node. A null parent or a missing
        /// child leaves strStorageAccount unchanged.
        /// </summary>
        void _ParseInventoryToStorageAccountParams(SInventoryInfoLib parent, ref string strStorageAccount)
        {
            if (parent == null)
            {
                return;
            }

            SInventoryInfoLib input = parent;

            AzureLogger.debugLow("Parent Path for Storage Account Inventory : [{0}]", parent.name);
            // Location is parent node.  Skip that

            input = GetNextChildInput(input);
            if (input == null) { return; }
            AzureLogger.debugLow("Storage Account, ID : [{0}], Name : [{1}]", input.Id, input.name);
            // The name, not the Id, is read; the list builders set both to the account name, so
            // either would return the same value.
            strStorageAccount = input.name;
        }

        /************* Private Methods **************/

        List<SInventoryInfoLib> _GetResourceGroupInventoryList()
        {
            // Lists every resource group as a Host node with the group name as both Id and name,
            // in the order GetHostInfoList returns them.
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                List<SHostInfoLib> hostInfoList;
                if (GetHostInfoList( /* nBasicPropFlags */0, /* nExPropFlags */ 0, out hostInfoList) == true)
                {
                    if (hostInfoList != null && hostInfoList.Any() == true)
                    {
                        foreach (SHostInfoLib oneHostInfo in hostInfoList)
                        {
                            outputList.Add(new SInventoryInfoLib { name = oneHostInfo.strName, Id = oneHostInfo.strName, type = EInventoryTypeLib.Host });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetResourceGroupInventoryList - {0}", ex.ToString());
            }
            return outputList;
        }

        /// <summary>
        /// Builds the storage-account level either from Resource Graph or from the host queries,
        /// depending on m_UseResourceGraphClient. Each node is a Datastore whose Id and name are
        /// both the account name, which BrowseStorageAccounts later reads back.
        /// </summary>
        List<SInventoryInfoLib> _GetStorageAccountInventoryList()
        {
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                if (m_UseResourceGraphClient)
                {
                    // Use ResourceGraph API to get admin Storage Accounts
                    List<SStorageAccountInfoLib> storageAccounts = GetResourceGraphClient().StorageAccounts.ListAll();
                    if (storageAccounts != null && storageAccounts.Count > 0)
                    {
                        foreach (SStorageAccountInfoLib storageAccount in storageAccounts)
                        {
                            outputList.Add(new SInventoryInfoLib { Id = storageAccount.strName, name = storageAccount.strName, type = EInventoryTypeLib.Datastore });
                        }
                    }
                }
                else
                {
                    // Use VM REST API to get admin Storage Accounts

                    ulong nBasicPropFlags = 0x2000000; // ENODE_PROP_LOAD_HOST_STORAGE_ACCOUNTS
                    // The set holds locations, not account names. Only the first host seen in each
                    // location adds its storageAccountList, so if rg1 and rg2 are both in eastus,
                    // only rg1's list is added.
                    var storageAccounts = new HashSet<string>();

                    List<SHostInfoLib> hostInfoList;
                    if (GetHostInfoList(nBasicPropFlags, /* nExPropFlags */ 0, out hostInfoList) == true)
                    {
                        if (hostInfoList != null && hostInfoList.Any() == true)
                        {
                            foreach (var hostInfo in hostInfoList)
                            {
                                if (hostInfo != null && storageAccounts.Contains(hostInfo.strLocation) == false)
                                {
                                    storageAccounts.Add(hostInfo.strLocation);
                                    // There can be many storage accounts per location.

                                    foreach (var storageAccount in hostInfo.storageAccountList)
                                    {
                                        outputList.Add(new SInventoryInfoLib { Id = storageAccount.strName, name = storageAccount.strName, type = EInventoryTypeLib.Datastore });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetStorageAccountInventoryList - {0}", ex.ToString());
            }
            return outputList;
        }

        /// <summary>
        /// Converts the VMs whose OS-disk storage account equals strStorageAccount, ignoring case,
        /// into VM inventory nodes.
        /// </summary>
        List<SInventoryInfoLib> _GetVMInventoryListForStorageAccount(string strStorageAccount)
        {
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                // Currently just get VMs in all resource groups
                List<SVMInfoLib> vmInfoList = GetVMInfoListForStorageAccount(strStorageAccount, /* nBasicPropFlags */0, /* nExPropFlags */ 0);
                if (vmInfoList != null)
                {
                    foreach (var oneVMInfo in vmInfoList)
                    {
                        if (string.Compare(oneVMInfo.strStorageAccount, strStorageAccount, true) == 0)
                        {
                            SInventoryInfoLib oneInventory = _GetVMInventoryInfoFromVMInfo(oneVMInfo);
                            outputList.Add(oneInventory);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetVMInventoryListForStorageAccount - {0}", ex.ToString());
            }
            return outputList;
        }
        /// <summary>
        /// Loads every resource group in parallel, each with the caller's flags plus 0x20000000,
        /// and keeps the VMs whose strStorageAccount equals the requested name ignoring case.
        /// Result order depends on thread timing, so it can differ between runs. An exception in
        /// any iteration stops the loop and arrives here wrapped in an AggregateException; whatever
        /// was added before that is still returned.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForStorageAccount(string strStorageAccount, ulong nBasicPropFlags, int nExPropFlags)
        {
            var vmInfoList = new List<SVMInfoLib>();

            try
            {
                List<SHostInfoLib> hostInfoList;
                if (GetHostInfoList( /* nBasicPropFlags */ 0, /* nExPropFlags */ 0, out hostInfoList) == true)
                {
                    if (hostInfoList != null && hostInfoList.Any() == true)
                    {
                        // List<T> is not thread-safe, so every Add from the parallel loop goes
                        // through this lock; the lock object is local to the call.
                        var staticLock = new object();

                        Parallel.ForEach(hostInfoList, oneHost =>
                        {
                            string strResourceGroup = oneHost.strName;
                            int hostCount = 0;

                            // nBasicPropFlags is a captured variable shared by all iterations, and
                            // OR-ing the same bit is idempotent, so each iteration passes the
                            // caller's flags plus 0x20000000.
                            nBasicPropFlags |= 0x20000000;
                            SHostInfoLib oneHostInfo = GetHostInfoForHost(strResourceGroup, nBasicPropFlags, nExPropFlags);

                            foreach (var vmInfo in oneHostInfo.vmInfoList)
                            {
                                // Check if OS Disk is hosted in the same storage account as the datastore and discard those VMs that are not
                                if (string.Compare(vmInfo.strStorageAccount, strStorageAccount, true) == 0)
                                {
                                    lock (staticLock)
                                    {
                                        vmInfoList.Add(vmInfo);
                                        hostCount++;
                                    }
                                }
                            }

                            // hostCount is local to the iteration, so it counts only the matches
                            // from this resource group for the log line.
                            if (hostCount > 0)
                            {
                                AzureLogger.debug("Adding [{0}] VMs in Resource Group [{1}] for which the OS disk is in StorageAccount [{2}]", hostCount, oneHostInfo.strName, strStorageAccount);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception GetVMInfoListForStorageAccount - {0}", ex.ToString());
            }
            return vmInfoList;
        }

        // ExternallyManaged
        public List<SInventoryInfoLib> BrowseTags(SInventoryInfoLib parent)
        {
            // An empty tag name selects the category tree. A name with no value searches for VMs
            // whose value for that tag is an empty string, because strTagValue stays "".
            string strTagName = "";
            string strTagValue = "";

            _ParseInventoryToTagParams(parent, ref strTagName, ref strTagValue);

            AzureLogger.debugLow("Tag Key : [{0}], Tag Value : [{1}]", strTagName, strTagValue);
            if (string.IsNullOrEmpty(strTagName))
            {
                // Get list of all Tags
                return _GetTagInventoryList();
            }
            else
            {
                return _GetVMInventoryListForTag(strTagName, strTagValue);
            }
        }

        /// <summary>
        /// Reads the tag name from the first child and the tag value from the second child. Both
        /// are taken from the name field, which holds the raw text; the value node's Id holds the
        /// encoded pair, so no decoding is needed here. A missing node leaves the remaining
        /// parameters unchanged.
        /// </summary>
        void _ParseInventoryToTagParams(SInventoryInfoLib parent, ref string strTagName, ref string strTagValue)
        {
            if (parent == null)
            {
                return;
            }

            SInventoryInfoLib input = parent;

            AzureLogger.debugLow("Parent Path for Tags Inventory : [{0}]", parent.name);
            // Location is parent node.  Skip that

            input = GetNextChildInput(input);
            if (input == null) { return; }
            AzureLogger.debugLow("Tag Name, ID : [{0}], Name : [{1}]", input.Id, input.name);
            strTagName = input.name;

            input = GetNextChildInput(input);
            if (input == null) { return; }
            AzureLogger.debugLow("Tag Value, ID : [{0}], Name : [{1}]", input.Id, input.name);
            strTagValue = input.name;
        }

        /// <summary>
        /// Returns one TagCategory node per tag key, with one Tag child per distinct value, both
        /// levels sorted. The data comes from a single Resource Graph query over VMs rather than
        /// from per-group calls. A failed query returns an empty list without setting
        /// m_lastErrorString.
        /// </summary>
        List<SInventoryInfoLib> _GetTagInventoryList()
        {
            const string methodName = nameof(_GetTagInventoryList);
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                GraphExplorer<TagData> graphExplorer = new GraphExplorer<TagData>(m_connection);
                // mv-expand turns each VM's tag bag into one row per key/value pair. Each pair is
                // serialized to JSON text so distinct can compare pairs as strings, then parsed
                // back into an object for TagData.
                ResourceGraphResult<TagData> result = graphExplorer.ExecuteKustoQuery(
                    @"resources
                        | where type =~ 'microsoft.compute/virtualmachines'
                        | where isnotnull(tags)
                        | mv-expand bagexpansion=array tags
                        | project tagPair = tags
                        | extend tagPair = dynamic_to_json(tagPair)
                        | distinct tagPair
                        | extend tagPair = parse_json(tagPair)");

                if (result == null || !result.Success)
                {
                    AzureLogger.Debug(methodName, "Failed to get tag list from Resource Graph. Error [{0}]", result?.Error);
                    return outputList;
                }

                // Sort by tag name and value.  Use (SortedDictionary with SortedSet instead of Dictionary and List) 
                var tagDict = new SortedDictionary<string, SortedSet<string>>();
                // Pairs with a null key or value are skipped, and the SortedSet drops repeated
                // values. For example, (env,prod), (env,dev), (app,web), (env,prod) become
                // app:[web] and env:[dev,prod].
                foreach (TagData tagData in result.Resources)
                {
                    if (tagData.TagPair.Key != null)
                    {
                        if (tagData.TagPair.Value != null)
                        {
                            if (tagDict.ContainsKey(tagData.TagPair.Key) == false)
                            {
                                tagDict[tagData.TagPair.Key] = new SortedSet<string>();
                            }
                            tagDict[tagData.TagPair.Key].Add(tagData.TagPair.Value);
                        }
                    }
                }

                foreach (string key in tagDict.Keys)
                {
                    SInventoryInfoLib oneCategory = new SInventoryInfoLib();
                    oneCategory.name = key;
                    oneCategory.Id = key;
                    oneCategory.type = EInventoryTypeLib.TagCategory;

                    oneCategory.children = new List<SInventoryInfoLib>();
                    foreach (var tagValue in tagDict[key])
                    {
                        SInventoryInfoLib child = new SInventoryInfoLib();
                        child.name = tagValue;
                        // The child Id combines key and value, so "prod" under env and "prod"
                        // under tier get different Ids, while name keeps the plain value for
                        // display and for _ParseInventoryToTagParams.
                        child.Id = _EncodeTagGUID(key, tagValue);
                        child.type = EInventoryTypeLib.Tag;
                        oneCategory.children.Add(child);
                    }
                    outputList.Add(oneCategory);
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error(methodName, "Exception - {0}", ex.ToString());
            }

            return outputList;
        }

        /// <summary>
        /// Loads each resource group one after another with flag 0x20000000 and checks every tag of
        /// every VM. A VM is kept when both the tag name and the tag value match ignoring case, so
        /// "Env=Prod" matches a request for "env"/"prod". This path uses per-group host queries
        /// rather than Resource Graph.
        /// </summary>
        List<SInventoryInfoLib> _GetVMInventoryListForTag(string strTagName, string strTagValue)
        {
            List<SInventoryInfoLib> outputList = new List<SInventoryInfoLib>();
            try
            {
                List<SHostInfoLib> hostInfoList;
                if (GetHostInfoList( /* nBasicPropFlags */0, /* nExPropFlags */ 0, out hostInfoList) == true)
                {
                    if (hostInfoList != null && hostInfoList.Any() == true)
                    {
                        foreach (SHostInfoLib oneHost in hostInfoList)
                        {
                            string strResourceGroup = oneHost.strName;

                            ulong nBasicPropFlags = 0x20000000;

                            SHostInfoLib hostInfo = GetHostInfoForHost(strResourceGroup, nBasicPropFlags, /* nExPropFlags */ 0);
                            if (hostInfo != null)
                            {
                                foreach (var vmInfo in hostInfo.vmInfoList)
                                {
                                    foreach (var oneTag in vmInfo.tagList)
                                    {
                                        if (string.Compare(oneTag.strTagName, strTagName, true) == 0 && string.Compare(oneTag.strTagValue, strTagValue, true) == 0)
                                        {
                                            SInventoryInfoLib oneInventory = _GetVMInventoryInfoFromVMInfo(vmInfo);
                                            outputList.Add(oneInventory);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetVMInventoryListForTag - {0}", ex.ToString());
            }
            return outputList;
        }

        /************* Private Methods **************/

        SInventoryInfoLib _GetVMInventoryInfoFromVMInfo(SVMInfoLib oneVMInfo)
        {
            // The Id comes from strID and the display name from strName. Only a powered-on VM gets
            // EINV_POWERABLE; every other power state leaves flags at their initial value.
            SInventoryInfoLib oneInventory = new SInventoryInfoLib();
            oneInventory.Id = oneVMInfo.strID;
            oneInventory.name = oneVMInfo.strName;
            oneInventory.type = EInventoryTypeLib.VM;

            if (oneVMInfo.poweredState == (int)EPowerStateLib.EPOWERSTATE_POWERED_ON)
            {
                oneInventory.flags |= (uint)EInventoryFlag.EINV_POWERABLE;
            }

            return oneInventory;
        }

        /// <summary>
        /// Returns Resource Graph's by-tag VM list directly; no exception is caught here, so
        /// failures reach the caller.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForTag(string tagName, string tagValue, ulong nBasicPropFlags, int nExPropFlags)
        {
            return GetResourceGraphClient().VirtualMachines.ListByTag(tagName, tagValue);
        }

        // Combine strTagName and strTagValue to form strID, using byte 0x12 as separator.
        // If strTagValue is not specified, no separator is appended.
        string _EncodeTagGUID(string strTagName, string strTagValue = "")
        {
            // With an empty or null value, the Id is just the tag name, which is how
            // category-level Ids are formed.
            string strID = strTagName;
            if (string.IsNullOrEmpty(strTagValue) == false)
            {
                strID += "\u0012" + strTagValue;
            }
            return strID;
        }

        // If separator is present in strEncodedGUID, use it to split string into strTagName and strTagValue
        void _DecodeTagGUID(string strEncodedGUID, ref string strTagName, ref string strTagValue)
        {
            // A missing separator leaves strTagValue as the caller passed it. Only the first two
            // parts are used, so encoding and decoding give back the same pair only when the tag
            // name contains no 0x12 character.
            string[] strParts = strEncodedGUID.Split('\u0012');
            strTagName = strParts[0];
            if (strParts.Length > 1)
            {
                strTagValue = strParts[1];
            }
        }

        string GetBlobCoreURL()
        {
            // Returns the blob storage endpoint suffix for the connection's region under the ARM
            // deployment model.
            return AzureUtils.GetAzureEndpointURI(EAzureEndpointType.BlobStorageSuffix, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
        }
    }
}
