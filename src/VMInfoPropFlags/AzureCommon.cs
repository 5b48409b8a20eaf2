using System;
using System.Collections.Generic;
using System.IO;


namespace VMInfoPropFlags
{
    /// <summary>
	/// Properties used for Virtual Machines
	/// </summary>
	public struct S_VM_PROP
	{
		// Minimum value of VM_PROP.
		public const ulong MIN_VM_PROPS = 0;
		// Flag to Get All VM Properties
		public const ulong VM_PROP_ALL = 0xFFFFFFFFFFFFFFFF;
		public const ulong VM_PROP_ALL_VM = 0xFFFF;
		public const ulong VM_PROP_ALL_HOST = 0xFFFF0000;
		public const ulong VM_PROP_ALL_DS = 0x00000FFF00000000;
		public const ulong VM_PROP_ALL_OTHER = 0x00FFF00000000000;
		public const ulong VM_PROP_ALL_SPECIAL = 0xFF00000000000000;
	
	
		/*
		 * VM specific properties
		 */
	
		// VM: Basic VM properties	
		public const ulong VM_PROP_VM_HOST_INFO			  	= 0x0000000000000001;
	
		// VM: Guest OS information
		public const ulong VM_PROP_VM_GUEST_INFO			= 0x0000000000000002;
	
		// VM: VM CFG File
		public const ulong VM_PROP_VM_CFG_FILE              = 0x0000000000000004;

		// VM: VM SNAPSHOT LIST
		public const ulong VM_PROP_VM_SNAPSHOT_LIST		  	= 0x0000000000000008;
	
		// VM: VM DISK LIST
		public const ulong VM_PROP_VM_DISK_LIST			  	= 0x0000000000000010;
	
		// VM: VM NW LIST
		public const ulong VM_PROP_VM_NW_LIST				  	= 0x0000000000000020;
	
		// VM: Datacenter
		public const ulong VM_PROP_VM_HOSTDATACENTER	  	  	= 0x0000000000000040;
	
		// VM: Special: VM Replication info
		public const ulong VM_PROP_VM_REPLICATION_INFO	  	  	= 0x0000000000000080;
	
		// VM: VM Disk List Advanced
		public const ulong VM_PROP_VM_DISK_LIST_ADVANCED	  	= 0x0000000000000100;
	
		// VM: VM Stub State
		public const ulong VM_PROP_VM_STUB_STATE			  	= 0x0000000000000200;
	
		// VM: VM DS File List
		public const ulong VM_PROP_VM_DS_FILE_LIST				= 0x0000000000000400;

		// VM: VM Power off time info
		public const ulong VM_PROP_VM_POWER_OFF_TIME			= 0x0000000000000800;
	
		// VM: VM Owner Info
		public const ulong VM_PROP_VM_OWNER_INFO				= 0x0000000000001000;

		// VM: VM Attributes info
		public const ulong VM_PROP_VM_ATTRIBUTES				= 0x0000000000002000;
		
		/*
		 * HOST sepcific properties
		 */
		
		// HOST:  Host VM Key Pair List
		public const ulong VM_PROP_HOST_KEY_PAIR_LIST			= 0x0000000000800000;
		
		// HOST: Host RP VM List
		public const ulong VM_PROP_HOST_RP_VM_LIST				= 0x0000000001000000;
	
		// HOST: Host DS List
		public const ulong VM_PROP_HOST_DS_LIST					= 0x0000000002000000;
	
		// HOST: Host NW List
		public const ulong VM_PROP_HOST_NW_LIST					= 0x0000000004000000;
	
		// HOST: Host Adap Info
		public const ulong VM_PROP_HOST_ADAP_INFO				= 0x0000000008000000;
	
		// HOST: Host Resource Pool Info
		public const ulong VM_PROP_HOST_RSC_POOL_INFO			= 0x0000000010000000;
	
		// HOST: Host VM List
		public const ulong VM_PROP_HOST_VM_LIST					= 0x0000000020000000;
	
		// Host Replication Info
		public const ulong VM_PROP_HOST_REPLICATION_INFO		= 0x0000000040000000;
	
		// Host NW to HostAdap Replication info
		public const ulong VM_PROP_HOST_NW_ADAP_INFO			= 0x0000000080000000;
		
		
		/*
		 * DS Specific properties
		 */
		
		// DS: Ds extent
		public const ulong VM_PROP_DS_EXTENT_LIST				= 0x0000000100000000;
	
		// DS: DS All VMs
		public const ulong VM_PROP_DS_ALL_VMS					= 0x0000000200000000;
	
		public const ulong VM_PROP_DS_VM_LIST					= 0x0000000400000000;
	
	
		/*
		 * VAPP Specific Property
		 */ 
		public const ulong VM_PROP_VAPP_VM_LIST                 = 0x0000100000000000; 
	
		/*
		 * Datacenter specific properties
		 */
		// Datacenter: Cluster List
		public const ulong VM_PROP_DATACENTER_CLUSTER_LIST		= 0x0001000000000000;
	
		// Datacenter: DS List
		public const ulong VM_PROP_DATACENTER_DS_LIST			= 0x0002000000000000;
	
	
		// VM: Include VM Properties for all Proteced Resources
		public const ulong VM_PROP_INCLUDE_GX_BACKUP			= 0x8000000000000000;
	
		// VM: Include Public Templates for Version List ONLY
		public const ulong VM_PROP_INCLUDE_PUBLIC_TEMPLATES		= 0x4000000000000000;
		
		// Cluster: VMs belonging to a cluster
		public const ulong VM_PROP_CLUSTER_VM_LIST				= 0x0010000000000000;

		// Cluster: Hosts belonging to a cluster
		public const ulong VM_PROP_CLUSTER_HOST_LIST			= 0x0020000000000000;

	}
};


namespace AzureSDKWrapper
{
	/**
	  * Indicates the relevant Azure endpoint type
	  */
	public enum EAzureEndpointType
	{
		Management,
		Authorization,
		StorageSuffix,
		BlobStorageSuffix,
		KeyVault,
		Graph,
		Storage,
		MicrosoftGraph
	};


	/**
	  * Logger levels
	  */
	public enum AzureLoggerLevel
	{
		LOG_ERROR = -1,
		LOG_NORMAL = 0,
		LOG_DEBUG = 1,
		LOG_LOW = 2,
		LOG_LOW3 = 3,
		LOG_LOW4 = 4,
		LOG_TRACE = 5,
	};

	public enum EAzureDeploymentModel
	{
		ARM,
		Classic
	};

	/// 
	/// Supported inventory items
	/// 
	public enum EInventoryTypeLib
	{
		Unknown = 0, 		// Unknown inventory type.
		Root = 1, 		// vCenter
		Datacenter = 2, // Datacenter
		Folder = 3, 	// Folder
		Cluster = 4, 	// Cluster
		Host = 5, 		// Standalone Host or Host-in-Cluster
		ResourcePool = 6, // "Root" resource pool of a standalone Host or a cluster.  Non-default managed resource pools are not supported.
		VApp = 7,         // vApp     
		VM = 8, 		// VM 
		Datastore = 9, 	// Datastore
		DatastoreCluster = 10, // Datastore Cluster		
	
		/* Internal Inventory Types */
		ClusterSharedVolumes = 11, 
		LocalDisk = 12,		// Local Disk
		ClusterDisk = 13, 	// Cluster Shared Disk
		FileServer = 14, 	// Non-windows File Server
		SMBShare = 15, 		// SMB Share

		/* HyperV Specific Inventory Types */
		TypesFolder = 16, 	// Virtual Machine Types Folder (HyperV)
		VMFolder = 17,		// Virtual Machine Folder
		ServerFolder = 18,	// Server Folder (HyperV)
		TemplateFolder = 19,// Templates Folder
		StorageRepositoryFOlder = 20,	// Storage Repository Folder
		VAppFolder = 21, 	// vApp Folder
		DataCenterFolder = 22, // Data Center Folder
		ClusterFolder = 23,	 // Cluster Folder

		/*
		  * Tag entities
		  */
		Tag = 24, // Tag
		TagCategory = 25, //Tag Category

		/*
		 * Virtual RCMs Entities
		 */
		ProtectionDomain = 26, // Managed Protection Domain
		ConsistencyGroup = 27, // Managed Consistency Group

		/*
		 * ARM only inventory.
		 */
		InstanceSize = 28,

		/**
		 * Tenant entity.
		 */
		Organization = 29	//Tenant
	};

  public enum ETemplateType
  {
    Unknown = 0,
    Public = 1,
    PrivateGeneralized = 2,
    PrivateSpecialized = 3
  };

	public enum EBlobTypeLib
	{
		  Unknown = 0,
		  Container,
		  Directory,
		  Block,
		  Page
	}


	public enum EAzureDBServerTypeLib
	{
		  Unknown = -1,
	      Postgres = 0,
		  Mysql = 1,
          MSSql = 2
	}



	//
	// Azure resoure types.
	// 
	public enum EResourceType
	{
		Unknown = 0,
		// Azure resource types.
		 VirtualNetwork = 1,
		 Subnet = 2,
		 PublicIPAddress=3,
		 VirtualMachine = 4, // Azure VM.
		 VirtualMachineClassic = 5, // Azure clasic resource type.
		 StorageAccount = 6, // Azure resource.
		 StorageAccountClassic = 7, // Azure classic SA type.
		 VirtualNetworkClassic = 8, // Azure VNET
		 DevTestLabsSchedule = 9,  // WCD BACKUP SCHEDULE
         KeyVault = 10,        // Azure Key Vault
         ManagedSnapshots = 11, // AEM Managed Snapshots
		 MariaDBServer = 12,
		 MySQLServer = 13,
		 PostgreSQLServer = 14,
		 ManagedDisk = 15
	}
	public enum SDBEngineLib
    {
		None = 0,
        PostgreSQL = 1,
        AuroraPostgreSQL = 2,
        MySQL = 3,
        AuroraMySQL = 4,
		MariaDB = 5
	}
    public enum WrapperErrorCode
	{
        ERR_NONE = 0,
        ERR_ENCRYPTION_KEY_NOT_FOUND = 1,
        ERR_KEYVAULT_PERMISSIONS_INSUFFICIENT = 2,
        ERR_ADE_EXTENSION_INSTALL_FAILED = 3,
        ERR_ADE_EXTENSION_STATUS_FAILED = 4,
        ERR_DISK_ENCRYPTED_WITH_CMK = 5,
        ERR_ENCRYPTED_LINUX_OS_DISK = 6
    }
}

namespace AzureSDKWrapper.AzureCommon
{
	/**
	  * Delegate defining the prototype for exception retry function that would be called to evaluate
	  * if an exception that occured during the invocation of a REST API call warrants a renewed attempt
	  * at the same REST API.
	  */
	public delegate bool RESTAPIExceptionRetryDelegate(Exception ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt);

	/**
	  * Delegate defining the prototype for the asynchronous pending handler function that would be called to handle
	  * situations where the REST API call to poll and monitor a pending asynchronous operation fails.
	  */
	public delegate bool AsyncPendingHandlerDelegate(RESTRequestInfo requestInfo, RESTResponseInfo responseInfo, int attempt);

	/**
	 * Interface defining methods for an Azure connection object.
	 * The connection object provides access to the Azure end points and the access tokens
	 */
	public interface IAzureConnection
	{
		/**
		  * Returns the Azure Access Token associated with the connection.
		  */
		string GetToken();

		/**
		  * Returns the Azure subscription id in use.
		  */
		string GetSubscriptionId();

		/**
		  * Returns the current endpoint for the Azure management API.
		  */
		string GetManagementEndPoint();

		/**
		  * Get the endpoint region.
		  */
		string GetEndPointRegion();

		/**
		  * Returns the Azure Access Token to access the Microsoft Graph API, if any.
		  */
		string GetMicrosoftGraphAccessToken();
	}


	/**
	 * Interface used to define logger interface
	 */
	public interface IAzureLogger
	{
		void debug(string sMessage, params object[] argList);
		void debugLow(string sMessage, params object[] argList);
		void debugLvl(AzureLoggerLevel iDebugLevel, string sMessage, params object[] argList);

		void Debug(string sMethodName, string sMessage, params object[] argList);
		void DebugLow(string sMethodName, string sMessage, params object[] argList);
		void Debug(AzureLoggerLevel iDebugLevel, string sMethodName, string sMessage, params object[] argList);
		void DebugLvl(AzureLoggerLevel iDebugLevel, string sMethodName, string sMessage, params object[] argList);
		void Trace(string sMethodName, string sMessage, params object[] argList);

		void error(string sMessage, params object[] argList);
		void Error(string sMethodName, string sMessage, params object[] argList);
	}

	/**
	 * Interface defines various APIs for helper tasks such as invoking REST APIs
	 */
	public interface IAzureRESTHelper
	{
		/**
		  * Invoke the REST API with the information provided.
		  */
		bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo);


		/**
		  * Invoke the REST API with the information provided and use the indicated delegate to 
		  * process any exception that occurred during the call. 
		  */
		bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, RESTAPIExceptionRetryDelegate retryDelegate);


		/**
		  * Wait for the asynchrous ARM operation to complete, by polling the status as indicated by
		  * the response to the original request.
		  * A default handler is used, to use a specific handler, use the overload. 
		  */
		bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess);


		/**
		  * Wait for the asynchrous ARM operation to complete, by polling the status as indicated by
		  * the response to the original request, using the provided handler for the polling action.
		  */
		bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess, AsyncPendingHandlerDelegate asyncPendingHandler);
	}

	/**
	  * Interface defining the method for ARM resource related operations.
	  */
	public interface IAzureResource
	{
		/**
		  * Get the resource group of a given shapshot. 
		  */
		bool GetResourceGroupFromSnapshotName(string snapshotName, out string resourceGroup, int maxAttempts = 0, int retryDelayInSeconds = 10);
	};



	public interface IAzureCompute
	{
		List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo, string strSnapshotGUID, bool bSnapBackup, string resourceGroup, bool bValidateSnapshotGUID = true);
	
		bool AddSnapshotToCacheByName(string resourceGroup, string snapshotName );
	
		string GetSnapshotDiskState(string resourceGroup, string snapshotName);

		String LastErrorString { get; set; }
	}

	/**
	 * Interface defining the storage operations
	 */

	public interface IAzureStorage
	{
		String LastErrorString { get; set; }

		/*
		 * Blob Method to get the size of the blob.
		 */
		long GetBlobSizeInBytes(String strURI);
	}



}
