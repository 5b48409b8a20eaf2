/*
 * Reads disk restore points, either one at a time or as the list under one restore point, and
 * grants or revokes time-limited read access to them. Get calls build a management URL, send it
 * through ARMRESTOps and deserialize the JSON reply; the parent-based constructors take ARMRESTOps
 * over from the restore point or collection operations, and DiskRestorePoints unwraps list replies
 * from their value array. Access calls turn a disk restore point into a resource group plus a
 * qualified resource path and pass both to a SAS helper that is created on first use. Failures
 * come back as false or null, with the error in LastErrorString and the log.
 */
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections.RestorePoints.DiskRestorePoints
{
    public class DiskRestorePoints
    {
        /// <summary>
        /// Maps the value array of a list reply; it stays null when the reply has no such field.
        /// </summary>
        [JsonProperty("value")]
        public List<DiskRestorePoint> DiskRestorePointList { get; set; }

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object, so the list call runs this
        /// inside its try block.
        /// </summary>
        public static DiskRestorePoints FromJSON(string jsonString) => Newtonsoft.Json.Linq.JObject.Parse(jsonString)?.ToObject<DiskRestorePoints>() ?? null;
    }

    public class DiskRestorePointRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Disk restore points use their own api-version, separate from RestorePointRESTOps, and
        /// the SAS helper is created with the same value.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-07-02";

        private IAzureSASCommon _SASCommon;
        /// <summary>
        /// Created on the first get from this instance's connection, logger, callback and
        /// cancellation source; a helper assigned through the setter is used as it is, and changing
        /// RESTAPIVersion after the first get does not reach an existing helper.
        /// </summary>
        internal IAzureSASCommon SASCommon
        {
            get
            {
                if (_SASCommon == null)
                {
                    _SASCommon = new AzureSASCommon(ParentLastErrorInfoCallback, AzConnection, AzureLogger, CancellationTokenSource)
                    {
                        SASRestAPIVersion = this.RESTAPIVersion
                    };
                }
                return _SASCommon;
            }

            set
            {
                _SASCommon = value;
            }
        }

        public DiskRestorePointRESTOps(IAzureConnection connection, IAzureLogger logger, ILastErrorInfoCallback lastErrorInfoCallback, CancellationTokenSource cancellationTokenSource) : 
            base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        { }

        /// <summary>
        /// Assigns the collection operations' ARMRESTOps to this instance so requests go through
        /// that helper; the next constructor does the same with the restore point operations.
        /// </summary>
        public DiskRestorePointRESTOps(RestorePointCollectionRESTOps rpcOps) : base(rpcOps.AzConnection, rpcOps.AzureLogger, rpcOps.ParentLastErrorInfoCallback, rpcOps.CancellationTokenSource)
        {
            this.ARMRESTOps = rpcOps.ARMRESTOps;
        }

        public DiskRestorePointRESTOps(RestorePointRESTOps rpOps) : base(rpOps.AzConnection, rpOps.AzureLogger, rpOps.ParentLastErrorInfoCallback, rpOps.CancellationTokenSource)
        {
            this.ARMRESTOps = rpOps.ARMRESTOps;
        }


        /// <summary>
        /// For example, collection rpc1, restore point rp1 and disk restore point d1 give
        /// .../restorePointCollections/rpc1/restorePoints/rp1/diskRestorePoints/d1?api-version=2022-07-02.
        /// </summary>
        internal string GenerateDiskRestorePointURL(string resourceGroup, string parentCollectionName, string parentRestorePointName, string diskRestorePointName)
        {
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/restorePointCollections/{parentCollectionName}/restorePoints/{parentRestorePointName}/diskRestorePoints/{diskRestorePointName}?api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Same path as a single disk restore point but ending at the diskRestorePoints segment,
        /// which addresses the whole list under the restore point.
        /// </summary>
        internal string GenerateGetDiskRestorePointsURL(string resourceGroup, string parentCollectionName, string parentRestorePointName)
        {
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/restorePointCollections/{parentCollectionName}/restorePoints/{parentRestorePointName}/diskRestorePoints?api-version={RESTAPIVersion}";
        }

        public bool GetDiskRestorePoint(string diskRestorePointId, out DiskRestorePoint diskRestorePoint)
        {
            // Uses all four parts of the parsed id; parsing is outside any try block, so its
            // exceptions reach the caller.
            RestorePointUtils.ParseRestorePointCollectionId(diskRestorePointId, out string resourceGroup, out string parentCollectionName, out string restorePointName, out string diskRestorePointName);

            return GetDiskRestorePoint(resourceGroup, parentCollectionName, restorePointName, diskRestorePointName, out diskRestorePoint);
        }

        /// <summary>
        /// Returns false with diskRestorePoint null when the request fails or the reply cannot be
        /// parsed.
        /// </summary>
        public bool GetDiskRestorePoint(string resourceGroup, string parentCollectionName, string parentRestorePointName, string diskRestorePointName, out DiskRestorePoint diskRestorePoint)
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            diskRestorePoint = null;
            var bReturn = false;
            try
            {
                string url = GenerateDiskRestorePointURL(resourceGroup, parentCollectionName, parentRestorePointName, diskRestorePointName);
                bReturn = ARMRESTOps.GetResource(url, out string jsonResponseString, out _);

                if (bReturn)
                {
                    diskRestorePoint = DiskRestorePoint.FromJSON(jsonResponseString);

                    AzureLogger.Debug(methodName, "Successfully got disk restore point [{0}] from restore point [{1}] in collection [{2}]", diskRestorePointName, parentRestorePointName, parentCollectionName);
                }
                else
                {
                    AzureLogger.Error(methodName, "Error getting disk restore point [{0}] from restore point [{1}] in collection [{2}], Error [{3}]", diskRestorePointName, parentRestorePointName, parentCollectionName, LastErrorString);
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

        public bool GetDiskRestorePoints(string restorePointId, out List<DiskRestorePoint> diskRestorePoints, out AzureRESTAPIErrorResponse errorResponse)
        {
            RestorePointUtils.ParseRestorePointCollectionId(restorePointId, out string resourceGroup, out string parentCollectionName, out string restorePointName, out _);

            return GetDiskRestorePoints(resourceGroup, parentCollectionName, restorePointName, out diskRestorePoints, out errorResponse);
        }

        /// <summary>
        /// The service error from the request is passed out in errorResponse; even on success the
        /// list is null if the reply has no value array.
        /// </summary>
        public bool GetDiskRestorePoints(string resourceGroup, string parentCollectionName, string parentRestorePointName, out List<DiskRestorePoint> diskRestorePoints, out AzureRESTAPIErrorResponse errorResponse)
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            diskRestorePoints = null;
            errorResponse = null;
            var bReturn = false;
            try
            {
                string url = GenerateGetDiskRestorePointsURL(resourceGroup, parentCollectionName, parentRestorePointName);
                bReturn = ARMRESTOps.GetResource(url, out string jsonResponseString, out errorResponse);

                if (bReturn)
                {
                    var restPoints = DiskRestorePoints.FromJSON(jsonResponseString);
                    diskRestorePoints = restPoints?.DiskRestorePointList;

                    AzureLogger.Debug(methodName, "Successfully got disk restore points from restore point [{0}] in collection [{1}]", parentRestorePointName, parentCollectionName);
                }
                else
                {
                    AzureLogger.Error(methodName, "Error getting disk restore points from restore point [{0}] in collection [{1}], Error [{2}]", parentRestorePointName, parentCollectionName, LastErrorString);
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
        /// Derives the resource group and the qualified resource path from the full id, then asks
        /// the SAS helper for a read URI valid for accessDuration, which the helper writes into the
        /// out parameter.
        /// </summary>
        public bool GetReadAccessSASTokenURIById(string diskRestorePointId, int accessDuration, out string strSASTokenURI)
        {
            strSASTokenURI = "";

            string resourceGroup = AzureUtils.GetResourceGroupFromResourceId(diskRestorePointId);
            string resourcePath = RestorePointUtils.GetQualifiedResourceStringFromId(diskRestorePointId);

            return SASCommon.GetReadAccessSASTokenURIForResource(resourceGroup, resourcePath, accessDuration, out strSASTokenURI);
        }

        /// <summary>
        /// Builds the same qualified path from separate names instead of parsing an id.
        /// </summary>
        public bool GetReadAccessSASTokenURI(string resourceGroup, string parentRestorePointCollectionName, string parentRestorePointName, string diskRestorePointName, int accessDuration, out string strSASTokenURI)
        {
            strSASTokenURI = "";
            return SASCommon.GetReadAccessSASTokenURIForResource(resourceGroup, RestorePointUtils.GetQualifiedResourceString(parentRestorePointCollectionName, parentRestorePointName, diskRestorePointName), accessDuration, out strSASTokenURI);
        }

        /// <summary>
        /// Revokes the access the SAS helper granted for the resource that the id addresses; the
        /// overload below does the same from separate names.
        /// </summary>
        public bool RevokeSASToken(string diskRestorePointId)
        {
            string resourceGroup = AzureUtils.GetResourceGroupFromResourceId(diskRestorePointId);
            string resourcePath = RestorePointUtils.GetQualifiedResourceStringFromId(diskRestorePointId);

            return SASCommon.RevokeSASTokenForResource(resourceGroup, resourcePath);
        }

        public bool RevokeSASToken(string resourceGroup, string parentRestorePointCollectionName, string parentRestorePointName, string diskRestorePointName)
        {
            return SASCommon.RevokeSASTokenForResource(resourceGroup, RestorePointUtils.GetQualifiedResourceString(parentRestorePointCollectionName, parentRestorePointName, diskRestorePointName));
        }

        /// <summary>
        /// Returns the SourceResourceId of the disk restore point, or null when the read fails or
        /// the reply has no properties; the catch also covers exceptions from parsing the id, which
        /// the id-based GetDiskRestorePoint does not catch itself.
        /// </summary>
        public string GetSourceDiskForDiskRestorePoint(string diskRestorePointId)
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;

            try
            {
                if (GetDiskRestorePoint(diskRestorePointId, out DiskRestorePoint diskRestorePoint))
                {
                    return diskRestorePoint?.Properties?.SourceResourceId;
                }
                else
                {
                    AzureLogger.Error(methodName, "Unable to get properties for DiskRestorePoint [{0}].  Error [{1}]", diskRestorePointId, LastErrorString);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(methodName, "Exception - [{0}]", e.ToString());
            }

            return null;
        }
    }
}
