/*
 * Plain data classes carry cloud inventory between discovery, backup and restore code. A VM record
 * (SVMInfoLib) gathers its disks, network cards, endpoints, tags, power schedules, owners and
 * extensions, while the container records (SDCInfoLib, SHostInfoLib) hold lists of VMs, storage
 * accounts, networks and security groups. Nearly every default constructor sets strings to "" and
 * creates empty lists, so consumers can read or append without null checks; the few fields left
 * null are noted where they occur. Several records are filled straight from SDK models (restore
 * point collections, snapshots, disk restore points) by flattening nested properties. SVMInfoLib
 * is the only class with behaviour beyond storage: a comma-joined zone property and a JSON
 * ToString.
 */
using System;
using System.Collections.Generic;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.DevTestLab.Schedules;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;

namespace AzureSDKWrapper
{
    //
    // VM related structures
    //
    public class SVMInfoLib
    {
        public String strName;
        /// <summary>
        /// The constructor never sets strDisplayName, strArchitecture, poweredState, createdTime,
        /// bEnableBootDiagnostics or bootDiagnosticsStorageAccount, so those strings start as null
        /// and the value types start at their defaults.
        /// </summary>
        public String strDisplayName;
        public String strID;
        public String strHostedService;
        public String strDeployment;
        public String strSize;
        public String strLocation;
        public String strStorageAccount;
        public String resourceId;
        public string strProximityPlacementGroupId;
        public string strKeyvaultId;
        public string strArchitecture;
        /// <summary>
        /// The two sizes are 64-bit, while the CPU and disk counts below are 32-bit. The
        /// constructor zeroes all three of usedDiskSizeInGB, memorySizeInMB and numOfCPUs with one
        /// chained assignment.
        /// </summary>
        public Int64  usedDiskSizeInGB;
        public Int64  memorySizeInMB;
        public Int32  numOfCPUs;
        public Int32  numOfDisks;
        /// <summary>
        /// poweredState is a raw int holding an ePoweredState value, with no constructor default, so
        /// a new record reads 0.
        /// </summary>
        public int poweredState;
        public enum ePoweredState
        {
            POWERED_UNKNOWN = -1,
            POWERED_OFF = 0,
            POWERED_ON = 1,
        }
        public String strDNSHostName;
        public String strIPAddress;
        public String strGuestOSName;
        /// <summary>
        /// templateType starts at ETemplateType.Unknown and templateVM starts at false; nothing
        /// here keeps the two consistent with each other.
        /// </summary>
        public ETemplateType templateType;
        public bool templateVM;
        public String strGuestUserName;
        /// <summary>
        /// This password is a plain public field and is part of the object that ToString
        /// serialises; ToString passes that JSON through ObscurePasswordsInJSON before returning
        /// it.
        /// </summary>
        public String strGuestUserPassword;
        public String strSSHAddress;
        public String strRDPAddress;
        public DateTime createdTime;
        public List<SDiskInfoLib> diskList;
        public List<SNetworkCardInfoLib> networkCards;
        public List<EndPoint> endpoints;
        /// <summary>
        /// strResourceId exists alongside resourceId. The constructor sets both to "", and nothing
        /// in this class copies one into the other.
        /// </summary>
        public String strResourceId;
        /// <summary>
        /// tags (a dictionary) and tagList (a list of STagInfoLib) are two separate tag stores.
        /// Both start empty, and nothing here keeps them in sync.
        /// </summary>
        public Dictionary<String, String> tags;
        public String strAvailabilitySetId;
        public bool bManagedVM;
        /// <summary>
        /// The field initializer runs before the constructor body, and the constructor does not
        /// assign this field, so every new record starts with true.
        /// </summary>
        public bool bRestoreConfigVMTags = true;
        public string hyperVGeneration;
        public List<SNetworkSecurityGroupInfoLib> nsgList;
        public List<STagInfoLib> tagList;
        public List<SVirtualMachinePowerSchedule> scheduleList;
        /// <summary>
        /// powerSchedule holds a single Schedule from the DevTestLab namespace and is explicitly
        /// null after construction, whereas scheduleList starts as an empty list.
        /// </summary>
        public Schedule powerSchedule;
        public List<SVMOwnerInfoLib> owners;
        /// <summary>
        /// This is the backing list for strAvailabilityZones. Reading or writing either one affects
        /// the other.
        /// </summary>
        public List<string> availabilityZones;
        public string strAvailabilityZones {
            get {
                // The null-conditional makes the count null when the list itself is null, and null
                // > 0 is false. A null list therefore returns "" instead of throwing, and an empty
                // list does the same.
                if(availabilityZones?.Count > 0)
                {
                    // The zones are joined with commas and no spaces. For example, a list of "1"
                    // and "3" returns "1,3".
                    return String.Join(",", availabilityZones.ToArray());
                }
                return "";
            }
            set {
                // The setter replaces the whole list with whatever the helper returns. Because the
                // getter joins with commas, a string written here reads back unchanged only if the
                // helper's list holds the same items in the same order.
                availabilityZones = AzureUtils.GetAvailabilityZoneListFromString(value);
	    }
        }
        /// <summary>
        /// diskEncryptions is the only list property the constructor leaves null. Code that
        /// iterates it has to check for null first.
        /// </summary>
        public List<AzureSDKWrapper.AzureCommon.AzureDiskDetail> diskEncryptions { get; set;}
        /// <summary>
        /// The constructor gives extensions an empty list, using the VirtualMachineExtension type
        /// from the imported extensions namespace.
        /// </summary>
        public List<AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions.VirtualMachineExtension> extensions;
        public bool bEnableBootDiagnostics;
        public string bootDiagnosticsStorageAccount;

        public SVMInfoLib()
        {
            strName = "";
            strID = "";
            strHostedService = "";
            strDeployment = "";
            strSize = "";
            strLocation = "";
            strStorageAccount = "";
            resourceId = "";
            strProximityPlacementGroupId = "";
            strKeyvaultId = "";
            // The chained assignment evaluates numOfCPUs = 0 as an Int32 first. That zero is then
            // widened to Int64 for memorySizeInMB and usedDiskSizeInGB.
            usedDiskSizeInGB = memorySizeInMB = numOfCPUs = 0;
            // numOfDisks starts at -1, not 0, so a record whose disk count was later set to 0 can
            // be told apart from one whose count was never filled in.
            numOfDisks = -1;
            strDNSHostName = "";
            strIPAddress = "";
            strGuestOSName = "";
            templateType = ETemplateType.Unknown;
            templateVM = false;
            strGuestUserName = "";
            strGuestUserPassword = "";
            strSSHAddress = "";
            strRDPAddress = "";
            diskList = new List<SDiskInfoLib> ();
            networkCards = new List<SNetworkCardInfoLib> ();
            endpoints = new List<EndPoint> ();
            strResourceId = "";
            tags = new Dictionary<string, string>();
            strAvailabilitySetId = "";
            bManagedVM = false;
            nsgList = new List<SNetworkSecurityGroupInfoLib>();
            tagList = new List<STagInfoLib>();
            scheduleList = new List<SVirtualMachinePowerSchedule>();
            // powerSchedule and diskEncryptions (two lines down) are set to null explicitly; every
            // other reference field in the constructor gets an empty value.
            powerSchedule = null;
            owners = new List<SVMOwnerInfoLib>();
            diskEncryptions = null;
            extensions = new List<VirtualMachineExtension>();
            availabilityZones = new List<string>();
            hyperVGeneration = "";
        }

        /// <summary>
        /// Convert the object to string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The object is serialised with ObjectToJson<SVMInfoLib>, and that JSON is then run
            // through ObscurePasswordsInJSON. Callers therefore receive the processed string, not
            // the raw serialisation.
            return AzureUtils.ObscurePasswordsInJSON(AzureUtils.ObjectToJson<SVMInfoLib>(this, true));
        }
    };

    /// <summary>
    /// SBlobInfoLib's constructor sets only size and type. name, uri, snapshot and metadata stay
    /// null, so metadata must be null-checked before any key lookup.
    /// </summary>
    public class SBlobInfoLib
    {
        public String name;
        public String uri;
        public Int64 size;
        public EBlobTypeLib type;
        public DateTime time;
        public String snapshot;
        public Dictionary<String, String> metadata;

        public SBlobInfoLib()
        {
            size = 0;
            type = EBlobTypeLib.Unknown;
        }
    }

    public class SBlobPageRangeLib
    {
        /// <summary>
        /// start and end both default to 0. Nothing here checks that end is not below start.
        /// </summary>
        public Int64 start;
        public Int64 end;

        public SBlobPageRangeLib()
        {
            start = 0;
            end = 0;
        }
    }

    /// <summary>
    /// StorageAccount related structure
    /// </summary>
    public class SStorageAccountInfoLib
    {
        public String strName;
        public String strLocation;
        public String strUrl;
        public String strBlobUrl;
        public String strId;
        public String strResourceGroup;
        public String strAccountType;

        /// <summary>
        /// Every string in the storage account record starts as "", so an unfilled record has empty
        /// names and URLs rather than nulls.
        /// </summary>
        public SStorageAccountInfoLib()
        {
            strName = "";
            strLocation = "";
            strUrl = "";
            strBlobUrl = "";
            strId = "";
            strResourceGroup = "";
            strAccountType = "";
        }
    };


    /// <summary>
    /// VCenter/vCloudDirector representation
    /// </summary>
    public class SDCInfoLib
    {
        /// <summary>
        /// This container holds a name plus four inventory lists, all created empty. Unlike
        /// SHostInfoLib, it has no location or tag list.
        /// </summary>
        public String strName;
        public List<SVMInfoLib> vmInfoList;
        public List<SStorageAccountInfoLib> storageAccountList;
        public List<SNetworkInfoLib> nwList;
        public List<SNetworkSecurityGroupInfoLib> nsgList;

        public SDCInfoLib()
        {
            strName = "";
            vmInfoList = new List<SVMInfoLib>();
            storageAccountList = new List<SStorageAccountInfoLib>();
            nwList = new List<SNetworkInfoLib>();
            nsgList = new List<SNetworkSecurityGroupInfoLib>();
        }
    }

    /// <summary>
    /// Hypervisor representation
    /// </summary>
    public class SHostInfoLib
    {
        /// <summary>
        /// SHostInfoLib has the same lists as SDCInfoLib, plus strLocation and tagList.
        /// </summary>
        public String strName;
        public String strLocation;
        public List<SVMInfoLib> vmInfoList;
        public List<SStorageAccountInfoLib> storageAccountList;
        public List<SNetworkInfoLib> nwList;
        public List<SNetworkSecurityGroupInfoLib> nsgList;
        public List<STagInfoLib> tagList;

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
    }

    // Virtual Network Related Structures
    public class SNetworkInfoLib
    {
        public String strNetworkName;
        public String strNetworkUuid;
        /// <summary>
        /// Each network owns its subnets list, which is created empty for a new network.
        /// </summary>
        public List<SSubnetInfoLib> subnets;
        public String location;
        public String resourceGroup;

        public SNetworkInfoLib()
        {
            strNetworkUuid = "";
            strNetworkName = "";
            subnets = new List<SSubnetInfoLib>();
            location = "";
            resourceGroup = "";
        }
    }

    public class SNetworkSecurityGroupInfoLib
    {
        public String strName;
        public String strID;
        public String strLocation;

        public SNetworkSecurityGroupInfoLib()
        {
            strName = "";
            strID = "";
            strLocation = "";
        }
    }

    public class SNetworkCardInfoLib
    {
        /// <summary>
        /// In the network card record, privateIPAddress and privateIPAllocType are missing from the
        /// constructor and stay null, while every other string starts as "".
        /// </summary>
        public String networkName;
        public String macAddress;
        public bool   connected;
        public String subnet;
        public String publicIPaddress;
        public String interfaceName;
        public String ipconfigName;
        public String id;
        public String privateIPAddress;
        public String privateIPAllocType;
        public bool isPrimary;
        public String securityGroup;
        public String location;
        public String connectedVM;
        public String publicIPAddressId;
        public String publicIPPrefixId;
        public String publicIpAllocationType;
        public String domainNameLabel;
        public String fqdn;
        /// <summary>
        /// On a network card, tags is a list of STagInfoLib entries, not a name-to-value dictionary
        /// as on SVMInfoLib.
        /// </summary>
        public List<STagInfoLib> tags;
        /// <summary>
        /// Both input-level fields start at SPropertyInputLevel.FROM_USER_OPTIONS; the constructor
        /// sets no other value for them.
        /// </summary>
        public SPropertyInputLevel privateIPAddressInputLevel;
        public SPropertyInputLevel publicIPAddressInputLevel;
        /// <summary>
        /// applicationSecurityGroups starts as an empty list of SApplicationSecurityGroupInfoLib
        /// records.
        /// </summary>
        public List<SApplicationSecurityGroupInfoLib> applicationSecurityGroups;

        public SNetworkCardInfoLib()
        {
            networkName = "";
            macAddress = "";
            connected = false;
            subnet = "";
            publicIPaddress = "";
            interfaceName = "";
            ipconfigName = "";
            id = "";
            isPrimary = false;
            securityGroup = "";
            location = "";
            connectedVM = "";
            publicIPAddressId = "";
            publicIPPrefixId = "";
            publicIpAllocationType = "";
            domainNameLabel = "";
            fqdn = "";
            tags = new List<STagInfoLib>();
            privateIPAddressInputLevel = SPropertyInputLevel.FROM_USER_OPTIONS;
            publicIPAddressInputLevel = SPropertyInputLevel.FROM_USER_OPTIONS;
            applicationSecurityGroups = new List<SApplicationSecurityGroupInfoLib>();
        }
    }

    public class SSubnetInfoLib
    {
        public String strName;
        public String strLabel;
        public String id;
        public String resourceGroup;
        public String addressSpace;

        public SSubnetInfoLib()
        {
            strName = "";
            strLabel = "";
            id = "";
            resourceGroup = "";
            addressSpace = "";
        }
    }

    /// <summary>
    /// VM Owner information
    /// </summary>
    public class SVMOwnerInfoLib
    {
        /// <summary>
        /// The constructor does not set id, so an owner record starts with a null id and an empty
        /// name.
        /// </summary>
        public string id;
        public String name;
        public bool group;
        public bool fullAccess;
        public bool readAccess;

        public SVMOwnerInfoLib()
        {
            name = "";
            group = false;
            fullAccess = false;
            readAccess = false;
        }
    }

    public class SResourceInfoLib
    {
        public String Id;
        public String subscription;
        public String resourceGroup;
        public String provider;
        public String resourcename;
        public EResourceType baseType;
        public String location;
        /// <summary>
        /// childResources makes SResourceInfoLib a tree. Each node gets its own empty list, so a
        /// leaf has an empty list rather than null and recursive walks need no null check.
        /// </summary>
        public List<SResourceInfoLib> childResources;

        public SResourceInfoLib()
        {
            Id = "";
            subscription = "";
            resourceGroup = "";
            provider = "";
            resourcename = "";
            baseType = EResourceType.Unknown;
            location = "";
            childResources = new List<SResourceInfoLib>();
        }
    }

    public class SInventoryInfoLib
    {
        public String name;
        public String Id;
        public String guestOSName;
        public EInventoryTypeLib type;
        /// <summary>
        /// flags is an unsigned bit field that starts at 0. No bit meanings are defined in this
        /// file.
        /// </summary>
        public uint flags;
        /// <summary>
        /// children forms the same kind of tree as SResourceInfoLib.childResources, with an empty
        /// list on every leaf.
        /// </summary>
        public List<SInventoryInfoLib> children;

        public SInventoryInfoLib()
        {
            name = "";
            Id = "";
            guestOSName = "";
            type = EInventoryTypeLib.Unknown;
            flags = 0;
            children = new List<SInventoryInfoLib>();
        }
    }

    public class STagInfoLib
    {
        public String strTagName;
        public String strTagValue;

        public STagInfoLib()
        {
            strTagName = "";
            strTagValue = "";
        }
    }

    public class SVMSizeInfoLib
    {
        public String Id;
        public String Name;
        public Int32 numOfCpu;
        public Int32 numOfDisks;
        public Int32 memoryInMB;
        public Int32 numOfNICs;
        public bool bPremiumStorageCompatible;
        public bool bGen2Compatible;
        public bool bAcceleratedNetworkingCompatible;
        public string location;
        /// <summary>
        /// In this class, availabilityZones is a single string. This matches the comma-joined form
        /// of SVMInfoLib.strAvailabilityZones, not that class's list.
        /// </summary>
        public string availabilityZones;
        public string cpuArchitectureType;
        public SVMSizeInfoLib()
        {
            Id = "";
            Name = "";
            numOfCpu = 0;
            numOfDisks = 0;
            memoryInMB = 0;
            numOfNICs = 0;
            bPremiumStorageCompatible = false;
            bGen2Compatible = false;
            bAcceleratedNetworkingCompatible = false;
            location = "";
            availabilityZones = "";
            cpuArchitectureType = "";
        }
    }

    public class SAvailabilitySetInfoLib
    {
        public string Id;
        public string Name;
        public string Location;
        public string ProximityPlacementGroupId;
        /// <summary>
        /// The fault-domain and update-domain counts start at 0 until they are filled from real
        /// data.
        /// </summary>
        public Int32 PlatformFaultDomainCount;
        public Int32 PlatformUpdateDomainCount;
        public Dictionary<string, string> Tags;
        /// <summary>
        /// VirtualMachines holds plain strings, not SVMInfoLib records, and starts empty along with
        /// Tags.
        /// </summary>
        public List<string> VirtualMachines;

        public SAvailabilitySetInfoLib()
        {
            Id = "";
            Name = "";
            Location = "";
            ProximityPlacementGroupId = "";
            PlatformFaultDomainCount = 0;
            PlatformUpdateDomainCount = 0;
            Tags = new Dictionary<string, string>();
            VirtualMachines = new List<string>();
        }
    }


    /// <summary>
    /// Cache entries
    /// </summary>
    public class SASTokenCacheEntry
    {
        public string strSASTokenCacheURI;
        public DateTime dtSASTokenCreationTime;

        public SASTokenCacheEntry()
        {
            strSASTokenCacheURI = "";
            // DateTime.Now stamps the entry with local time at construction, so a new entry counts
            // as freshly created unless the caller overwrites the time.
            dtSASTokenCreationTime = DateTime.Now;
        }
    }

    public class ManagedDiskCacheBlobEntry
    {
        public string strResourceGroup;
        public string strManagedDiskName;
        public string strSASTokenURI;
        /// <summary>
        /// The disk size is an int in gigabytes, while the blob size is an Int64 in bytes; both
        /// start at 0.
        /// </summary>
        public int diskSizeInGB;
        public Int64 blobSizeInBytes;
        public DateTime dtSASTokenCreationTime;

        public ManagedDiskCacheBlobEntry()
        {
            strResourceGroup = "";
            strManagedDiskName = "";
            strSASTokenURI = "";
            diskSizeInGB = 0;
            blobSizeInBytes = 0;
            // new DateTime() equals DateTime.MinValue. Unlike SASTokenCacheEntry, this entry
            // therefore looks as old as possible until the caller sets the creation time.
            dtSASTokenCreationTime = new DateTime();
        }
    }


    /// <summary>
    /// VM POWER SCHEDULE
    /// </summary>
    public class SVirtualMachinePowerScheduleDailyRecurrenceSettings
    {
        /// <summary>
        /// The time is kept as a string. The parameterless constructor sets it to "", and the other
        /// constructor stores its argument as given, including null.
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

    public class SVirtualMachinePowerScheduleNotificationSettings
    {
        public string status;
        /// <summary>
        /// timeInMinutes is stored as a string, not a number. All three notification fields start
        /// as "".
        /// </summary>
        public string timeInMinutes;
        public string webhookUrl;

        public SVirtualMachinePowerScheduleNotificationSettings()
        {
            status = "";
            timeInMinutes = "";
            webhookUrl = "";
        }

        /// <summary>
        /// The three arguments are copied unchanged; unlike SDBInstanceInfoLib, a null argument is
        /// not replaced with "".
        /// </summary>
        public SVirtualMachinePowerScheduleNotificationSettings(string status, string timeInMinutes, string webhookUrl)
        {
            this.status = status;
            this.timeInMinutes = timeInMinutes;
            this.webhookUrl = webhookUrl;
        }
    }

    public class SVirtualMachinePowerSchedule
    {
        public string status;
        public string taskType;
        /// <summary>
        /// The constructor does not create dailyRecurrence or notificationSettings, so both stay
        /// null while the string fields start as "".
        /// </summary>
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
    /// Virtual Machine configuration
    /// </summary>
    public class SVirtualMachineConfiguration
    {
        public SVMInfoLib virtualMachine;
        public string osDisk;
        public string sourceVMConfiguration;
        /// <summary>
        /// strDekBkp and strKekBkp start as string.Empty, like osDisk and sourceVMConfiguration.
        /// </summary>
        public string strDekBkp;
        public string strKekBkp;
        public bool bCreatePublicIP;
        public bool bIsInPlaceRestore;
        public bool bRestoreAsManagedVM;

        public SVirtualMachineConfiguration()
        {
            // A fresh SVMInfoLib is created here, so a new configuration already has a VM record
            // with empty, non-null lists.
            virtualMachine = new SVMInfoLib();
            osDisk = string.Empty;
            sourceVMConfiguration = string.Empty;
            strDekBkp = string.Empty;
            strKekBkp = string.Empty;
            bCreatePublicIP = false;
            bIsInPlaceRestore = false;
            bRestoreAsManagedVM = false;
        }

    }

    public class SSnapshotMetadata
    {
        /// <summary>
        /// Managed snapshot IDs and blob snapshot URIs are kept in two separate lists; both start
        /// empty.
        /// </summary>
        public List<String> listManagedSnapshotIDs;
        public List<String> listBlobSnapshotURIs;

        public SSnapshotMetadata()
        {
            this.listManagedSnapshotIDs = new List<String>();
            this.listBlobSnapshotURIs = new List<String>();
        }
    }

    /**************************************************/
    /**************** Azure DB Services ***************/
    /**************************************************/

	public class SDBInstanceInfoLibStorageProfile
    {
        /// <summary>
        /// The DB property classes have no constructors. Their ints start at 0, and their strings
        /// and nested objects start as null until assigned.
        /// </summary>
        public int backupRetentionDays { get; set; }
        public string geoRedundantBackup { get; set; }
        public int storageMB { get; set; }
    }
    public class SDBInstanceInfoLibStorage
    {
        public int storageSizeGB { get; set; }
    }
    public class SDBInstanceInfoLibBackup
    {
        public int backupRetentionDays { get; set; }
        public string geoRedundantBackup { get; set; }
        public string earliestRestoreDate { get; set; }
    }

    /// <summary>
    /// This nested shape keeps storage profile, storage and backup as child objects, while
    /// SDBInstanceInfoLib holds similar values as flat fields. backupRetentionDays and
    /// geoRedundantBackup appear in both storageProfile and backup.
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
        public SDBInstanceInfoLibStorage storage { get; set; }
        public SDBInstanceInfoLibBackup backup { get; set; }
    }

    public class SDBInstanceInfoLib
    {
        public string  id;
        public string  location;
        public string  name;
        public string  type;
        public string  administratorLogin;
        public string  version;
        public string  sslEnforcement;
        public string  userVisibleState;
        public string fullyQualifiedDomainName;
        public string earliestRestoreDate;
        public string replicationRole;
        public string masterServerId;
        public int	replicaCapacity;
        public int	backupRetentionDays;
        public string geoRedundantBackup;
        public int	storageMB;


        /// <summary>
        /// Every string starts as "" and every int starts as 0, matching what the parameterised
        /// constructor produces for null strings.
        /// </summary>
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
        /// Each string parameter that is null becomes "", while the ints are copied as they are,
        /// negatives included. For example, passing null for version_in leaves version as "".
        /// </summary>
        public SDBInstanceInfoLib(string id_in,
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
                                  int storageMB_in)
        {
            id = id_in == null ? "" : id_in;
            location = location_in == null ? "" : location_in;
            name = name_in == null ? "" : name_in;
            type = type_in == null ? "" : type_in;
            administratorLogin = administratorLogin_in == null ? "" : administratorLogin_in;
            version = version_in == null ? "" : version_in;
            sslEnforcement = sslEnforcement_in == null ? "" : sslEnforcement_in;
            userVisibleState = userVisibleState_in == null ? "" : userVisibleState_in;
            fullyQualifiedDomainName = fullyQualifiedDomainName_in == null ? "" : fullyQualifiedDomainName_in;
            earliestRestoreDate = earliestRestoreDate_in == null ? "" : earliestRestoreDate_in;
            replicationRole = replicationRole_in == null ? "" : replicationRole_in;
            masterServerId = masterServerId_in == null ? "" : masterServerId_in;
            replicaCapacity = replicaCapacity_in;
            backupRetentionDays = backupRetentionDays_in;
            geoRedundantBackup = geoRedundantBackup_in == null ? "" : geoRedundantBackup_in;
            storageMB = storageMB_in;
        }

    }

    /// <summary>
    /// Structure to define Extension for a VM
    /// </summary>
    public class SExtensionInfoLib
    {
        public string id;
        public string name;
        public string type; 
        public string publisher;
        public string forceUpdateTag;
        public string typeHandlerVersion;
        public string provisioningState;
        public string location;
        public bool autoUpgradeMinorVersion;
        /// <summary>
        /// tags is typed as SInventoryInfoLib, not as a tag list. The constructor gives it a new
        /// instance, so it is never null after construction.
        /// </summary>
        public SInventoryInfoLib tags;
        public IExtensionSettings settings;

        /// <summary>
        /// Only tags, settings and autoUpgradeMinorVersion are set, so id, name, type, publisher
        /// and the other strings start as null.
        /// </summary>
        public SExtensionInfoLib()
        {
            tags = new SInventoryInfoLib();
            settings = null;
            // autoUpgradeMinorVersion defaults to true, unlike most booleans in this file, which
            // start as false.
            autoUpgradeMinorVersion = true;
        }
    }

    /// <summary>
    /// Settings of a VM extension (SExtensionInfoLib.settings); each extension has its own class
    /// </summary>
    public interface IExtensionSettings
    {
    }

    /// <summary>
    /// Encryption Extension
    /// </summary>
    public class SEncryptionExtensionSettings : IExtensionSettings
    {
        public string operation;
        public string keyVaultUrl;
        public string keyVaultResourceId;
        public string keyEncryptionAlgorithm;
        public string kekUrl;
        public string kekVaultResourceId;
        public string volumeType;
        /// <summary>
        /// Only operation, volumeType and keyEncryptionAlgorithm get defaults. The key vault and
        /// KEK URL and ID fields stay null until they are set.
        /// </summary>
        public SEncryptionExtensionSettings()
        {
            operation = "EnableEncryption";
            volumeType = "All";
            keyEncryptionAlgorithm = "RSA-OAEP";
        }
    }

    /// <exclude/>
    public class SCreateDBServerReqLib
    {
        public EAzureDBServerTypeLib serverType;
        public String serverName;
        public String region;
        public String resourceGroup;
        public String adminUser;
        public String adminPassword;
        public String computeClass;
        public int vCores; 
        public String skuTier;
        public int storageSize;
        public String dbVersion;


        /// <summary>
        /// serverType starts at EAzureDBServerTypeLib.Unknown, and vCores and storageSize start at
        /// 0. No value is checked here.
        /// </summary>
        public SCreateDBServerReqLib()
        {
            serverType = EAzureDBServerTypeLib.Unknown;
            serverName = "";
            region = "";
            resourceGroup = "";
            adminUser = "";
            adminPassword = "";
            computeClass = "";
            vCores = 0;
            skuTier = "";
            storageSize = 0;
            dbVersion = "";
        }
    }

    /// <exclude/>
    public class SCreateDBServerFirewallRuleReqLib
    {
        public EAzureDBServerTypeLib serverType;
        public string serverName;
        public string region;
        public string resourceGroup;
        public string firewallRuleName;
        /// <summary>
        /// The start and end IP addresses are plain strings with no format or ordering check.
        /// </summary>
        public string startIpAddress;
        public string endIpAddress;

        public SCreateDBServerFirewallRuleReqLib()
        {
            serverType = EAzureDBServerTypeLib.Unknown;
            serverName = "";
            region = "";
            resourceGroup = "";
            firewallRuleName = "";
            startIpAddress = "";
            endIpAddress = "";
        }
    }

    /// <exclude/>
    public class SDBInstanceFilterLib
    {
        // Whether DB instance filtering is enabled
        public bool Enabled;

        // The list of DB instances which are enabled for protection
        public List<string> DBIdentifierList;

        // The engine type that we want to back up
        public SDBEngineLib DBEngineType;

        /// <summary>
        /// A new filter is disabled, has an empty identifier list and has engine type
        /// SDBEngineLib.None.
        /// </summary>
        public SDBInstanceFilterLib()
        {
            Enabled = false;
            DBIdentifierList = new List<string>();
            DBEngineType = SDBEngineLib.None;
        }

        /// <summary>
        /// This copy constructor builds a new list, so adding to or removing from one filter's list
        /// does not change the other. A null argument throws NullReferenceException at the first
        /// field access, and a null source list makes AddRange throw ArgumentNullException.
        /// </summary>
        public SDBInstanceFilterLib(SDBInstanceFilterLib dbInstanceFilterLib)
        {
            Enabled = dbInstanceFilterLib.Enabled;
            DBEngineType = dbInstanceFilterLib.DBEngineType;

            DBIdentifierList = new List<string>();
            DBIdentifierList.AddRange(dbInstanceFilterLib.DBIdentifierList);
        }
    }

    /// <summary>
    /// DiskEncryptionSetInfoLib
    /// </summary>
    public class SDiskEncryptionSetLib
    {
        /// <summary>
        /// This class sets its defaults through field initializers instead of a constructor; every
        /// string starts as "".
        /// </summary>
        public string name = "";
        public string resourceId = "";
        public string location = "";
        public string sourceVaultId = "";
        public string keyUrl = "";
        public string encryptionType = "";
    }

    public class SPublicIPInfoLib
    {
        public string strName;
        public string strID;
        public string strRegion;
        public string strResourceGroup;
        public string strAddress;
        public string strVersion;
        public string strAllocationMethod;
        public string strSKU;

        /// <summary>
        /// Every public IP string starts as "", so an unfilled record has empty names and addresses
        /// rather than nulls.
        /// </summary>
        public SPublicIPInfoLib()
        {
            strName = "";
            strID = "";
            strRegion = "";
            strResourceGroup = "";
            strAddress = "";
            strVersion = "";
            strAllocationMethod = "";
            strSKU = "";
        }
    };

    /// <summary>
    /// Restore Point Collection related information 
    /// </summary>
    public class SRestorePointCollectionInfoLib
    {
        public string name;
        public string resourceId;
        public string location;
        public string resourceGroup;
        public string sourceId;
        public string sourceLocation;
        public List<STagInfoLib> tagList;

        /// <summary>
        /// Null-conditional access means a null collection leaves every field null instead of
        /// throwing. Nested values such as the source ID become null when any link in the chain is
        /// missing.
        /// </summary>
        public SRestorePointCollectionInfoLib(AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection collection)
        {
            name = collection?.Name;
            resourceId = collection?.Id;
            location = collection?.Location;
            resourceGroup = collection?.ResourceGroup;
            sourceId = collection?.Properties?.Source?.Id;
            sourceLocation = collection?.Properties?.Source?.Location;
            // When the collection is null or has no tags, tagList stays null rather than becoming
            // an empty list. Otherwise each key and value pair becomes one STagInfoLib; for
            // example, a single tag pair produces a list of one entry.
            if(collection?.Tags.Count > 0)
            {
                tagList = new List<STagInfoLib>();
                foreach (var tag in collection.Tags)
                {
                    tagList.Add(new STagInfoLib
                    {
                        strTagName = tag.Key,
                        strTagValue = tag.Value, 
                    });
                }
            }
        }
    };

    /// <summary>
    /// Managed Snapshot Structure
    /// </summary>
    public class SManagedSnapshotInfoLib
    {
        public string name;
        public string resourceGroup;
        public string resourceId;
        public string location;
        public string resourceType;
        public string skuName;
        public string osType;
        public string sourceResourceId;
        public long   diskSizeGB;
        public bool   isIncremental;
        public bool   isSnapBackup;
        public string uniqueId;
        public string diskState;
        public string hyperVGeneration;
        public string desTypeId;
        public string desResourceId;

        /// <summary>
        /// Fields that use ?? fall back to "", 0 or false when the SDK value is missing. name,
        /// resourceId, location, resourceType and hyperVGeneration are copied directly and can be
        /// null.
        /// </summary>
        public SManagedSnapshotInfoLib(AzureSDKWrapper.AzureCommon.Compute.Snapshots.Snapshot managedSnapshot)
        {
            name = managedSnapshot.Name;
            resourceGroup = managedSnapshot.ResourceGroup ?? "";
            resourceId = managedSnapshot.Id;
            location = managedSnapshot.Location;
            resourceType = managedSnapshot.Type;
            skuName = managedSnapshot?.Sku?.Name ?? "";
            osType = managedSnapshot?.Properties?.OsType?.ToString() ?? "";
            sourceResourceId =  managedSnapshot?.Properties?.CreationData?.SourceResourceId ?? "";
            diskSizeGB = managedSnapshot?.Properties?.DiskSizeGB ?? 0;
            isIncremental = managedSnapshot?.Properties?.Incremental ?? false;
            // isSnapBackup is true when the snapshot name contains the marker substring. The
            // SDiskInfoLib constructor below applies the same name test.
            isSnapBackup = managedSnapshot.Name.Contains("_PELVEVEL_GXMD_SNAP_");
            uniqueId = managedSnapshot?.Properties?.UniqueId.ToString() ?? "";
            diskState = managedSnapshot?.Properties?.DiskState ?? "";
            hyperVGeneration = managedSnapshot.Properties.HyperVGeneration;
            // The encryption fields are filled only when Encryption is present; otherwise
            // desTypeId and desResourceId stay null.
            if (managedSnapshot?.Properties?.Encryption != null)
            {
                desTypeId = managedSnapshot.Properties.Encryption.Type;
                desResourceId = managedSnapshot.Properties.Encryption.DiskEncryptionSetId;
            }
        }

        /// <summary>
        /// A disk restore point has no location, SKU, size, unique ID or disk state mapped here, so
        /// those fields keep their type defaults. isIncremental is always true.
        /// </summary>
        public SManagedSnapshotInfoLib(AzureSDKWrapper.AzureCommon.Compute.Models.DiskRestorePoint diskRestorePoint)
        {
            name = diskRestorePoint?.Name;
            resourceGroup = diskRestorePoint?.ResourceGroup;
            resourceId = diskRestorePoint?.Id;
            resourceType = diskRestorePoint?.Type;
            osType = diskRestorePoint?.Properties?.OsType.ToString();
            sourceResourceId = diskRestorePoint?.Properties?.SourceResourceId;
            isIncremental =  true;
            // Here the snap-backup flag comes from RestorePointUtils.IsSnapBackupRestorePoint
            // applied to the restore point's Id, not from a name substring.
            isSnapBackup = AzureSDKWrapper.AzureCommon.RestorePointUtils.IsSnapBackupRestorePoint(diskRestorePoint.Id);
            hyperVGeneration = diskRestorePoint?.Properties?.HyperVGeneration;
            if (diskRestorePoint?.Properties?.Encryption != null)
            {
                desTypeId = diskRestorePoint.Properties.Encryption.Type;
                desResourceId = diskRestorePoint.Properties.Encryption.DiskEncryptionSetId;
            }
        }

        /// <summary>
        /// This constructor copies from an SDiskInfoLib record: resourceId comes from
        /// strManagedDiskID and uniqueId from strGuid. location, osType and diskState are set to
        /// "", and the encryption fields stay null.
        /// </summary>
        public SManagedSnapshotInfoLib(SDiskInfoLib diskInfoLib)
        {
            name = diskInfoLib.strName;
            resourceGroup = diskInfoLib.strResourceGroup;
            resourceId = diskInfoLib.strManagedDiskID;
            location = "";
            skuName = diskInfoLib.strStorageAccountType;
            osType = "";
            sourceResourceId = diskInfoLib.strSourceDiskId;
            diskSizeGB = diskInfoLib.diskSizeInGB;
            isIncremental = diskInfoLib.isIncrementalSnapshot;
            uniqueId = diskInfoLib.strGuid;
            diskState = "";
            isSnapBackup = diskInfoLib.strName.Contains("_PELVEVEL_GXMD_SNAP_");
        }
    };

    /// <summary>
    /// ProximityPlacementGroup Group Structure
    /// </summary>
    public class SProximityPlacementGroupInfoLib
    {
        public string id;
        public string name;
        public string location;

        public SProximityPlacementGroupInfoLib()
        {
            id = "";
            name = "";
            location = "";
        }

        /// <summary>
        /// This copies the three strings field by field. Because strings are immutable, later
        /// changes to either group do not affect the other.
        /// </summary>
        public SProximityPlacementGroupInfoLib(SProximityPlacementGroupInfoLib group)
        {
            id = group.id;
            name = group.name;
            location = group.location;
        }
    };

    public class SApplicationSecurityGroupInfoLib
    {
        public string id;
        public string name;
        public string location;
        /// <summary>
        /// associatedVNetId starts as "" along with id, name and location.
        /// </summary>
        public string associatedVNetId;

        public SApplicationSecurityGroupInfoLib()
        {
            id = "";
            name = "";
            location = "";
            associatedVNetId = "";
        }

    };

    /// <summary>
    /// KeyVault Structure
    /// </summary>
    public class SKeyVaultInfoLib
    {
        public string id;
        public string name;
        public string location;
        public string uri;

        public SKeyVaultInfoLib()
        {
            id = "";
            name = "";
            location = "";
            uri = "";
        }

        /// <summary>
        /// This uses the same field-by-field copy as SProximityPlacementGroupInfoLib, adding uri; a
        /// null argument throws NullReferenceException.
        /// </summary>
        public SKeyVaultInfoLib(SKeyVaultInfoLib group)
        {
            id = group.id;
            name = group.name;
            location = group.location;
            uri = group.uri;
        }
    };
};
