/*
 * Describes a protection set as a list of snapshot-to-disk pairs, and turns it into and out of a
 * JSON string that serves as the set's ID. A set is built empty, parsed from such a string, or
 * filled from SDiskInfoLib records whose resource IDs are split into name and group by AzureUtils.
 * Lookups go the other way: a source disk ID is split to find its snapshot, and the whole set can
 * be expanded back into SDiskInfoLib records with full resource IDs rebuilt under a given
 * subscription. A disk resource group equal to the snapshot's group is stored as null, so it is
 * left out of the JSON and reads back to the same effective value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using Microsoft.Azure.Management;
using System.Linq;
using Microsoft.Rest.Azure;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.KeyVault.Models;
using System.Web;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Net.Http;

namespace AzureSDKWrapper.AzureCommon
{
    // Class to hold information about which snapshot in the set is associated with a managed disk.
    public class SnapshotDiskAssociation
    {
        // snapshot = (string) full name of the snapshot
        [JsonProperty("snapshot")]
        public string SnapshotName { get; set; }
        // resourceGroup = (string) resource group of the snapshot
        [JsonProperty("resourceGroup")]
        public string SnapshotResourceGroup { get; set; }
        // disk = (string) full name of the managed disk
        [JsonProperty("disk")]
        public string DiskName { get; set; }
        // diskResourceGroup = (string) resource group of the managed disk.
        // Empty strings assumed to mean disks are in the same resource group as the snapshots.
        [JsonProperty("diskResourceGroup")]
        public string _diskResourceGroup { get; set; }

        /// <summary>
        /// Effective disk group, kept out of the JSON; the serialized _diskResourceGroup holds only
        /// a group that differs from the snapshot group.
        /// </summary>
        [JsonIgnore]
        public string DiskResourceGroup
        {
            get
            {
                // if disk group is specified, return it - otherwise, return
                // the snapshot resource group.
                if (!String.IsNullOrEmpty(_diskResourceGroup))
                {
                    return _diskResourceGroup;
                }
                // A null or empty stored group falls back here, so an association read from JSON
                // without diskResourceGroup still matches lookups by its snapshot's group.
                return SnapshotResourceGroup;
            }
            set
            {
                // Compared case-insensitively: setting "RG1" when SnapshotResourceGroup is "rg1"
                // stores null, and the getter then returns "rg1". This depends on
                // SnapshotResourceGroup being assigned first, which an object initializer does
                // when it lists that member earlier, as the list constructor does.
                if (!String.IsNullOrEmpty(value) &&
                    !(value.Equals(this.SnapshotResourceGroup, StringComparison.InvariantCultureIgnoreCase)))
                {
                    _diskResourceGroup = value;
                }
                else
                {
                    _diskResourceGroup = null;
                }
            }
        }

    }

    // Class to hold an array of Snapshot-Disk associations.
    public class CanonicalSnapshotSet
    {
        // Currently hardcoded as 1 for all canonical snapshot sets.
        [JsonProperty("version")]
        public int Version { get; set; } = 1;
        // Unique GUID for a snapshot set.  Created for an individual disk (a snapshot set of one element).  But if a consistency
        // group is selected when protecting a VM, the same value is given to all canonical snapshot set objects associated to that
        // VM's individual protected entities.
        [JsonProperty("setGUID")]
        public string SetGUID { get; set; }
        // array of SnapshotDiskAssociation which contains an image (snapshot) and its original disk source.
        [JsonProperty("associations")]
        public List<SnapshotDiskAssociation> SnapshotDiskAssociations { get; set; }

        // Client logger dependency.
        private IAzureLogger _azureLogger = null;
        /// <summary>
        /// The getter falls back to AzureLoggerSingleton.Instance on each read without storing it,
        /// so a logger assigned later through the setter still takes effect.
        /// </summary>
        internal IAzureLogger AzureLogger
        {
            get
            {
                if (_azureLogger == null)
                {
                    IAzureLogger logger = AzureLoggerSingleton.Instance;
                    return logger;
                }
                return _azureLogger;
            }
            set
            {
                _azureLogger = value;
            }
        }

        // Construct an empty snapshot set.
        public CanonicalSnapshotSet()
        {
            SetGUID = ""; // Valid GUID string will be generated if the first snapshot is added to the set.
            SnapshotDiskAssociations = new List<SnapshotDiskAssociation>();
        }

        // Construct an snapshot set from an instantiated ID string.
        public CanonicalSnapshotSet(string canonicalSnapshotSetId)
        {
            // Parsing is left to FromSnapshotSetId; if it yields null, SetGUID and the association
            // list both end up null rather than empty.
            CanonicalSnapshotSet set = CanonicalSnapshotSet.FromSnapshotSetId(canonicalSnapshotSetId);
            SetGUID = set?.SetGUID;
            SnapshotDiskAssociations = set?.SnapshotDiskAssociations;
        }

        // Construct an snapshot set from a list of snapshot infos and a set GUID.
        public CanonicalSnapshotSet(List<SDiskInfoLib> snapInfos, string guid)
        {
            // The GUID is stored as given and is not checked for GUID format.
            SetGUID = guid;
            SnapshotDiskAssociations = new List<SnapshotDiskAssociation>();
            foreach (var snapInfo in snapInfos)
            {
                string snapshotResourceGroup, snapshotName, diskResourceGroup, diskName;
                // strManagedDiskID is read as the snapshot's resource ID and strSourceDiskId as
                // the original disk's; each is split into resource group and name.
                AzureUtils.GetResourceNameAndGroupFromID(snapInfo.strManagedDiskID, out snapshotResourceGroup, out snapshotName);
                AzureUtils.GetResourceNameAndGroupFromID(snapInfo.strSourceDiskId, out diskResourceGroup, out diskName);
                // SnapshotResourceGroup is listed before DiskResourceGroup so the setter can
                // compare them; a disk in the snapshot's own group is stored as null.
                this.SnapshotDiskAssociations.Add(new SnapshotDiskAssociation() {
                    SnapshotName = snapshotName, 
                    SnapshotResourceGroup = snapshotResourceGroup, 
                    DiskName = diskName, 
                    DiskResourceGroup = diskResourceGroup});
            }
        }

        // Return the snapshot name and resource group for a specific source disk ID in this set.
        public bool GetSnapshotInfoForSourceDiskId(string managedDiskId, out string resourceGroup,  out string snapshotName)
        {
            string diskName, diskResourceGroup;
            resourceGroup = null;
            snapshotName = null;

            this.AzureLogger.Debug("GetSnapshotInfoForSourceDiskId", 
                "Getting snapshot reference info for managed disk [{0}] from canonical set ID [{1}]", managedDiskId, this.SetGUID);

            // Convert the managed disk Id to a diskname and resource group to search in the association.
            AzureUtils.GetResourceNameAndGroupFromID(managedDiskId, out diskResourceGroup, out diskName);

            // Matching uses the effective DiskResourceGroup, so an association with no stored disk
            // group matches a disk in the snapshot's group. Name and group compare
            // case-insensitively, the first match wins if pairs repeat, and a null association
            // list gives no match.
            var matchingSnapshotDiskAssoc = this.SnapshotDiskAssociations?.Where(
                (item) => {
                    return 
                        item.DiskName.Equals(diskName, StringComparison.InvariantCultureIgnoreCase) && 
                        item.DiskResourceGroup.Equals(diskResourceGroup, StringComparison.InvariantCultureIgnoreCase); })
                        ?.FirstOrDefault();

            if (matchingSnapshotDiskAssoc != null)
            {
                resourceGroup = matchingSnapshotDiskAssoc.SnapshotResourceGroup;
                snapshotName = matchingSnapshotDiskAssoc.SnapshotName;
                this.AzureLogger.Debug("GetSnapshotInfoForSourceDiskId",
                    "Found reference info snapshot [{0}], resource group [{1}] for disk ID [{2}] in the canonical set ID [{3}]", 
                    matchingSnapshotDiskAssoc.SnapshotName, matchingSnapshotDiskAssoc.SnapshotResourceGroup, managedDiskId, this.SetGUID);
                return true;
            }

            // Returns false with both out values left null.
            this.AzureLogger.Error("GetSnapshotInfoForSourceDiskId",
                "Unable to find a snapshot reference for disk ID [{0}] in canonical set [{1}]",
                managedDiskId, this.SnapshotSetId);
            return false;
        }

        // Return the snapshot Info list for all snapshots in this set -
        //  (DiskInfo includes snapshot ID, snapshot name, resource group, etc.)
        public bool GetSnapshotInfoList(string subscriptionId, out List<SDiskInfoLib> snapshotInfoList)
        {
            // Stays null when the set has no associations, and the method still returns true in
            // that case; false comes only when building the list throws.
            snapshotInfoList = null;

            try
            {
                // Create a SDiskInfoLib for each snapshot in the canonical snapshot set.
                if (this.SnapshotDiskAssociations?.Any() == true)
                {
                    // Each pair becomes one record with full IDs rebuilt by ConstructResourceId,
                    // e.g. snapshot snap1 in group rg1 under subscription S gives
                    // /subscriptions/S/resourceGroups/rg1/providers/Microsoft.Compute/snapshots/snap1.
                    // The source disk uses the effective disk group and the disks segment.
                    snapshotInfoList = this.SnapshotDiskAssociations.Select(item => new SDiskInfoLib()
                    {
                        strName = item.SnapshotName,
                        strResourceGroup = item.SnapshotResourceGroup,
                        strManagedDiskID = ConstructResourceId(item.SnapshotResourceGroup, item.SnapshotName, subscriptionId, false),
                        strSourceDiskId = ConstructResourceId(item.DiskResourceGroup, item.DiskName, subscriptionId, true)
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                this.AzureLogger.Error("GetSnapshotInfoList", "Exception - [{0}]", ex.ToString());
                return false;
            }

            return true;
        }

        // Construct a resource ID given the resource group, resource name and subscription
        // and whether the resource is a disk or snapshot.
        public string ConstructResourceId(string resourceGroup, string resourceName, string subscriptionId, bool bIsDisk = false)
        {
            try
            {
                // Null arguments are formatted as empty path segments.
                return string.Format("/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.Compute/{2}/{3}",
                    subscriptionId, resourceGroup, bIsDisk ? "disks" : "snapshots", resourceName);
            }
            catch (Exception ex)
            {
                this.AzureLogger.Error("ConstructResourceId", "Exception - [{0}]", ex.ToString());
            }
            return null;
        }

        // Return the snapshot Set ID as a string.
        protected string ToCanonicalSnapshotSetId()
        {
            try
            {
                // DefaultValueHandling.Ignore leaves out null strings such as an unset
                // _diskResourceGroup, and leaves out Version only when it is 0, so the default of
                // 1 is written. The output carries the setGUID and associations keys that
                // IsCanonicalSnapshotSetId looks for, unless SetGUID is null.
                return JsonConvert.SerializeObject(this, new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Ignore });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Built fresh by serializing on every read, and null if serialization throws.
        /// </summary>
        [JsonIgnore]
        public string SnapshotSetId { get { return this.ToCanonicalSnapshotSetId(); } }

        // Create a CanonicalSnapshotSet instance from a string.
        public static CanonicalSnapshotSet FromSnapshotSetId(string snapshotSetId)
        {
            return AzureUtils.JsonToObject<CanonicalSnapshotSet>(snapshotSetId);
        }

        // Return true if the string is a canonical snapshot set Id.
        public static bool IsCanonicalSnapshotSetId(string snapshotSetId)
        {
            try
            { 
                // Only a text check for the two key names; the string is not parsed, so any text
                // containing both words passes.
                if ((!string.IsNullOrEmpty(snapshotSetId) && (snapshotSetId.Contains("setGUID") && snapshotSetId.Contains("associations"))))
                {
                    // the passed in string contains the set GUID and associations properties.
                    return true;
                }
            }
            catch (Exception )
            {
                // abandon error and return false.
            }

            return false;
        }

        // If this is a set Id, just return the string since it should contain
        // the set GUID.  If it's a snapshot Id, parse the JSON to get the set GUID.
        public static string GetSnapshotSetGUIDFromId(string snapshotSetId)
        {
            // A bare GUID string is returned unchanged; anything else is parsed as a set ID,
            // giving null when parsing yields no set.
            if (Guid.TryParse(snapshotSetId, out _))
            {
                return snapshotSetId;
            }

            return FromSnapshotSetId(snapshotSetId)?.SetGUID;
        }
    }
}
