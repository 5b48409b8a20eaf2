/*
 * Creates, reads, lists, updates and deletes managed disks through the resource manager web
 * interface. Every call builds its address from the connection's endpoint, the subscription and
 * RESTAPIVersion, sends it through ARMRESTOps, and parses replies with ManagedDisk.FromJSON or
 * ListResponse. Listing is paged: GetManagedDisks returns the first page and a next link, and
 * GetNextManagedDisks is called repeatedly with that link, replacing it each time. Methods report
 * through a bool: exception messages go into LastErrorString and are logged instead of being
 * thrown.
 */
using Microsoft.WindowsAzure.Storage.Auth;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.ManagedDisks
{
    public class ManagedDiskRESTOps : ARMRESTOpsBase, IManagedDiskRESTOps
    {
        /// <summary>
        /// Put into every address this class builds. It is settable and read each time an address
        /// is built.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-07-02";


        public ManagedDiskRESTOps(IAzureConnection connection, IAzureLogger logger = default(IAzureLogger), ILastErrorInfoCallback lastErrorUpdater = default(ILastErrorInfoCallback), CancellationTokenSource cancellationTokenSource = default(CancellationTokenSource))
            : base(connection, logger, lastErrorUpdater, cancellationTokenSource)
        {

        }




        /// <summary>
        /// Builds one disk's address. For example, rg1 and d1 give
        /// subscriptions/&lt;sub&gt;/resourceGroups/rg1/providers/Microsoft.Compute/disks/d1?api-version=&lt;RESTAPIVersion&gt;
        /// after the endpoint, which must end with a slash because it is joined directly.
        /// </summary>
        internal string GenerateManagedDiskURL(string resourceGroup, string diskName)
        {
            return String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/disks/{3}?api-version={4}",
                              AzConnection.GetManagementEndPoint(),
                              AzConnection.GetSubscriptionId(),
                              resourceGroup,
                              diskName,
                              RESTAPIVersion
                              );
        }

        /// <summary>
        /// Splits a full disk ID into name and group with AzureUtils and hands both to the
        /// three-argument overload, which makes the request and handles errors.
        /// </summary>
        public bool GetManagedDiskJSON(string managedDiskId, out string managedDiskJSON)
        {
            String diskName;
            String resourceGroup;

            AzureUtils.GetResourceNameAndGroupFromID(managedDiskId, out resourceGroup, out diskName);

            return GetManagedDiskJSON(resourceGroup, diskName, out managedDiskJSON);
        }

        /// <summary>
        /// Issues a GET for one disk and returns the raw JSON. An exception turns into false, with
        /// its message in LastErrorString. A failed request is logged with the current
        /// LastErrorString, which this method does not set on that path.
        /// </summary>
        public bool GetManagedDiskJSON(string resourceGroup, string diskName, out string managedDiskJSON)
        {
            managedDiskJSON = null;
            bool bOperationStatus = false;
            try
            {
                var url = GenerateManagedDiskURL(resourceGroup, diskName);

                AzureRESTAPIErrorResponse errorResponse;

                bOperationStatus = ARMRESTOps.GetResource(url, out managedDiskJSON, out errorResponse);

                if (bOperationStatus)
                {
                    AzureLogger.Debug("GetManagedDiskJSON", "Successfully got managed disk [{0}] from resource group [{1}]",
                        diskName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("GetManagedDiskJSON", "Failed to get managed disk [{0}] in resource group [{1}].  Error [{2}]",
                        diskName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetManagedDisk", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }

        /// <summary>
        /// Typed read built on GetManagedDiskJSON. The JSON is parsed only after a successful
        /// request. A parse error is caught and reported as false, and managedDisk stays null
        /// because FromJSON throws before the assignment.
        /// </summary>
        public bool GetManagedDisk(string resourceGroup, string diskName, out ManagedDisk managedDisk)
        {
            managedDisk = null;
            bool bOperationStatus = false;
            try
            {
                string managedDiskJSON;

                bOperationStatus = GetManagedDiskJSON(resourceGroup, diskName, out managedDiskJSON);
                if (bOperationStatus)
                {
                    managedDisk = ManagedDisk.FromJSON(managedDiskJSON);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetManagedDisk", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }


        /// <summary>
        /// A non-empty resourceGroup limits the list to that group; null or empty lists every disk
        /// in the subscription.
        /// </summary>
        internal string GenerateListURL(string resourceGroup)
        {

            if (!String.IsNullOrEmpty(resourceGroup))
            {
                return String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/disks?api-version={3}",
                              AzConnection.GetManagementEndPoint(),
                              AzConnection.GetSubscriptionId(),
                              resourceGroup,
                              RESTAPIVersion
                              );
            }

            return String.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/disks?api-version={2}",
                          AzConnection.GetManagementEndPoint(),
                          AzConnection.GetSubscriptionId(),
                          RESTAPIVersion
                          );

        }


        /// <summary>
        /// Requests the first page of disks. On success, managedDisks holds that page and nextLink
        /// holds the link read from the reply; the log reports more pages only when that link is
        /// non-empty. On failure both out values stay null.
        /// </summary>
        public bool GetManagedDisks(string resourceGroup, out List<ManagedDisk> managedDisks, out string nextLink)
        {
            managedDisks = null;
            nextLink = null;
            bool bOperationStatus = false;

            try
            {
                AzureLogger.Debug("GetManagedDisks", "Getting managed disks in resource group [{0}]", !String.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");

                var url = GenerateListURL(resourceGroup);

                string managedDiskListJSON;
                AzureRESTAPIErrorResponse errorResponse;

                bOperationStatus = ARMRESTOps.ListResources(url, out managedDiskListJSON, out errorResponse);

                if (bOperationStatus)
                {
                    // The reply is read as a ListResponse wrapper, and its list and next link are
                    // copied out separately. A null list is logged as 0 disks.
                    var managedDisksResponse = ListResponse<ManagedDisk>.FromJSON(managedDiskListJSON);
                    managedDisks = managedDisksResponse.ResponseList;
                    nextLink = managedDisksResponse.NextLink;
                    AzureLogger.Debug("GetManagedDisks", "Successfully got [{0}] managed disks in resource group [{1}].  NextLink=[{2}]",
                        managedDisks?.Count ?? 0, resourceGroup, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetManagedDisks", "Failed to get managed disks.  Error [{0}]", LastErrorString);
                }

            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetManagedDisks", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }

        /// <summary>
        /// Fetches the page named by nextLink and, on success, overwrites nextLink with the
        /// following page's address. For example, with three pages: GetManagedDisks returns page 1
        /// and link A, this call with A returns page 2 and link B, and a call with B returns page 3
        /// and an empty link. On failure nextLink keeps its old value.
        /// </summary>
        public bool GetNextManagedDisks(string resourceGroup, ref string nextLink, out List<ManagedDisk> managedDisks)
        {
            managedDisks = null;
            bool bOperationStatus = false;

            try
            {
                // resourceGroup appears only in log text; the request goes to nextLink exactly as
                // given.
                AzureLogger.Debug("GetNextManagedDisks", "Getting next page of managed disks in resource group [{0}]", !String.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");

                string managedDiskListJSON;
                AzureRESTAPIErrorResponse errorResponse;

                bOperationStatus = ARMRESTOps.ListResources(nextLink, out managedDiskListJSON, out errorResponse);

                if (bOperationStatus)
                {
                    var managedDisksResponse = ListResponse<ManagedDisk>.FromJSON(managedDiskListJSON);
                    managedDisks = managedDisksResponse.ResponseList;
                    nextLink = managedDisksResponse.NextLink;
                    AzureLogger.Debug("GetNextManagedDisks", "Successfully got [{0}] managed disks in resource group [{1}].  NextLink=[{2}]",
                        managedDisks?.Count ?? 0, resourceGroup, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextManagedDisks", "Failed to get managed disks.  Error [{0}]", LastErrorString);
                }

            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetNextManagedDisks", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }


        /// <summary>
        /// Typed create: createSpec is serialized with ManagedDisk.ToJSON, so zero and false values
        /// are left out of the request, and the string overload does the rest. A null spec or a
        /// serialization error is caught here and returns false.
        /// </summary>
        public bool CreateManagedDisk(string resourceGroup, string managedDiskName, ManagedDisk createSpec, out ManagedDisk newManagedDisk)
        {
            newManagedDisk = null;
            try
            {
                var managedDiskCreateSpecJSON = createSpec.ToJSON();
                return CreateManagedDisk(resourceGroup, managedDiskName, managedDiskCreateSpecJSON, out newManagedDisk);
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("CreateManagedDisk", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Sends the create request with the given JSON body to the disk's address. The body is
        /// passed through unchanged, so it must already be the disk's JSON.
        /// </summary>
        public bool CreateManagedDisk(string resourceGroup, string managedDiskName, string managedDiskCreateSpec, out ManagedDisk newManagedDisk)
        {
            newManagedDisk = null;
            bool bOperationStatus = false;
            try
            {
                var url = GenerateManagedDiskURL(resourceGroup, managedDiskName);

                string createManagedDiskResponseJSON;
                AzureRESTAPIErrorResponse errorResponse;

                bOperationStatus = ARMRESTOps.CreateResource(url, managedDiskCreateSpec, out createManagedDiskResponseJSON, out errorResponse);

                if (bOperationStatus)
                {
                    // An empty reply is followed by a read-back through GetManagedDisk. That
                    // read's status becomes the result, so a failed read returns false.
                    if (String.IsNullOrEmpty(createManagedDiskResponseJSON))
                    {
                        bOperationStatus = this.GetManagedDisk(resourceGroup, managedDiskName, out newManagedDisk);
                    }
                    else
                    {
                        newManagedDisk = ManagedDisk.FromJSON(createManagedDiskResponseJSON);
                    }


                    AzureLogger.Debug("CreateManagedDisk", "Created managed disk [{0}] in resource group [{1}]", managedDiskName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("CreateManagedDisk", "Error creating managed disk [{0}] in resource group [{1}].  Error [{2}]", managedDiskName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("CreateManagedDisk", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }

        /// <summary>
        /// Sends the update body through UpdateResource to the same address that create uses, and
        /// returns the disk as the service reports it.
        /// </summary>
        public bool UpdateManagedDisk(string resourceGroup, string managedDiskName, string managedDiskUpdateSpec, out ManagedDisk updatedManagedDisk)
        {
            updatedManagedDisk = null;
            bool bOperationStatus = false;
            try
            {
                var url = GenerateManagedDiskURL(resourceGroup, managedDiskName);

                string updatedManagedDiskResponseJSON;
                AzureRESTAPIErrorResponse errorResponse;

                bOperationStatus = ARMRESTOps.UpdateResource(url, managedDiskUpdateSpec, out updatedManagedDiskResponseJSON, out errorResponse);

                if (bOperationStatus)
                {
                    // Same rule as create: an empty reply triggers a read-back, and if that read
                    // fails, updatedManagedDisk stays null and the result is false.
                    if (String.IsNullOrEmpty(updatedManagedDiskResponseJSON))
                    {
                        bOperationStatus = this.GetManagedDisk(resourceGroup, managedDiskName, out updatedManagedDisk);
                    }
                    else
                    {
                        updatedManagedDisk = ManagedDisk.FromJSON(updatedManagedDiskResponseJSON);
                    }


                    AzureLogger.Debug("UpdateManagedDisk", "Updated managed disk [{0}] in resource group [{1}]", managedDiskName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("UpdateManagedDisk", "Error updating managed disk [{0}] in resource group [{1}].  Error [{2}]", managedDiskName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("UpdateManagedDisk", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }


        /// <summary>
        /// Deletes one disk by group and name. Only success or failure is returned; the
        /// errorResponse from DeleteResource is not passed back to the caller.
        /// </summary>
        public bool DeleteManagedDisk(string resourceGroup, string managedDiskName)
        {
            bool bOperationStatus = false;
            try
            {
                var url = GenerateManagedDiskURL(resourceGroup, managedDiskName);

                AzureRESTAPIErrorResponse errorResponse;

                bOperationStatus = ARMRESTOps.DeleteResource(url, out errorResponse);

                if (bOperationStatus)
                {
                    AzureLogger.Debug("DeleteManagedDisk", "Deleted managed disk [{0}] in resource group [{1}]", managedDiskName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("DeleteManagedDisk", "Error deleting managed disk [{0}] in resource group [{1}].  Error [{2}]", managedDiskName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("DeleteManagedDisk", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }

    }
}
