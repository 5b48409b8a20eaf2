/*
 * Defines plain data holders for disks, snapshot jobs, network endpoints and encryption keys,
 * along with one-pass enumerator wrappers and empty-list factories over typed lists. An
 * SDiskInfoLib is built from a managed disk, an unmanaged disk or a snapshot. Each of those
 * constructors also builds an SEncryptionSettings, which in turn builds two SKeySettings from the
 * first encryption entry. The enumerator classes share one pattern: a static GetEnumerator
 * captures a List<T>.Enumerator in a mutable field, and the caller then alternates MoveNext and
 * Current until MoveNext returns false. The enumerator and factory members have no public access,
 * so code outside their classes can reach them only through reflection.
 */
using AzureSDKWrapper.AzureCommon;
using Hyak.Common;
using Microsoft.Rest.Azure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using FileMode = System.IO.FileMode;
using Formatting = Newtonsoft.Json.Formatting;



namespace AzureSDKWrapper
{
    /// <summary>
    /// Steps through a List&lt;string&gt; one item at a time without foreach. Calls must come in
    /// this order: GetEnumerator once, then MoveNext, reading Current only after MoveNext has
    /// returned true.
    /// </summary>
    public class StringEnumerator
    {
        /// <summary>
        /// List&lt;T&gt;.Enumerator is a struct, so it must stay a mutable field. If it were
        /// readonly, each MoveNext call would advance a temporary copy and the stored position
        /// would never move.
        /// </summary>
        List<string>.Enumerator enumerator;

        /// <summary>
        /// A null lst throws NullReferenceException here. The enumerator remembers the list's
        /// version, so adding or removing items afterwards makes the next MoveNext throw
        /// InvalidOperationException.
        /// </summary>
        private static StringEnumerator GetEnumerator(List<string> lst)
        {
            return new StringEnumerator { enumerator = lst.GetEnumerator() };
        }
        /// <summary>
        /// Returns false once it passes the last item. For an empty list, the very first call
        /// already returns false.
        /// </summary>
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        /// <summary>
        /// Called before the first MoveNext, or after MoveNext has returned false, the
        /// List&lt;T&gt; enumerator yields the element default, null here, instead of throwing.
        /// </summary>
        private string Current()
        {
            return enumerator.Current;

        }

    }
    /// <summary>
    /// Same one-pass pattern as StringEnumerator, over SHostInfoLib items; the same ordering and
    /// modification rules apply.
    /// </summary>
    public class SHostInfoLibListEnumerator
    {
        List<SHostInfoLib>.Enumerator enumerator;
        private static SHostInfoLibListEnumerator GetEnumerator(List<SHostInfoLib> lst)
        {
            return new SHostInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SHostInfoLib Current()
        {
            return enumerator.Current;

        }

    }
    /// <summary>
    /// Walks a List&lt;SVMInfoLib&gt; with the same GetEnumerator, MoveNext, Current sequence.
    /// </summary>
    public class SVMInfoLibListEnumerator
    {
        List<SVMInfoLib>.Enumerator enumerator;
        private static SVMInfoLibListEnumerator GetEnumerator(List<SVMInfoLib> lst)
        {
            return new SVMInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SVMInfoLib Current()
        {
            return enumerator.Current;

        }

    }




    public class SInventoryInfoLibListEnumerator
    {
        List<SInventoryInfoLib>.Enumerator enumerator;
        private static SInventoryInfoLibListEnumerator GetEnumerator(List<SInventoryInfoLib> lst)
        {
            return new SInventoryInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SInventoryInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SStorageAccountInfoLibListEnumerator
    {
        List<SStorageAccountInfoLib>.Enumerator enumerator;
        private static SStorageAccountInfoLibListEnumerator GetEnumerator(List<SStorageAccountInfoLib> lst)
        {
            return new SStorageAccountInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SStorageAccountInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SNetworkInfoLibListEnumerator
    {
        List<SNetworkInfoLib>.Enumerator enumerator;
        private static SNetworkInfoLibListEnumerator GetEnumerator(List<SNetworkInfoLib> lst)
        {
            return new SNetworkInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SNetworkInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SPublicIPInfoLibListEnumerator
    {
        List<SPublicIPInfoLib>.Enumerator enumerator;
        private static SPublicIPInfoLibListEnumerator GetEnumerator(List<SPublicIPInfoLib> lst)
        {
            return new SPublicIPInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SPublicIPInfoLib Current()
        {
            return enumerator.Current;

        }

    }


    public class SNetworkSecurityGroupInfoLibListEnumerator
    {
        List<SNetworkSecurityGroupInfoLib>.Enumerator enumerator;
        private static SNetworkSecurityGroupInfoLibListEnumerator GetEnumerator(List<SNetworkSecurityGroupInfoLib> lst)
        {
            return new SNetworkSecurityGroupInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SNetworkSecurityGroupInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SNetworkCardInfoLibListEnumerator
    {
        List<SNetworkCardInfoLib>.Enumerator enumerator;
        private static SNetworkCardInfoLibListEnumerator GetEnumerator(List<SNetworkCardInfoLib> lst)
        {
            return new SNetworkCardInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SNetworkCardInfoLib Current()
        {
            return enumerator.Current;

        }

    }



    /// <summary>
    /// Walks the lists of SDiskInfoLib defined below; the list must not change while it is being
    /// walked.
    /// </summary>
    public class SDiskInfoLibListEnumerator
    {
        List<SDiskInfoLib>.Enumerator enumerator;
        private static SDiskInfoLibListEnumerator GetEnumerator(List<SDiskInfoLib> lst)
        {
            return new SDiskInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SDiskInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SSubnetInfoLibListEnumerator
    {
        List<SSubnetInfoLib>.Enumerator enumerator;
        private static SSubnetInfoLibListEnumerator GetEnumerator(List<SSubnetInfoLib> lst)
        {
            return new SSubnetInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SSubnetInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SBlobInfoLibListEnumerator
    {
        List<SBlobInfoLib>.Enumerator enumerator;
        private static SBlobInfoLibListEnumerator GetEnumerator(List<SBlobInfoLib> lst)
        {
            return new SBlobInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SBlobInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SVMSizeInfoLibListEnumerator
    {
        List<SVMSizeInfoLib>.Enumerator enumerator;

        private static SVMSizeInfoLibListEnumerator GetEnumerator(List<SVMSizeInfoLib> lst)
        {
            return new SVMSizeInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SVMSizeInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    /// <summary>
    /// Same pattern over SBlobPageRangeLib items, pairing with CreateSBlobPageRangeLibList in the
    /// factory.
    /// </summary>
    public class SBlobPageRangeLibListEnumerator
    {
        List<SBlobPageRangeLib>.Enumerator enumerator;

        private static SBlobPageRangeLibListEnumerator GetEnumerator(List<SBlobPageRangeLib> lst)
        {
            return new SBlobPageRangeLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SBlobPageRangeLib Current()
        {
            return enumerator.Current;

        }

    }


    /// <summary>
    /// byte is a value type, so Current returns 0 rather than null when it is read out of sequence.
    /// A 0 therefore cannot tell the caller whether the position is valid; only MoveNext's result
    /// can.
    /// </summary>
    public class ByteLibListEnumerator
    {
        List<byte>.Enumerator enumerator;

        private static ByteLibListEnumerator GetEnumerator(List<byte> lst)
        {
            return new ByteLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private byte Current()
        {
            return enumerator.Current;

        }

    }



    public class SDBInstanceInfoLibListEnumerator
    {
        List<SDBInstanceInfoLib>.Enumerator enumerator;
        private static SDBInstanceInfoLibListEnumerator GetEnumerator(List<SDBInstanceInfoLib> lst)
        {
            return new SDBInstanceInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SDBInstanceInfoLib Current()
        {
            return enumerator.Current;

        }

    }


    /// <summary>
    /// Walks a List&lt;SVMInfoLib&gt;, the same element type as SVMInfoLibListEnumerator, with
    /// identical call order and behaviour.
    /// </summary>
    public class SVMOwnerInfoLibListEnumerator
    {
        List<SVMInfoLib>.Enumerator enumerator;
        private static SVMOwnerInfoLibListEnumerator GetEnumerator(List<SVMInfoLib> lst)
        {
            return new SVMOwnerInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SVMInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class STagInfoLibListEnumerator
    {
        List<STagInfoLib>.Enumerator enumerator;
        private static STagInfoLibListEnumerator GetEnumerator(List<STagInfoLib> lst)
        {
            return new STagInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private STagInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SProximityPlacementGroupInfoLibListEnumerator
    {
        List<SProximityPlacementGroupInfoLib>.Enumerator enumerator;
        private static SProximityPlacementGroupInfoLibListEnumerator GetEnumerator(List<SProximityPlacementGroupInfoLib> lst)
        {
            return new SProximityPlacementGroupInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SProximityPlacementGroupInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    /// <summary>
    /// Its element type is SApplicationSecurityGroupInfoLib, even though the class name lacks the
    /// "Info" part.
    /// </summary>
    public class SApplicationSecurityGroupLibListEnumerator
    {
        List<SApplicationSecurityGroupInfoLib>.Enumerator enumerator;
        private static SApplicationSecurityGroupLibListEnumerator GetEnumerator(List<SApplicationSecurityGroupInfoLib> lst)
        {
            return new SApplicationSecurityGroupLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SApplicationSecurityGroupInfoLib Current()
        {
            return enumerator.Current;

        }

    }


    public class SKeyVaultInfoLibListEnumerator
    {
        List<SKeyVaultInfoLib>.Enumerator enumerator;
        private static SKeyVaultInfoLibListEnumerator GetEnumerator(List<SKeyVaultInfoLib> lst)
        {
            return new SKeyVaultInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SKeyVaultInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    public class SAvailabilitySetInfoLibListEnumerator
    {
        List<SAvailabilitySetInfoLib>.Enumerator enumerator;
        private static SAvailabilitySetInfoLibListEnumerator GetEnumerator(List<SAvailabilitySetInfoLib> lst)
        {
            return new SAvailabilitySetInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SAvailabilitySetInfoLib Current()
        {
            return enumerator.Current;

        }

    }

    /// <summary>
    /// Each method returns a new, empty list, so no two callers share an instance. Element types
    /// match the enumerator classes above, so a list filled by one side can be walked with the
    /// matching enumerator. With no access modifier, these methods are private.
    /// </summary>
    public class CAzureWrapperFactory
    {
        static List<string> CreateSStringInfoLibList()
        {
            return new List<string>();
        }

        static List<byte> CreateByteLibList()
        {
            return new List<byte>();
        }


        static List<SHostInfoLib> CreateSHostInfoLibList()
        {
            return new List<SHostInfoLib>();
        }
        static List<SVMInfoLib> CreateSVMInfoLibList()
        {
            return new List<SVMInfoLib>();
        }

        static List<SInventoryInfoLib> CreateSInventoryInfoLibList()
        {
            return new List<SInventoryInfoLib>();
        }
        static List<SDiskInfoLib> CreateSDiskInfoLibList()
        {
            return new List<SDiskInfoLib>();
        }


        static List<SBlobPageRangeLib> CreateSBlobPageRangeLibList()
        {
            return new List<SBlobPageRangeLib>();
        }



        static List<SVMSizeInfoLib> CreateSVMSizeInfoLibList()
        {
            return new List<SVMSizeInfoLib>();
        }


        static List<SNetworkCardInfoLib> CreateSNetworkCardInfoLibList()
        {
            return new List<SNetworkCardInfoLib>();
        }


        static List<SNetworkSecurityGroupInfoLib> CreateSNetworkSecurityGroupInfoLibList()
        {
            return new List<SNetworkSecurityGroupInfoLib>();
        }


        static List<STagInfoLib> CreateSTagInfoLibList()
        {

            return new List<STagInfoLib>();
        }






    }


    /// <summary>
    /// Describes one disk or disk snapshot with public mutable fields. The constructor that is used
    /// decides which fields carry values: blob location fields for unmanaged disks, and resource
    /// ID, resource group and disk encryption set fields for managed disks and snapshots.
    /// </summary>
    public class SDiskInfoLib
    {
        public string strName;               // e.g. SourceModeld_cd61f77b-e3eb-42a2-bb66-49d8115d1f06
        public string strMediaLink;           // e.g. https ://mysourcestorageacc.blob.core.windows.net/vhds/f267752d-d7a9-416c-9516-38d261a309a2_cd61f77b-e3eb-42a2-bb66-49d8115d1f06
        public string strStorageAccount;       // e.g.  mysourcestorageacc
        public string strContainer;            // e.g.  vhds
        public long diskSizeInGB;
        public string strControllerType;        // e.g.  scsi or ide
        public int nUnitNumber;              // == lun number
        public string snapshotId;
        public string caching;               // enum - none / readOnly / readWrite
        public string strArchitecture;
        public bool isOSDisk;
        public bool isManagedDisk;
        public bool isIncrementalSnapshot;
        public bool isEncrypted;
        public string strManagedDiskID;      // For managed disks - non-empty string equals to V3-style diskID. For Unmanaged will be null or empty

        public string strStorageAccountType;   // for ManagedDisk - Account type. For values see corresponding ENUM - StorageAccountTypes
        public string strDiskLabel;           // For Managed dIsks = Name, For unmanaged - lookup name - e.g. OSDisk, DataDisk, SourceModelD-OSDisk
        public string strResourceGroup;        // For unmanaged possibly null
        public string strSourceDiskName;
        /// <summary>
        /// This is null after the parameterless constructor. The three SDK-based constructors
        /// always assign a non-null instance, even when the source has no encryption data.
        /// </summary>
        public SEncryptionSettings encryptionSettings;
        public string strGuid;
        public string strCreatedTimestamp;
        public string strSourceDiskId;
        public string diskEncryptionSetResourceId;
        public string diskEncryptionSetTypeId;
        /// <summary>
        /// This is null, not empty, when the source has no tags, so readers must check for null
        /// before iterating.
        /// </summary>
        public List<STagInfoLib> diskTagList;
        public string diskSecurityType;
        public string secureVMDiskEncryptionSetId;

        public bool createFromImage;


        /// <summary>
        /// The older string fields start empty, and strContainer starts as "vhds". The newer fields
        /// (timestamp, source disk, encryption set and security values) start null, so an
        /// empty-string check alone does not cover them. Fields not assigned here, such as
        /// snapshotId, caching, strArchitecture, strSourceDiskName and createFromImage, keep their
        /// type defaults of null or false.
        /// </summary>
        public SDiskInfoLib()
        {
            strName = "";
            strMediaLink = "";
            strStorageAccount = "";
            strContainer = "vhds";
            diskSizeInGB = 0;
            strControllerType = "";
            nUnitNumber = 0;
            isOSDisk = false;
            isManagedDisk = false;
            isIncrementalSnapshot = false;
            isEncrypted = false;
            strManagedDiskID = "";
            strStorageAccountType = "";
            strDiskLabel = "";
            strResourceGroup = "";
            encryptionSettings = null;
            strGuid = "";
            diskTagList = null;
            strCreatedTimestamp = null;
            strSourceDiskId = null;
            diskEncryptionSetResourceId = null;
            diskEncryptionSetTypeId = null;
            diskSecurityType = null;
            secureVMDiskEncryptionSetId = null;
        }
        /// <summary>
        /// Makes a shallow copy and throws if d is null. encryptionSettings and diskTagList are
        /// copied as references, so the copy and the original share one SEncryptionSettings object
        /// and one tag list, and changing either one is visible through both.
        /// </summary>
        public SDiskInfoLib(SDiskInfoLib d)
        {
            strName = d.strName;
            strMediaLink = d.strMediaLink;
            strStorageAccount = d.strStorageAccount;
            strContainer = d.strContainer;
            diskSizeInGB = d.diskSizeInGB;
            strControllerType = d.strControllerType;
            nUnitNumber = d.nUnitNumber;
            isOSDisk = d.isOSDisk;
            isManagedDisk = d.isManagedDisk;
            isIncrementalSnapshot = d.isIncrementalSnapshot;
            strManagedDiskID = d.strManagedDiskID;
            strStorageAccountType = d.strStorageAccountType;
            strDiskLabel = d.strDiskLabel;
            strResourceGroup = d.strResourceGroup;
            strSourceDiskName = d.strSourceDiskName;
            encryptionSettings = d.encryptionSettings;
            isEncrypted = d.isEncrypted;
            strGuid = d.strGuid;
            diskTagList = d.diskTagList;
            strCreatedTimestamp = d.strCreatedTimestamp;
            strSourceDiskId = d.strSourceDiskId;
            diskEncryptionSetResourceId = d.diskEncryptionSetResourceId;
            diskEncryptionSetTypeId = d.diskEncryptionSetTypeId;
            diskSecurityType = d.diskSecurityType;
            secureVMDiskEncryptionSetId = d.secureVMDiskEncryptionSetId;
            createFromImage = d.createFromImage;
            caching = d.caching;
            snapshotId = d.snapshotId;
            strArchitecture = d.strArchitecture;
        }

        /// <summary>
        /// A null managedDisk throws on the first assignment. Unmanaged blob fields are set to
        /// null, and the disk is identified by its resource Id instead.
        /// </summary>
        public SDiskInfoLib(AzureSDKWrapper.AzureCommon.Compute.ManagedDisks.ManagedDisk managedDisk, bool bIsOsDisk, int lun)
        {
            strName = managedDisk.Name;
            strMediaLink = null;
            strStorageAccount = null;
            strContainer = null;
            // If Properties or DiskSizeGB is missing, the size becomes 0 instead of failing.
            diskSizeInGB = managedDisk.Properties?.DiskSizeGB ?? 0;
            // The controller type is chosen only from bIsOsDisk: "ide" for the OS disk and "scsi"
            // for every data disk.
            strControllerType = bIsOsDisk ? "ide" : "scsi";
            nUnitNumber = lun;
            isOSDisk = bIsOsDisk;
            isManagedDisk = true;
            isIncrementalSnapshot = false;
            strManagedDiskID = managedDisk.Id;
            strStorageAccountType = managedDisk.Sku?.Name;
            strDiskLabel = managedDisk.Name;
            strResourceGroup = managedDisk.ResourceGroup;
            // SEncryptionSettings accepts a null collection and then gives disabled settings with
            // empty keys, so this field is never null here.
            encryptionSettings = new SEncryptionSettings(managedDisk.Properties?.EncryptionSettingsCollection);
            // This reads IsEnabled directly, while encryptionSettings.bEnabled is set only when at
            // least one encryption entry exists. For example, IsEnabled true with an empty entry
            // list gives isEncrypted true but bEnabled false.
            isEncrypted = managedDisk.Properties?.EncryptionSettingsCollection?.IsEnabled ?? false;
            strGuid = null;

            // Each tag becomes an STagInfoLib name/value pair, in the dictionary's enumeration
            // order. A null or empty Tags dictionary yields a null list; two tags yield a list of
            // two.
            diskTagList = (managedDisk.Tags?.Count ?? 0) == 0 ? null
                                                       : new List<STagInfoLib>(managedDisk.Tags.Select<KeyValuePair<string, string>, STagInfoLib>(
                                       (tag) => new STagInfoLib { strTagName = tag.Key, strTagValue = tag.Value }));

            // The creation time is passed through as the SDK's string and is null when Properties
            // is missing.
            strCreatedTimestamp = managedDisk.Properties?.TimeCreated;
            strSourceDiskId = null;
            // Both encryption set values are null when the disk has no Encryption block.
            diskEncryptionSetResourceId = managedDisk.Properties?.Encryption?.DiskEncryptionSetId;
            diskEncryptionSetTypeId = managedDisk.Properties?.Encryption?.Type;
            diskSecurityType = managedDisk.Properties?.SecurityProfile?.SecurityType;
            secureVMDiskEncryptionSetId = managedDisk.Properties?.SecurityProfile?.SecureVMDiskEncryptionSetId;

        }
        /// <summary>
        /// An unmanaged disk is located by its blob: URI, storage account and container.
        /// strManagedDiskID and strResourceGroup are always null for this source.
        /// </summary>
        public SDiskInfoLib(AzureCommon.AzureUnmanagedDisk unmanagedDisk, bool bIsOsDisk, int lun)
        {
            strName = unmanagedDisk.VhdName;
            strMediaLink = unmanagedDisk.Uri;
            strStorageAccount = unmanagedDisk.StorageAccount;
            strContainer = unmanagedDisk.Container;
            // DiskSizeGB is nullable here, so an unknown size becomes 0.
            diskSizeInGB = unmanagedDisk.DiskSizeGB ?? 0;
            strControllerType = bIsOsDisk ? "ide" : "scsi";
            nUnitNumber = lun;
            isOSDisk = bIsOsDisk;
            isManagedDisk = false;
            isIncrementalSnapshot = false;
            strManagedDiskID = null;
            strStorageAccountType = unmanagedDisk.StorageAccountType;
            strDiskLabel = unmanagedDisk.LookupName;
            strResourceGroup = null;
            encryptionSettings = new SEncryptionSettings(unmanagedDisk.EncryptionSettingsCollection);
            isEncrypted = unmanagedDisk.EncryptionSettingsCollection?.IsEnabled ?? false;
            strGuid = null;

            // Tags come from the blob's Metadata dictionary rather than from resource tags, with
            // the same null-when-empty rule as the managed constructor.
            diskTagList = (unmanagedDisk.Metadata?.Count ?? 0) == 0 ? null
                                                            : new List<STagInfoLib>(unmanagedDisk.Metadata.Select<KeyValuePair<string, string>, STagInfoLib>(
                                        (tag) => new STagInfoLib { strTagName = tag.Key, strTagValue = tag.Value }));
            // This source supplies no creation time, encryption set or security profile, so these
            // stay null.
            strCreatedTimestamp = null;
            strSourceDiskId = null;
            diskEncryptionSetResourceId = null;
            diskEncryptionSetTypeId = null;
            diskSecurityType = null;
            secureVMDiskEncryptionSetId = null;
        }
        /// <summary>
        /// A snapshot is treated as managed. isOSDisk, strControllerType and nUnitNumber are never
        /// assigned here, so they hold false, null and 0. Note the null, which differs from the ""
        /// the parameterless constructor sets. A null snapShot throws at the first line.
        /// </summary>
        public SDiskInfoLib(AzureCommon.Compute.Snapshots.Snapshot snapShot)
        {
            strName = snapShot.Name;
            strMediaLink = null;
            strStorageAccount = null;
            strContainer = null;
            diskSizeInGB = snapShot.Properties?.DiskSizeGB ?? 0;
            isManagedDisk = true;
            // This is true only when Properties.Incremental is true; missing Properties gives
            // false.
            isIncrementalSnapshot = snapShot?.Properties?.Incremental ?? false;
            // This holds the snapshot's own resource Id, while strSourceDiskId stays null.
            strManagedDiskID = snapShot.Id;
            strStorageAccountType = snapShot.Sku?.Name;
            strDiskLabel = snapShot.Name;
            strResourceGroup = snapShot.ResourceGroup;
            encryptionSettings = new SEncryptionSettings(snapShot.Properties?.EncryptionSettingsCollection);
            isEncrypted = snapShot.Properties?.EncryptionSettingsCollection?.IsEnabled ?? false;
            strGuid = null;

            diskTagList = (snapShot.Tags?.Count ?? 0) == 0 ? null
                                              : new List<STagInfoLib>(snapShot.Tags.Select<KeyValuePair<string, string>, STagInfoLib>(
                               (tag) => new STagInfoLib { strTagName = tag.Key, strTagValue = tag.Value }));

            strCreatedTimestamp = snapShot.Properties?.TimeCreated;
            strSourceDiskId = null;
            diskEncryptionSetResourceId = snapShot.Properties?.Encryption?.DiskEncryptionSetId;
            diskEncryptionSetTypeId = snapShot.Properties?.Encryption?.Type;
            diskSecurityType = snapShot.Properties?.SecurityProfile?.SecurityType;
            secureVMDiskEncryptionSetId = snapShot.Properties?.SecurityProfile?.SecureVMDiskEncryptionSetId;
        }


        /// <summary>
        /// Returns whatever AzureUtils.ObjectToJson produces for this instance, so it is useful for
        /// logging the whole disk record in one string.
        /// </summary>
        public override string ToString()
        {
            return AzureUtils.ObjectToJson<SDiskInfoLib>(this, true);
        }
    }

    /// <summary>
    /// Holds the inputs for one managed snapshot job. All strings start empty and diskInfo starts
    /// as a fresh default SDiskInfoLib, so a new context has no null strings. vmTagList is the
    /// exception and stays null until assigned.
    /// </summary>
    public class ManagedSnapshotCtx
    {
        public string strResourceGroup = "";
        public string strLocation = "";
        public SDiskInfoLib diskInfo = new SDiskInfoLib();
        public string strSnapshotGUID = "";
        /// <summary>
        /// This defaults to true, unlike SDiskInfoLib.isIncrementalSnapshot, which defaults to
        /// false.
        /// </summary>
        public bool bIncrementalSnapshot = true;

        public string strJobID = "";
        public bool bCreateSASTokenURI;
        public bool bSnapBackup;
        public IDictionary<string, string> vmTagList;
        /// <summary>
        /// The value is unsigned, so it cannot be negative, and it starts at 0.
        /// </summary>
        public uint nSubclientId;
    }

    /// <summary>
    /// name and protocol start null, and both ports start at 0.
    /// </summary>
    public class EndPoint
    {
        public string name;
        public string protocol;
        public int privatePort;
        public int publicPort;

        public EndPoint()
        {
            privatePort = 0;
            publicPort = 0;

        }
    };

    /// <summary>
    /// Every constructor except the three-string one guarantees non-null fields. Note that the
    /// parameter order (id, vaultId, value) differs from the field order, so positional calls must
    /// pass the vault before the value.
    /// </summary>
    public class SKeySettings
    {
        public string strId;
        public string strVal;
        public string strVaultId;

        public SKeySettings()
        {
            strId = "";
            strVal = "";
            strVaultId = "";
        }
        public SKeySettings(string id, string vaultId, string value)
        {
            strId = id;
            strVal = value;
            strVaultId = vaultId;
        }
        /// <summary>
        /// A null key gives three empty strings. strId takes the secret URL, the vault comes from
        /// SourceVault.Id, and strVal is always empty.
        /// </summary>
        public SKeySettings(AzureCommon.Compute.ManagedDisks.DiskEncryptionKey diskEncryptionKey)
        {
            strId = diskEncryptionKey?.SecretUrl ?? "";
            strVal = "";
            strVaultId = diskEncryptionKey?.SourceVault?.Id ?? "";
        }
        /// <summary>
        /// This works like the disk-key constructor but takes strId from KeyUrl.
        /// </summary>
        public SKeySettings(AzureCommon.Compute.ManagedDisks.KeyEncryptionKey keyEncryptionKey)
        {
            strId = keyEncryptionKey?.KeyUrl ?? "";
            strVal = "";
            strVaultId = keyEncryptionKey?.SourceVault?.Id ?? "";
        }

        /// <summary>
        /// Joins the fields with ", ". For example, "a", "" and "v" give "a, , v", and the default
        /// instance gives ", , ". A null field concatenates as empty text.
        /// </summary>
        public override string ToString()
        {
            return strId + ", " + strVal + ", " + strVaultId;
        }

    }

    /// <summary>
    /// After either constructor both key members are non-null, and ToString depends on that.
    /// </summary>
    public class SEncryptionSettings
    {
        public bool bEnabled;
        public SKeySettings diskEncryptionKey;
        public SKeySettings keyEncryptionKey;

        public SEncryptionSettings()
        {
            bEnabled = false;
            diskEncryptionKey = new SKeySettings();
            keyEncryptionKey = new SKeySettings();
        }

        public SEncryptionSettings(AzureCommon.Compute.ManagedDisks.EncryptionSettingsCollection encryptionSettingsCollection)
        {
            // Only a non-empty entry list counts. A null collection, a null list and a list with
            // zero entries all fall through to the disabled branch.
            if ((encryptionSettingsCollection?.EncryptionSettings?.Count ?? 0) > 0)
            {
                bEnabled = encryptionSettingsCollection.IsEnabled;
                // Only the first entry is read; with two entries, the second is ignored.
                AzureCommon.Compute.ManagedDisks.EncryptionSettingsElement encryptionSetting = encryptionSettingsCollection.EncryptionSettings[0];
                // If the entry lacks a key, an empty SKeySettings is used instead of null.
                diskEncryptionKey = (encryptionSetting?.DiskEncryptionKey != null) ? new SKeySettings(encryptionSetting.DiskEncryptionKey) : new SKeySettings();
                keyEncryptionKey = (encryptionSetting?.KeyEncryptionKey != null) ? new SKeySettings(encryptionSetting.KeyEncryptionKey) : new SKeySettings();
            }
            else
            {
                bEnabled = false;
                diskEncryptionKey = new SKeySettings();
                keyEncryptionKey = new SKeySettings();
            }
        }

        /// <summary>
        /// A default instance gives "false, DiskEncrSettings : (, , ), KeyEncrKey : (, , )". If
        /// either key field is set to null after construction, this throws NullReferenceException.
        /// </summary>
        public override string ToString()
        {
            return (bEnabled ? "true" : "false") +
                ", DiskEncrSettings : (" + diskEncryptionKey.ToString() +
                "), KeyEncrKey : (" + keyEncryptionKey.ToString() + ")";
        }
    }





}
