/*
 * Holds the shared values the wrapper's Azure calls draw on: resource-provider API version
 * strings, name markers for backup snapshots and staging blobs, tag keys and values, per-cloud
 * endpoint URLs and host suffixes, HTTP header pieces, registry value names, and a table from VM
 * size name to NIC count. It also defines a process-wide logger that forwards messages to a native
 * debug writer once Initialize has given it an app name, instance and job ID. Until Initialize
 * runs, every logging call is silently dropped, but the three getters at the end need that writer
 * to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Every member is static, so values are read straight off the type. All but the dictionary and
    /// the three cloud-name strings are compile-time constants, and the compiler copies their
    /// values into any assembly that references them when that assembly is built, so a changed
    /// value only reaches it after a rebuild.
    /// </summary>
    public static class AzureConstants
    {
        //Azure API Versions - Supported APIs
        public const string databaseResourceProviderApiVersionMariaDB = "2018-06-01";
        /// <summary>
        /// MySQL and PostgreSQL hold the same version string but are separate constants, so
        /// changing one leaves the other alone.
        /// </summary>
        public const string databaseResourceProviderApiVersionMySQL = "2017-12-01";
        public const string databaseResourceProviderApiVersionPostgreSQL = "2017-12-01";
        /// <summary>
        /// The SQL Server value carries a -preview suffix, so it names a preview API version rather
        /// than a stable one.
        /// </summary>
        public const string databaseResourceProviderApiVersionMSSQL = "2019-06-01-preview";

        //Keys
        public const string SNAPSHOT_KEY = "__GX_BACKUP__";
        /// <summary>
        /// This marker begins with SNAPSHOT_KEY, so a Contains or StartsWith test for SNAPSHOT_KEY
        /// also matches names carrying this one. To tell the two apart, test this longer key first.
        /// STAGING_BLOB_SEARCH_KEY, which has one leading and one trailing underscore fewer, is a
        /// substring of both markers.
        /// </summary>
        public const string SNAP_BACKUP_SNAPSHOT_KEY = "__GX_BACKUP__SNAP__";
        /// <summary>
        /// The managed-disk markers share no substring with SNAPSHOT_KEY or
        /// STAGING_BLOB_SEARCH_KEY, so a search for either blob marker never picks up a
        /// managed-disk name, and the reverse also holds.
        /// </summary>
        public const string MANAGED_DISK_SNAPSHOT_KEY = "_GXMD_";
        /// <summary>
        /// The shorter MANAGED_DISK_SNAPSHOT_KEY appears inside this marker, so the same rule
        /// applies: a search for the shorter key also matches names carrying this one.
        /// </summary>
        public const string MANAGED_DISK_SNAP_BACKUP_SNAPSHOT_KEY = "_PELVEVEL_GXMD_SNAP_";

        //Keys to search
        public const string STAGING_BLOB_SEARCH_KEY = "_GX_BACKUP";

        //Created by tags
        public const string STAGING_BLOB_CREATED_BY_VALUE = "CVBackup";
        /// <summary>
        /// Tag key and value strings are stored exactly as written; an ordinary C# string
        /// comparison against them is case-sensitive.
        /// </summary>
        public const string TAG_KEY_CREATED_BY = "CreatedBy";
        public const string TAG_VALUE_PELVEVEL = "Pelvevel";
        public const string TAG_KEY_SNAPSHOT_TYPE = "Type";
        public const string TAG_VALUE_INCREMENTAL_SNAPSHOT = "IncrementalSnapshot";
        public const string TAG_KEY_SNAPSHOT_DESCRIPTION = "Description";
        /// <summary>
        /// Expects three format arguments. For example, string.Format with 1234, t and "disk1"
        /// yields "Created by jobID [1234] at [t] from [disk1]". Passing fewer than three arguments
        /// makes string.Format throw a FormatException.
        /// </summary>
        public const string SNAPSHOT_DESCRIPTION_TEMPLATE = "Created by jobID [{0}] at [{1}] from [{2}]";
        public const string TAG_CV_SUBCLIENT_ID = "CV-SubclientId";

        //Access duration
        public const int SAS_TOKEN_ACCESS_DURATION = 336; //14 Days in hours

        //Inventory discovery flags
        public const int INVENTORY_INFO_FLAG_POWERED_ON = 0x00000001;

        // Azure endpoints
        public const string ENDPOINT_MANAGEMENT_GLOBAL = "https://management.azure.com/";
        /// <summary>
        /// Each service has one constant per cloud, and the GLOBAL, CHINA, GOV_US and GERMANY
        /// suffixes line up across groups, so choosing a cloud means taking the same suffix from
        /// every group.
        /// </summary>
        public const string ENDPOINT_MANAGEMENT_CHINA = "https://management.chinacloudapi.cn/";
        public const string ENDPOINT_MANAGEMENT_GOV_US = "https://management.usgovcloudapi.net/";
        public const string ENDPOINT_MANAGEMENT_GERMANY = "https://management.microsoftazure.de/";
        
        /// <summary>
        /// Only a global value is defined for the classic management endpoint; there is no
        /// per-cloud variant here.
        /// </summary>
        public const string ENDPOINT_MANAGEMENT_GLOBAL_CLASSIC = "https://management.core.windows.net/";

        /// <summary>
        /// The login authority URLs end in a slash, so a tenant segment can be appended directly,
        /// for example ENDPOINT_AUTH_GLOBAL + tenantId.
        /// </summary>
        public const string ENDPOINT_AUTH_GLOBAL = "https://login.microsoftonline.com/";
        public const string ENDPOINT_AUTH_CHINA = "https://login.chinacloudapi.cn/";
        public const string ENDPOINT_AUTH_GOV_US = "https://login.microsoftonline.us/";
        public const string ENDPOINT_AUTH_GERMANY = "https://login.microsoftonline.de/";

        /// <summary>
        /// These are bare host suffixes with no scheme and no leading dot, so a host name is built
        /// as account + "." + suffix.
        /// </summary>
        public const string ENDPOINT_STORAGE_SUFFIX_GLOBAL = "core.windows.net";
        public const string ENDPOINT_STORAGE_SUFFIX_CHINA = "core.chinacloudapi.cn";
        public const string ENDPOINT_STORAGE_SUFFIX_GOV_US = "core.usgovcloudapi.net";
        public const string ENDPOINT_STORAGE_SUFFIX_GERMANY = "core.cloudapi.de";

        /// <summary>
        /// Each blob suffix is "blob." followed by the matching storage suffix, so account "acct"
        /// in the global cloud gives the host "acct.blob.core.windows.net".
        /// </summary>
        public const string ENDPOINT_BLOB_STORAGE_SUFFIX_GLOBAL = "blob.core.windows.net";
        public const string ENDPOINT_BLOB_STORAGE_SUFFIX_CHINA = "blob.core.chinacloudapi.cn";
        public const string ENDPOINT_BLOB_STORAGE_SUFFIX_GOV_US = "blob.core.usgovcloudapi.net";
        public const string ENDPOINT_BLOB_STORAGE_SUFFIX_GERMANY = "blob.core.cloudapi.de";

        /// <summary>
        /// Unlike the management, auth, graph and storage endpoints, these have no trailing slash,
        /// so a caller appending a path must supply its own separator.
        /// </summary>
        public const string ENDPOINT_KEY_VAULT_GLOBAL = "https://vault.azure.net";
        public const string ENDPOINT_KEY_VAULT_CHINA = "https://vault.azure.cn";
        public const string ENDPOINT_KEY_VAULT_GOV_US = "https://vault.usgovcloudapi.net";
        public const string ENDPOINT_KEY_VAULT_GERMANY = "https://vault.microsoftazure.de";

        public const string ENDPOINT_GRAPH_GLOBAL = "https://graph.windows.net/";
        public const string ENDPOINT_GRAPH_CHINA = "https://graph.chinacloudapi.cn/";
        public const string ENDPOINT_GRAPH_GOV_US = "https://graph.windows.net/";
        public const string ENDPOINT_GRAPH_GERMANY = "https://graph.cloudapi.de/";
        /// <summary>
        /// Only a global Microsoft Graph endpoint is defined; there are no per-cloud counterparts.
        /// </summary>
        public const string ENDPOINT_MICROSOFT_GRAPH_GLOBAL = "https://graph.microsoft.com/";

        /// <summary>
        /// These are full https URLs ending in a slash, distinct from the scheme-less storage host
        /// suffixes above.
        /// </summary>
        public const string ENDPOINT_STORAGE_GLOBAL = "https://storage.azure.com/";
        public const string ENDPOINT_STORAGE_CHINA = "https://storage.chinacloudapi.cn/";
        public const string ENDPOINT_STORAGE_GOV_US = "https://storage.usgovcloudapi.net/";
        public const string ENDPOINT_STORAGE_GERMANY = "https://storage.microsoftazure.de/";

        // http
        public const string HTTP_HEADER_APPLICATION_JSON = "application/json";
        public const string HTTP_HEADER_AUTHORIZATION = "Authorization";
        /// <summary>
        /// Formatting this template with a token t yields "Bearer t", the usual form for the value
        /// of an HTTP Authorization header.
        /// </summary>
        public const string HTTP_HEADER_BEARER = "Bearer {0}";

        // Bytes
        public const Int64 OneMBInBytes = 1024 * 1024;

        // Registry keys
        public const string REG_AZURE_FORCE_CBT_IN_SEGMENTS = "bAzureForceGetChangedBlocksInSegments";
        /// <summary>
        /// Holds a size in MB; multiplying it by the Int64 OneMBInBytes keeps the product in 64
        /// bits, so 4096 MB gives 4294967296 bytes without overflowing an int.
        /// </summary>
        public const string REG_AZURE_CBT_SEGMENT_SIZE_IN_MB = "nAzureCBTSegmentSizeInMB";
        public const string REG_AZURE_COPY_VM_TAGS_TO_SNAPSHOT = "bAzureCopyVMTagsToSnapshot";

        // Others
        public const int MAX_TAGS_PER_RESOURCE = 50;


        // Map source: https://docs.microsoft.com/en-us/azure/virtual-machines/windows/sizes
        public static Dictionary<string, int> AzureVMSizeToNICMap = new Dictionary<string, int>()
        {
            { "Basic_A0",2 },
            { "Basic_A1",2 },
            { "Basic_A2",2 },
            { "Basic_A3",2 },
            { "Basic_A4",2 },
            { "Standard_A0",2 },
            { "Standard_A1",2 },
            { "Standard_A2",2 },
            { "Standard_A3",2 },
            { "Standard_A4",4 },
            { "Standard_A5",2 },
            { "Standard_A6",2 },
            { "Standard_A7",4 },
            { "Standard_A8",2 },
            { "Standard_A9",4 },
            { "Standard_A10",2 },
            { "Standard_A11",4 },
            { "Standard_D1",2 },
            { "Standard_D2",2 },
            { "Standard_D3",4 },
            { "Standard_D4",8 },
            { "Standard_D11",2 },
            { "Standard_D12",4 },
            { "Standard_D13",8 },
            { "Standard_D14",8 },
            { "Standard_D1_v2",2 },
            { "Standard_D2_v2",2 },
            { "Standard_D3_v2",4 },
            { "Standard_D4_v2",8 },
            { "Standard_D5_v2",8 },
            { "Standard_D11_v2",2 },
            { "Standard_D12_v2",4 },
            { "Standard_D13_v2",8 },
            { "Standard_D14_v2",8 },
            { "Standard_D15_v2",8 },
            { "Standard_DS1",2 },
            { "Standard_DS2",2 },
            { "Standard_DS3",4 },
            { "Standard_DS4",8 },
            { "Standard_DS11",2 },
            { "Standard_DS12",4 },
            { "Standard_DS13",8 },
            { "Standard_DS14",8 },
            { "Standard_DS1_v2",2 },
            { "Standard_DS2_v2",2 },
            { "Standard_DS3_v2",4 },
            { "Standard_DS4_v2",8 },
            { "Standard_DS5_v2",8 },
            { "Standard_DS11_v2",2 },
            { "Standard_DS12_v2",4 },
            { "Standard_DS13_v2",8 },
            { "Standard_DS14_v2",8 },
            { "Standard_DS15_v2",8 },
            { "Standard_F1",2 },
            { "Standard_F2",2 },
            { "Standard_F4",4 },
            { "Standard_F8",8 },
            { "Standard_F16",8 },
            { "Standard_F1s",2 },
            { "Standard_F2s",2 },
            { "Standard_F4s",4 },
            { "Standard_F8s",8 },
            { "Standard_F16s",8 },
            { "Standard_B1ms",2 },
            { "Standard_B1s",2 },
            { "Standard_B2ms",3 },
            { "Standard_B2s",3 },
            { "Standard_B4ms",4 },
            { "Standard_B8ms",4 },
            { "Standard_B12ms",6 },
            { "Standard_B16ms",8 },
            { "Standard_B20ms",8 },
            { "Standard_DS11-1_v2",2 },
            { "Standard_DS12-1_v2",4 },
            { "Standard_DS12-2_v2",4 },
            { "Standard_DS13-2_v2",8 },
            { "Standard_DS13-4_v2",8 },
            { "Standard_DS14-4_v2",8 },
            { "Standard_DS14-8_v2",8 },
            { "Standard_DS2_v2_Promo",2 },
            { "Standard_DS3_v2_Promo",4 },
            { "Standard_DS4_v2_Promo",8 },
            { "Standard_DS5_v2_Promo",8 },
            { "Standard_DS11_v2_Promo",2 },
            { "Standard_DS12_v2_Promo",4 },
            { "Standard_DS13_v2_Promo",8 },
            { "Standard_DS14_v2_Promo",8 },
            { "Standard_D2s_v3",2 },
            { "Standard_D4s_v3",2 },
            { "Standard_D8s_v3",4 },
            { "Standard_D16s_v3",8 },
            { "Standard_D32s_v3",8 },
            { "Standard_D64s_v3",8 },
            { "Standard_D2_v2_Promo",2 },
            { "Standard_D3_v2_Promo",4 },
            { "Standard_D4_v2_Promo",8 },
            { "Standard_D5_v2_Promo",8 },
            { "Standard_D11_v2_Promo",2 },
            { "Standard_D12_v2_Promo",4 },
            { "Standard_D13_v2_Promo",8 },
            { "Standard_D14_v2_Promo",8 },
            { "Standard_A1_v2",2 },
            { "Standard_A2m_v2",2 },
            { "Standard_A2_v2",2 },
            { "Standard_A4m_v2",4 },
            { "Standard_A4_v2",4 },
            { "Standard_A8m_v2",8 },
            { "Standard_A8_v2",8 },
            { "Standard_D2_v3",2 },
            { "Standard_D4_v3",2 },
            { "Standard_D8_v3",4 },
            { "Standard_D16_v3",8 },
            { "Standard_D32_v3",8 },
            { "Standard_D64_v3",8 },
            { "Standard_DC2s",2 },
            { "Standard_DC4s",2 },
            { "Standard_E2_v3",2 },
            { "Standard_E4_v3",2 },
            { "Standard_E8_v3",4 },
            { "Standard_E16_v3",8 },
            { "Standard_E20_v3",8 },
            { "Standard_E32_v3",8 },
            { "Standard_E64i_v3",8 },
            { "Standard_E64_v3",8 },
            { "Standard_E2s_v3",2 },
            { "Standard_E4-2s_v3",2 },
            { "Standard_E4s_v3",2 },
            { "Standard_E8-2s_v3",4 },
            { "Standard_E8-4s_v3",4 },
            { "Standard_E8s_v3",4 },
            { "Standard_E16-4s_v3",8 },
            { "Standard_E16-8s_v3",8 },
            { "Standard_E16s_v3",8 },
            { "Standard_E20s_v3",8 },
            { "Standard_E32-8s_v3",8 },
            { "Standard_E32-16s_v3",8 },
            { "Standard_E32s_v3",8 },
            { "Standard_E64-16s_v3",8 },
            { "Standard_E64-32s_v3",8 },
            { "Standard_E64is_v3",8 },
            { "Standard_E64s_v3",8 },
            { "Standard_H8",2 },
            { "Standard_H16",4 },
            { "Standard_H8m",2 },
            { "Standard_H16m",4 },
            { "Standard_H16r",4 },
            { "Standard_H16mr",4 },
            { "Standard_NV6",1 },
            { "Standard_NV12",2 },
            { "Standard_NV24",4 },
            { "Standard_B1ls",2 },
            { "Standard_NC6s_v2",4 },
            { "Standard_NC12s_v2",8 },
            { "Standard_NC24rs_v2",8 },
            { "Standard_NC24s_v2",8 },
            { "Standard_NC6",1 },
            { "Standard_NC12",2 },
            { "Standard_NC24",4 },
            { "Standard_NC24r",4 },
            { "Standard_F2s_v2",2 },
            { "Standard_F4s_v2",2 },
            { "Standard_F8s_v2",4 },
            { "Standard_F16s_v2",4 },
            { "Standard_F32s_v2",8 },
            { "Standard_F64s_v2",8 },
            { "Standard_F72s_v2",8 },
            { "Standard_ND6s",4 },
            { "Standard_ND12s",8 },
            { "Standard_ND24rs",8 },
            { "Standard_ND24s",8 },
            { "Standard_NC6s_v3",4 },
            { "Standard_NC12s_v3",8 },
            { "Standard_NC24rs_v3",8 },
            { "Standard_NC24s_v3",8 },
            { "Standard_L8s_v2",2 },
            { "Standard_L16s_v2",4 },
            { "Standard_L32s_v2",8 },
            { "Standard_L64s_v2",8 },
            { "Standard_L80s_v2",8 },
            { "Standard_M8-2ms",4 },
            { "Standard_M8-4ms",4 },
            { "Standard_M8ms",4 },
            { "Standard_M16-4ms",8 },
            { "Standard_M16-8ms",8 },
            { "Standard_M16ms",8 },
            { "Standard_M32-8ms",8 },
            { "Standard_M32-16ms",8 },
            { "Standard_M32ls",8 },
            { "Standard_M32ms",8 },
            { "Standard_M32ts",8 },
            { "Standard_M64-16ms",8 },
            { "Standard_M64-32ms",8 },
            { "Standard_M64ls",8 },
            { "Standard_M64ms",8 },
            { "Standard_M64s",8 },
            { "Standard_M128-32ms",8 },
            { "Standard_M128-64ms",8 },
            { "Standard_M128ms",8 },
            { "Standard_M128s",8 },
            { "Standard_M64",8 },
            { "Standard_M64m",8 },
            { "Standard_M128",8 },
            { "Standard_M128m",8 },
            { "Standard_G1",2 },
            { "Standard_G2",2 },
            { "Standard_G3",4 },
            { "Standard_G4",8 },
            { "Standard_G5",8 },
            { "Standard_GS1",2 },
            { "Standard_GS2",2 },
            { "Standard_GS3",4 },
            { "Standard_GS4",8 },
            { "Standard_GS5",8 },
            { "Standard_NV4as_v4",2 },
            { "Standard_NV8as_v4",4 },
            { "Standard_NV16as_v4",8 },
            { "Standard_NV32as_v4",8 },
            { "Standard_NC4as_T4_v3",2 },
            { "Standard_NC8as_T4_v3",4 },
            { "Standard_NC16as_T4_v3",8 },
            { "Standard_NC64as_T4_v3",8 },
            { "Standard_NV12s_v3",1 },
            { "Standard_NV24s_v3",2 },
            { "Standard_NV48s_v3",4 },
            { "Standard_E2a_v4",2 },
            { "Standard_E4a_v4",2 },
            { "Standard_E8a_v4",4 },
            { "Standard_E16a_v4",8 },
            { "Standard_E20a_v4",8 },
            { "Standard_E32a_v4",8 },
            { "Standard_E48a_v4",8 },
            { "Standard_E64a_v4",8 },
            { "Standard_E96a_v4",8 },
            { "Standard_E2as_v4",2 },
            { "Standard_E4as_v4",2 },
            { "Standard_E8as_v4",4 },
            { "Standard_E16as_v4",8 },
            { "Standard_E20as_v4",8 },
            { "Standard_E32as_v4",8 },
            { "Standard_E48as_v4",8 },
            { "Standard_E64as_v4",8 },
            { "Standard_E96as_v4",8 },
            { "Standard_E2d_v4",2 },
            { "Standard_E4d_v4",2 },
            { "Standard_E8d_v4",4 },
            { "Standard_E16d_v4",8 },
            { "Standard_E20d_v4",8 },
            { "Standard_E32d_v4",8 },
            { "Standard_E48d_v4",8 },
            { "Standard_E64d_v4",8 },
            { "Standard_E2ds_v4",2 },
            { "Standard_E4ds_v4",2 },
            { "Standard_E8ds_v4",4 },
            { "Standard_E16ds_v4",8 },
            { "Standard_E20ds_v4",8 },
            { "Standard_E32ds_v4",8 },
            { "Standard_E48ds_v4",8 },
            { "Standard_E64ds_v4",8 },
            { "Standard_E2_v4",2 },
            { "Standard_E4_v4",2 },
            { "Standard_E8_v4",4 },
            { "Standard_E16_v4",8 },
            { "Standard_E20_v4",8 },
            { "Standard_E32_v4",8 },
            { "Standard_E48_v4",8 },
            { "Standard_E64_v4",8 },
            { "Standard_E2s_v4",2 },
            { "Standard_E4s_v4",2 },
            { "Standard_E8s_v4",4 },
            { "Standard_E16s_v4",8 },
            { "Standard_E20s_v4",8 },
            { "Standard_E32s_v4",8 },
            { "Standard_E48s_v4",8 },
            { "Standard_E64s_v4",8 },
            { "Standard_DC1s_v2",2 },
            { "Standard_DC2s_v2",2 },
            { "Standard_DC4s_v2",2 },
            { "Standard_DC8_v2",2 },
            { "Standard_D2a_v4",2 },
            { "Standard_D4a_v4",2 },
            { "Standard_D8a_v4",4 },
            { "Standard_D16a_v4",8 },
            { "Standard_D32a_v4",8 },
            { "Standard_D48a_v4",8 },
            { "Standard_D64a_v4",8 },
            { "Standard_D96a_v4",8 },
            { "Standard_D2as_v4",2 },
            { "Standard_D4as_v4",2 },
            { "Standard_D8as_v4",4 },
            { "Standard_D16as_v4",8 },
            { "Standard_D32as_v4",8 },
            { "Standard_D48as_v4",8 },
            { "Standard_D64as_v4",8 },
            { "Standard_D96as_v4",8 },
            { "Standard_D2d_v4",2 },
            { "Standard_D4d_v4",2 },
            { "Standard_D8d_v4",4 },
            { "Standard_D16d_v4",8 },
            { "Standard_D32d_v4",8 },
            { "Standard_D48d_v4",8 },
            { "Standard_D64d_v4",8 },
            { "Standard_D2ds_v4",2 },
            { "Standard_D4ds_v4",2 },
            { "Standard_D8ds_v4",4 },
            { "Standard_D16ds_v4",8 },
            { "Standard_D32ds_v4",8 },
            { "Standard_D48ds_v4",8 },
            { "Standard_D64ds_v4",8 },
            { "Standard_D2_v4",2 },
            { "Standard_D4_v4",2 },
            { "Standard_D8_v4",4 },
            { "Standard_D16_v4",8 },
            { "Standard_D32_v4",8 },
            { "Standard_D48_v4",8 },
            { "Standard_D64_v4",8 },
            { "Standard_D2s_v4",2 },
            { "Standard_D4s_v4",2 },
            { "Standard_D8s_v4",4 },
            { "Standard_D16s_v4",8 },
            { "Standard_D32s_v4",8 },
            { "Standard_D48s_v4",8 },
            { "Standard_D64s_v4",8 },
            { "Standard_NC4as_v4",4 },
            { "Standard_NC8as_v4",8 },
            { "Standard_NC16as_v4",8 },
            { "Standard_NC64as_v4",8 }
        };

        // Cloud environment names
        public static string AZURE_CHINA = "China";
        /// <summary>
        /// Unlike the constants above, these cloud names are mutable static fields, so any code can
        /// reassign them at run time. They also differ in case ("usgov" against "China"), which
        /// matters for case-sensitive comparisons.
        /// </summary>
        public static string AZURE_GOV_US = "usgov";
        public static string AZURE_GERMANY = "Germany";
        
    }
    
    /// <summary>
    /// A single process-wide instance that adapts the native debug writer to the IAzureLogger
    /// interface. The lowercase methods log with an empty method name, and the capitalised ones
    /// pass the caller's method name through.
    /// </summary>
    public sealed class AzureLoggerSingleton : AzureCommon.IAzureLogger
    {
        /// <summary>
        /// Created once by the static initializer when the type is first used; the runtime runs
        /// that initializer only once, so all threads share this one object.
        /// </summary>
        private static readonly AzureLoggerSingleton instance = new AzureLoggerSingleton();

        /// <summary>
        /// Stays null until Initialize runs. While it is null, each logging method below returns
        /// without doing anything. It is not readonly, so a later Initialize call replaces the
        /// writer.
        /// </summary>
        CVVSWrapperLibManaged.EvDebugWrapperNative _logger = null;

        /// <summary>
        /// Returns the same shared object on every call; there is no public constructor.
        /// </summary>
        public static AzureLoggerSingleton Instance
        {
            get { return instance;  }
        }

        /// <summary>
        /// Must run before any message is written. Calling it again swaps in a new writer with the
        /// new app name, instance and job ID, and there is no locking around the swap.
        /// </summary>
        public void Initialize(string sAppName, string sInstance, long lJobID)
        {
            // In an unchecked context a negative job ID wraps when cast to UInt64, so -1 becomes
            // 18446744073709551615.
            _logger = new CVVSWrapperLibManaged.EvDebugWrapperNative(sInstance, sAppName, (UInt64)lJobID);
        }

        /// <summary>
        /// Uses the writer's plain Debug call, which takes no level, unlike debugLow and
        /// debugDetailed below.
        /// </summary>
        public void debug(string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.Debug("", sMessage, argList);
        }

        /// <summary>
        /// Writes at the LOG_LOW level, with an empty method name.
        /// </summary>
        public void debugLow(string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl("",(int)AzureLoggerLevel.LOG_LOW, sMessage, argList);
        }

        /// <summary>
        /// Writes at the LOG_DETAILS level, with an empty method name.
        /// </summary>
        public void debugDetailed(string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl("", (int)AzureLoggerLevel.LOG_DETAILS, sMessage, argList);
        }

        /// <summary>
        /// Passes the caller's level through as an int, with an empty method name.
        /// </summary>
        public void debugLvl( AzureLoggerLevel iDebugLevel, string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl("", (int)iDebugLevel, sMessage, argList);
        }

        /// <summary>
        /// Same as debug, but records the given method name.
        /// </summary>
        public void Debug(string sMethodName, string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.Debug(sMethodName, sMessage, argList);
        }

        /// <summary>
        /// Same as debugLow, but records the given method name.
        /// </summary>
        public void DebugLow(string sMethodName, string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl(sMethodName, (int)AzureLoggerLevel.LOG_LOW, sMessage, argList);
        }

        /// <summary>
        /// Same as debugDetailed, but records the given method name.
        /// </summary>
        public void DebugDetailed(string sMethodName, string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl(sMethodName, (int)AzureLoggerLevel.LOG_DETAILS, sMessage, argList);
        }

        /// <summary>
        /// Behaves exactly like DebugLvl below; both forward the level and method name unchanged.
        /// </summary>
        public void Debug(AzureLoggerLevel iDebugLevel, string sMethodName, string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl(sMethodName, (int)iDebugLevel, sMessage, argList);
        }

        public void DebugLvl(AzureLoggerLevel iDebugLevel, string sMethodName, string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl(sMethodName, (int)iDebugLevel, sMessage, argList);
        }

        /// <summary>
        /// Writes at the LOG_TRACE level.
        /// </summary>
        public void Trace(string sMethodName, string sMessage, params object[] argList)
        {
            if (_logger != null) _logger.DebugLvl(sMethodName, (int)AzureLoggerLevel.LOG_TRACE, sMessage, argList);
        }
        // Write error

        public void error(string sMessage, params object[] argList)
        {
            // Errors go through the writer's Error call rather than DebugLvl, so no level is
            // attached.
            if (_logger != null) _logger.Error("", sMessage, argList);
        }

        public void Error(string sMethodName, string sMessage, params object[] argList)
        {
            if(_logger != null) _logger.Error(sMethodName, sMessage, argList);
        }

        public void SetLogParameters(int maxLogFiles, int maxLogFilesDefault, int logFileSize, int logFileSizeDefault)
        {
        }


        /// <summary>
        /// Unlike the logging methods, this and the next two getters do not check for null, so
        /// calling them before Initialize throws a NullReferenceException.
        /// </summary>
        public string GetFocus()
        {
            return _logger.GetFocus();
        }
        public string GetAppName()
        {
            return _logger.GetAppName();
        }
        /// <summary>
        /// Returns the job ID as stored by the writer, which is the UInt64 value produced by the
        /// cast in Initialize.
        /// </summary>
        public UInt64 GetJobID()
        {
            return _logger.GetJobId();
        }
    };
}
