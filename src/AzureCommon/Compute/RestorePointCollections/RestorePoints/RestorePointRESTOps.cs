/*
 * Builds management REST URLs for restore points inside a restore point collection and sends get,
 * create, cross-region copy and delete requests through the inherited ARMRESTOps helper. The
 * id-based overloads split a full resource id into resource group, collection and restore point
 * name, then call the name-based overloads. Create and copy first send a body from
 * ComposeCreateBody or ComposeCopyBody, then re-read the restore point with GetRestorePoint so the
 * caller gets its current state. Every public call returns a bool, records failures in
 * LastErrorString and the log, and catches exceptions instead of throwing them.
 */
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using CVVSWrapper;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections.RestorePoints
{
    public class RestorePointRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Starting value for AsyncWaitMaxAttempts in each new instance; because it is static, a
        /// change affects only instances constructed afterwards, and the registry read in the
        /// constructor can still override it.
        /// </summary>
        public static int DefaultAsyncWaitMaxAttempts = 30;

        /// <summary>
        /// Sent as the api-version query value in every URL that GenerateRestorePointURL builds.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-08-01";

        public RestorePointRESTOps(IAzureConnection connection, IAzureLogger logger, ILastErrorInfoCallback lastErrorInfoCallback, CancellationTokenSource cancellationTokenSource) :
        base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
            // The default has to be set before the registry read, because that read starts from
            // the current value and replaces it only when a different value comes back.
            AsyncWaitMaxAttempts = DefaultAsyncWaitMaxAttempts;

            LoadRegistryMaxAsyncWaitAttempts();
        }

        public RestorePointRESTOps(RestorePointCollectionRESTOps rpcOps) :
            base(rpcOps.AzConnection, rpcOps.AzureLogger, rpcOps.ParentLastErrorInfoCallback, rpcOps.CancellationTokenSource)
        {
            AsyncWaitMaxAttempts = DefaultAsyncWaitMaxAttempts;

            LoadRegistryMaxAsyncWaitAttempts();

            // Reuses the collection operations' helper, then copies this instance's attempt limit
            // onto it; the limit has to be set after the assignment, otherwise it would land on
            // the helper that is being replaced.
            ARMRESTOps = rpcOps.ARMRESTOps;
            ARMRESTOps.AsyncWaitMaxAttempts = this.AsyncWaitMaxAttempts;
        }

        /// <summary>
        /// Passes the current limit by reference to the registry reader, together with 5 and
        /// int.MaxValue, and adopts and logs the result only when it differs.
        /// </summary>
        private void LoadRegistryMaxAsyncWaitAttempts()
        {
            //
            // Allow the Max async attempts to be set using the registry
            //
            var maxAttempts = this.AsyncWaitMaxAttempts;
            TalleVik.getRegistryValue(MasterConstants.m_cnAzureRestorePointAsyncWaitMaxAttemptsKey, ref maxAttempts, 5, int.MaxValue);

            if (maxAttempts != this.AsyncWaitMaxAttempts)
            {
                AzureLogger.Debug(nameof(LoadRegistryMaxAsyncWaitAttempts), "Setting Restore Point AsyncWaitMaxAttempts to [{0}]", maxAttempts);
                this.AsyncWaitMaxAttempts = maxAttempts;
            }
        }

        internal string GenerateRestorePointURL(string resourceGroup, string parentCollectionName, string restorePointName, bool bExpandInstanceView = false)
        {
            // The expand option carries its own trailing ampersand so it can sit before
            // api-version; with restore point rp1 and expansion on, the URL ends in
            // restorePoints/rp1?$expand=instanceView&api-version=2022-08-01, and without expansion
            // it ends in rp1?api-version=2022-08-01.
            string expand = bExpandInstanceView ? "$expand=instanceView&" : "";
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/restorePointCollections/{parentCollectionName}/restorePoints/{restorePointName}?{expand}api-version={RESTAPIVersion}";
        }

        public bool GetRestorePoint(string restorePointId, bool bGetReplicationStatus, out RestorePoint restorePoint)
        {
            // Parsing runs outside any try block, so an exception from it reaches the caller; the
            // fourth part, a disk restore point name, is discarded.
            RestorePointUtils.ParseRestorePointCollectionId(restorePointId, out string resourceGroup, out string parentCollectionName, out string restorePointName, out _);

            return GetRestorePoint(resourceGroup, parentCollectionName, restorePointName, bGetReplicationStatus, out restorePoint);
        }
            
        /// <summary>
        /// bGetReplicationStatus only turns on instance-view expansion in the GET URL; on failure
        /// or exception the method returns false and restorePoint stays null.
        /// </summary>
        public bool GetRestorePoint(string resourceGroup, string parentCollectionName, string restorePointName, bool bGetReplicationStatus, out RestorePoint restorePoint)
        {
            var methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            restorePoint = null;
            var bReturn = false;
            try
            {
                string url = GenerateRestorePointURL(resourceGroup, parentCollectionName, restorePointName, bGetReplicationStatus);
                bReturn = ARMRESTOps.GetResource(url, out string restorePointJsonResponseString, out _);

                if (bReturn)
                {
                    // Deserializing inside the try means a reply that cannot be parsed is caught
                    // below and turns the result into false.
                    restorePoint = RestorePoint.FromJSON(restorePointJsonResponseString);

                    AzureLogger.Debug(methodName, "Successfully got restore point [{0}] from collection [{1}] in resource group [{2}]", restorePointName, parentCollectionName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(methodName, "Failed to get restore point [{0}] from collection [{1}] in resource group [{2}].  Error [{3}]", restorePointName, parentCollectionName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(methodName, "Exception - [{0}]", ex.ToString());
                bReturn = false;
            }

            // Runs after both the failed-request branch and the exception path, so every false
            // result is logged with the last error text.
            if (!bReturn)
                AzureLogger.Error(methodName, "Error getting restore point [{0}] from collection [{1}], Error [{2}]", restorePointName, parentCollectionName, LastErrorString);

            return bReturn;
        }

        /// <summary>
        /// Names the new restore point and lists the disks to leave out; crash-consistent mode is
        /// set only when application consistency is not requested, otherwise the mode stays as
        /// CreateBody sets it.
        /// </summary>
        internal string ComposeCreateBody(string restorePointName, List<string> excludeDiskIds, bool bUseAppConsistent)
        {
            var createBody = new CreateBody() { Name = restorePointName };
            createBody.Properties.AddExcludeDiskResourceIds(excludeDiskIds);

            if (!bUseAppConsistent)
            {
                AzureLogger.Debug(nameof(ComposeCreateBody), "[CrashConsistent] backup restore point consistency mode selected");
                createBody.Properties.ConsistencyMode = ConsistencyModeTypes.CrashConsistent;
            }

            return createBody.ToJSON();
        }

        internal string ComposeCopyBody(string restorePointName, string sourceRestorePointId)
        {
            // The nested initializer Properties = { ... } has no new, so it sets
            // SourceRestorePoint on the Properties object that CreateBody already holds instead of
            // replacing that object.
            var createBody = new CreateBody() { Name = restorePointName, Properties = { SourceRestorePoint = new CreateBodyResourceId() { Id = sourceRestorePointId } } };

            return createBody.ToJSON();
        }

        /// <summary>
        /// Hands any service error back in errorResponse; bGetReplicationStatus affects only the
        /// create URL, and the follow-up read always asks for no expansion.
        /// </summary>
        public bool CreateRestorePoint(string resourceGroup, string restorePointCollectionName, string restorePointName, List<string> excludeDiskIds, bool bUseAppConsistent, bool bGetReplicationStatus, out RestorePoint newRestorePoint, out AzureRESTAPIErrorResponse errorResponse)
        {
            newRestorePoint = null;
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            errorResponse = null;
            var bReturn = false;
            try
            {
                string url = GenerateRestorePointURL(resourceGroup, restorePointCollectionName, restorePointName, bGetReplicationStatus);
                var requestBody = ComposeCreateBody(restorePointName, excludeDiskIds, bUseAppConsistent);

                bReturn = ARMRESTOps.CreateResource(url, requestBody, out string responseJsonString, out errorResponse);

                if (bReturn)
                {
                    //
                    // Now get it so the caller has the latest status and will know the consistency mode that was created
                    //
                    GetRestorePoint(resourceGroup, restorePointCollectionName, restorePointName, false, out newRestorePoint);

                    // The result of the follow-up read is ignored, so a true return can still
                    // leave newRestorePoint null, and the log then shows unknown for the mode.
                    AzureLogger.Debug(methodName, "Created restore point [{0}] in collection [{1}] in resourceGroup [{2}] with consistency mode [{3}]", restorePointName, restorePointCollectionName, resourceGroup, newRestorePoint?.Properties?.ConsistencyMode ?? "unknown");
                }
                else
                {
                    AzureLogger.Error(methodName, "Error creating restore point [{0}] in collection [{1}] in resource group [{2}].  {3}", restorePointName, restorePointCollectionName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(methodName, "Exception - [{0}]", ex.ToString());
                bReturn = false;
            }

            return bReturn;
        }

        /// <summary>
        /// Returns a copy of the Restore Point from source. This API can be used for replicating restore point across
        /// regions within the same subscription. Only cross region copy is supported. It protects against incident that involves
        /// source region impact/unavailability.
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="restorePointCollectionName"></param>
        /// <param name="restorePointName"></param>
        /// <param name="sourceRestorePointId">Full path ID of the restore point in the source region that is being replicated</param>
        /// <param name="newRestorePoint"></param>
        /// <returns></returns>
        public bool ReplicateRestorePoint(string resourceGroup, string restorePointCollectionName, string restorePointName, string sourceRestorePointId, out RestorePoint newRestorePoint)
        {
            newRestorePoint = null;
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            var bReturn = false;
            try
            {
                // The copy request goes to the target URL without expansion, while the read below
                // expands the instance view for the returned object.
                string url = GenerateRestorePointURL(resourceGroup, restorePointCollectionName, restorePointName, false);
                var requestBody = ComposeCopyBody(restorePointName, sourceRestorePointId);

                bReturn = ARMRESTOps.CreateResource(url, requestBody, out string responseJsonString, out _);

                if (bReturn)
                {
                    // As in CreateRestorePoint, a failed re-read leaves newRestorePoint null while
                    // the method still returns true.
                    GetRestorePoint(resourceGroup, restorePointCollectionName, restorePointName, true, out newRestorePoint);

                    AzureLogger.Debug(methodName, "Replicated restore point [{0}] in collection [{1}] in resourceGroup [{2}] for source restore point [{3}]", restorePointName, restorePointCollectionName, resourceGroup, sourceRestorePointId);
                }
                else
                {
                    AzureLogger.Error(methodName, "Error replicating restore point [{0}] in collection [{1}] in resourceGroup [{2}] for source restore point [{3}].  Error [{4}]", restorePointName, restorePointCollectionName, resourceGroup, sourceRestorePointId, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(methodName, "Exception - [{0}]", ex.ToString());
                bReturn = false;
            }

            return bReturn;
        }

        public bool DeleteRestorePoint(string restorePointId)
        {
            // Parsing is outside the try block, so its exceptions go to the caller instead of
            // becoming false.
            RestorePointUtils.ParseRestorePointCollectionId(restorePointId, out string resourceGroup, out string parentCollectionName, out string restorePointName, out _);

            return DeleteRestorePoint(resourceGroup, parentCollectionName, restorePointName);
        }

        public bool DeleteRestorePoint(string resourceGroup, string restorePointCollectionName, string restorePointName)
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            var bReturn = false;
            try
            {
                // Built with the default of no expansion, the same path the get and create calls
                // address.
                string url = GenerateRestorePointURL(resourceGroup, restorePointCollectionName, restorePointName);

                bReturn = ARMRESTOps.DeleteResource(url, out _);

                if (bReturn)
                {
                    AzureLogger.Debug(methodName, "Deleted restore point [{0}] in collection [{1}] in resourceGroup [{2}]", restorePointName, restorePointCollectionName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(methodName, "Error deleting restore point [{0}] in collection [{1}] in resourceGroup [{2}].  Error [{3}]", restorePointName, restorePointCollectionName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(methodName, "Exception - [{0}]", ex.ToString());
            }

            return bReturn;
        }
    }
}
