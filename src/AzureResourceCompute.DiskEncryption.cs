/*
 * Decides, per disk, whether a virtual machine's disk-encryption extension applies to it, and if
 * so copies the matching encryption settings onto the managed disk. CheckForADEVMExtensionSettings
 * reads the volume type from the first extension whose type starts with AzureDiskEncryption and
 * selects the disk by its OS-or-data role. It then calls UpdateManagedDiskADEEncryption, which
 * finds the disk's entry in the VM's encryption list and applies it through ManagedDiskOps.
 * Failures are reported as false plus a warning, never as thrown exceptions.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.ResourceSkus;
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using System.Collections.Concurrent;
using AzureSDKWrapper.AzureCommon.Compute.Models;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, AzureSDKWrapper.AzureCommon.IAzureCompute, AzureSDKWrapper.AzureCommon.ILastErrorInfoCallback
    {
        // ResourceGroupToSnapshotMap cache variables
        static Dictionary<string, ResourceGroupSnapshotObj> c_ResGroupSnapCache = new Dictionary<string, ResourceGroupSnapshotObj>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both fields are static, so the cache and this lock are shared by every instance. The
        /// dictionary ignores case in resource-group keys, so "RG1" and "rg1" reach the same entry.
        /// Dictionary is not safe for concurrent writes by itself, and this lock object is the one
        /// paired with it.
        /// </summary>
        static object c_ResGroupSnapCacheLock = new object();

        /// <summary>
        /// Check and update managed disks if ADE VM extension contains the encryption settings/infromation.
        /// </summary>
        /// <param name="vmInfo">SVMInfoLib</param>
        /// <param name="diskInfoLib">SDiskInfoLib</param>
        /// <returns>True if ADE VM extension is exists and managed disks are updated successfully.</returns>
        private bool UpdateManagedDiskADEEncryption(SVMInfoLib vmInfo, SDiskInfoLib diskInfoLib)
        {
            string functionName = "UpdateManagedDiskADEEncryption";
            try
            {
                // With a null list, this test and the next are both false because comparing a
                // lifted null with a number gives false. A null list therefore falls through to
                // the final return false without logging.
                if (vmInfo.diskEncryptions?.Count == 0)
                {
                    AzureLogger.Debug(functionName, "Could not find ADE Encryption settings");
                    return false;
                }

                if (vmInfo.diskEncryptions?.Count > 0)
                {
                    AzureLogger.Debug(functionName, "Updating managed disk [{0}] with ADE Encryption settings.", diskInfoLib.strManagedDiskID);
                    bool ret = false;
                    // Matches the encryption entry by source disk name, ignoring case. List.Find
                    // returns the first match, so if names repeat the first entry wins. A null
                    // DiskName throws here and ends in the catch block.
                    AzureDiskDetail diskDetail = vmInfo.diskEncryptions.Find(delegate (AzureDiskDetail s) { return s.DiskName.Equals(diskInfoLib.strSourceDiskName, StringComparison.OrdinalIgnoreCase); });
                    if (diskDetail != null)
                    {
                        AzureSDKWrapper.AzureCommon.Compute.ManagedDisks.ManagedDisk outDisk;
                        // The disk is addressed by resource group and strName, not by
                        // strManagedDiskID. A true return with a null outDisk still counts as a
                        // failure.
                        if (!ManagedDiskOps.UpdateDiskEncryptionSettingsCollection(diskInfoLib.strResourceGroup, diskInfoLib.strName, diskDetail.EncryptionSettingsCollection, out outDisk) || (outDisk == null))
                        {
                            AzureLogger.Debug(functionName, "Failed to update managed disk[{0}] encryption settings ", diskInfoLib.strName);
                            ret = false;
                        }
                        else
                        {
                            AzureLogger.Debug(functionName, "Successfully updated managed disk [{0}] encryption settings ", diskInfoLib.strName);
                            ret = true;
                        }
                    }
                    else
                    {
                        AzureLogger.Debug(functionName, "Could not find ADE encryption settings to update disk [{0}] ", diskInfoLib.strName);
                    }

                    return ret;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Every exception is logged and turned into false, so the caller sees the same
                // result as a failed update.
                AzureLogger.Error(functionName, "Exception - [{0}]", ex.ToString());
                return false;
            }


        }

        /// <summary>
        /// Check for ADE extension on VM and update managed disks
        /// </summary>
        /// <param name="vmInfo">SVMInfoLib</param>
        /// <param name="diskInfoLib">SDiskInfoLib</param>
        /// <returns>True if successfully updated managed disks</returns>
        private bool CheckForADEVMExtensionSettings(SVMInfoLib vmInfo, SDiskInfoLib diskInfoLib)
        {
            string volumeType = null;
            bool ret = false;
            try
            {
                if (vmInfo.extensions?.Count > 0)
                {
                    // Only the first extension whose type starts with AzureDiskEncryption is used,
                    // and the match is case-sensitive. The == true test turns a null Properties or
                    // Type into "no match" rather than an exception.
                    VirtualMachineExtension extension = vmInfo.extensions.Find(delegate (VirtualMachineExtension vme)
                    {
                        return (vme.Properties?.Type?.StartsWith("AzureDiskEncryption") == true);
                    });

                    if (extension != null)
                    {
                        // Only VolumeType is taken from the parsed settings; nothing else in them
                        // is read here.
                        ADEExtensionSettings adeSettings = ADEExtensionSettings.FromJSON(extension.Properties?.Settings?.ToString());
                        volumeType = adeSettings.VolumeType;
                    }
                }

                if (!string.IsNullOrEmpty(volumeType))
                {
                    bool bUpdateDisk = false;
                    // Comparisons ignore case, so "ALL" updates every disk. "data" on an OS disk
                    // matches no branch, so the disk is left alone and ret stays false without a
                    // warning. Any other value also leaves the disk alone.
                    if (string.Equals(volumeType, "All", StringComparison.OrdinalIgnoreCase))
                    {
                        bUpdateDisk = true;
                    }
                    else if (string.Equals(volumeType, "OS", StringComparison.OrdinalIgnoreCase) && diskInfoLib.isOSDisk)
                    {
                        bUpdateDisk = true;
                    }
                    else if (string.Equals(volumeType, "Data", StringComparison.OrdinalIgnoreCase) && !diskInfoLib.isOSDisk)
                    {
                        bUpdateDisk = true;
                    }

                    if (bUpdateDisk)
                    {
                        ret = UpdateManagedDiskADEEncryption(vmInfo, diskInfoLib);
                        if (!ret)
                        {
                            // The warning text names the disk whose encryption settings were not
                            // applied.
                            string warning = string.Format("Failed to update managed disk [{0}] with ADE encryption settings.", diskInfoLib.strName);
                            AzureLogger.debug(warning);
                            AddWarning(warning);
                        }
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                // Keeps the exception message as the last error text; the method still returns
                // false instead of rethrowing.
                m_lastErrorString = ex.Message;
                AzureLogger.Error("CheckForADEVMExtensionSettings", "Exception - [{0}]", ex.ToString());
                return false;
            }
        }

        public static bool IsSSnapshotMetadataString(string metadataString)
        {
            try
            {
                // Both key names must appear, and the match is case-sensitive. This is a plain
                // substring search, so a non-JSON string that contains both names also returns
                // true. Null or empty input returns false.
                if (!string.IsNullOrEmpty(metadataString)
                    && metadataString.Contains("listManagedSnapshotIDs")
                    && metadataString.Contains("listBlobSnapshotURIs"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Both values are in minutes. They are public, static and not readonly, so any code can
        /// change them for all instances at run time.
        /// </summary>
        public static int c_ResGroupSnapCacheExpiryMinutes = RESOURCE_GROUP_SNAPSHOT_CACHE_EXPIRY_MINUTES;
        public static int c_SnapCacheObjWaitTimeoutMinutes = SNAPSHOT_CACHE_OBJ_MAX_WAIT_TIMEOUT_MINUTES;
    }
}
