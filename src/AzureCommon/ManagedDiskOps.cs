/*
 * Wraps managed-disk operations for backup and restore: bulk deletion of restored disks, building
 * restore and PATCH request bodies, paged listing and lookup by name, and SAS access grant and
 * revoke. Most update methods build a JSON body and pass it to UpdateManagedDisk on the REST ops
 * object, which is created on first use with this instance as its error callback. Errors flow into
 * LastErrorString, and from there to the parent callback when one is set. Deletion paths revoke
 * any active SAS before deleting, and SAS calls go through a separately created SAS helper that
 * shares the same API version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using System.Threading.Tasks;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.AzureCommon
{
    public class ManagedDiskOps : ILastErrorInfoCallback
    {
        public IAzureCompute AzCompute { get; }
        internal IAzureLogger AzureLogger { get; }
        private AzureSDKWrapper.AzureCommon.Compute.ManagedDisks.IManagedDiskRESTOps _managedDiskRESTOps;

        /// <summary>
        /// Read only when ManagedDiskRESTOps or SASCommon is first built, so a new value must be
        /// set before either is used; objects that already exist keep the version they were created
        /// with.
        /// </summary>
        public string ManagedDiskRESTAPIVersion { get; set; } = "2022-07-02";

        // Lazy initialize to allow for version updates via configuration
        public IManagedDiskRESTOps ManagedDiskRESTOps
        {
            get
            {
                // The instance is built on the first get and reused after that; passing this as
                // the callback lets the REST ops report errors into LastErrorString.
                if (_managedDiskRESTOps == null)
                {
                    _managedDiskRESTOps = new ManagedDiskRESTOps(AzCompute.AzureConnection, AzureLogger, this, m_cancellationTokenSource)
                    {
                        RESTAPIVersion = ManagedDiskRESTAPIVersion
                    };
                }
                return _managedDiskRESTOps;
            }
            // Assigning replaces the cached instance, for example to inject a test double;
            // assigning null makes the next get build a fresh default one.
            set { _managedDiskRESTOps = value; }
        }

        private IAzureSASCommon _SASCommon;
        internal IAzureSASCommon SASCommon {
            get {
                // Errors from the SAS helper go straight to the parent callback, not through this
                // instance, so they do not update LastErrorString here.
                if (_SASCommon == null) {
                    _SASCommon = new AzureSASCommon(ParentLastErrorInfoCallback, AzCompute.AzureConnection, AzureLogger, AzCompute.CancellationTokenSource)
                    {
                        SASRestAPIVersion = ManagedDiskRESTAPIVersion
                    };
                }
                return _SASCommon;
            }
            set { _SASCommon = value; }
        }  

        /// <summary>
        /// Shared with the REST ops object and with the token passed to every parallel delete in
        /// CleanupSnapRestoreDiskList, so cancelling it affects all of them.
        /// </summary>
        readonly internal CancellationTokenSource m_cancellationTokenSource;
        /// <summary>
        /// Set by SignalTimeToQuit and can be set directly through the public setter.
        /// </summary>
        public bool TimeToQuit { get; set; } = false;

        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }

        private string _lastErrorString = "";
        public string LastErrorString
        {
            get
            {
                return _lastErrorString;
            }
            set
            {
                // The value is stored before it is forwarded, so a parent that reads back through
                // this object sees the new value.
                _lastErrorString = value;

                if (ParentLastErrorInfoCallback != null)
                {
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }

        public ManagedDiskOps(IAzureCompute azCompute)
        {
            // Logger, token source and parent callback all come from the compute object, so errors
            // surface on the compute object's callback as well.
            this.AzureLogger = azCompute.AzureLogger;
            this.AzCompute = azCompute;
            this.m_cancellationTokenSource = azCompute.CancellationTokenSource;
            this.ParentLastErrorInfoCallback = azCompute.ComputeLastErrorInfoCallback;
        }

        // Initialization for local testing
        public ManagedDiskOps(IAzureCompute azCompute, IAzureConnection connection, IAzureLogger logger, CancellationTokenSource cancellationTokenSource)
        {
            // ParentLastErrorInfoCallback stays null with this constructor, so LastErrorString is
            // kept only locally, and SASCommon receives a null callback.
            this.AzCompute = azCompute;
            this.AzureLogger = logger;
            m_cancellationTokenSource = cancellationTokenSource;
        }

        public void SetLastErrorString(string errorString)
        {
            // Entry point for ILastErrorInfoCallback; it goes through the property setter so the
            // message also reaches the parent.
            LastErrorString = errorString;
        }

        /// <summary>
        /// Deletes all disks concurrently and returns true only if every delete task finishes
        /// without fault. An empty list, or one whose entries all lack an ID or resource group,
        /// returns true right away, because WaitAll on an empty array does not block.
        /// </summary>
        public bool CleanupSnapRestoreDiskList(List<SDiskInfoLib> diskList)
        {
            bool bRet = false;
            try
            {
                var removeTasks = new List<Task>();
                foreach (var disk in diskList)
                {
                    // Entries that are null or have no managed disk ID are skipped without
                    // logging.
                    if (string.IsNullOrEmpty(disk?.strManagedDiskID)) continue;

                    var diskInfo = AzureResourceManagement.parseResourceID(disk.strManagedDiskID);

                    // A parsed ID with no resource group is skipped without logging and does not
                    // count as a failure.
                    if (!string.IsNullOrEmpty(diskInfo.resourceGroup))
                    {
                        AzureLogger.Debug("DeleteManagedDisks", "Deleting managed disk [{0}] from resource group [{1}]", diskInfo.resourcename, diskInfo.resourceGroup);
                        removeTasks.Add(AzCompute.DeleteManagedDiskAsync(diskInfo.resourceGroup, diskInfo.resourcename, m_cancellationTokenSource.Token));                                                
                    }
                }                
                // Blocks until every delete has finished; if any delete faults or is cancelled,
                // WaitAll throws an AggregateException only after all tasks are done, so no delete
                // is left running when this returns.
                Task.WaitAll(removeTasks.ToArray());
                bRet = true;
            }
            catch (AggregateException ae)
            {
                // Flatten unwraps nested aggregates so that each failed disk's exception is logged
                // separately.
                foreach (var e in ae.Flatten().InnerExceptions)
                {
                    AzureLogger.Error("DeleteManagedDisks", "Exception - [{0}]", e.ToString());
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("DeleteManagedDisks", "Exception - [{0}]", e.ToString());
            }

            return bRet;
        }

        // Generate a JSON body used to restore a managed disk from the restore point.
        public bool GenerateManagedDiskRestoreBody(string location, string name, string sourceResourceId,
                                                   List<string> availabiltyZones, out string restoreBodyJson)
        {
            restoreBodyJson = null;

            try
            {
                JObject restoreBody = new JObject();
                restoreBody["name"] = name;
                restoreBody["location"] = location;

                // Build the creationData request part
                JObject creationDataJSON = new JObject();
                creationDataJSON["createOption"] = "Restore";
                creationDataJSON["sourceResourceId"] = sourceResourceId;

                // Wrap in properties
                JObject propertiesJSON = new JObject();
                propertiesJSON["creationData"] = creationDataJSON;
                restoreBody["properties"] = propertiesJSON;

                // A null or empty zone list does not drop the key; it is written as "zones":null.
                if ((availabiltyZones?.Count ?? 0) > 0) {
                    restoreBody["zones"] = JArray.FromObject(availabiltyZones); //List<string>
                } else {
                    restoreBody["zones"] = null;
                }

                restoreBodyJson = JsonConvert.SerializeObject(restoreBody, Formatting.None);
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.Error("GenerateManagedDiskRestoreBody", "Exception - [{0}]", e.ToString());
            }

            return false;
        }


        // Generate the update JSON for encryption settings
        internal string GenerateDiskEncryptionSettingsCollectionUpdate(EncryptionSettingsCollection encryptionSettingsCollection)
        {
            try
            {
                Compute.ManagedDisks.Properties encryptionSettings = new Compute.ManagedDisks.Properties
                {
                    EncryptionSettingsCollection = encryptionSettingsCollection
                };
                // Only the encryption settings collection is set on Properties, so the PATCH body
                // carries nothing but that section.
                string encryptionSettingsJSON = encryptionSettings.ToJSON();

                // Create a new PATCH body to specify just the new encryption settings
                string diskEncryptionSettingsCollectionUpdateJSON = string.Format(
                                    @"{{
                                    ""properties"" : {0}
                                    }}", encryptionSettingsJSON);

                return diskEncryptionSettingsCollectionUpdateJSON;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GenerateDiskEncryptionSettingsCollectionUpdateSpecJSON", "Exception - [{0}]", e.ToString());
                // A null return means the body could not be built; the message is already in
                // LastErrorString.
                return null;
            }
        }

        public bool UpdateDiskEncryptionSettingsCollection(string resourceGroup, string managedDiskName, EncryptionSettingsCollection encryptionSettingsCollection, out ManagedDisk updatedDisk)
        {
            bool success = false;
            updatedDisk = null;
            try
            {
                string diskEncryptionSettingsCollectionUpdateJSON = GenerateDiskEncryptionSettingsCollectionUpdate(encryptionSettingsCollection);

                // The error log below reads LastErrorString, which gets its value when the REST
                // ops object reports through SetLastErrorString.
                success = ManagedDiskRESTOps.UpdateManagedDisk(resourceGroup, managedDiskName, diskEncryptionSettingsCollectionUpdateJSON, out updatedDisk);
                if (success)
                {
                    AzureLogger.Debug("UpdateDiskEncryptionSettingsCollection", "Updated disk encryption settings collection for Managed Disk [{0}] in resource group [{1}]",
                        managedDiskName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("UpdateDiskEncryptionSettingsCollection", "Error updating disk encryption settings collection for Managed Disk [{0}] in resource group [{1}].  Error [{2}]",
                       managedDiskName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("UpdateDiskEncryptionSettingsCollection", "Exception - [{0}]", e.ToString());
            }
            return success;
        }

        public bool UpdateManagedDiskTags(string resourceGroup, string managedDiskName, Dictionary<string, string> tags, out ManagedDisk updatedDisk)
        {
            updatedDisk = null;

            try {
                ARMUpdateTags updatedTags = new ARMUpdateTags
                {
                    Tags = tags
                };

                // The body holds only the tags dictionary, so the PATCH touches tags and no other
                // disk property.
                string tagsUpdateJSON = updatedTags.ToJSON();

                // Returns true only on a successful update; on failure updatedDisk is whatever
                // UpdateManagedDisk set.
                if (ManagedDiskRESTOps.UpdateManagedDisk(resourceGroup, managedDiskName, tagsUpdateJSON, out updatedDisk)) {
                    AzureLogger.Debug("UpdateManagedDiskTags", "Updated tags for Managed Disk [{0}] in resource group [{1}]",
                        managedDiskName, resourceGroup);
                    return true;
                } else {
                    AzureLogger.Error("UpdateManagedDiskTags", "Error updating tags for Managed Disk [{0}] in resource group [{1}].  Error [{2}]",
                       managedDiskName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e) {
                LastErrorString = e.Message;
                AzureLogger.Error("UpdateManagedDiskTags", "Exception - [{0}]", e.ToString());
            }
            return false;
        }

        private string GenerateDiskEncryptionUpdate(Encryption encryption)
        {
            EncryptionUpdateBody diskUpdateBody = null;
            // A null encryption object, an empty type, or the platform-key type all send no
            // encryption model; any other type, such as a customer-managed key, sends the given
            // object unchanged.
            if (string.IsNullOrEmpty(encryption?.Type) || encryption.Type == "EncryptionAtRestWithPlatformKey") {
                // With no CMK, don't send the encryption model back up
                diskUpdateBody = new EncryptionUpdateBody
                {
                    Properties = new EncryptionUpdateProperties
                    { 
                        Encryption = null
                    }
                };
            } else {
                diskUpdateBody = new EncryptionUpdateBody
                {
                    Properties = new EncryptionUpdateProperties
                    { 
                        Encryption = encryption
                    }
                };
            }
            // DefaultValueHandling.Ignore leaves out null and default members, so in the
            // platform-key case the Encryption member is missing from the body instead of being
            // sent as null.
            return JsonConvert.SerializeObject(diskUpdateBody, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

        public bool UpdateDiskEncryption(string resourceGroup, string managedDiskName, Encryption encryption, out ManagedDisk updatedDisk)
        {
            bool success = false;
            updatedDisk = null;
            try
            {
                // Updates only the encryption model, unlike
                // UpdateDiskEncryptionSettingsCollection, which sends the encryption settings
                // collection.
                string diskEncryptionUpdateJSON = GenerateDiskEncryptionUpdate(encryption);

                success = ManagedDiskRESTOps.UpdateManagedDisk(resourceGroup, managedDiskName, diskEncryptionUpdateJSON, out updatedDisk);
                if (success)
                {
                    AzureLogger.Debug("UpdateDiskEncryption", "Updated disk encryption for Managed Disk [{0}] in resource group [{1}]",
                        managedDiskName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("UpdateDiskEncryption", "Error updating disk encryption for Managed Disk [{0}] in resource group [{1}].  Error [{2}]",
                       managedDiskName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("UpdateDiskEncryption", "Exception - [{0}]", e.ToString());
            }
            return success;
        }

        /// <summary>
        /// Collects every page of disks by following nextLink until it is empty. If a later page
        /// fails, the method returns false, but the out list still holds the pages gathered so far;
        /// only an exception sets it to null.
        /// </summary>
        public bool GetAllManagedDisks(string resourceGroup, out List<ManagedDisk> managedDisks)
        {
            try
            {
                managedDisks = new List<ManagedDisk>();
                bool success = ManagedDiskRESTOps.GetManagedDisks(resourceGroup, out List<ManagedDisk> newDiskList, out string nextLink);
                if (success)
                {
                    managedDisks.AddRange(newDiskList);
                    while (success && !string.IsNullOrEmpty(nextLink))
                    {
                        // nextLink is passed by ref, so each call replaces it with the link to the
                        // following page, or with an empty value on the last page, which ends the
                        // loop.
                        success = ManagedDiskRESTOps.GetNextManagedDisks(resourceGroup, ref nextLink, out newDiskList);

                        if (success)
                            managedDisks.AddRange(newDiskList);
                    }
                }

                // An empty resource group appears in the log as "All Resource Groups"; that text
                // is used only for logging here.
                if (!success) AzureLogger.Error("GetAllManagedDisks", "Error retrieving full managed list in resource group [{0}]", !string.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");
                return success;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetAllManagedDisks", "Exception - [{0}]", e.ToString());
                managedDisks = null;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the listing succeeds even if no disk matches, so callers must check
        /// managedDisk for null. The match is the first disk whose name equals managedDiskName
        /// ignoring case. A listed disk with a null Name makes the comparison throw, which the
        /// catch turns into false.
        /// </summary>
        public bool FindManagedDiskByName(string resourceGroup, string managedDiskName, out ManagedDisk managedDisk)
        {
            managedDisk = null;
            try
            {
                // The whole group is listed page by page for each lookup; there is no direct fetch
                // by name on this path.
                if (!GetAllManagedDisks(resourceGroup, out List<ManagedDisk> managedDisks))
                {
                    AzureLogger.Debug("FindManagedDiskByName", "Error finding managed disks in resource group [{0}]", resourceGroup);
                    return false;
                }

                if ((managedDisks == null) || (managedDisks.Count == 0))
                {
                    AzureLogger.Debug("FindManagedDiskByName", "No managed disks found in resource group [{0}]", resourceGroup);
                }
                else
                {
                    managedDisk = managedDisks.Where(diskItem => diskItem.Name.Equals(managedDiskName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if (string.IsNullOrEmpty(managedDisk?.Name))
                    {
                        AzureLogger.Debug("FindManagedDiskByName", "Managed disk [{0}] not found in resource group [{1}]", managedDiskName, resourceGroup);
                    }
                    else
                    {
                        AzureLogger.Debug("FindManagedDiskByName", "Found managed disk [{0}] in resource group [{1}]", managedDiskName, resourceGroup);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("FindManagedDiskByName", "Exception - [{0}]", e.ToString());
            }
            return false;
        }

        public bool RevokeAndDeleteManagedDisk(ManagedDisk managedDisk)
        {
            try
            {
                // The revoke result is ignored, so the delete is tried even if revocation fails; a
                // null disk passes the revoke check and then throws on the delete, which returns
                // false.
                RevokeSASTokenForManagedDisk(managedDisk);

                return ManagedDiskRESTOps.DeleteManagedDisk(managedDisk.ResourceGroup, managedDisk.Name);
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("RevokeAndDeleteManagedDisk", "Exception - [{0}]", e.ToString());
            }
            return false;
        }

        public bool RevokeAndDeleteManagedDisk(string resourceGroup, string managedDiskName)
        {
            try
            {
                // This overload looks up the disk's current state before revoking, and still falls
                // back to a revoke by name if that lookup fails.
                RevokeSASToken(resourceGroup, managedDiskName);

                return ManagedDiskRESTOps.DeleteManagedDisk(resourceGroup, managedDiskName);
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("RevokeAndDeleteManagedDisk", "Exception - [{0}]", e.ToString());
            }
            return false;
        }

        public bool DeleteManagedDisk(string resourceGroup, string managedDiskName)
        {
            // Calls the delete directly with no SAS revocation, unlike the RevokeAndDelete
            // overloads.
            return ManagedDiskRESTOps.DeleteManagedDisk(resourceGroup, managedDiskName);
        }

        public bool GetReadAccessSASTokenURI(string resourceGroup, string managedDiskName, int accessDuration, out string sasTokenURI)
        {
            sasTokenURI = "";

            // Without a resource group no request is sent, and sasTokenURI stays empty.
            if (string.IsNullOrEmpty(resourceGroup)) return false;
            // The disk name is turned into the "disks/<name>" resource path that the SAS helper
            // expects; accessDuration is passed through unchanged.
            return SASCommon.GetReadAccessSASTokenURIForResource(resourceGroup, GetQualifiedResourceString(managedDiskName), accessDuration, out sasTokenURI);
        }

        public bool GetWriteSASTokenURI(string resourceGroup, string managedDiskName, int accessDuration, out string sasTokenURI)
        {
            sasTokenURI = "";
            if (string.IsNullOrEmpty(resourceGroup)) return false;
            // Uses the general SAS call with the "Write" access level, whereas read access has its
            // own helper method.
            return SASCommon.GetSASTokenURIForResource(resourceGroup, GetQualifiedResourceString(managedDiskName), accessDuration, "Write", out sasTokenURI);
        }

        public bool RevokeSASTokenForManagedDisk(ManagedDisk managedDisk)
        {
            // A null disk, or one with no resource group, returns false without calling the
            // service.
            if (string.IsNullOrEmpty(managedDisk?.ResourceGroup))
            {
                AzureLogger.Debug("RevokeSASTokenForManagedDisk", "No resource group found for managed disk [{0}]", managedDisk?.Name ?? "unknown");
                return false;
            }

            // A disk known to have no active SAS counts as already revoked, so true is returned
            // with no request; a disk whose state is unknown goes on to a revoke call.
            if (!HasActiveSAS(managedDisk))
            {
                AzureLogger.Debug("RevokeSASTokenForManagedDisk", "No active SAS URL found on managed disk [{0}] in resource group [{1}]", managedDisk?.Name, managedDisk?.ResourceGroup);
                return true;
            }

            return SASCommon.RevokeSASTokenForResource(managedDisk?.ResourceGroup, 
                                                       GetQualifiedResourceString(managedDisk?.Name));
        }

        public bool RevokeSASToken(string resourceGroup, string managedDiskName)
        {
            if (string.IsNullOrEmpty(resourceGroup))
            {
                AzureLogger.Debug("RevokeSASToken", "No resource group specifed for managed disk [{0}]", managedDiskName ?? "unknown");
                return false;
            }

            if (!ManagedDiskRESTOps.GetManagedDisk(resourceGroup, managedDiskName, out ManagedDisk managedDisk))
            {
                AzureLogger.Error("RevokeSASToken", "Could not get info on managed disk [{0}] in resource group [{1}]", managedDiskName, resourceGroup);
                // If the disk's state cannot be read, a revoke by name is still attempted, and its
                // result becomes this method's result.
                return SASCommon.RevokeSASTokenForResource(resourceGroup, GetQualifiedResourceString(managedDiskName));
            }

            return RevokeSASTokenForManagedDisk(managedDisk);
        }

        public bool HasActiveSAS(ManagedDisk managedDisk)
        {
            // A missing disk, properties or DiskState counts as active, so callers choose the
            // revoke call over skipping it.
            if (string.IsNullOrEmpty(managedDisk?.Properties?.DiskState))
            {
                AzureLogger.debug("Could not determine SAS Token status on managed disk [{0}]", managedDisk);
                return true;
            }
            // The check of whether a given DiskState means an active SAS is left to the SAS
            // helper.
            return AzureSASCommon.IsActiveSASDiskState(managedDisk.Properties.DiskState);
        }

        internal static string GetQualifiedResourceString(string managedDiskName)
        {
            // An empty or null name gives the bare "disks" path; for example "data1" gives
            // "disks/data1".
            if (string.IsNullOrEmpty(managedDiskName)) return "disks";
            return string.Format("disks/{0}", managedDiskName);
        }

        public void SignalTimeToQuit(bool cancelOperations)
        {
            AzureLogger.debug("ManagedDiskRESTOps SignalTimeToQuit: Received time to quit signal");
            TimeToQuit = true;
            // The getter builds the REST ops object if it does not exist yet, so this always
            // forwards the signal, with cancelOperations passed through unchanged.
            ManagedDiskRESTOps?.SignalTimeToQuit(cancelOperations);
        }
    }
}
