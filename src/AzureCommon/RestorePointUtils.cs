/*
 * Splits and builds resource IDs and relative resource paths for restore point collections,
 * restore points and disk restore points, and makes the names the backup jobs give to new
 * collections and restore points. Parsing either reads fixed positions after splitting on '/', or
 * finds a case-sensitive marker such as "/restorePoints/" and takes the text after or before it.
 * The GX_SNAP_RPT_ prefix written by GenerateRestorePointName is the same one
 * IsSnapBackupRestorePoint looks for, so the two must change together. No state is kept, so the
 * methods can be called in any order.
 */
using System;

namespace AzureSDKWrapper.AzureCommon
{
    class RestorePointUtils
    {
        /// <summary>
        /// Splitting a full ID on '/' gives an empty element 0 because of the leading slash, so a
        /// disk restore point ID yields 13 parts: [3] resourceGroups, [4] group, [7]
        /// restorePointCollections, [8] collection, [10] restore point and [12] disk restore point.
        /// It returns true once the group and collection are found, even if the deeper names stay
        /// null. The keywords are matched without regard to case.
        /// </summary>
        public static bool  ParseRestorePointCollectionId(string restorePointResourceId, out string resoureGroup, out string restorePointCollectonName, out string restorePointName, out string diskRestorePointName)
        {
            // Every out value starts as null, so a caller sees nulls for any part that is missing
            // or on a false return.
            resoureGroup = null;
            restorePointCollectonName = null;
            restorePointName = null;
            diskRestorePointName = null;

            string[] splitParts = restorePointResourceId?.Split('/');

            if ((splitParts == null) || (splitParts.Length  < 9))
            {
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", restorePointResourceId);
                return false;
            }

            if (string.Compare(splitParts[3], "resourcegroups", true) == 0)
            {
                resoureGroup = splitParts[4];
            }
            else
            {
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", restorePointResourceId);
                return false;
            }

            if (string.Compare(splitParts[7], "restorepointcollections", true) == 0)
            {
                restorePointCollectonName = splitParts[8];
                
                // With 9 or 10 parts only the collection name is set. A restore point name needs
                // at least 11 parts and a matching keyword at [9].
                if (splitParts.Length >= 11)
                {
                    if (string.Compare(splitParts[9], "restorepoints", true) == 0)
                    {
                        restorePointName = splitParts[10];
                    }

                    // The disk name is read only when there are exactly 13 parts, so 12 parts or
                    // more than 13 leave it null.
                    if (splitParts.Length == 13)
                    {
                        if (string.Compare(splitParts[11], "diskrestorepoints", true) == 0)
                        {
                            diskRestorePointName = splitParts[12];
                        }
                    }
                }
            }
            else
            {
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", restorePointResourceId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads position 8 without checking the keyword at [7], so it returns whatever sits in the
        /// collection slot of the standard layout. It returns "" rather than null when there are
        /// too few parts.
        /// </summary>
        public static string GetParentCollectionNameFromId(string resourceId)
		{
            string[] split = resourceId.Split('/');
			if (split.Length == 0)
			{
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", resourceId);
                return "";
            }

            if (split.Length < 9)
            {
                AzureLoggerSingleton.Instance.error("Failed to extract parent name from the resource ID [{0}]", resourceId);
                return "";
            }

            return split[8];
        }

        /// <summary>
        /// Reads position 10, the restore point slot in the standard layout, with no keyword check.
        /// This is what IsSnapBackupRestorePoint relies on to get the bare restore point name out
        /// of a disk restore point ID.
        /// </summary>
        public static string GetParentRestorePointNameFromId(string resourceId)
        {
            string[] split = resourceId.Split('/');
            if (split.Length == 0)
            {
                AzureLoggerSingleton.Instance.error("Failed to parse resource ID [{0}]", resourceId);
                return "";
            }

            if (split.Length < 11)
            {
                AzureLoggerSingleton.Instance.error("Failed to extract parent restore point name from the resource ID [{0}]", resourceId);
                return "";
            }

            return split[10];
        }

        /// <summary>
        /// Builds the relative path under the provider. An empty name gives the bare collection
        /// type, which addresses the whole collection list.
        /// </summary>
        public static string GetQualifiedResourceString(string restorePointCollectionName)
        {
            if (string.IsNullOrEmpty(restorePointCollectionName))
            {
                return "restorePointCollections";
            }

            return string.Format("restorePointCollections/{0}", restorePointCollectionName);
        }

        /// <summary>
        /// With no parent collection, the path begins at restorePoints, for example
        /// "restorePoints/RP" rather than "restorePointCollections/C/restorePoints/RP".
        /// </summary>
        public static string GetQualifiedResourceString(string parentRestorePointCollectionName, string restorePointName)
        {
            bool bIsParentRestorePointCollectionNameEmpty = string.IsNullOrEmpty(parentRestorePointCollectionName);
            if (string.IsNullOrEmpty(restorePointName))
            {
                if (bIsParentRestorePointCollectionNameEmpty)
                {
                    return "restorePoints";
                }
                else
                {
                    return string.Format("restorePointCollections/{0}/restorePoints", parentRestorePointCollectionName);
                }
            }
            else
            {
                if (bIsParentRestorePointCollectionNameEmpty)
                {
                    return string.Format("restorePoints/{0}", restorePointName);
                }
                else
                {
                    return string.Format("restorePointCollections/{0}/restorePoints/{1}", parentRestorePointCollectionName,
                                                                                        restorePointName);
                }
            }
        }

        public static string GetQualifiedResourceString(string parentRestorePointCollectionName, string parentRestorePointName, string diskRestorePointName)
        {
            bool bIsParentRestorePointCollectionNameEmpty   = string.IsNullOrEmpty(parentRestorePointCollectionName);
            bool bIsParentRestorePointNameEmpty             = string.IsNullOrEmpty(parentRestorePointName);
            bool bIsDiskRestorePointNameEmpty               = string.IsNullOrEmpty(diskRestorePointName);
           
            // Both parent names are needed to build the nested path. If either one is empty, both
            // are dropped and the path starts at diskRestorePoints.
            if (bIsParentRestorePointCollectionNameEmpty || bIsParentRestorePointNameEmpty)
            {
                if (bIsDiskRestorePointNameEmpty)
                {
                    return "diskRestorePoints";
                }
                else
                {
                    return string.Format("diskRestorePoints/{0}", diskRestorePointName);
                }
            }
            else
            {
                if (bIsDiskRestorePointNameEmpty)
                {
                    return string.Format("restorePointCollections/{0}/restorePoints/{1}/diskRestorePoints", parentRestorePointCollectionName, 
                                                                              parentRestorePointName);
                }
                else
                {
                    return string.Format("restorePointCollections/{0}/restorePoints/{1}/diskRestorePoints/{2}", parentRestorePointCollectionName,
                                                                              parentRestorePointName,
                                                                              diskRestorePointName);
                }
            }
        }
        public static string GetQualifiedResourceStringFromId(string diskRestorePointId)
        {
            // /subscriptions/88888888-7777-6666-5555-444444444444/resourceGroups/Rrg1/providers/Microsoft.Compute/restorePointCollections/Rrc1
            //                      /restorePoints/RP1/diskRestorePoints/Disk0_dce319f9d9bb4c7d89e3d98522eb06b5
            if (!string.IsNullOrEmpty(diskRestorePointId))
            {
                // The match is case-sensitive, so an ID spelled "/restorepointcollections/" gives
                // null.
                int qualifiedResourceNameStringPos = diskRestorePointId.IndexOf("/restorePointCollections/");

                if (qualifiedResourceNameStringPos != -1)
                {
                    // Adding 1 skips the leading slash, so the result begins with
                    // "restorePointCollections/..." in the same form as the
                    // GetQualifiedResourceString overloads produce.
                    return diskRestorePointId.Substring(qualifiedResourceNameStringPos + 1);
                }
            }

            return null;
        }

        public static string GetRestorePointNameFromId(string restorePointId)
        {
            // /subscriptions/88888888-7777-6666-5555-444444444444/resourceGroups/Rrg1/providers/Microsoft.Compute/restorePointCollections/Rrc1
            //                      /restorePoints/RP1/diskRestorePoints/Disk0_dce319f9d9bb4c7d89e3d98522eb06b5
            if (!string.IsNullOrEmpty(restorePointId))
            {
                string restorePointsSubString = "/restorePoints/";
                int restorePointsStringPos = restorePointId.IndexOf(restorePointsSubString);

                // The EndsWith check makes an ID that stops right after the marker return null
                // instead of an empty string.
                if ((restorePointsStringPos != -1) && (!restorePointId.EndsWith(restorePointsSubString)))
                {
                    // Everything after the marker is returned. For a disk restore point ID that
                    // includes the tail, for example "RP/diskRestorePoints/D" rather than "RP".
                    return restorePointId.Substring(restorePointsStringPos + restorePointsSubString.Length);
                }
            }

            return null;
		}

        public static string GetDiskRestorePointNameFromId(string diskRestorePointId)
        {
            if (!string.IsNullOrEmpty(diskRestorePointId))
            {
                string diskRestorePointsSubString = "/diskRestorePoints/";
                int diskRestorePointsStringPos = diskRestorePointId.IndexOf(diskRestorePointsSubString);
                            
                // An ID that ends right at the marker returns null instead of "".
                if ((diskRestorePointsStringPos != -1) && (!diskRestorePointId.EndsWith(diskRestorePointsSubString)))
                {
                    return diskRestorePointId.Substring(diskRestorePointsStringPos + diskRestorePointsSubString.Length);
                }
            }

            return null;
        }

        public static string GetParentIdFromDiskRestorePointId(string diskRestorePointId)
        {
            if (!string.IsNullOrEmpty(diskRestorePointId))
            {
                string diskRestorePointsSubString = "/diskRestorePoints/";
                int diskRestorePointsStringPos = diskRestorePointId.IndexOf(diskRestorePointsSubString);

                // If the marker sits at position 0, the prefix would be empty, so null is returned
                // instead.
                if ((diskRestorePointsStringPos != -1) && (!diskRestorePointId.StartsWith(diskRestorePointsSubString)))
                {
                    // Cutting just before the marker leaves the ID of the restore point that owns
                    // the disk restore point.
                    return diskRestorePointId.Substring(0, diskRestorePointsStringPos);
                }
            }

            return null;
        }

        /// <summary>
        /// This is also true for disk restore point IDs, since they contain "/restorePoints/"
        /// followed by more text.
        /// </summary>
        public static bool IsRestorePointResourceId(string restorePointId)
        {
            return !string.IsNullOrEmpty(GetRestorePointNameFromId(restorePointId));
        }

        public static bool IsDiskRestorePointResourceId(string diskRestorePointId)
        {
            return !string.IsNullOrEmpty(GetDiskRestorePointNameFromId(diskRestorePointId));
        }

        public static bool IsSnapBackupRestorePoint(string resourceId)
        {
            string restorePointName = null;
            // The disk case is checked first because the restore point check also matches disk
            // IDs, and in that case GetRestorePointNameFromId would return the name plus the disk
            // tail rather than position 10 alone.
            if (RestorePointUtils.IsDiskRestorePointResourceId(resourceId))
            {
                restorePointName = RestorePointUtils.GetParentRestorePointNameFromId(resourceId);
            }
            else if (RestorePointUtils.IsRestorePointResourceId(resourceId))
            {
                restorePointName = RestorePointUtils.GetRestorePointNameFromId(resourceId);
            }

            // Any restore point prefixed with GX_SNAP_RPT_ is part of SnapBackup 

            return (!string.IsNullOrEmpty(restorePointName) && restorePointName.StartsWith("GX_SNAP_RPT_"));
        }

        /// <summary>
        /// The name is GX_BACKUP_RPC_, then the VM name, then "_location_subclientIdInHex", and
        /// only the VM name is shortened to keep the total at 80 characters. For example, location
        /// "eastus" and subclientId 255 give the suffix "_eastus_FF" (10 characters), so
        /// maxVmNameLength = 80 - 10 - 14 = 56.
        /// </summary>
        public static string GenerateRestorePointCollectionName(string location, string vmName, uint subclientId)
        {
            // Restore point collection name are limited to 80 chars
            // |GX_BACKUP_RPC_<VM_NAME_XY><_><LOC><_><Subclient_ID_HEX>|
            string suffix = string.Format("_{0}_{1:X}", location, subclientId);
            int maxVmNameLength = 80 - suffix.Length - "GX_BACKUP_RPC_".Length;   

            return string.Format("{0}{1}{2}",
                                    "GX_BACKUP_RPC_",
                                    vmName.Substring(0, Math.Min(maxVmNameLength, vmName.Length)),
                                    suffix);
        }

        /// <summary>
        /// A job ID of 1234 gives "GX_SNAP_RPT_1234" for a snapshot backup and "GX_BACKUP_RPT_1234"
        /// otherwise. The snapshot prefix is what IsSnapBackupRestorePoint checks for.
        /// </summary>
        public static string GenerateRestorePointName(long jobId, bool bIsSnapBackup)
        {
            // format: <GX_SNAP_RPT_ | GX_BACKUP_RPT_><JobID>
            return string.Format("{0}{1}", 
                                bIsSnapBackup ? "GX_SNAP_RPT_" : "GX_BACKUP_RPT_", 
                                jobId);
        }
    }
}
