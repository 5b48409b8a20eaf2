/*
 * Shared enums and constants used across the wrapper: error codes, kinds of database, endpoint,
 * blob, template, resource and inventory item, and the JSON property names for virtual machine
 * configuration. Most enums pin explicit numbers, so their integer values stay the same even if
 * members are reordered. WrapperErrorCode, SDBEngineLib and most of SPropertyInputLevel instead
 * take their numbers from declaration order. An internal parser interface returns power schedules
 * as a list.
 */
using System.Collections.Generic;

namespace AzureSDKWrapper
{
  /// <summary>
  /// Members have no explicit values, so each takes its position from zero: ERR_NONE is 0 and
  /// ERR_UNKNOWN is 13. Inserting a member in the middle renumbers every later code.
  /// </summary>
  public enum WrapperErrorCode
  {
    /// <summary>
    /// Being zero, this is the value of any WrapperErrorCode field that was never assigned.
    /// </summary>
    ERR_NONE,
    ERR_ENCRYPTION_KEY_NOT_FOUND,
    ERR_KEYVAULT_PERMISSIONS_INSUFFICIENT,
    ERR_ADE_EXTENSION_INSTALL_FAILED,
    ERR_ADE_EXTENSION_STATUS_FAILED,
    ERR_DISK_ENCRYPTED_WITH_DES,
    ERR_ENCRYPTED_LINUX_OS_DISK,
    ERR_KEYVAULT_FORBIDDEN_BY_FIREWALL,
    ERR_RESOURCE_NOT_FOUND,
    ERR_API_ERROR,
    ERR_VNET_NOT_BACKED_UP,
    ERR_GENERIC_EXCEPTION,
    ERR_UNSUPPORTED_VM_CONFIG,
    ERR_UNKNOWN,
    ERR_GENERAL,
    ERR_RP_NOTFOUND,
    /// <summary>
    /// Another name for ERR_NONE; kept last so that it renumbers nothing.
    /// </summary>
    Success = ERR_NONE,
  }

  /// <summary>
  /// Numbered by position as well, with None at 0 as the default value.
  /// </summary>
  public enum SDBEngineLib
  {
    None,
    PostgreSQL,
    AuroraPostgreSQL,
    MySQL,
    AuroraMySQL,
    MariaDB,
  }

  /// <summary>
  /// Unknown is -1 rather than 0, so a field of this type that was never assigned reads as
  /// Postgres, not Unknown.
  /// </summary>
  public enum EAzureDBServerTypeLib
  {
    Unknown = -1,
    Postgres = 0,
    Mysql = 1,
    MSSql = 2,
  }

  /// <summary>
  /// ARM is 0, so an unset deployment model reads as ARM.
  /// </summary>
  public enum EAzureDeploymentModel
  {
    ARM = 0,
    Classic = 1,
  }

  public enum EAzureEndpointType
  {
    Management = 0,
    Authorization = 1,
    StorageSuffix = 2,
    BlobStorageSuffix = 3,
    KeyVault = 4,
    Graph = 5,
    Storage = 6,
    MicrosoftGraph = 7,
    RDBMS = 8,
  }

  /// <summary>
  /// Unknown is 0, so an unset blob type reads as Unknown.
  /// </summary>
  public enum EBlobTypeLib
  {
    Unknown = 0,
    Container = 1,
    Directory = 2,
    Block = 3,
    Page = 4,
  }

  public enum ETemplateType
  {
    Unknown = 0,
    Public = 1,
    PrivateGeneralized = 2,
    PrivateSpecialized = 3,
  }

  /// <summary>
  /// The interface is internal, so only code in the same assembly can implement or call it.
  /// </summary>
  internal interface IScheduleConfigParser
  {
    /// <summary>
    /// The whole set comes back in one call, with no paging or filter.
    /// </summary>
    List<SVirtualMachinePowerSchedule> GetPowerScheduleConfiguration();
  }

  /// <summary>
  /// Values run from 0 to 21 without gaps. Classic and ARM forms of the same resource, such as
  /// VirtualMachine and VirtualMachineClassic, are separate members.
  /// </summary>
  public enum EResourceType
  {
    Unknown = 0,
    VirtualNetwork = 1,
    Subnet = 2,
    PublicIPAddress = 3,
    VirtualMachine = 4,
    VirtualMachineClassic = 5,
    StorageAccount = 6,
    StorageAccountClassic = 7,
    VirtualNetworkClassic = 8,
    DevTestLabsSchedule = 9,
    KeyVault = 10,
    ManagedSnapshots = 11,
    MariaDBServer = 12,
    MySQLServer = 13,
    PostgreSQLServer = 14,
    ManagedDisk = 15,
    RestorePointCollection = 16,
    ProximityPlacementGroup = 17,
    ApplicationSecurityGroup = 18,
    PostgresFlexibleServer = 19,
    AvailabilitySet = 20,
    MySQLFlexibleServer = 21,
  }

  /// <summary>
  /// Explicit values run from 0 to 29 with no gaps, and Unknown at 0 is the default.
  /// </summary>
  public enum EInventoryTypeLib
  {
    Unknown = 0,
    Root = 1,
    Datacenter = 2,
    Folder = 3,
    Cluster = 4,
    Host = 5,
    ResourcePool = 6,
    VApp = 7,
    VM = 8,
    Datastore = 9,
    DatastoreCluster = 10,
    ClusterSharedVolumes = 11,
    LocalDisk = 12,
    ClusterDisk = 13,
    FileServer = 14,
    SMBShare = 15,
    TypesFolder = 16,
    VMFolder = 17,
    ServerFolder = 18,
    TemplateFolder = 19,
    StorageRepositoryFOlder = 20,
    VAppFolder = 21,
    DataCenterFolder = 22,
    ClusterFolder = 23,
    Tag = 24,
    TagCategory = 25,
    ProtectionDomain = 26,
    ConsistencyGroup = 27,
    InstanceSize = 28,
    Organization = 29
  }

  /// <summary>
  /// Bits of the basic property flags a VM discovery call passes in; each bit turns on a costly
  /// lookup while the VM information is filled. DeleteVM asks for 48 (disks and NICs) and the
  /// older classic wrapper for 16 (the disk list), which fixes DISK_INFO and NETWORK_INFO.
  /// </summary>
  [System.Flags]
  public enum EVMDiscoveryFlags : ulong
  {
    NETWORK_INFO = 0x20,
    IP_ADDRESSES = 0x2,
    DISK_INFO = 0x10,
    DISK_METADATA = 0x8,
    ALL_PROPERTIES = 0x1,
  }

  /// <summary>
  /// Only the first member is pinned; the others follow as 1, 2 and 3. FROM_USER_OPTIONS is therefore
  /// the default of an unset field.
  /// </summary>
  public enum SPropertyInputLevel
  {
    /// <summary>
    /// Indicates the value is input by user form azureOptions configured to control VM locale
    /// </summary>
    FROM_USER_OPTIONS = 0,
    /// <summary>
    /// Indicates the value is inputted only from index, table level column in configuration
    /// </summary>
    FROM_INDEX,
    /// <summary>
    /// Indicates the value is read only from the VM configuration
    /// </summary>
    FROM_VM_CONFIG,
    /// <summary>
    /// Indicates the requested value could not be used, so Azure assigned another one
    /// </summary>
    Unavailable
  }

  /// <summary>
  /// These are const strings, so other assemblies copy the values in at compile time. Changing one
  /// here does not reach callers that are not rebuilt.
  /// </summary>
  public static class VMConfigConstants
  {
    /// <summary>
    /// Versions are strings, so they must be compared as text or parsed before any numeric
    /// ordering; as text, "10" would sort before "4".
    /// </summary>
    public const string CurrentConfigSchemaVersion = "4";
    public const string LegacyConfigSchemaVersion = "2";

    // Property names
    public const string Propname_VirtualMachine = "virtualMachine";
    /// <summary>
    /// These values are the exact case-sensitive keys of the resource JSON, so changing one changes
    /// which key is read or written.
    /// </summary>
    public const string Propname_Name = "name";
    public const string Propname_Id = "id";
    public const string Propname_Location = "location";
    public const string Propname_ExtendedLocation = "extendedLocation";
    public const string Propname_Plan = "plan";
    public const string Propname_Zones = "zones";
    public const string Propname_Resources = "resources";
    public const string Propname_Properties = "properties";
    public const string Propname_VMID = "vmId";
    public const string Propname_HardwareProfile = "hardwareProfile";
    public const string Propname_VMSize = "vmSize";
    public const string Propname_StorageProfile = "storageProfile";
    public const string Propname_OsProfile = "osProfile";
    public const string Propname_NetworkProfile = "networkProfile";
    public const string Propname_SecurityProfile = "securityProfile";
    public const string Propname_AvailabilitySet = "availabilitySet";
    public const string Propname_ImageReference = "imageReference";
    public const string Propname_OsDisk = "osDisk";
    public const string Propname_CreateOption = "createOption";
    public const string Propname_ManagedDisk = "managedDisk";
    public const string Propname_DiagnosticsProfile = "diagnosticsProfile";
    public const string Propname_InstanceView = "instanceView";
    public const string Propname_ProvisioningState = "provisioningState";
    public const string Propname_ProximityGroup = "proximityPlacementGroup";
    public const string Propname_Tags = "tags";
    public const string Propname_SecurityType = "securityType";
    // ARM custom properties
    public const string Propname_VirtualNetwork = "virtualNetwork";
    public const string Propname_NSGs = "networkSecurityGroups";
    public const string Propname_ConfigSchemaVersion = "configSchemaVersion";
    public const string Propname_Networks = "networks";
    public const string Propname_PowerSchedule = "powerSchedule";
    public const string Propname_Schedules = "schedules";
    public const string Propname_DiskDetails = "diskDetails";
    public const string Propname_Disks = "disks";
    public const string Propname_NetworkInterfaces = "networkInterfaces";
    public const string Propname_Schedule = "schedule";

    #region Public IP Configuration Property Names
    /// <summary>
    /// Unlike the lower-camel keys above, these values contain spaces and title case, so they are
    /// not interchangeable with resource property names.
    /// </summary>
    public const string Propname_PublicIPAddress = "Public IP Address";
    public const string Propname_DomainNameLabel = "Domain Name Label";
    public const string Propname_FQDN = "FQDN";
    public const string Propname_ReverseFQDN = "Reverse FQDN";
    public const string Propname_PublicIPAllocationType = "Public IP Allocation Type";
    #endregion
  }
}
