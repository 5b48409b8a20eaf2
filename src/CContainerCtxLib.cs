/*
 * Defines plain data holders for virtual machines, disks, snapshots, blobs, storage accounts,
 * networks, owners, resources, VM sizes, power schedules and database servers as they pass between
 * the wrapper and its callers. The classes expose public fields and have no behaviour beyond
 * constructors and two ToString overrides. Most constructors set strings to empty and create empty
 * lists, so callers can append and compare without null checks. Fields a constructor does not set
 * keep the default null, zero or DateTime.MinValue. Several types nest: a VM holds disk, card, tag
 * and schedule lists, a disk holds encryption settings, and resource and inventory nodes hold
 * children of their own type.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using AzureSDKWrapper;
using RALVIBEXWrapperLib;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.WindowsAzure.Management;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Network.Models;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.IdentityModel.Clients;
using System.Xml.Serialization;
using Microsoft.Rest.Azure;
using Microsoft.Azure.Common;
using Microsoft.Rest;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.WindowsAzure.Storage.File;
using Microsoft.WindowsAzure.Storage.Queue;
using Newtonsoft.Json;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Rest.Azure.OData;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.Management.KeyVault.Models;
using System.Security.Cryptography.X509Certificates;

#region Library Info classes

namespace AzureSDKWrapper
{
    /// <summary>
    /// Describes one VM disk. The default constructor empties the strings it sets, puts
    /// strContainer to "vhds" and all flags to false. It leaves snapshotId, caching and
    /// strSourceDiskName null and sets encryptionSettings to null, so code reading those must check
    /// for null.
    /// </summary>
    public class SDiskInfoLib
    {
        public SDiskInfoLib()
        {
            strName = ""; strMediaLink = ""; strStorageAccount = ""; strContainer = "vhds";
            diskSizeInGB = 0; strControllerType = ""; nUnitNumber = 0;
            isOSDisk = false; isManagedDisk = false; isIncrementalSnapshot = false;
            isEncrypted = false;
            strManagedDiskID = ""; strStorageAccountType = ""; strDiskLabel = "";
            strResourceGroup = ""; encryptionSettings = null;
			strGuid = "";
        }
        /// <summary>
        /// Copies field by field. Shared strings have no effect because strings are immutable, but
        /// encryptionSettings is the same object as in d: setting bEnabled through the copy also
        /// changes the source disk. A field added to the class needs a matching line here, or the
        /// copy keeps the default value.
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
            encryptionSettings = d.encryptionSettings;
            isEncrypted = d.isEncrypted;
            strGuid = d.strGuid;
            caching = d.caching;
            snapshotId = d.snapshotId;
            strSourceDiskName = d.strSourceDiskName;
        }
        public string strName;
		public string strMediaLink;
        public string strStorageAccount;
        public string strContainer;
		/// <summary>
		/// Stored as a long here, while ManagedDiskCacheBlobEntry keeps its disk size as an int.
		/// </summary>
		public long diskSizeInGB;
        public string strControllerType;
		public int nUnitNumber;  // LUN(Logical Unit Number)
		public string snapshotId;
		public string caching;
        public bool isOSDisk;
        public bool isManagedDisk;
        public bool isIncrementalSnapshot;
        /// <summary>
        /// isEncrypted and encryptionSettings.bEnabled are separate fields, and nothing in this
        /// class keeps them in step.
        /// </summary>
        public bool isEncrypted;
        public string strManagedDiskID;
        public string strStorageAccountType;
        public string strDiskLabel;
        public string strResourceGroup;
        public string strSourceDiskName;
		public string strGuid;
		/// <summary>
		/// Null after the default constructor, so assign an SEncryptionSettings before reading its
		/// keys or calling its ToString.
		/// </summary>
		public SEncryptionSettings encryptionSettings;
    }

    /// <summary>
    /// Groups one disk with the resource group, location, job and snapshot identifiers and the
    /// flags used for a managed snapshot. vmTagList starts null rather than as an empty dictionary.
    /// </summary>
    public class ManagedSnapshotCtx
    {
        public ManagedSnapshotCtx()
        {
            strResourceGroup = "";
            strLocation = "";
            // A new disk object rather than null, so its fields can be set at once; its
            // strContainer is "vhds" from the SDiskInfoLib constructor.
            diskInfo = new SDiskInfoLib();
            strSnapshotGUID = "";
            bCreateSASTokenURI = false;
            bSnapBackup = false;
            strJobID = "";
			nSubclientId = 0;
			vmTagList = null;
        }

        public string strResourceGroup;
        public string strLocation;
		public SDiskInfoLib diskInfo;
        public string strSnapshotGUID;
        public bool bCreateSASTokenURI;
        public bool bSnapBackup;
        public string strJobID;
		public IDictionary<string, string> vmTagList;
		/// <summary>
		/// An unsigned 64-bit value, so it cannot hold a negative id; it starts at 0.
		/// </summary>
		public ulong nSubclientId;
	}

	/// <summary>
	/// Describes a port mapping. The constructor sets only the two ports to 0, so name and protocol
	/// stay null until assigned.
	/// </summary>
	public class EndPoint
    {
        public EndPoint()
        {
			privatePort = 0;
            publicPort = 0;
        }
		public string name;
		public string protocol;
		public int privatePort;
        public int publicPort;
    }

   
    public class SKeySettings
    {
        public SKeySettings()
        {
            strId = ""; strVal = ""; strVaultId = "";
        }
        /// <summary>
        /// The parameter order is id, vaultId, value, but ToString prints id, value, vaultId. For
        /// example, new SKeySettings("a", "b", "c") stores strVaultId = "b" and strVal = "c" and
        /// prints "a, c, b".
        /// </summary>
        public SKeySettings(
        string id,
        string vaultId,
        string value)
        {
            strId = id;
            strVal = value;
            strVaultId = vaultId;
        }
        /// <summary>
        /// String concatenation treats a null field as empty, so a null strVal gives "a, , b"
        /// instead of throwing.
        /// </summary>
        public override string ToString()
        {
            return strId + ", " + strVal + ", " + strVaultId;
        }
        public string strId;
        public string strVal;
        public string strVaultId;
    }

    /// <summary>
    /// Pairs an enabled flag with two key settings; the constructor creates both key objects so
    /// that ToString can call into them.
    /// </summary>
    public class SEncryptionSettings
    {
        public SEncryptionSettings()
        {
            bEnabled = false;
            diskEncryptionKey = new SKeySettings();
            keyEncryptionKey = new SKeySettings();
        }

        /// <summary>
        /// With default values this returns "false, DiskEncrSettings : (, , ), KeyEncrKey : (, ,
        /// )". A null diskEncryptionKey or keyEncryptionKey throws NullReferenceException here,
        /// unlike a null string field.
        /// </summary>
        public override string ToString()
        {
            return (bEnabled ? "true" : "false") + ", DiskEncrSettings : (" + diskEncryptionKey.ToString() +
                "), KeyEncrKey : (" + keyEncryptionKey.ToString() + ")";
        }

        public bool bEnabled;
        public SKeySettings diskEncryptionKey;
        public SKeySettings keyEncryptionKey;
    }

   
    /// <summary>
    /// Describes a virtual machine with its disks, network cards, endpoints, tags, security groups,
    /// schedules, owners, extensions and zones. The constructor creates every one of these lists
    /// empty except diskEncryptions, which stays null. strDisplayName, poweredState and createdTime
    /// are not set and keep null, 0 and DateTime.MinValue.
    /// </summary>
    public class SVMInfoLib
    {
        public SVMInfoLib()
        {
            strName = ""; strID = ""; strHostedService = ""; strDeployment = "";
            strSize = ""; strLocation = ""; strStorageAccount = "";
            resourceId = "";
            usedDiskSizeInGB = 0;
            // The chained assignment stores 0 into numOfCPUs and then into memorySizeInMB, widened
            // to long. numOfDisks starts at -1 rather than 0, so a default instance never reports
            // a disk count of zero.
            memorySizeInMB = numOfCPUs = 0; numOfDisks = -1;
            strDNSHostName = ""; strIPAddress = ""; strGuestOSName = "";
            templateType = ETemplateType.Unknown;
            templateVM = false;
            strGuestUserName = ""; strGuestUserPassword = ""; strSSHAddress = ""; strRDPAddress = "";
            // Each instance gets its own lists, so two SVMInfoLib objects share a disk or card
            // list only if a caller assigns one to the other.
            diskList = new List<SDiskInfoLib>();
            networkCards = new List<SNetworkCardInfoLib>();
            endpoints = new List<EndPoint>();
            strResourceId = "";
            tags = new Dictionary<string, string>();
            strAvailabilitySetId = "";
            nsgList = new List<SNetworkSecurityGroupInfoLib>();
            tagList = new List<STagInfoLib>();
            scheduleList = new List<SVirtualMachinePowerSchedule>();
			owners = new List<SVMOwnerInfoLib>();
			extensions = new List<SExtensionInfoLib>();
			availabilityZones = new List<string>();
            bManagedVM = false;
            diskEncryptions = null;
			hyperVGeneration = "";
		}

		/// <summary>
		/// A comma-separated view of availabilityZones. The setter replaces the whole list with
		/// whatever AzureUtils.GetAvailabilityZoneListFromString returns for value. The getter
		/// joins the list with commas, so ["1","3"] gives "1,3".
		/// </summary>
		public string strAvailabilityZones
		{
			set
			{
				availabilityZones = AzureUtils.GetAvailabilityZoneListFromString(value);
			}
			get
			{
				// A null list makes ?.Count null and the lifted comparison false, so a null list
				// and an empty list both return an empty string.
				if (availabilityZones?.Count > 0)
				{
					return string.Join(",", availabilityZones.ToArray());
				}
				else
				{
					return "";
				}
			}
		}
		public string strName;
		public string strDisplayName;
        public string strID;
        public string strHostedService;
        public string strDeployment;
        public string strSize;
        public string strLocation;
        public string strStorageAccount;
        /// <summary>
        /// resourceId and strResourceId are separate fields, each initialised to empty; nothing
        /// here keeps them equal.
        /// </summary>
        public string resourceId;
        public long usedDiskSizeInGB;
        public long memorySizeInMB;
        public int numOfCPUs;
        public int numOfDisks;
        public int poweredState;
        public string strDNSHostName;
        public string strIPAddress;
        public string strGuestOSName;
        public ETemplateType templateType;
        public bool templateVM;
        public string strGuestUserName;
        public string strGuestUserPassword;
        public string strSSHAddress;
        public string strRDPAddress;
        public DateTime createdTime;
        public List<SDiskInfoLib> diskList;
        public List<SNetworkCardInfoLib> networkCards;
        public List<EndPoint> endpoints;
        public string strResourceId;
		public Dictionary<string, string> tags;
		public string strAvailabilitySetId;
		public List<SNetworkSecurityGroupInfoLib> nsgList;
		public List<STagInfoLib> tagList;
		public List<SVirtualMachinePowerSchedule> scheduleList;
		/// <summary>
		/// Reuses SDiskInfoLib for per-disk encryption data. Unlike the other lists it is null by
		/// default, so check it before iterating.
		/// </summary>
		public List<SDiskInfoLib> diskEncryptions;
		public List<SVMOwnerInfoLib> owners;
        public List<SExtensionInfoLib> extensions;
        /// <summary>
        /// The backing list for strAvailabilityZones; editing it directly changes what that
        /// property's getter returns.
        /// </summary>
        public List<string> availabilityZones;

		public bool bManagedVM;
		public string hyperVGeneration;
    }

	/// <summary>
	/// Describes one storage blob. Only size and type are set, so name, uri, snapshot and metadata
	/// start null and time is DateTime.MinValue.
	/// </summary>
	public class SBlobInfoLib
    {
        public SBlobInfoLib()
        {
            size = 0; type = EBlobTypeLib.Unknown;
        }
        public string name;
        public string uri;
        public long size;
        public EBlobTypeLib type;
        public DateTime time;
        public string snapshot;
        public Dictionary<string, string> metadata;
    };

    /// <summary>
    /// Holds a page range as two offsets, both 0 by default; nothing here checks that start does
    /// not exceed end.
    /// </summary>
    public class SBlobPageRangeLib
    {
        public SBlobPageRangeLib()
        {
            start = 0;
            end = 0;
        }

        public long start;
        public long end;
    };

    /// <summary>
    /// Storage account details. The constructor makes every string empty, so an unset field reads
    /// as "" rather than null.
    /// </summary>
    public class SStorageAccountInfoLib
    {
        public SStorageAccountInfoLib()
        {
            strName = ""; strLocation = ""; strUrl = ""; strBlobUrl = "";
            strId = ""; strResourceGroup = ""; strAccountType = "";
        }
        public string strName;
        public string strLocation;
        public string strUrl;
        public string strBlobUrl;
        public string strId;
        public string strResourceGroup;
        public string strAccountType;
    }

    /// <summary>
    /// Holds the VMs, storage accounts, networks and security groups of one named scope. All four
    /// lists are created empty, so callers can Add to them directly.
    /// </summary>
    public class SDCInfoLib
    {
        public SDCInfoLib()
        {
            strName = "";
            vmInfoList = new List<SVMInfoLib>();
            storageAccountList = new List<SStorageAccountInfoLib>();
            nwList = new List<SNetworkInfoLib>();
            nsgList = new List<SNetworkSecurityGroupInfoLib>();
        }
        public string strName;
        public List<SVMInfoLib> vmInfoList;
        public List<SStorageAccountInfoLib> storageAccountList;
        public List<SNetworkInfoLib> nwList;
        public List<SNetworkSecurityGroupInfoLib> nsgList;
    }

    /// <summary>
    /// Has the same lists as SDCInfoLib plus a location and a tag list. The two are separate types,
    /// so one cannot be passed where the other is expected.
    /// </summary>
    public class SHostInfoLib
    {
        public SHostInfoLib()
        {
            strName = "";
            strLocation = "";
            vmInfoList = new List<SVMInfoLib>();
            storageAccountList = new List<SStorageAccountInfoLib>();
            nwList = new List<SNetworkInfoLib>();
            nsgList = new List<SNetworkSecurityGroupInfoLib>();
            tagList = new List<STagInfoLib>();
        }
        public string strName;
        public string strLocation;
        public List<SVMInfoLib> vmInfoList;
        public List<SStorageAccountInfoLib> storageAccountList;
        public List<SNetworkInfoLib> nwList;
        public List<SNetworkSecurityGroupInfoLib> nsgList;
        public List<STagInfoLib> tagList;
    }

    /// <summary>
    /// A virtual network with its subnets. The subnet list starts empty and each entry carries its
    /// own resource group and address space.
    /// </summary>
    public class SNetworkInfoLib
    {
        public SNetworkInfoLib()
        {
            strNetworkUuid = ""; strNetworkName = "";
            subnets = new List<SSubnetInfoLib>();
            location = "";
            resourceGroup = "";
        }
        public string strNetworkName;
        public string strNetworkUuid;
		public List<SSubnetInfoLib> subnets;
		public string location;
		public string resourceGroup;
	}


    public class SNetworkSecurityGroupInfoLib
    {
        public SNetworkSecurityGroupInfoLib()
        {
			strName = "";
            strID = "";
            strLocation = "";
        }
        public string strName;
		public string strID;
		public string strLocation;
    }

    /// <summary>
    /// The constructor sets every string to empty except privateIPAddress and privateIPAllocType,
    /// which stay null, and sets both flags to false.
    /// </summary>
    public class SNetworkCardInfoLib
    {
        public SNetworkCardInfoLib()
        {
            networkName = ""; macAddress = ""; connected = false;
            subnet = ""; publicIPaddress = ""; interfaceName = "";
            id = ""; isPrimary = false; securityGroup = ""; location = "";
            connectedVM = "";
            publicIPAddressId = ""; publicIpAllocationType = "";
            domainNameLabel = ""; fqdn = "";
        }
		public string networkName;
		public string macAddress;
		public bool connected;
        public string subnet;
        public string publicIPaddress;
        public string interfaceName;
        public string id;
        public string privateIPAddress;
        public string privateIPAllocType;
        public bool isPrimary;
		public string securityGroup;
		public string location;
        public string connectedVM;
        public string publicIPAddressId;
        public string publicIpAllocationType;
        public string domainNameLabel;
        public string fqdn;
	}

    /// <summary>
    /// A subnet entry whose five strings all start empty, including addressSpace, which is kept as
    /// text.
    /// </summary>
    public class SSubnetInfoLib
    {
        public SSubnetInfoLib()
        {
            strName = ""; strLabel = ""; id = "";
            resourceGroup = "";
            addressSpace = "";
        }
        public string strName;
        public string strLabel;
        public string id;
        public string resourceGroup;
		public string addressSpace;
    }

	/// <summary>
	/// id is the one field the constructor leaves null; name starts empty and the three flags start
	/// false.
	/// </summary>
	public class SVMOwnerInfoLib
	{
		public SVMOwnerInfoLib()
		{
			name = "";
			group = false;
            fullAccess = false;
            readAccess = false;
		}
		public string id;
		public string name;
		public bool group;
		public bool fullAccess;
		public bool readAccess;
    }

    /// <summary>
    /// A node in a resource tree. childResources starts empty and holds further SResourceInfoLib
    /// nodes, so code that visits every node must recurse or keep its own stack.
    /// </summary>
    public class SResourceInfoLib
    {
        public SResourceInfoLib()
        {
            Id = ""; subscription = ""; resourceGroup = ""; provider = ""; resourcename = "";
            type = EResourceType.Unknown;
            location = "";
            childResources = new List<SResourceInfoLib>();
        }
        public string Id;
        public string subscription;
        public string resourceGroup;
        public string provider;
        public string resourcename;
        public EResourceType type;
        public string location;
        public List<SResourceInfoLib> childResources;
    };

    /// <summary>
    /// An inventory tree node with an unsigned flags field starting at 0. Like SResourceInfoLib,
    /// its children list holds nodes of the same type.
    /// </summary>
    public class SInventoryInfoLib
    {
        public SInventoryInfoLib()
        {
            name = "";
            Id = "";
            type = EInventoryTypeLib.Unknown;
            flags = 0;
            children = new List<SInventoryInfoLib>();
        }
        public string name;
        public string Id;
        public EInventoryTypeLib type;
        public uint flags;
        public List<SInventoryInfoLib> children;
    };

    /// <summary>
    /// One tag as a name/value pair, both starting empty.
    /// </summary>
    public class STagInfoLib
    {
        public STagInfoLib()
        {
            strTagName = ""; strTagValue = "";
        }
        public string strTagName;
        public string strTagValue;
    }

    /// <summary>
    /// Describes a VM size with counts and capability flags, all starting at 0 or false.
    /// availabilityZones is a plain string here, whereas SVMInfoLib keeps a list behind a
    /// comma-joined string view.
    /// </summary>
    public class SVMSizeInfoLib
    {
        public SVMSizeInfoLib()
        {
            Id = ""; Name = "";
            numOfCpu = 0; numOfDisks = 0;
            memoryInMB = 0;
            numOfNICs = 0;
            bPremiumStorageCompatible = false;
            bGen2Compatible = false;
			bAcceleratedNetworkingCompatible = false;
			location = "";
            availabilityZones = "";
		}
		public string Id;
        public string Name;
        public int numOfCpu;
        public int numOfDisks;
        public int memoryInMB;
        public int numOfNICs;
        public bool bPremiumStorageCompatible;
        public bool bGen2Compatible;
        public bool bAcceleratedNetworkingCompatible;
		public string location;
		public string availabilityZones;
	}
   
    /// <summary>
    /// An availability set with fault and update domain counts starting at 0 and an empty tag
    /// dictionary.
    /// </summary>
    public class SVMAvailabilitySetInfoLib
    {
        public SVMAvailabilitySetInfoLib()
        {
            Id = ""; Name = "";
            Location = "";
            PlatformFaultDomainCount = 0;
            PlatformUpdateDomainCount = 0;
            Tags = new Dictionary<string, string>();
        }
		public string Id;
		public string Name;
		public string Location;
        public int PlatformFaultDomainCount;
        public int PlatformUpdateDomainCount;
        public Dictionary<string, string> Tags;
    }

	/// <summary>
	/// dtSASTokenCreationTime is stamped with local DateTime.Now when the entry is constructed. It
	/// therefore records construction time, not the moment strSASTokenCacheURI is assigned.
	/// </summary>
	public class SASTokenCacheEntry
	{
		public SASTokenCacheEntry()
		{
			strSASTokenCacheURI = "";
			dtSASTokenCreationTime = DateTime.Now;
		}
		public string strSASTokenCacheURI;
		public DateTime dtSASTokenCreationTime;
	}
	/// <summary>
	/// Unlike SASTokenCacheEntry, its creation time starts at new DateTime(), which is
	/// DateTime.MinValue, so an unset entry reads as the earliest possible time.
	/// </summary>
	public class ManagedDiskCacheBlobEntry
	{
		public ManagedDiskCacheBlobEntry()
		{
			strResourceGroup = ""; strManagedDiskName = ""; strSASTokenURI = "";
			diskSizeInGB = 0; blobSizeInBytes = 0; dtSASTokenCreationTime = new DateTime();
		}
		public string strResourceGroup;
		public string strManagedDiskName;
		public string strSASTokenURI;
		public int diskSizeInGB;
		public long blobSizeInBytes;
		public DateTime dtSASTokenCreationTime;
	}

	// PowerSchedule support
	public class SVirtualMachinePowerScheduleDailyRecurrenceSettings
	{
		/// <summary>
		/// The time of day is kept as text, and its format is not checked here.
		/// </summary>
		public string time;

		public SVirtualMachinePowerScheduleDailyRecurrenceSettings()
		{
			time = "";
		}
		public SVirtualMachinePowerScheduleDailyRecurrenceSettings(string time)
		{
			this.time = time;
		}
	}

	/// <summary>
	/// timeInMinutes is stored as a string, not a number; the default constructor empties all three
	/// values.
	/// </summary>
	public class SVirtualMachinePowerScheduleNotificationSettings
	{
		public string status;
		public string timeInMinutes;
		public string webhookUrl;

		public SVirtualMachinePowerScheduleNotificationSettings()
		{
			status = "";
			timeInMinutes = "";
			webhookUrl = "";
		}
		public SVirtualMachinePowerScheduleNotificationSettings(string status, string timeInMinutes, string webhookUrl)
		{
			this.status = status;
			this.timeInMinutes = timeInMinutes;
			this.webhookUrl = webhookUrl;
		}
	}

	/// <summary>
	/// The constructor does not create dailyRecurrence or notificationSettings, so both stay null
	/// until assigned; the four strings start empty.
	/// </summary>
	public class SVirtualMachinePowerSchedule
	{
		public string status;
		public string taskType;
		public SVirtualMachinePowerScheduleDailyRecurrenceSettings dailyRecurrence;
		public string timeZoneId;
		public SVirtualMachinePowerScheduleNotificationSettings notificationSettings;
		public string targetResourceId;

		public SVirtualMachinePowerSchedule()
		{
			status = "";
			taskType = "";
			timeZoneId = "";
			targetResourceId = "";
		}
	}

	/// <summary>
	/// Bundles a VM description with restore-related strings and flags. virtualMachine starts as a
	/// new SVMInfoLib, the strings start empty and all three flags start false.
	/// </summary>
	public class SVirtualMachineConfiguration
	{
		public SVirtualMachineConfiguration()
		{
			virtualMachine = new SVMInfoLib();
			osDisk = string.Empty;
			sourceVMConfiguration = string.Empty;
			strDekBkp = string.Empty;
			strKekBkp = string.Empty;
			bCreatePublicIP = false;
            bIsInPlaceRestore = false;
            bRestoreAsManagedVM = false;
		}
		public SVMInfoLib virtualMachine;
		public string osDisk;
		public string sourceVMConfiguration;
		public string strDekBkp;
		public string strKekBkp;
		public bool bCreatePublicIP;
        public bool bIsInPlaceRestore;
        public bool bRestoreAsManagedVM;
	}

    /// <summary>
    /// Collects managed snapshot ids and blob snapshot URIs in two separate lists, both created
    /// empty.
    /// </summary>
    public class SSnapshotMetadata
    {
        public SSnapshotMetadata()
        {
            listManagedSnapshotIDs = new List<string>();
            listBlobSnapshotURIs = new List<string>();
        }
        public List<string> listManagedSnapshotIDs;
        public List<string> listBlobSnapshotURIs;
    }

	/// <summary>
	/// Auto-properties with no constructor, so both ints start at 0 and geoRedundantBackup starts
	/// null.
	/// </summary>
	public class SDBInstanceInfoLibStorageProfile
    {
		public int backupRetentionDays { get; set; }
		public string geoRedundantBackup { get; set; }
		public int storageMB { get; set; }
    }

	/// <summary>
	/// Also has no constructor: every string and storageProfile start null, and replicaCapacity
	/// starts at 0.
	/// </summary>
	public class SDBInstanceInfoLibProperties
    {
		public string administratorLogin { get; set; }
		public SDBInstanceInfoLibStorageProfile storageProfile { get; set; }
		public string version { get; set; }
		public string sslEnforcement { get; set; }
		public string userVisibleState { get; set; }
		public string fullyQualifiedDomainName { get; set; }
		public string earliestRestoreDate { get; set; }
		public string replicationRole { get; set; }
		public string masterServerId { get; set; }
		public int replicaCapacity { get; set; }
    }

	/// <summary>
	/// Has the fields of SDBInstanceInfoLibProperties and SDBInstanceInfoLibStorageProfile together
	/// with id, location, name and type in one flat object. The default constructor gives empty
	/// strings and zero numbers.
	/// </summary>
	public class SDBInstanceInfoLib
    {
		public SDBInstanceInfoLib()
        {
			id = "";
			location = "";
			name = "";
			type = "";
			administratorLogin = "";
			version = "";
			sslEnforcement = "";
			userVisibleState = "";
			fullyQualifiedDomainName = "";
			earliestRestoreDate = "";
			replicationRole = "";
			masterServerId = "";
			replicaCapacity = 0;
			backupRetentionDays = 0;
			geoRedundantBackup = "";
			storageMB = 0;
		}

		/// <summary>
		/// Replaces each null string argument with "". Passing null for version_in stores version =
		/// "", so after either constructor no string field is null. Int arguments are stored
		/// unchanged, including negative values.
		/// </summary>
		public SDBInstanceInfoLib(
			string id_in,
			string location_in,
			string name_in,
			string type_in,
			string administratorLogin_in,
			string version_in,
			string sslEnforcement_in,
			string userVisibleState_in,
			string fullyQualifiedDomainName_in,
			string earliestRestoreDate_in,
			string replicationRole_in,
			string masterServerId_in,
			int replicaCapacity_in,
			int backupRetentionDays_in,
			string geoRedundantBackup_in,
			int storageMB_in
        )
        {
			id = (id_in == null) ? "" : id_in;
			location = (location_in == null) ? "" : location_in;
			name = (name_in == null) ? "" : name_in;
			type = (type_in == null) ? "" : type_in;
			administratorLogin = (administratorLogin_in == null) ? "" : administratorLogin_in;
			version = (version_in == null) ? "" : version_in;
			sslEnforcement = (sslEnforcement_in == null) ? "" : sslEnforcement_in;
			userVisibleState = (userVisibleState_in == null) ? "" : userVisibleState_in;
			fullyQualifiedDomainName = (fullyQualifiedDomainName_in == null) ? "" : fullyQualifiedDomainName_in;
			earliestRestoreDate = (earliestRestoreDate_in == null) ? "" : earliestRestoreDate_in;
			replicationRole = (replicationRole_in == null) ? "" : replicationRole_in;
			masterServerId = (masterServerId_in == null) ? "" : masterServerId_in;
			replicaCapacity = replicaCapacity_in;
			backupRetentionDays = backupRetentionDays_in;
			geoRedundantBackup = (geoRedundantBackup_in == null) ? "" : geoRedundantBackup_in;
			storageMB = storageMB_in;
		}
		
		public string id;
		public string location;
		public string name;
		public string type;
		public string administratorLogin;
		public string version;
		public string sslEnforcement;
		public string userVisibleState;
		public string fullyQualifiedDomainName;
		public string earliestRestoreDate;
		public string replicationRole;
		public string masterServerId;
		public int replicaCapacity;
		public int backupRetentionDays;
		public string geoRedundantBackup;
		public int storageMB;
	}
}

#endregion
