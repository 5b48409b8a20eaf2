/*
 * Wraps the compute provider's snapshot REST endpoints. Each public method builds a resource URL
 * from the connection's management endpoint, subscription ID, resource group, snapshot name and
 * RESTAPIVersion, sends it through the ARMRESTOps helper, and turns the JSON reply into Snapshot
 * objects. Every method returns a bool instead of throwing: exceptions are caught, their message
 * is stored in LastErrorString and they are logged. Listing is paged: GetSnapshots returns the
 * first page plus a nextLink, and GetNextSnapshots is called again with that link until it comes
 * back empty. Create and update fall back to a separate GET when the reply has no body.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.Snapshots
{
    public class SnapshotRESTOps : ARMRESTOpsBase, ISnapshotRESTOps
    {
        /// <summary>
        /// Read each time a URL is built, so changing it after construction affects every later
        /// request from this instance.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-07-02";

        public SnapshotRESTOps(IAzureConnection connection, 
            IAzureLogger logger = null, ILastErrorInfoCallback lastErrorUpdater = null,
            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorUpdater, cancellationTokenSource)
        {

        }

        /// <summary>
        /// The management endpoint is joined directly to "subscriptions/", so it must already end
        /// with a slash; the group and name are placed in the path exactly as given, without
        /// escaping.
        /// </summary>
        internal string GenerateSnapshotURL(string resourceGroup, string snapshotName)
        {
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/snapshots/{snapshotName}?api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Splits a full resource ID into name and resource-group parts and hands them on to the
        /// string overload; the split runs outside any try, so an exception from it reaches the
        /// caller.
        /// </summary>
        public bool GetSnapshotJSON(string snapshotId, out string snapshotJSON)
        {
            AzureUtils.GetResourceNameAndGroupFromID(snapshotId, out string resourceGroup, out string snapshotName);

            return GetSnapshotJSON(resourceGroup, snapshotName, out snapshotJSON);
        }

        /// <summary>
        /// The service's error response is discarded here, so the failure log shows
        /// LastErrorString, which this method itself sets only when an exception is caught.
        /// </summary>
        public bool GetSnapshotJSON(string resourceGroup, string snapshotName, out string snapshotJSON)
        {
            snapshotJSON = null;
            bool bSuccess = false;
            
            try
            {
                var url = GenerateSnapshotURL(resourceGroup, snapshotName);
                bSuccess = ARMRESTOps.GetResource(url, out snapshotJSON, out var errorResponse);
                if (bSuccess)
                {
                    AzureLogger.Debug(nameof(GetSnapshotJSON), "Successfully got snapshot [{0}] from resource group [{1}]", snapshotName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(GetSnapshotJSON), "Failed to get snapshot [{0}] in resource group [{1}].  Error [{2}]",
                        snapshotName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                // An exception is turned into a false return, so callers only need to check the
                // bool; the message stays available in LastErrorString.
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(GetSnapshot), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Adds parsing on top of GetSnapshotJSON: false means either the GET failed or
        /// Snapshot.FromJSON threw, and in both cases snapshot is left null.
        /// </summary>
        public bool GetSnapshot(string resourceGroup, string snapshotName, out Snapshot snapshot)
        {
            snapshot = null;
            bool bSuccess = false;
            try
            {
                bSuccess = GetSnapshotJSON(resourceGroup, snapshotName, out var snapshotJSON);
                if (bSuccess)
                {
                    snapshot = Snapshot.FromJSON(snapshotJSON);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(GetSnapshot), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// A null or empty resource group drops the resourceGroups segment, so the list covers the
        /// whole subscription.
        /// </summary>
        internal string GenerateListURL(string resourceGroup)
        {
            if(!string.IsNullOrEmpty(resourceGroup))
            {
                return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/snapshots?api-version={RESTAPIVersion}";
            }
            else
            {
                return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/providers/Microsoft.Compute/snapshots?api-version={RESTAPIVersion}";
            }
        }

        /// <summary>
        /// Returns only the first page; a non-empty nextLink means more pages follow and should be
        /// passed to GetNextSnapshots. snapshots is whatever list the reply held, so allow for null
        /// even on success.
        /// </summary>
        public bool GetSnapshots(string resourceGroup, out List<Snapshot> snapshots, out string nextLink)
        {
            snapshots = null;
            nextLink = null;
            bool bSuccess = false;

            try
            {
                AzureLogger.Debug(nameof(GetSnapshots), "Getting snapshots in resource group [{0}]", 
                    !string.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");
                var url = GenerateListURL(resourceGroup);

                bSuccess = ARMRESTOps.ListResources(url, out var snapshotsList, out _);
                if (bSuccess)
                {
                    var response = ListResponse<Snapshot>.FromJSON(snapshotsList);

                    snapshots = response.ResponseList;
                    nextLink = response.NextLink;
                    // The NextLink placeholder logs only whether another page exists, not the link
                    // itself.
                    AzureLogger.Debug(nameof(GetSnapshots), "Successfully got [{0}] snapshots in resource group [{1}].  NextLink=[{2}]", snapshots?.Count ?? 0, resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetSnapshots), "Failed to get snapshots.  Error [{0}]",
                        LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(GetSnapshots), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// nextLink is both input and output: it is used as the full request URL and then
        /// overwritten with the following page's link, so looping while it is non-empty walks every
        /// page. resourceGroup only appears in log text. On failure nextLink keeps its old value,
        /// so a loop that ignores the bool would repeat the same request.
        /// </summary>
        public bool GetNextSnapshots(string resourceGroup, ref string nextLink, out List<Snapshot> snapshots)
        {
            snapshots = null;
            bool bSuccess = false;

            try
            {
                AzureLogger.Debug(nameof(GetNextSnapshots), "Getting next page of snapshots in resource group [{0}]",
                    !string.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");

                bSuccess = ARMRESTOps.ListResources(nextLink, out var snapshotsList, out _);
                if (bSuccess)
                {
                    var response = ListResponse<Snapshot>.FromJSON(snapshotsList);

                    snapshots = response.ResponseList;
                    nextLink = response.NextLink;
                    AzureLogger.Debug(nameof(GetNextSnapshots), "Successfully got [{0}] snapshots in resource group [{1}].  NextLink=[{2}]", snapshots?.Count ?? 0, resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetNextSnapshots), "Failed to get snapshots.  Error [{0}]",
                        LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(GetNextSnapshots), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Serializes createSpec and delegates to the string overload; a null createSpec throws
        /// inside the try, which is logged and returned as false with both outs null.
        /// </summary>
        public bool CreateSnapshot(string resourceGroup, string snapshotName, Snapshot createSpec, out Snapshot newSnapshot,
            out AzureRESTAPIErrorResponse errorResponse)
        {
            newSnapshot = null;
            errorResponse = null;
            try
            {
                var createBody = createSpec.ToJSON();
                return CreateSnapshot(resourceGroup, snapshotName, createBody, out newSnapshot, out errorResponse);
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(CreateSnapshot), "Exception - [{0}]", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// errorResponse carries the service's error detail from CreateResource back to the caller.
        /// </summary>
        public bool CreateSnapshot(string resourceGroup, string snapshotName, string snapshotCreateSpec, out Snapshot newSnapshot,
            out AzureRESTAPIErrorResponse errorResponse)
        {
            newSnapshot = null;
            errorResponse = null;
            bool bSuccess = false;
            try
            {
                var url = GenerateSnapshotURL(resourceGroup, snapshotName);
                bSuccess = ARMRESTOps.CreateResource(url, snapshotCreateSpec, out string snapshotJSON, out errorResponse);
                if (bSuccess)
                {
                    // An empty create reply triggers a read-back GET whose result becomes the
                    // result, so a failed read returns false.
                    if(string.IsNullOrEmpty(snapshotJSON))
                    {
                        bSuccess = GetSnapshot(resourceGroup, snapshotName, out newSnapshot);
                    }
                    else
                    {
                        newSnapshot = Snapshot.FromJSON(snapshotJSON);
                    }
                    AzureLogger.Debug(nameof(CreateSnapshot), "Created snapshot [{0}] in resource group [{1}]", 
                        snapshotName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(CreateSnapshot), "Error creating snapshot [{0}] in resource group [{1}].  Error [{2}]",
                        snapshotName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(CreateSnapshot), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Same flow as the string CreateSnapshot, but through UpdateResource; the error response
        /// is not passed back, leaving callers only the bool and LastErrorString.
        /// </summary>
        public bool UpdateSnapshot(string resourceGroup, string snapshotName, string snapshotUpdateSpec, out Snapshot updatedSnapshot)
        {
            updatedSnapshot = null;
            bool bSuccess = false;
            try
            {
                var url = GenerateSnapshotURL(resourceGroup, snapshotName);
                bSuccess = ARMRESTOps.UpdateResource(url, snapshotUpdateSpec, out string snapshotJSON, out var errorResponse);
                if (bSuccess)
                {
                    // As with create, a failed read-back leaves updatedSnapshot null and the
                    // method returns false.
                    if(string.IsNullOrEmpty(snapshotJSON))
                    {
                        bSuccess = GetSnapshot(resourceGroup, snapshotName, out updatedSnapshot);
                    }
                    else
                    {
                        updatedSnapshot = Snapshot.FromJSON(snapshotJSON);
                    }
                    AzureLogger.Debug(nameof(UpdateSnapshot), "Updated snapshot [{0}] in resource group [{1}]", snapshotName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(UpdateSnapshot), "Error updating snapshot [{0}] in resource group [{1}].  Error [{2}]",
                        snapshotName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(UpdateSnapshot), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// bSkipAsyncPoll is passed unchanged to ARMRESTOps.DeleteResource; this method adds no
        /// waiting of its own.
        /// </summary>
        public bool DeleteSnapshot(string resourceGroup, string snapshotName, bool bSkipAsyncPoll)
        {
            bool bSuccess = false;
            try
            {
                var url = GenerateSnapshotURL(resourceGroup, snapshotName);
                bSuccess = ARMRESTOps.DeleteResource(url, bSkipAsyncPoll, out var errorResponse);
                if (bSuccess)
                {
                    AzureLogger.Debug(nameof(DeleteSnapshot), "Deleted snapshot [{0}] in resource group [{1}]", snapshotName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(DeleteSnapshot), "Error deleting snapshot [{0}] in resource group [{1}].  Error [{2}]",
                        snapshotName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(DeleteSnapshot), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }
    }
}
