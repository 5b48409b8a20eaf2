/*
 * Implements the cloud wrapper by handing each call to three helpers that Connect builds:
 * AzureManagement for VM sizes, AzureStorage for accounts, containers, blobs and snapshots, and
 * AzureCompute for hosts and machines. Most methods pass their arguments straight through. When a
 * helper returns false or null, the method copies that helper's last error into m_lastErrorString
 * for the caller to read. A backup snapshot is a blob snapshot with a metadata tag whose value is
 * a fresh GUID, and later count, lookup, revert and delete calls find the same set by that key and
 * value. SetWebProxy, if used, must come before Connect, and Connect must succeed before any other
 * call, because the helper fields stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Azure.Management.Storage;
using CVStdStorageAccount = Microsoft.Azure.Management.Storage.Models.StorageAccount;
using Microsoft.Azure;
using Microsoft.Azure.Management.Compute;
using Hyak.Common;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Holds one connection and the three helpers built on it. The instance is stateful, and each
    /// failing call overwrites the shared last-error text, so read it right after the call that
    /// failed.
    /// </summary>
    public class CAzureServiceWrapper : CAzureWrapper
    {
        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, and
        /// registers a resolver context named Azure with no extra data.
        /// </summary>
        static CAzureServiceWrapper()
        {
            AzureAssemblyResolver.AddResolverContext("Azure", null);
        }

        /// <summary>
        /// Builds nothing. The helpers are created later by Connect, so a new instance can't do any
        /// work until Connect has returned true.
        /// </summary>
        public CAzureServiceWrapper()
        {
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread when the object is collected, and only
        /// forwards to Disconnect, whose body is empty in this class.
        /// </summary>
        ~CAzureServiceWrapper()
        {
            Disconnect();
        }

        /// <summary>
        /// Creates the connection if needed and stores the proxy on it; Connect later reuses that
        /// same object, so the proxy takes effect at the next Connect.
        /// </summary>
        public override void SetWebProxy(string proxyServer, string username, string password, List<String> bypassList)
        {
            if (m_connection == null)
            {
                m_connection = new AzureConnection();
            }
            m_connection.SetProxy(proxyServer, username, password);
        }

        // Public interface
        public override bool Connect(string subscriptionId, string strApplicatonId, string password)
        {
            try
            {
                // A connection already created by SetWebProxy is kept here, so its proxy settings
                // apply to the login.
                if (m_connection == null)
                {
                    m_connection = new AzureConnection();
                }

                // Logs in with the application id and password. On failure the connection's own
                // message becomes the last error, and no helpers are built, so the fields keep
                // their earlier values.
                if(!m_connection.Connect(strApplicatonId, password))
                {
                    m_lastErrorString = m_connection.getLastErrorMessage();
                    return false;
                }

                // Order matters: management needs the connection, storage needs both, and compute
                // needs all three. Each helper is therefore built from the ones before it. A
                // second successful Connect replaces all three helpers.
                m_management = new AzureManagement(m_connection);
                m_storage = new AzureStorage<AzureConnection, AzureManagement>(m_connection, m_management, false);
                m_compute = new AzureCompute(m_connection, m_management, m_storage);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception during setup is logged and reported as false, and
                // m_lastErrorString is left as it was.
                AzureLogger.error("exception - {0}", ex.ToString());
                return false;
            }
        }

        public override void Disconnect()
        {

        }

        /// <summary>
        /// Looks a VM up by name within a resource group; note that the compute helper takes the
        /// name first. The result is returned even when nothing is found, so callers must check the
        /// error code or strName as well as null.
        /// </summary>
        public override SVMInfoLib GetVMInfoByName(String resourceGroup,
            String vmName,
            System.UInt64 nBasicPropFlags,
            int nExPropFlags,
            out int outWrapperErrorCode)
        {
            outWrapperErrorCode = 0;
            SVMInfoLib vmInfo = m_compute.GetVMInfoForVMByName(vmName, resourceGroup, nBasicPropFlags, nExPropFlags);
            // A null result, or one with an empty name, counts as not found. The ?. operator keeps
            // a null result from throwing here.
            if (string.IsNullOrEmpty(vmInfo?.strName))
            {
                outWrapperErrorCode = 0x0008; // SnErr_NotFound
            }
            return vmInfo;
        }

        public override SVMInfoLib GetVMInfoByGUID(String vmGUID,
            string vmNameHint,
            System.UInt64 nBasicPropFlags,
            int nExPropFlags,
            out int outWrapperErrorCode)
        {
            outWrapperErrorCode = 0;
            AzureLogger.DebugLow("GetVMInfoByGUID", "Getting info for VM GUID [{0}]", vmGUID);
            // Looks the VM up by id alone after logging the GUID at low debug level. The not-found
            // rule that follows is the same as in GetVMInfoByName.
            SVMInfoLib vmInfo = m_compute.GetVMInfoForVMByID(vmNameHint, vmGUID, nBasicPropFlags, nExPropFlags);
            if (string.IsNullOrEmpty(vmInfo?.strName))
            {
                outWrapperErrorCode = 0x0008; // SnErr_NotFound
            }

            return vmInfo;
        }

        public override bool GetHostInfoList(System.UInt64 nBasicPropFlags,
            int nExPropFlags,
            out List<SHostInfoLib> hostInfoList)
        {
            // Always returns true. Whatever the compute helper yields, including null, is handed
            // back as the list.
            hostInfoList = m_compute.GetHostInfoList(nBasicPropFlags, nExPropFlags);
            return true;
        }

        public override List<SVMInfoLib> GetTemplateInfoList(System.UInt64 nBasicPropFlags,
            int nExPropFlags)
        {
            // Returned as the helper gives it, with no error capture; a failure shows only in the
            // list itself.
            return m_compute.GetTemplateInfoList(nBasicPropFlags, nExPropFlags);
        }

        public override List<SVMInfoLib> GetVMInfoListForRegion(String strRegionName,
            System.UInt64 nBasicPropFlags,
            int nExPropFlags)
        {
            // A plain forward by region name. Like the storage-account listing below it, this does
            // not touch m_lastErrorString.
            return m_compute.GetVMInfoListForRegion(strRegionName, nBasicPropFlags, nExPropFlags);
        }

        public override List<SVMInfoLib> GetVMInfoListForStorageAccount(String strStorageAccountName,
            System.UInt64 nBasicPropFlags,
            int nExPropFlags)
        {
            return m_compute.GetVMInfoListForStorageAccount(strStorageAccountName, nBasicPropFlags, nExPropFlags);
        }

        public override bool DeployVM(ref SVMInfoLib vmInfo,
            string template,
            bool bCreatePublicIP)
        {
            // Deployment may rewrite vmInfo through the ref. On failure, the compute helper's
            // error text becomes the last error.
            if (!m_compute.DeployVM(ref vmInfo, template))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool ReconfigureVM(ref SVMInfoLib vmInfo)
        {
            // Applies the settings held in vmInfo, which the helper may update through the ref. A
            // false result copies the compute error.
            if (!m_compute.ReconfigureVM(ref vmInfo))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool AddDisksToVM(ref SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            // The disks are attached by the compute helper, which may update vmInfo through the
            // ref. Failure follows the same error-copy pattern as the other VM operations.
            if (!m_compute.AddDisksToVM(ref vmInfo, disks))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DeleteDisksFromVM(SVMInfoLib vmInfo,
            List<SDiskInfoLib> disks)
        {
            // vmInfo is passed by value here because removal does not hand back an updated VM.
            if (!m_compute.DeleteDisksFromVM(vmInfo, disks))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool UpdateVM(ref SVMInfoLib vmInfo)
        {
            // Same ref-and-error pattern as ReconfigureVM.
            if (!m_compute.UpdateVM(ref vmInfo))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DeleteVM(string vmName,
            string vmID,
            string resourceGroup,
            bool deleteFromStorage,
            bool bDeleteNetworkResource)
        {
            // Name, id and both delete flags go to the compute helper unchanged. The helper's
            // result decides success, and its error text is kept on failure.
            if (!m_compute.DeleteVM(vmName, vmID,deleteFromStorage,bDeleteNetworkResource))
            {
                this.m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool StartVM(string resourceGroup,
            string vmName,
            string vmID)
        {
            // The compute helper finds the cloud service from the id, so only name and id go on.
            if (!m_compute.StartVM(vmName, vmID))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool ShutdownVM(string vmName,
            String  vmID,
            bool deallocate)
        {
            // deallocate is passed through unchanged. A false result copies the compute helper's
            // error into m_lastErrorString.
            if (!m_compute.ShutdownVM(vmName, vmID, deallocate))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        // Azure snapshot functions
        public override bool CreateVMSnapshot(String vmName,
            String vmID,
            string vmResourceGroup,
            bool isSnapBackup,
            string strSnapshotResourceGroup,
            string strFilteredDisks,
            long nJobId,
            List<STagInfoLib> customTags,
            out String snapshotId,
            out List<SDiskInfoLib> snapshotDiskList,
            out string strSnapshotMetadata)
        {
            // The outputs are set first so they hold defined values on every return path.
            // snapshotId keeps the new GUID even when a later disk fails.
            snapshotDiskList = new List<SDiskInfoLib>();
            snapshotId = "";
            strSnapshotMetadata = "";

            try
            {
                SVMInfoLib vmInfo = null;
                // The name lookup is used only when both the name and the resource group are
                // given; otherwise the GUID lookup runs, with the name as a hint. Either way the
                // error code is discarded, and the not-found check below decides.
                if (!string.IsNullOrEmpty(vmName) && !string.IsNullOrEmpty(vmResourceGroup))
                {
                    vmInfo = this.GetVMInfoByName(vmResourceGroup, vmName, (ulong)SVMInfoFlag.PROP_DISK_LIST, // nBasicPropFlags
                        0, // nExPropFlags
                        out int outErrorCode);
                }
                else
                {
                    vmInfo = this.GetVMInfoByGUID(vmID, vmName, (ulong)SVMInfoFlag.PROP_DISK_LIST, // nBasicPropFlags
                        0, // nExPropFlags
                        out int outErrorCode);
                }

                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("CreateVMSnapshot Could not find VM [{0}][{1}]",
                        vmName, vmID);
                    return false;
                }
                // One GUID names the whole set. Every disk's snapshot gets the same tag value,
                // which is how DeleteVMSnapshot, GetSnapshotURI and the count methods find the set
                // later.
                var snapGUID = Guid.NewGuid();
                snapshotId = snapGUID.ToString();
                // Prepare blob metadata to include the snapshotId and use it for creating a snapshot
                var metadata = new Dictionary<string, string>();
                // The tag key separates the two kinds: isSnapBackup true writes
                // __GX_BACKUP__SNAP__, and false writes __GX_BACKUP__. GetSnapshotURI,
                // GetBlobSnapshotCount and CreateDiskFromSnapshot choose the key by the same rule.
                if (isSnapBackup)
                {
                    metadata["__GX_BACKUP__SNAP__"] = snapshotId;
                }
                else
                {
                    metadata["__GX_BACKUP__"] = snapshotId;
                }
                // Disks are snapshotted one at a time in list order. If the third of four fails,
                // the first two snapshots stay in storage, snapshotDiskList keeps their two
                // entries, and the method returns false.
                foreach(SDiskInfoLib disk in vmInfo.diskList)
                {
                    SBlobInfoLib snapshotBlobInfo;
                    if (m_storage.CreateBlobSnapshot(disk.strMediaLink, metadata, out snapshotBlobInfo))
                    {
                        AzureLogger.debug("Created snapshot [{0}] on blob [{1}]", snapshotBlobInfo.snapshot, disk.strMediaLink);
                        // Store the uri and the snapshotId of the snapshot
                        var diskInfo = disk;
                        // The output entry points at the snapshot rather than the live disk. Its
                        // media link becomes the snapshot URI, and snapshotId becomes the snapshot
                        // value returned by the storage helper.
                        diskInfo.strMediaLink = snapshotBlobInfo.uri;
                        diskInfo.snapshotId = snapshotBlobInfo.snapshot;
                        snapshotDiskList.Add(diskInfo);
                    }
                    else
                    {
                        this.m_lastErrorString = m_storage.GetLastErrorString();
                        AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]",
                            disk.strMediaLink,
                            this.m_lastErrorString);
                        return false;
                    }
                }
            }
            catch(Exception ex)
            {
                // Any exception, including one thrown during the VM lookup, is reported as false,
                // with its message as the last error.
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("CreateVMSnapshot Exception VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
            return true;
        }

        public override bool DeleteVMSnapshot(String vmName,
            String vmID,
            String snapshotId,
            String strSnapshotMetadata,
            bool isSnapBackup)
        {
            try
            {
                // Finds the VM by GUID only, with zero property flags, to get the disk list whose
                // snapshots are searched.
                var vmInfo = GetVMInfoByGUID(vmID, vmName, 0, 0, out int outErorCode);

                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("DeleteVMSnapshot Could not find VM [{0}][{1}]",
                        vmName, vmID);
                    return false;
                }

                // On each disk, snapshots are matched where the backup key (__GX_BACKUP__SNAP__
                // for a snap backup, else __GX_BACKUP__) equals snapshotId, and every match found
                // is deleted.
                var metadata = new Tuple<string, string>(isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__", snapshotId);
                foreach (SDiskInfoLib disk in vmInfo.diskList)
                {
                    var blobSnapshots = m_storage.GetBlobSnapshots(disk.strMediaLink, metadata);

                    foreach (SBlobInfoLib snapshot in blobSnapshots)
                    {
                        // The first failed delete stops the loops and makes the result false.
                        if (!m_storage.DeleteBlobSnapshot(snapshot.uri))
                        {
                            this.m_lastErrorString = m_storage.GetLastErrorString();
                            AzureLogger.error("Failed to delete blob snapshot [{0}], Error [{1}]", snapshot.uri, this.m_lastErrorString);
                            return false;
                        }
                        AzureLogger.debug("Deleted blob snapshot [{0}]", snapshot.uri);
                    }
                }
            }
            catch(Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("DeleteVMSnapshot Exception VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
            return true;
        }

        public override bool CreateDiskSnapshots(List<SDiskInfoLib> inputDiskList,
            string strVmResourceGroup,
            string strSnapshotRG,
            string strLocation,
            string vmName,
            uint nSubclientId,
            long nJobId,
            string snapshotNameTag,
            string snapshotDescr,
            List<STagInfoLib> customTags,
            out string snapshotSetGUID,
            out string snapshotSetId,
            out List<SDiskInfoLib> snapshotDiskList)
        {
            snapshotDiskList = new List<SDiskInfoLib>();
            snapshotSetGUID = "";
            snapshotSetId = "";

            try
            {
                // One new GUID serves as both the set GUID and the set id, and it is also the tag
                // value written to every snapshot in this call.
                var snapGUID = Guid.NewGuid();
                snapshotSetGUID = snapGUID.ToString();
                snapshotSetId = snapshotSetGUID;
                // Prepare blob metadata to include the snapshotId and use it for creating a snapshot
                var metadata = new Dictionary<string, string>();
                metadata["__GX_BACKUP__"] = snapshotSetGUID;

                // The disks come from the caller rather than a VM lookup, so every listed disk is
                // snapshotted in list order.
                foreach (SDiskInfoLib disk in inputDiskList)
                {
                    SBlobInfoLib snapshotBlobInfo;

                    // Without a media link, build it from the storage account's blob URL,
                    // the container parsed from the storage account and the disk name
                    string diskMediaLink = disk.strMediaLink;
                    // The format puts no slash between the blob URL and the container, so it
                    // relies on strBlobUrl ending in one. Example: a blob URL ending in a slash, a
                    // second parsed value of vhds and a disk name of d1.vhd give that URL followed
                    // by vhds/d1.vhd. The first parsed value selects the account that is looked
                    // up.
                    if (string.IsNullOrEmpty(diskMediaLink))
                    {
                        ParseStorageAccountToContainer(disk.strStorageAccount, out string diskContainer, out string blobName);
                        var storageAccountInfo = m_storage.GetStorageAccountInfo(diskContainer, 0, 0);
                        diskMediaLink = string.Format("{0}{1}/{2}", storageAccountInfo.strBlobUrl, blobName, disk.strName);
                    }

                    // The snapshot is taken on the built link when one was needed, so disks listed
                    // only by account and name are covered too.
                    if (m_storage.CreateBlobSnapshot(diskMediaLink, metadata, out snapshotBlobInfo))
                    {
                        AzureLogger.debug("Created snapshot [{0}] on blob [{1}]", snapshotBlobInfo.snapshot, disk.strName);
                        // Store the uri and the snapshotId of the snapshot
                        var diskInfo = disk;
                        // As in CreateVMSnapshot, the returned entry carries the snapshot URI and
                        // the snapshot value instead of the disk's own link.
                        diskInfo.strMediaLink = snapshotBlobInfo.uri;
                        diskInfo.snapshotId = snapshotBlobInfo.snapshot;
                        snapshotDiskList.Add(diskInfo);
                    }
                    else
                    {
                        // The first failure stops the loop. Snapshots made for earlier disks stay,
                        // and so do their entries in snapshotDiskList.
                        this.m_lastErrorString = m_storage.GetLastErrorString();
                        AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]",
                            disk.strMediaLink,
                            this.m_lastErrorString);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("CreateDiskSnapshots Exception {0}", ex.ToString());
                return false;
            }
            return true;
        }

        public override bool DeleteDiskSnapshots(string snapshotId,
            List<SDiskInfoLib> snapshotDiskList,
            string strResourceGroup,
            bool isSnapBackup)
        {
            try
            {
                // Snapshots are matched on the __GX_BACKUP__ key with snapshotId as its value; the
                // same pair is used for every disk.
                var metadata = new Tuple<string, string>("__GX_BACKUP__", snapshotId);
                foreach (SDiskInfoLib disk in snapshotDiskList)
                {
                    List<SBlobInfoLib> blobSnapshots;
                    // Check if media link is available, if not construct from account 
                    if (!string.IsNullOrEmpty(disk.strMediaLink))
                    {
                        blobSnapshots = m_storage.GetBlobSnapshots(disk.strMediaLink, metadata);
                    }
                    else
                    {
                        ParseStorageAccountToContainer(disk.strStorageAccount, out string diskContainer, out string blobName);
                        blobSnapshots = m_storage.GetBlobSnapshots(diskContainer, blobName, disk.strName, metadata);
                    }

                    foreach (SBlobInfoLib snapshot in blobSnapshots)
                    {
                        // The first failed delete stops the loops and makes the result false.
                        if (!m_storage.DeleteBlobSnapshot(snapshot.uri))
                        {
                            this.m_lastErrorString = m_storage.GetLastErrorString();
                            AzureLogger.error("Failed to delete blob snapshot [{0}], Error [{1}]", snapshot.uri, this.m_lastErrorString);
                            return false;
                        }
                        AzureLogger.debug("Deleted blob snapshot [{0}]", snapshot.uri);
                    }
                }
            }
            catch (Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("DeleteDiskSnapshots Exception {0}", ex.ToString());
                return false;
            }
            return true;
        }

        public override bool GetSnapshotURI(string strDiskURI, string snapshotId,
            bool isSnapBackup,
            out string strSnapshotURI)
        {
            strSnapshotURI = "";

            try
            {
                // The key follows isSnapBackup by the same rule CreateVMSnapshot used when it
                // wrote the tag.
                var metadata = new Tuple<string, string>(isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__", snapshotId);

                var blobSnapshots = m_storage.GetBlobSnapshots(strDiskURI, metadata);
                // No match is an error: the message names both the snapshot id and the blob, and
                // it is stored and logged.
                if (blobSnapshots == null || blobSnapshots.Count < 1)
                {
                    this.m_lastErrorString = string.Format("There are no snapshots with SnapshotID {0} for Blob {1}",
                        snapshotId, strDiskURI);
                    AzureLogger.error("GetSnapshotURI Error {0}",
                        this.m_lastErrorString);
                    return false;
                }

                // When several snapshots match, only the first in the helper's order is returned.
                strSnapshotURI = blobSnapshots[0].uri;
            }
            catch (Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("GetSnapshotURI Exception {0}", ex.ToString());
                return false;
            }
            return true;
        }

        // Functions dealing with "Storage Accounts"
        public override List<SStorageAccountInfoLib> GetStorageAccountInfoList(string resourceGroup,
            System.UInt64 nBasicPropFlags,
            int nExPropFlags,
            bool bIncludeManagedStorageAccounts)
        {
            // The resource group is used only to find a location: its host info supplies
            // strLocation, which is passed to the storage listing. Without a group, or when no
            // host info comes back, the location stays an empty string.
            string strLocation = "";
            if (!string.IsNullOrEmpty(resourceGroup))
            {
                SHostInfoLib hostInfo = m_compute.GetHostInfoForHost(resourceGroup, 0, 0);
                if (hostInfo != null)
                {
                    strLocation = hostInfo.strLocation;
                }
            }
            List<SStorageAccountInfoLib> storageAccountInfoList = m_storage.GetStorageAccountInfoList(strLocation, nBasicPropFlags, nExPropFlags);
            // A null list means the storage helper failed. Its message is kept, and the null is
            // still returned to the caller.
            if (storageAccountInfoList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return storageAccountInfoList;
        }

        public override SStorageAccountInfoLib GetStorageAccountInfo(string storageAccount,
            System.UInt64 nBasicPropFlags,
            int nExPropFlags)
        {
            return m_storage.GetStorageAccountInfo(storageAccount, nBasicPropFlags, nExPropFlags);
        }

        public override List<SBlobInfoLib> GetStorageAccountContainers(string resourceGroup,
            string storageAccount)
        {
            // The listing works from the storage account alone, and a null result copies the
            // storage error.
            List<SBlobInfoLib> containers = m_storage.GetStorageAccountContainers(storageAccount);
            if(containers == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return containers;
        }

        public override List<SBlobInfoLib> GetBlobsOnStorageAccount(string resourceGroup,
            string storageAccount,
            string container,
            string path)
        {
            // Lists blobs under the given container and path. A null result marks failure and
            // copies the storage error.
            List <SBlobInfoLib> blobs = m_storage.GetBlobsOnStorageAccount(storageAccount, container, path);
            if (blobs == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return blobs;
        }

        public override List<SBlobInfoLib> GetBlobSnapshots(string storageAccount,
            string container,
            string path)
        {
            // Lists the snapshots of the blob at this account, container and path, with the same
            // null-means-failure rule.
            List<SBlobInfoLib> snapshots = m_storage.GetBlobSnapshots(storageAccount, container, path);
            if (snapshots == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return snapshots;
        }

        public override List<SBlobInfoLib> GetBlobSnapshots(SBlobInfoLib blobInfo)
        {
            // The same lookup, driven by a blob description instead of separate names.
            List<SBlobInfoLib> snapshots = m_storage.GetBlobSnapshots(blobInfo);
            if (snapshots == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return snapshots;
        }

        public override bool GetBlobPageRanges(string storageAccountName,
            string containerName,
            string blobName,
            string snapshot,
            long startOffset,
            out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Lists the page ranges of the named blob and snapshot from startOffset on. The out
            // list comes straight from the storage helper.
            if (!m_storage.GetBlobPageRanges(storageAccountName,
                containerName,
                blobName,
                snapshot,
                startOffset,
                out blobPageRanges))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

		public override bool GetBlobPageRangesForBlobURI(string url,
            long startOffset,
            out List<SBlobPageRangeLib> blobPageRanges,
            bool SASTokenURI = false)
        {
            // Reads the ranges for a full blob URI instead of separate account, container and
            // name. The storage overload is called with false and 0 as its last two arguments.
            if(!m_storage.GetBlobPageRanges(url, startOffset, out blobPageRanges, false, 0))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool GetBlobPageRangesDiff(string strCurrentSnapshotURL,
            string strPrevSnapshotURL,
            long startOffset,
            out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Set up front so the caller's list has a value even when the helper throws before
            // assigning it.
            blobPageRanges = new List<SBlobPageRangeLib>();
            try
            {
                // Asks storage for the ranges that differ between the current and the previous
                // snapshot URLs, from startOffset on.
                if (!m_storage.GetBlobPageRangesDiff(strCurrentSnapshotURL,
                    strPrevSnapshotURL,
                    startOffset,
                    out blobPageRanges))
                {
                    this.m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }
            return true;
        }

        public override bool DownloadBlobPageToFile(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            int page,
            string localFileName)
        {
            // Writes one page, chosen by its index, to a local file; the storage helper decides
            // the page size and the file handling.
            if(!m_storage.DownloadBlobPageToFile(storageAccountName,
                containerName,
                blobName,
                page,
                localFileName))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DownloadBlobPageToBuffer(string storageAccountName,
            string containerName,
            string blobName,
            long page,
            long bufferSize,
            ref byte[] buffer)
        {
            // The buffer is passed by ref, so the storage helper may fill or replace the caller's
            // array. bufferSize is handed along unchanged.
            if (!m_storage.DownloadBlobPageToBuffer(storageAccountName,
                containerName,
                blobName,
                page,
                bufferSize,
                ref buffer))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool DownloadBlobPageToBuffer(string storageAccountName,
            string containerName,
            string blobName,
            string snapshot,
            long page,
            long bufferSize,
            ref byte[] buffer)
        {
            // The same read as the overload above, taken from the given snapshot of the blob.
            if (!m_storage.DownloadBlobPageToBuffer(storageAccountName,
                containerName,
                blobName,
                snapshot,
                page,
                bufferSize,
                ref buffer))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool UploadBlobPageFromBuffer(string storageAccountName,
            string containerName,
            string blobName,
            long page,
            byte[] buffer,
            bool bDirectUploadEnabled)
        {
            // Writes the buffer as one page of the blob. bDirectUploadEnabled reaches the storage
            // helper unchanged.
            if (!m_storage.UploadBlobPageFromBuffer(storageAccountName,
                containerName,
                blobName,
                page,
                buffer,
                bDirectUploadEnabled))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DownloadPageBlobFromStorageAccount(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            string localFileName)
        {
            // A direct forward. Unlike the page methods above, a failure here leaves
            // m_lastErrorString as it was.
            return m_storage.DownloadPageBlobFromStorageAccount(storageAccountName,
                containerName,
                blobName,
                localFileName);
        }

        public override bool UploadPageBlobToStorageAccount(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            string localFileName)
        {
            // The target container is created before the upload. If that fails, the upload is
            // skipped and false is returned without touching m_lastErrorString.
            if (!m_storage.CreateStorageAccountContainer(storageAccountName, containerName))
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]", containerName, storageAccountName);
                return false;
            }
            return m_storage.UploadPageBlobToStorageAccount(storageAccountName,
                containerName,
                blobName,
                localFileName);
        }

        public override bool DownloadBlockBlobFromStorageAccount(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            string localFileName)
        {
            // A direct forward, like the page blob download above.
            return m_storage.DownloadBlockBlobFromStorageAccount(storageAccountName,
                containerName,
                blobName,
                localFileName);
        }

        public override bool UploadBlockBlobToStorageAccount(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            string localFileName)
        {
            // Same container-first order as the page blob upload.
            if (!m_storage.CreateStorageAccountContainer(storageAccountName, containerName))
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]", containerName, storageAccountName);
                return false;
            }

            return m_storage.UploadBlockBlobToStorageAccount(storageAccountName,
                containerName,
                blobName,
                localFileName);
        }

        public override bool DeployVMFromOSDisk(
            ref SVMInfoLib vm,
            string osDisk,
            bool bCreatePublicIP,
            bool bDeployAsManagedVM)
        {
            // Only the VM info and the OS disk reach the compute helper, which may update vm
            // through the ref.
            return m_compute.DeployVMFromOSDisk(ref vm, osDisk);
        }

        public override bool DeletePageBlob(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName)
        {
            // Get the BlobMediaLink, to use for virtual machine disk removal
            var blobMediaLink = m_storage.GetBlobMediaLinkUri(storageAccountName, containerName, blobName);

            // Remove the VHD from the virtual machine
            if (!m_compute.DeleteVirtualMachineDisks(blobMediaLink, blobName, false, 0))
            {
                // The blob is deleted only after its disk registration has been removed, and
                // either failure stops the method with false.
                this.m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            // Runs only when the compute helper reported success, so the blob is never deleted
            // while the registration step has failed.
            if (!m_storage.DeleteBlob(storageAccountName,
                containerName,
                blobName))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DeleteBlobSnapshot(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            string snapshot)
        {
            // Deletes one snapshot named by account, container, blob and snapshot value, and
            // returns the storage result.
            return m_storage.DeleteBlobSnapshot(storageAccountName,
                containerName,
                blobName,
                snapshot);
        }

        public override bool DeleteBlobSnapshot(string resourceGroup,
            string blobUri)
        {
            // The same delete, addressed by a full snapshot URI.
            return m_storage.DeleteBlobSnapshot(blobUri);
        }

        public override bool RegisterBlobAsOSDisk(string storageAccountName,
            string containerName,
            string blobName,
            bool isWindows)
        {
            // Registers the named blob as an OS disk, with isWindows passed along. The compute
            // helper's result is returned as is.
            return m_compute.RegisterBlobAsOSDisk(storageAccountName,
                containerName,
                blobName,
                isWindows);
        }

        public override bool ResizePageBlob(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            Int64 pageBlobSize)
        {
            // Resizing and creation below go straight to storage with the size in bytes, and
            // return its result without error capture.
            return m_storage.ResizePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }

        public override bool CreatePageBlob(string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            Int64 pageBlobSize)
        {
            return m_storage.CreatePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }

        public override SHostInfoLib GetHostInfoForHost(
           string cloudService,
           System.UInt64 nBasicPropFlags,
           int nExPropFlags)
        {
            // The value named cloudService is used as the host key, and GetStorageAccountInfoList
            // passes a resource group in the same place.
            return m_compute.GetHostInfoForHost(cloudService, nBasicPropFlags, nExPropFlags);
        }

        public override bool GetVMConfigurationForVM(string resourceGroup,
            String vmName,
            out string vmConfigurationJson)
        {
            // Fills the configuration JSON from the compute helper, and copies its error on
            // failure.
            if (!m_compute.GetVMConfigurationForVM(resourceGroup, vmName, out vmConfigurationJson))
            {
                this.m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool GetVMConfigAndKeyBackups(string resGrp,
            string vmName,
            ref string vmConfigJson,
            ref string diskEncrKeyBkp,
            ref string keyEncrKeyBkp)
        {
            // Both key backups are returned empty. Only the configuration JSON is fetched, by the
            // same call GetVMConfigurationForVM makes.
            diskEncrKeyBkp = "";
            keyEncrKeyBkp= "";

            return m_compute.GetVMConfigurationForVM(resGrp, vmName, out vmConfigJson);
        }

        public override bool RestoreVM(ref SVMInfoLib vm,
            string osDisk,
            string vmConfiguration,
            bool bCreatePublicIP,
            bool bIsInPlaceRestore,
            bool bRestoreAsManagedVM,
            bool bCleanupOnFailure,
            string dekBkp,
            string kekBkp,
            bool bCleanupStagingBlobs,
            bool bConvertFullVM,
            bool bRestoreConfigVMTags)
        {
            // vm, osDisk, the configuration and bIsInPlaceRestore are passed to the compute
            // helper, with false in the fourth position. On failure, the compute error becomes the
            // last error.
            if (!m_compute.RestoreVM(ref vm, osDisk, vmConfiguration, false, bIsInPlaceRestore))
            {
                this.m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override List<SVMSizeInfoLib> GetAvailableVMSizesInHost(string cloudService)
        {
            // Both size lists come from the same parameterless management call, so the host or
            // group argument does not change the result.
            return m_management.GetAvailableVMSizesInLocation();
        }

        public override List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(string resourceGroup)
        {
            return m_management.GetAvailableVMSizesInLocation();
        }

        public override SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName,
            string location)
        {
            // The size is looked up by its name alone.
            return m_management.GetVMSizeInfoForSize(sizeName);
        }

        public override bool DoesBlobExist(string resourceGroup,
            string storageAccount,
            string container,
            string blobName)
        {
            // Existence checks go straight to storage, and their answers are returned unchanged.
            return m_storage.CheckIfBlobExists(storageAccount, container, blobName);
        }

        public override bool DoesContainerExist(string resourceGroup,
            string storageAccount,
            string container)
        {
            return m_storage.DoesContainerExists(storageAccount, container);
        }

        public override bool CreateStorageContainer(string resourceGroup,
            string storageAccount,
            string container)
        {
            // A false result copies the storage error so the caller can report why the container
            // was not made.
            if (!m_storage.CreateStorageAccountContainer(storageAccount, container))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool DeleteExpiredSnapshots(string cloudService,
            string vmName,
            int nSnapshotExpiryInHours,
            List<string> snapshotGUIDsToSkip)
        {
            try
            {
                // Both names are required. An empty one returns false without setting an error.
                if (string.IsNullOrEmpty(vmName) ||
                string.IsNullOrEmpty(cloudService))
                {
                    return false;
                }

                // cloudService serves as the resource group in the name lookup, and the error code
                // is discarded in favour of the check below.
                var vmInfo = GetVMInfoByName(cloudService,
                    vmName,
                    0x0010,
                    0,
                    out int outErorCode);

                if(vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Failed to find VM [{0}] in cloud service [{1}]", vmName, cloudService);
                    return false;
                }

                // A VM whose disk list is null has nothing to clean up, and counts as success.
                if(vmInfo.diskList != null)
                {
                    foreach (SDiskInfoLib disk in vmInfo.diskList)
                    {
                        // For each disk, the storage helper receives the disk link, the expiry in
                        // hours, the __GX_BACKUP__ key and the GUIDs to keep. The first disk that
                        // fails stops the loop, and later disks are left untouched.
                        if (!m_storage.DeleteExpiredSnapshots(disk.strMediaLink, nSnapshotExpiryInHours, "__GX_BACKUP__", snapshotGUIDsToSkip))
                        {
                            this.m_lastErrorString = m_storage.GetLastErrorString();
                            return false;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        public override string GetSize(string vmSize)
        {
            // The management helper resolves the size string, and its answer is returned
            // unchanged.
            return m_management.GetSize(vmSize);
        }

        public override List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            // Always returns a new empty list.
            List<SInventoryInfoLib> vmInfos = new List<SInventoryInfoLib>();
            return vmInfos;
        }

        public override List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            // Region and storage-account browsing are both done by the compute helper from the
            // given parent node.
            return m_compute.BrowseRegions(parent);
        }

        public override List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            return m_compute.BrowseStorageAccounts(parent);
        }

        public override bool RevertBlobSnapshots(List<SDiskInfoLib> inputDiskList, string snapshotId)
        {
            try
            {
                // Each disk is handled fully before the next: its registration is removed from the
                // VM disks, then its blob is reverted to the snapshot whose __GX_BACKUP__ tag
                // equals snapshotId. A failure stops the loop, so earlier disks stay reverted and
                // later ones are untouched.
                foreach (SDiskInfoLib disk in inputDiskList)
                {
                    // The link is rebuilt from the entry's account, container and name, not read
                    // from strMediaLink.
                    string blobMediaLink = m_storage.GetBlobMediaLinkUri(disk.strStorageAccount,
                        disk.strContainer,
                        disk.strName);

                    // Detaching comes first, and the revert is tried only after the compute helper
                    // reports success.
                    if (!m_compute.DeleteVirtualMachineDisks(blobMediaLink, "", false, 0))
                    {
                        m_lastErrorString = m_compute.GetLastErrorString();
                        AzureLogger.error("Failed to remove disk from virtual machine disks list. Error - [{0}]", this.m_lastErrorString);
                        return false;
                    }

                    if (!m_storage.RevertSnapshot(disk.strStorageAccount,
                    disk.strContainer, disk.strName, "__GX_BACKUP__", snapshotId))
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                        AzureLogger.error("Failed to revert snapshot on blob. Error - [{0}]", this.m_lastErrorString);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        public override bool GetVMSnapshotCount(string vmGUID,
            string vmNameHint,
            out int snapshotCount)
        {
            snapshotCount = 0;

            try
            {
                // The VM is found by GUID, and its disks are what get counted.
                var vmInfo = GetVMInfoByGUID(vmGUID, vmNameHint, (ulong)SVMInfoFlag.PROP_DISK_LIST, 0, out int outErrorCode);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("GetVMSnapshotCount Could not find VM [{0}][{1}]",
                        vmGUID, vmNameHint);
                    return false;
                }

                var metadata = new Tuple<string, string>("__GX_BACKUP__", "");
                foreach (SDiskInfoLib disk in vmInfo.diskList)
                {
                    var blobSnapshots = m_storage.GetBlobSnapshots(disk.strMediaLink, metadata);

                    // A disk with no tagged snapshots ends the scan at once with true and the
                    // count reached so far. If that disk is the first one, the count is 0.
                    if (blobSnapshots == null || blobSnapshots.Count == 0)
                    {
                        AzureLogger.DebugLow("GetVMSnapshotCount", "Blob [{0}] doesn't have any snapshot", disk.strName);
                        return true;
                    }

                    // The result is the smallest per-disk count. For disks with 4, 2 and 3
                    // snapshots, the running value goes 4, then 2, then stays 2.
                    if(snapshotCount == 0)
                    {
                        snapshotCount = blobSnapshots.Count;
                    }
                    else
                    {
                        snapshotCount = Math.Min(blobSnapshots.Count, snapshotCount);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike most methods here, an exception leaves m_lastErrorString unchanged.
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        public override int GetBlobSnapshotCount(string storageAccount,
            string container,
            string blobName,
            bool isSnapBackup)
        {
            // Returns a count rather than a success flag, so 0 stands alike for no snapshots, a
            // null list and an exception.
            int snapshotCount = 0;

            try
            {
                string metaTag = "";
                // The key follows isSnapBackup by the same rule CreateVMSnapshot used when it
                // wrote the tag.
                if (isSnapBackup)
                {
                    metaTag = "__GX_BACKUP__SNAP__";
                }
                else
                {
                    metaTag = "__GX_BACKUP__";
                }
                var metadata = new Tuple<string, string>(metaTag, "");

                var blobSnapshots = m_storage.GetBlobSnapshots(storageAccount, container, blobName, metadata);

                if (blobSnapshots == null || blobSnapshots.Count == 0)
                {
                    // The storage helper's last error is kept even for an empty list, so it can be
                    // read after a 0 result.
                    this.m_lastErrorString = m_storage.GetLastErrorString();
                    AzureLogger.error("Blob [{0} doesn't have any snapshot", blobName);
                    return 0;
                }
                else
                {
                    snapshotCount = blobSnapshots.Count;
                }
            }
            catch (Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return snapshotCount;
            }

            return snapshotCount;
        }

        public override bool CreateDiskFromSnapshot(string sourceDiskUri,
            string destStorageAccount,
            string container,
            string blobName,
            string snapshotId,
            out string destinationUri,
            bool isSnapBackup,
            bool isSASTokenURI)
        {
            // The key is chosen by the same isSnapBackup rule as the other snapshot lookups.
            string metadataTag = "";
            if(isSnapBackup)
            {
                metadataTag = "__GX_BACKUP__SNAP__";
            }
            else
            {
                metadataTag = "__GX_BACKUP__";
            }
            destinationUri = "";
            try
            {

                // Passes the source, the destination account, container and blob name, the key,
                // snapshotId and isSASTokenURI. The storage helper's result is returned as is.
                return m_storage.CreateDiskFromSnapshot(sourceDiskUri,
                        destStorageAccount,
                        container,
                        blobName,
                        metadataTag,
                        snapshotId,
                        out destinationUri,
                        isSASTokenURI);
            }
            catch (Exception ex)
            {
                // An exception is logged and its message becomes the last error; the method then
                // returns false.
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
            }

            return false;
        }

        public override bool DownloadBlobPageToBufferForURI(string strURI,
            long page,
            long bufferSize,
            ref byte[] buffer)
        {
            // Reads one page addressed by a full URI. A failure is logged at debug level with the
            // page number, and the storage error is kept.
            if (!m_storage.DownloadBlobPageToBuffer(strURI, page, bufferSize, ref buffer))
            {
                this.m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to download page [{0}], Error Message [{1}]",
                    page,
                    m_lastErrorString);
                return false;
            }
            return true;
        }

        public override bool GetBlobSizeInBytes(string strURI,
            ref Int64 blobSizeInBytes)
        {
            // Always returns true; the size is whatever value the storage helper yields.
            blobSizeInBytes = m_storage.GetBlobSizeInBytes(strURI);
            return true;
        }

        public override bool CreateBackupBlobFromSnapshot(string sourceDiskUri,
            string storageAccount,
            string container,
            string blobName,
            out string destinationUri)
        {
            destinationUri = "";

            try
            {
                // Copies the snapshot at sourceDiskUri into the named blob. destinationUri is set
                // by the storage helper, and it stays empty if an exception comes first.
                if(!m_storage.CreateBackupBlobFromSnapshot(sourceDiskUri,
                    storageAccount,
                    container,
                    blobName,
                    out destinationUri))
                {
                    this.m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        public override void CleanupStagingBlobs(string uri)
        {
            // No result is reported: any failure stays inside the storage helper or surfaces as an
            // exception.
            m_storage.CleanupStagingBlobs(uri);
        }

        // Private objects
        private AzureConnection m_connection;
        /// <summary>
        /// Set by Connect and replaced on every successful Connect. Every method except SetWebProxy
        /// and Connect dereferences these fields, so calling them before Connect throws
        /// NullReferenceException.
        /// </summary>
        private AzureManagement m_management;
        private AzureCompute m_compute;
        /// <summary>
        /// Typed by the connection and management classes it works with; the same storage object is
        /// also passed to the compute helper's constructor.
        /// </summary>
        private AzureStorage<AzureConnection, AzureManagement> m_storage;
    }
}
