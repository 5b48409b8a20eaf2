/*
 * Provides one entry point for restore point work: listing restore point collections, and reading,
 * creating, copying and deleting machine restore points and their disk restore points. It also
 * grants and revokes read access tokens on disk restore points. Collection calls go to a
 * collection REST object built in the constructor. Restore point and disk restore point REST
 * objects are created lazily from that same object, so all three share its connection and
 * settings. Most methods return a bool with data in out parameters. Where exceptions are caught,
 * their message goes to LastErrorString and is forwarded to the parent callback. SignalTimeToQuit
 * fans the stop request out to whichever REST objects exist.
 */
using AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections;
using AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections.RestorePoints;
using AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections.RestorePoints.DiskRestorePoints;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using AzureSDKWrapper.AzureCommon.Compute.Models;

namespace AzureSDKWrapper.AzureCommon
{
    public class RestorePointCollectionOps : ILastErrorInfoCallback
    {
        #region Private Instance Members
        /// <summary>
        /// Backing fields for the lazy properties; they stay null until first use, so
        /// SignalTimeToQuit can tell which objects were created.
        /// </summary>
        private RestorePointRESTOps _rpRESTOps = null;
        private DiskRestorePointRESTOps _drpRESTOps = null;
        #endregion

        #region Common Core Properties
        private IAzureLogger AzureLogger { get; }
        private IAzureCompute AzCompute { get; }
        public bool TimeToQuit { get; set; }
        public RestorePointCollectionRESTOps RPCRESTOps { get; }
        /// <summary>
        /// Built on first access from RPCRESTOps, so restore point calls share the collection
        /// layer's connection, logger and cancellation source.
        /// </summary>
        internal RestorePointRESTOps RPRESTOps
        {
            get
            {
                if (_rpRESTOps == null)
                {
                    _rpRESTOps = new RestorePointRESTOps(RPCRESTOps);
                }
                return _rpRESTOps;
            }
        }
        /// <summary>
        /// Created lazily in the same way as RPRESTOps, from the same collection REST object.
        /// </summary>
        private DiskRestorePointRESTOps DRPRESTOps
        {
            get
            {
                if (_drpRESTOps == null)
                {
                    _drpRESTOps = new DiskRestorePointRESTOps(RPCRESTOps);
                }
                return _drpRESTOps;
            }
        }
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }
        /// <summary>
        /// Assignments are forwarded to the parent callback when one is set, so failures recorded
        /// here reach the owning compute object.
        /// </summary>
        public string LastErrorString
        {
            get { return _lastErrorString; }
            set
            {
                _lastErrorString = value;
                if (ParentLastErrorInfoCallback != null)
                {
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }
        private string _lastErrorString = "";
        #endregion

        #region Constructors & Destructors
        public RestorePointCollectionOps(IAzureCompute azCompute)
        {
            // Passes this object as the REST layer's error callback, so REST failures land in
            // LastErrorString and then in the compute object's callback.
            RPCRESTOps = new RestorePointCollectionRESTOps(
                azCompute.AzureConnection,
                azCompute.AzureLogger,
                this,
                azCompute.CancellationTokenSource);

            AzureLogger = azCompute.AzureLogger;
            AzCompute = azCompute;
            ParentLastErrorInfoCallback = azCompute.ComputeLastErrorInfoCallback;
        }

        public RestorePointCollectionOps(
            IAzureCompute compute,
            IAzureConnection connection, 
            IAzureLogger logger, 
            IAzureARMRESTOps armRESTOps,
            CancellationTokenSource cancellationTokenSource)
        {
            // This overload gives the REST layer the compute object's error callback directly
            // instead of this object, and injects the supplied ARM REST ops.
            RPCRESTOps = new RestorePointCollectionRESTOps(
                connection, 
                logger, 
                compute.ComputeLastErrorInfoCallback, 
                cancellationTokenSource)
            {
                ARMRESTOps = armRESTOps
            };

            AzCompute = compute;
            AzureLogger = logger;
            ParentLastErrorInfoCallback = compute.ComputeLastErrorInfoCallback;
        }
        #endregion

        #region ILastErrorInfoCallback
        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }
        #endregion

        public bool GetRestorePointCollectionsForVM(string vmResourceId, out List<RestorePointCollection> collections)
        {
            // A null resource group makes the search cover collections in every resource group.
            return GetRestorePointCollectionsForVM(null, vmResourceId, out collections);
        }

        /// <summary>
        /// Returns true when the listing succeeds, even if nothing matches. The collections list is
        /// null if there are no collections at all, and an empty list if there are collections but
        /// none belong to the VM.
        /// </summary>
        public bool GetRestorePointCollectionsForVM(string collectionResourceGroup, string vmResourceId, out List<RestorePointCollection> collections)
        {
            bool bSuccess = false;
            collections = null;
            try
            {
                // The assignment inside the condition records the listing result first, so an
                // empty listing still returns true while skipping the filter.
                if ((bSuccess = GetAllRestorePointCollections(collectionResourceGroup, out List<RestorePointCollection> rpcList)) &&
                    rpcList?.Count > 0)
                {
                    collections = rpcList.FindAll(
                        (rpc) =>
                        {
                            // A collection belongs to the VM when its source ID equals
                            // vmResourceId, ignoring case.
                            return string.Compare(rpc.Properties.Source.Id, vmResourceId, StringComparison.OrdinalIgnoreCase) == 0;
                        }
                        );
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }
            return bSuccess;
        }

        public bool GetRestorePoints(string resourceGroup, string parentCollectionName, out List<RestorePoint> restorePointList)
        {
            restorePointList = null;

            // Reads the collection itself and takes its restore points from the response instead
            // of listing them separately.
            bool bSuccess = RPCRESTOps.GetRestorePointCollection(resourceGroup, parentCollectionName, true, out RestorePointCollection rpCollection);
            if (bSuccess)
            {
                // Each step is null-checked, so a collection without restore points gives a null
                // list with a true result, and the debug log reports 0.
                restorePointList = rpCollection?.Properties?.RestorePoints?.ToList();
                AzureLogger.Debug(ACMBaseClass.GetMethodName(), "Successfully got [{0}] restore points from collection [{1}] in resource group [{2}]", restorePointList?.Count ?? 0, parentCollectionName, resourceGroup);
            }
            else
            {
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Failed to get restore points from collection [{0}] in resource group [{1}].  Error [{2}]", parentCollectionName, resourceGroup, LastErrorString);
            }

            return bSuccess;
        }

        /// <summary>
        /// Joins every page of collections into one list, following continuation links until the
        /// link is empty or a page fails. After a failed page the list keeps the earlier pages and
        /// the method returns false. After an exception the list is null.
        /// </summary>
        public bool GetAllRestorePointCollections(string resourceGroup, out List<RestorePointCollection> restorePointCollections)
        {
            try
            {
                restorePointCollections = new List<RestorePointCollection>();

                string nextLink;
                bool bSucceeded = RPCRESTOps.GetRestorePointCollections(resourceGroup, out List<RestorePointCollection> pagedList, out nextLink);

                if (bSucceeded)
                {
                    restorePointCollections.AddRange(pagedList);
                }

                while (bSucceeded && !String.IsNullOrEmpty(nextLink))
                {
                    bSucceeded = RPCRESTOps.GetNextRestorePointCollections(resourceGroup, ref nextLink, out pagedList);
                    if (bSucceeded)
                    {
                        restorePointCollections.AddRange(pagedList);
                    }
                }

                if (!bSucceeded)
                {
                    // An empty resource group means the listing covered every group, and the log
                    // message says so.
                    AzureLogger.Error(ACMBaseClass.GetMethodName(), "Error retrieving full restore point collection list in resource group [{0}]", 
                        !String.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");
                }

                return bSucceeded;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Exception - [{0}]", e.ToString());
                restorePointCollections = null;
            }
            return false;

        }

        /// <summary>
        /// Lists the disk restore points of a restore point and picks the first one whose source
        /// disk ID matches, ignoring case. Failure has two forms: if the listing failed,
        /// errorResponse describes the error; if the listing worked but nothing matched,
        /// LastErrorString names the disk and restore point.
        /// </summary>
        public bool GetDiskRestorePointBySourceId(string parentRestorePointId, string sourceDiskId, out DiskRestorePoint diskRestorePoint, out AzureRESTAPIErrorResponse errorResponse)
        {
            diskRestorePoint = null;
            errorResponse = null;

            try
            {
                bool bListed = GetDiskRestorePoints(parentRestorePointId, out List<DiskRestorePoint> apiDiskRestorePoints, out errorResponse);
                if (bListed)
                {
                    if (apiDiskRestorePoints?.Count > 0)
                    {
                        diskRestorePoint = apiDiskRestorePoints.Find(
                            (drpItem) =>
                            {
                                return string.Compare(drpItem.Properties.SourceResourceId, sourceDiskId, StringComparison.OrdinalIgnoreCase) == 0;
                            }
                            );
                    }
                }

                if (diskRestorePoint == null)
                {
                    // LastErrorString is set only for the no-match case, so a listing failure is
                    // not overwritten by a less specific message.
                    if (bListed)
                    {
                        LastErrorString = String.Format("Could not find disk restore point with source ID [{0}] in restore point [{1}]", sourceDiskId, parentRestorePointId);
                    }
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Exception - [{0}]", e.ToString());
            }
            return false;
        }

        public bool GetRestorePoint(string resourceGroup, string parentCollectionName, string restorePointName, bool bGetReplicationStatus, out RestorePoint restorePoint)
        {
            return RPRESTOps.GetRestorePoint(resourceGroup, parentCollectionName, restorePointName, bGetReplicationStatus, out restorePoint);
        }

        public bool GetRestorePoint(string restorePointId, bool bGetReplicationStatus, out RestorePoint restorePoint)
        {
            return RPRESTOps.GetRestorePoint(restorePointId, bGetReplicationStatus, out restorePoint);
        }

        /// <summary>
        /// Creates a restore point in the named collection, leaving out the disks in
        /// excludeDiskIds. The REST error response is read here only to turn one known code into a
        /// clearer message.
        /// </summary>
        public bool CreateRestorePoint(
            string resourceGroup, 
            string restorePointCollectionName, 
            string restorePointName, 
            List<string> excludeDiskIds,
            bool bUseAppConsistent,
            bool bGetReplicationStatus,
            out RestorePoint restorePoint)
        {
            restorePoint = null;

            try
            {
                bool bStatus = RPRESTOps.CreateRestorePoint(
                    resourceGroup, 
                    restorePointCollectionName, 
                    restorePointName, 
                    excludeDiskIds, 
                    bUseAppConsistent, 
                    bGetReplicationStatus,
                    out restorePoint,
                    out AzureRESTAPIErrorResponse errorResponse);

                if (!bStatus)
                {
                    // This code is replaced with a timeout message that points to the VM agent.
                    // Other failures leave LastErrorString as it was, and the method returns the
                    // REST result.
                    if (errorResponse?.Code == "CVErrorPollAbandoned")
                    {
                        LastErrorString = "The create restore point operation timed out.  Check the status of the Azure virtual machine agent on the VM and install the agent if necessary.";
                    }
                }
                return bStatus;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Exception - [{0}]", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Copies the restore point identified by sourceRestorePointId into the named collection as
        /// restorePointName.
        /// </summary>
        public bool ReplicateRestorePoint(string resourceGroup, string restorePointCollectionName, string restorePointName, string sourceRestorePointId, out RestorePoint newRestorePoint)
        {
            return RPRESTOps.ReplicateRestorePoint(resourceGroup, restorePointCollectionName, restorePointName, sourceRestorePointId, out newRestorePoint);
        }

        public bool DeleteRestorePoint(string restorePointId)
        {
            return RPRESTOps.DeleteRestorePoint(restorePointId);
        }

        public bool DeleteRestorePoint(string resourceGroup, string parentCollectionName, string restorePointName)
        {
            return RPRESTOps.DeleteRestorePoint(resourceGroup, parentCollectionName, restorePointName);
        }

        /// <summary>
        /// The two overloads reach the same data by full resource ID or by resource group,
        /// collection and restore point names.
        /// </summary>
        public bool GetDiskRestorePoints(string restorePointId, out List<DiskRestorePoint> diskRestorePoints, out AzureRESTAPIErrorResponse errorResponse)
        {
            return DRPRESTOps.GetDiskRestorePoints(restorePointId, out diskRestorePoints, out errorResponse);
        }

        public bool GetDiskRestorePoints(string resourceGroup, string parentCollectionName, string parentRestorePointName, out List<DiskRestorePoint> diskRestorePoints, out AzureRESTAPIErrorResponse errorResponse)
        {
            return DRPRESTOps.GetDiskRestorePoints(resourceGroup, parentCollectionName, parentRestorePointName, out diskRestorePoints, out errorResponse);
        }


        public bool GetDiskRestorePoint(string diskRestorePointId, out DiskRestorePoint diskRestorePoint)
        {
            return DRPRESTOps.GetDiskRestorePoint(diskRestorePointId, out diskRestorePoint);
        }

        public bool GetDiskRestorePoint(string resourceGroup, string parentCollectionName, string parentRestorePointName, string diskRestorePointName, out DiskRestorePoint diskRestorePoint)
        {
            return DRPRESTOps.GetDiskRestorePoint(resourceGroup, parentCollectionName, parentRestorePointName, diskRestorePointName, out diskRestorePoint);
        }

        /// <summary>
        /// accessDuration is passed through unchanged, and the URI is returned through the out
        /// parameter.
        /// </summary>
        public bool GetReadAccessSASTokenURI(string resourceGroup, string parentRestorePointCollectionName, string parentRestorePointName, string diskRestorePointName, int accessDuration, out string strSASTokenURI)
        {
            return DRPRESTOps.GetReadAccessSASTokenURI(resourceGroup, parentRestorePointCollectionName, parentRestorePointName, diskRestorePointName, accessDuration, out strSASTokenURI);
        }

        public bool GetReadAccessSASTokenURIById(string diskRestorePointId, int accessDuration, out string strSASTokenURI)
        {
            return DRPRESTOps.GetReadAccessSASTokenURIById(diskRestorePointId, accessDuration, out strSASTokenURI);
        }

        /// <summary>
        /// Revokes the read access token for a disk restore point; the second overload does the
        /// same by resource ID.
        /// </summary>
        public bool RevokeDiskRestorePointSASToken(string resourceGroup, string parentRestorePointCollectionName, string parentRestorePointName, string diskRestorePointName)
        {
            return DRPRESTOps.RevokeSASToken(resourceGroup, parentRestorePointCollectionName, parentRestorePointName, diskRestorePointName);
        }

        public bool RevokeDiskRestorePointSASToken(string diskRestorePointId)
        {
            return DRPRESTOps.RevokeSASToken(diskRestorePointId);
        }

        public string GetSourceDiskForDiskRestorePoint(string diskRestorePointId)
        {
            return DRPRESTOps.GetSourceDiskForDiskRestorePoint(diskRestorePointId);
        }

        /// <summary>
        /// Sets TimeToQuit and passes the signal and the cancelOperations flag to each REST layer.
        /// </summary>
        public void SignalTimeToQuit(bool cancelOperations)
        {
            string method = $"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod().Name}";
            AzureLogger.Debug(method, "Received time to quit signal");
            TimeToQuit = true;
            // Uses the backing fields instead of the lazy properties, so a quit signal never
            // creates a REST object that was not already in use.
            _drpRESTOps?.SignalTimeToQuit(cancelOperations);
            _rpRESTOps?.SignalTimeToQuit(cancelOperations);
            RPCRESTOps?.SignalTimeToQuit(cancelOperations);
        }
    }
}
