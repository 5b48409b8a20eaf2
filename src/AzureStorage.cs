/*
 * Wraps Azure Blob storage for disk page blobs in one class that works with either a
 * resource-manager or a classic management back end. The back end is chosen once in the
 * constructor and is used only to look up storage accounts. Account, blob-client and page-blob
 * references are built lazily and cached, so most public methods pass through GetCloudBlobClient
 * and the GetCloudPageBlob overloads before they reach the service. Reads return allocated or
 * changed page ranges and download 512-byte-addressed pages in parallel segments with retries;
 * writes cut buffers into pages or chunks and retry whole uploads. Snapshot, copy and cleanup
 * methods are built on these, and failures come back as false, null or zero with the message kept
 * in the shared last-error string.
 */
using Hyak.Common;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Generic over the connection and management-client types so one constructor can take either
    /// back end; both arguments are cast with as, so a pair that does not match isResourceManager
    /// reaches the back end as null. One instance can serve concurrent callers: the reference
    /// caches are locked or concurrent, but the last-error string is written without
    /// synchronization, so under parallel calls it holds whichever failure was recorded last.
    /// </summary>
    class AzureStorage<Connection, ManageClient> : AzureCommon.IAzureStorage, IDisposable
    {
        /// <summary>
        /// Holds the message of the most recent failure from any method. Only the constructor sets
        /// it to empty, so after a successful call it may still hold the text of an earlier
        /// failure.
        /// </summary>
        public string m_lastErrorString;
        /// <summary>
        /// Caches page-blob references under two kinds of key: "account:container:blob" or
        /// "account:container:blob:snapshot", built by the four-argument GetCloudPageBlob and by
        /// RemovePageBlobFromCache, and the full URI for SAS-addressed blobs. Code that evicts an
        /// entry must rebuild exactly the same key, or the stale reference stays.
        /// </summary>
        protected IDictionary<string, CloudPageBlob> m_cloudPageBlobReferenceCache;
        /// <summary>
        /// Guards every read and write of the reference cache; attribute fetches for new entries
        /// run while it is held, so a slow fetch delays other lookups.
        /// </summary>
        protected object m_cloudPageBlobReferenceCacheLock;
        /// <summary>
        /// Blob clients by storage account name; only non-null clients are stored, so a failed
        /// lookup is tried again on the next call.
        /// </summary>
        protected IDictionary<string, CloudBlobClient> m_cloudBlobClientCache;
        protected object m_cloudBlobClientCacheLock;
        /// <summary>
        /// Page ranges from the last successful GetBlobPageRanges for a blob, paired with the time
        /// in the next field. An entry counts only while both maps hold it, and it is dropped after
        /// 60 seconds or when pages are uploaded through the page upload methods.
        /// </summary>
        protected ConcurrentDictionary<CloudPageBlob, List<SBlobPageRangeLib>> m_blobPageRanges;
        /// <summary>
        /// Time each page-range list was cached, keyed by the blob's Uri rather than by the blob
        /// object.
        /// </summary>
        protected ConcurrentDictionary<Uri, DateTime> m_blobPageRangescachedTime;
        /// <summary>
        /// Declared as IDictionary but built as a ConcurrentDictionary in the constructor, which is
        /// why GetCloudStorageAccount uses it without a lock; failed lookups are not stored.
        /// </summary>
        private IDictionary<string, CloudStorageAccount> m_CloudStorageAccountCache;

        /// <summary>
        /// Returns a page-blob reference for a URI. With isSASTokenURI the URI, token included,
        /// becomes the blob's address directly; with bAddToCache the reference is cached under the
        /// whole URI and attributes are fetched only for a new entry, otherwise attributes are
        /// fetched on every call so Properties.Length is filled. Without the SAS flag the link is
        /// split into account, container, blob and snapshot and resolved through the account-key
        /// path, which caches under its own key and ignores bAddToCache. A SAS blob that cannot be
        /// read makes FetchAttributes throw out of this method.
        /// </summary>
        public Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob GetCloudPageBlob(string mediaLink, bool isSASTokenURI = false, bool bAddToCache = false)
        {
            if (isSASTokenURI)
            {
                Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob pageBlob = new Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob(new Uri(mediaLink));
                if (bAddToCache)
                {
                    lock (m_cloudPageBlobReferenceCacheLock)
                    {
                        // The check and Add share one lock so two callers with the same URI cannot
                        // both insert; if another thread cached it first, this call returns its
                        // own new reference without fetching attributes.
                        if (pageBlob != null && !m_cloudPageBlobReferenceCache.ContainsKey(mediaLink))
                        {
                            if (pageBlob.Properties == null || pageBlob.Properties.Length <= 0)
                            {
                                pageBlob.FetchAttributes();
                            }
                            m_cloudPageBlobReferenceCache.Add(mediaLink, pageBlob);
                        }
                    }
                }
                else
                {
                    pageBlob.FetchAttributes();
                }

                return pageBlob;
            }

            string strStorageAccountName, strContainerName, strBlobName, strSnapshot;
            // Account-key path: a snapshot part in the link selects a snapshot reference instead
            // of the base blob.
            ParseMediaLink(mediaLink, out strStorageAccountName, out strContainerName, out strBlobName, out strSnapshot);

            return GetCloudPageBlob(strStorageAccountName, strContainerName, strBlobName, strSnapshot);
        }

        private AzureLoggerSingleton AzureLogger { get; }

        /// <summary>
        /// Reads and writes the same field as GetLastErrorString, so callers can clear it before an
        /// operation and inspect it after a failure.
        /// </summary>
        public string LastErrorString
        {
            get
            {
                return m_lastErrorString;
            }
            set
            {
                m_lastErrorString = value;
            }
        }

        public const string REST_API_VERSION = @"2015-06-15";
        public const string REST_API_STORAGE_USER_CLIENT = @"Microsoft.Azure.Management.Storage.StorageManagementClient/3.0.0.0";
        private AzureServiceStorage m_classicStorageManage;
        private AzureResourceStorage m_resourceStorageManage;
        private bool m_IsResourceManager;

        /// <summary>
        /// Thread count put into request options when GetBlobRequestOptions is asked for parallel
        /// transfers.
        /// </summary>
        const int BLOB_UPLOAD_PARALLEL_THREAD = 4;
        string REG_AZURE_ENABLE_DIRECT_DOWNLOAD = "bAzureEnableDirectDownload";
        const int STORAGE_RETRY_COUNTER = 6;
        /// <summary>
        /// In this class it serves only as the upper limit, in seconds, that the constructor
        /// accepts for the configured download retry delay.
        /// </summary>
        const int DATA_MOVEMENT_PARALLEL_OPERATIONS_COUNT = 100;
        string REG_AZURE_DOWNLOAD_PAGE_RETRY_DELAY = "nAzureWaitToRetryDownload";

        // download delay in seconds to deal with storage account throttling
        const int DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ = 2;
        /// <summary>
        /// Retry limit shared by the library retry policies built below, the whole-page download
        /// retry loop, and the default attempt count of the account-based buffer download.
        /// </summary>
        const int DOWNLOAD_RETRY_COUNT = 5;
        /// <summary>
        /// Seconds to wait between whole-page download attempts; the constructor falls back to 2
        /// when the configured value is not between 1 and 100.
        /// </summary>
        int m_ConfiguredDownloadDelay;

        string REG_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS = "nAzureMaxBlobParallelDownloadThreads";
        const int MAX_BLOB_PARALLEL_DOWNLOAD_THREADS = 4;
        /// <summary>
        /// Upper bound on concurrent 4 MiB segment downloads within one page request; configured
        /// values below 1 fall back to 4.
        /// </summary>
        int m_MaxBlobParallelDownloadThreads = MAX_BLOB_PARALLEL_DOWNLOAD_THREADS;

        string REG_MAX_BLOB_PARALLEL_UPLOAD_THREADS = "nAzureMaxBlobParallelUploadThreads";
        const int MAX_BLOB_PARALLEL_UPLOAD_THREADS = 4;
        /// <summary>
        /// Upper bound on concurrent chunk writes in UploadBufferInChunks; configured values of 0
        /// or less fall back to 4.
        /// </summary>
        int m_MaxBlobParallelUploadThreads = MAX_BLOB_PARALLEL_UPLOAD_THREADS;

        string REG_BLOB_UPLOAD_CHUNK_SIZEKB = "nAzureUploadChunkSizeKB";
        const int BLOB_UPLOAD_CHUNK_SIZEKB = 128;
        /// <summary>
        /// Chunk size in KiB for UploadBufferInChunks. Any whole number of KiB is a multiple of 512
        /// bytes, so chunk boundaries stay on page boundaries whenever the upload offset does.
        /// </summary>
        int m_BlobUploadChunkSizeKB = BLOB_UPLOAD_CHUNK_SIZEKB;

        string REG_ENABLE_BLOB_UPLOAD_IN_CHUNKS = "bAzureEnableBlobUploadInChunks";
        /// <summary>
        /// When true, UploadBufferWithRetry writes each buffer as parallel chunks instead of one
        /// WritePages call.
        /// </summary>
        bool m_BlobUploadInChunksEnabled = false;

        /// <summary>
        /// Order matters: the caches and the cancellation token source exist before the
        /// resource-manager back end is built, and that back end receives the same token source, so
        /// SignalTimeToQuit can cancel its work as well. The request-option objects built here are
        /// reused by every parallel download and chunked upload. Each setting read afterwards
        /// starts from its field default and is range-checked, so whatever the lookup leaves, a
        /// value outside the accepted range is replaced by the default.
        /// </summary>
        public AzureStorage(Connection c, ManageClient m, bool isResourceManager)
        {
            AzureLogger = AzureLoggerSingleton.Instance;

            m_lastErrorString = "";
            m_cloudPageBlobReferenceCache = new Dictionary<string, CloudPageBlob>();
            m_cloudPageBlobReferenceCacheLock = new object();
            m_cloudBlobClientCache = new Dictionary<string, CloudBlobClient>();
            m_cloudBlobClientCacheLock = new object();
            m_blobPageRanges = new ConcurrentDictionary<CloudPageBlob, List<SBlobPageRangeLib>>();
            m_blobPageRangescachedTime = new ConcurrentDictionary<Uri, DateTime>();
            m_CloudStorageAccountCache = new ConcurrentDictionary<string, CloudStorageAccount>();

            BlobRequestDownloadOptions = GetBlobRequestDownloadOptions();
            BlobRequestUploadOptions = GetBlobRequestUploadOptions();
            CancellationTokenSource = new CancellationTokenSource();

            m_IsResourceManager = isResourceManager;

            // Only one of the two back-end fields is ever set; every back-end call in this class
            // branches on m_IsResourceManager or null-checks, so the unset one is never used.
            if (isResourceManager)
            {
                AzureResourceConnection resourceConnection = c as AzureResourceConnection;
                AzureResourceManagement resourceManagement = m as AzureResourceManagement;

                m_resourceStorageManage = new AzureResourceStorage(resourceConnection, resourceManagement, CancellationTokenSource);
            }
            else
            {
                AzureConnection connection = c as AzureConnection;
                AzureManagement classicManagement = m as AzureManagement;

                m_classicStorageManage = new AzureServiceStorage(connection, classicManagement);
            }

            
            // Set UseV1MD5 to false to enable storage service to compute MD5 hash while writing blob.
            // Under Mono the library's native MD5 (advapi32) is missing, so its managed MD5 is kept there.
            CloudStorageAccount.UseV1MD5 = AzureUtils.IsLinuxEnvironment();
            
            // One wrapper object serves all the settings read below.
            CVVSWrapperLibManaged.TalleVik wrapper = new CVVSWrapperLibManaged.TalleVik();
            wrapper.getRegistryValue(REG_AZURE_DOWNLOAD_PAGE_RETRY_DELAY, ref m_ConfiguredDownloadDelay, int.MinValue, int.MaxValue);
            // Example: a configured 0 or 150 becomes 2 seconds while 30 is kept; the value is
            // later multiplied by 1000 for Thread.Sleep.
            if (m_ConfiguredDownloadDelay <= 0 || m_ConfiguredDownloadDelay > DATA_MOVEMENT_PARALLEL_OPERATIONS_COUNT)
            {
                m_ConfiguredDownloadDelay = DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ;
            }

            wrapper.getRegistryValue(REG_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS, ref m_MaxBlobParallelDownloadThreads, int.MinValue, int.MaxValue);
            if (m_MaxBlobParallelDownloadThreads < 1)
            {
                m_MaxBlobParallelDownloadThreads = MAX_BLOB_PARALLEL_DOWNLOAD_THREADS;
            }
            // Logs only when the effective value differs from the built-in default.
            if (m_MaxBlobParallelDownloadThreads != MAX_BLOB_PARALLEL_DOWNLOAD_THREADS)
            {
                AzureLogger.debug("AzureStorage:  Setting max parallel download threads per blob to {0}", m_MaxBlobParallelDownloadThreads);
            }

            wrapper.getRegistryValue(REG_MAX_BLOB_PARALLEL_UPLOAD_THREADS, ref m_MaxBlobParallelUploadThreads, int.MinValue, int.MaxValue);
            if (m_MaxBlobParallelUploadThreads <= 0)
            {
                m_MaxBlobParallelUploadThreads = MAX_BLOB_PARALLEL_UPLOAD_THREADS;
            }
            if (m_MaxBlobParallelUploadThreads != MAX_BLOB_PARALLEL_UPLOAD_THREADS)
            {
                AzureLogger.debug("AzureStorage:  Setting max parallel upload threads per blob to {0}", m_MaxBlobParallelUploadThreads);
            }

            wrapper.getRegistryValue(REG_BLOB_UPLOAD_CHUNK_SIZEKB, ref m_BlobUploadChunkSizeKB, int.MinValue, int.MaxValue);
            if (m_BlobUploadChunkSizeKB <= 0)
            {
                m_BlobUploadChunkSizeKB = BLOB_UPLOAD_CHUNK_SIZEKB;
            }
            if (m_BlobUploadChunkSizeKB != BLOB_UPLOAD_CHUNK_SIZEKB)
            {
                AzureLogger.debug("AzureStorage:  Setting blob upload chunk size {0} KB", m_BlobUploadChunkSizeKB);
            }

            // This boolean read takes no range; chunked uploads stay off unless it sets the flag.
            wrapper.getRegistryValue(REG_ENABLE_BLOB_UPLOAD_IN_CHUNKS, ref m_BlobUploadInChunksEnabled);
            if(m_BlobUploadInChunksEnabled)
            {
                AzureLogger.debug("AzureStorage:  Uploading blob in chunk size of [{0} KB] is enabled", m_BlobUploadChunkSizeKB);
            }
        }

        /// <summary>
        /// Finalizer path: Dispose(false) still disposes the resource-manager back end. AzureLogger
        /// is null-checked because finalization also runs on an object whose constructor threw.
        /// </summary>
        ~AzureStorage()
        {
            AzureLogger?.debugLow("Finalizer called for [{0}]", GetType().Name);
            Dispose(false);
        }

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Asks the active back end for the account list up to six times, treating null as failure
        /// and sleeping 60 seconds after each failure, so a persistent failure blocks the caller
        /// for about six minutes before null is returned. An empty but non-null list ends the loop
        /// at once and is returned as success.
        /// </summary>
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(string location, ulong nBasicPropFlags, int nExPropFlags)
        {
            const int MAX_RETRY_COUNT = 6;

            List<SStorageAccountInfoLib> out_storageAcountList = null;

            for( int nRetry = 0 ; nRetry <  MAX_RETRY_COUNT; nRetry ++ )
            {
                if (m_IsResourceManager)
                {
                    out_storageAcountList = m_resourceStorageManage.GetStorageAccountInfoList(location, nBasicPropFlags, nExPropFlags);
                }
                else
                {
                    out_storageAcountList = m_classicStorageManage.GetStorageAccountInfoList(location, nBasicPropFlags, nExPropFlags);
                }

                if (out_storageAcountList != null)
                {
                    break;
                }

                AzureLogger.error("Failed to get storage account. Retrying after 60 seconds...");
                System.Threading.Thread.Sleep(60000);
            }

            return out_storageAcountList;
        }

        /// <summary>
        /// Returns whatever the active back end gives for one account, with no retry.
        /// </summary>
        public SStorageAccountInfoLib GetStorageAccountInfo(string storageAccountName, ulong nBasicPropFlags = 0, int nExPropFlags = 0)
        {
            SStorageAccountInfoLib out_storageAccount = null;

            if (m_IsResourceManager)
            {
                out_storageAccount = m_resourceStorageManage.GetStorageAccountInfo(storageAccountName, nBasicPropFlags, nExPropFlags);
            }
            else
            {
                out_storageAccount = m_classicStorageManage.GetStorageAccountInfo(storageAccountName, nBasicPropFlags, nExPropFlags);
            }
            return out_storageAccount;
        }

        /// <summary>
        /// Only the resource-manager back end can supply these values; on the classic back end the
        /// method still returns true with both outputs as empty strings, so callers must check the
        /// strings as well as the result.
        /// </summary>
        public bool GetTableStorageAuthenticationInfo(string storageAccountName, out string tableStorageUrl, out string accessKey)
        {
            bool bResult = true;

            tableStorageUrl = "";
            accessKey = "";

            if (m_IsResourceManager) 
            {
                bResult = m_resourceStorageManage.GetTableStorageAuthenticationInfo(storageAccountName, ref tableStorageUrl, ref accessKey);
            }
        
            return bResult;
        }        

        /// <summary>
        /// Returns true when the container already exists or was created. The existence probe is
        /// wrapped on its own so that any error it raises falls through to the create request,
        /// which is built from the client's base URI and credentials and carries the default retry
        /// policy. Errors from getting the client or from creation are logged, stored in the
        /// last-error string and returned as false.
        /// </summary>
        public bool CreateStorageAccountContainer(string storageAccountName, string containerName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return false;
                }

                try
                {
                    CloudBlobContainer blobContainer = blobClient.GetContainerReference(containerName);

                    if (blobContainer.Exists())
                    {
                        return true;
                    }
                }
                catch //suppress exceptions if it doesn't exit
                {
                    // We will anyway try to create the container
                }

                // The container URI is the client's base URI with the container name as its path;
                // the reference is built directly instead of through GetContainerReference.
                CloudBlobContainer containerRef = new CloudBlobContainer(new Uri(blobClient.BaseUri, containerName), blobClient.Credentials);

                bool bSuccess = containerRef.CreateIfNotExists(GetBlobRequestOptions(false));

                if (!bSuccess)
                {
                    m_lastErrorString = "Failed to create container";
                    AzureLogger.error("Failed to create container {0}", containerName);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// An empty path lists the account's containers; anything else is read as "container" or
        /// "container/folder/..." and lists that one level of the container.
        /// </summary>
        public List<SBlobInfoLib> BrowseStorageAccount(string storageAccountName, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return GetStorageAccountContainers(storageAccountName);
            }
            else
            {
                return GetBlobsOnStorageAccount(storageAccountName, path);
            }
        }

        /// <summary>
        /// Lists every container; only name, URI and the Container type are filled in. Exceptions
        /// raised while listing are not caught here and reach the caller, and null is returned only
        /// when no blob client is available.
        /// </summary>
        public List<SBlobInfoLib> GetStorageAccountContainers(string storageAccountName)
        {
            CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

            if (blobClient == null)
            {
                AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                return null;
            }

            List<SBlobInfoLib> containers = new List<SBlobInfoLib>();

            foreach (CloudBlobContainer container in blobClient.ListContainers(null, ContainerListingDetails.None, GetBlobRequestOptions(false)))
            {
                SBlobInfoLib container_ = new SBlobInfoLib();
                container_.name = container.Name;
                container_.uri = container.Uri.ToString();
                container_.type = EBlobTypeLib.Container;
                containers.Add(container_);
            }

            return containers;
        }

        /// <summary>
        /// Splits "container/a/b" at the first slash into container "container" and prefix "a/b/".
        /// The trailing slash makes the listing return the folder's contents rather than the folder
        /// entry itself. A name without a slash lists the container root with an empty prefix.
        /// </summary>
        public List<SBlobInfoLib> GetBlobsOnStorageAccount(string storageAccountName, string containerName)
        {
            string c;
            string path = "";

            int nidx = containerName.IndexOf('/');
            if (nidx != -1)
            {
                c = containerName.Substring(0, nidx);
                path = containerName.Substring(containerName.IndexOf('/') + 1) + "/";
            }
            else
            {
                c = containerName;
            }

            return GetBlobsOnStorageAccount(storageAccountName, c, path);
        }

        /// <summary>
        /// Non-flat listing without snapshots, so subfolders come back as Directory entries instead
        /// of their blobs.
        /// </summary>
        public List<SBlobInfoLib> GetBlobsOnStorageAccount(string storageAccountName, string containerName, string folderName)
        {
            return _GetBlobsOnStorageAccount(storageAccountName, containerName, folderName, false/*includeSnapshots*/, null);
        }

        public List<SBlobInfoLib> GetBlobSnapshots(SBlobInfoLib blobInfo)
        {
            return GetBlobSnapshots(blobInfo.uri, null);
        }

        public List<SBlobInfoLib> GetBlobSnapshots(string mediaLink)
        {
            return GetBlobSnapshots(mediaLink, null);
        }

        /// <summary>
        /// The snapshot part of the link is ignored; snapshots of the base blob are listed.
        /// </summary>
        public List<SBlobInfoLib> GetBlobSnapshots(string mediaLink, Tuple<string, string> metadataFilter)
        {
            string storageAccountName, containerName, blobName, snapshot;
            ParseMediaLink(mediaLink, out storageAccountName, out containerName, out blobName, out snapshot);

            return GetBlobSnapshots(storageAccountName, containerName, blobName, metadataFilter);
        }

        public List<SBlobInfoLib> GetBlobSnapshots(string storageAccountName, string containerName, string blobName)
        {
            return GetBlobSnapshots(storageAccountName, containerName, blobName, null);
        }

        /// <summary>
        /// containerName may carry a folder path, which is moved into the listing prefix ahead of
        /// the blob name. The flat listing returns the base blob along with its snapshots; the base
        /// blob has no snapshot value, so the loop below drops it. Every kept entry's name is
        /// overwritten with the blobName argument.
        /// </summary>
        public List<SBlobInfoLib> GetBlobSnapshots(string storageAccountName, string containerName, string blobName, Tuple<string, string> metadataFilter)
        {
            List<SBlobInfoLib> blobs;

            string c, d;
            GetContainerAndDirectoryFromPath(containerName, out c, out d);

            // Flat listing with snapshots and metadata; a metadata filter, if given, is applied
            // inside the listing routine.
            blobs = _GetBlobsOnStorageAccount(storageAccountName, c, d + blobName, true/*includeSnapshots*/, metadataFilter);

            if (blobs == null)
            {
                return null;
            }

            List<SBlobInfoLib> result = new List<SBlobInfoLib>();
            foreach (var blobInfo in blobs)
            {
                if (!string.IsNullOrEmpty(blobInfo.snapshot))
                {
                    blobInfo.name = blobName;
                    result.Add(blobInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// Shared listing routine. Returns null when the container reference or listing cannot be
        /// had, or on an exception inside the try. Returns an empty list, not null, when the
        /// container does not exist, with the reason in the last-error string. With
        /// includeSnapshots the listing is flat, so every blob under the prefix at any depth comes
        /// back with its snapshots; otherwise only the level directly under the prefix is listed
        /// and deeper paths appear as Directory entries. A metadata filter drops blobs and
        /// snapshots that fail it, while directory entries always pass.
        /// </summary>
        private List<SBlobInfoLib> _GetBlobsOnStorageAccount(string storageAccountName, string containerName, string folderName, bool includeSnapshots, Tuple<string, string> metadataFilter)
        {
            IEnumerable<IListBlobItem> blobs = null;

            CloudBlobContainer container = null;
            List<SBlobInfoLib> blobInfoList = new List<SBlobInfoLib>();

            try
            {
                container = GetCloudBlobContainer(storageAccountName, containerName);

                if (container == null)
                {
                    AzureLogger.error("Failed to get storage container [{0}] in storage account [{1}]]", containerName, storageAccountName);
                    return null;
                }

                if (!container.Exists())
                {
                    m_lastErrorString = string.Format("Container [{0}] doesn't exist in storage account [{1}]", containerName, storageAccountName);
                    AzureLogger.error(m_lastErrorString);
                    return blobInfoList;
                }

                BlobListingDetails blobListingDetail;             
                if (includeSnapshots)
                {
                    blobListingDetail = BlobListingDetails.Snapshots | BlobListingDetails.Metadata;
                    blobs = container.ListBlobs(folderName, true/*useFlatBlobListing*/, blobListingDetail, GetBlobRequestOptions(false));
                }
                else
                {
                    blobListingDetail = BlobListingDetails.Metadata;
                    blobs = container.ListBlobs(folderName, false/*useFlatBlobListing*/, blobListingDetail, GetBlobRequestOptions(false));
                }

                // When the prefix as given matches nothing, the listing is repeated with the
                // prefix URL-decoded, so a caller holding an escaped name such as "my%20disk"
                // still finds "my disk". An empty container also triggers this second, equally
                // empty listing.
                if (blobs == null || blobs.Count() == 0)
                {
                    folderName = Uri.UnescapeDataString(folderName);

                    if (includeSnapshots)
                    {
                        blobs = container.ListBlobs(folderName, true/*useFlatBlobListing*/, blobListingDetail, GetBlobRequestOptions(false));
                    }
                    else
                    {
                        blobs = container.ListBlobs(folderName, false/*useFlatBlobListing*/, blobListingDetail, GetBlobRequestOptions(false));
                    }
                }

                if (blobs == null)
                {
                    m_lastErrorString = string.Format("Storage account [{0}] container [{1}] doesn't have any blobs", storageAccountName, containerName);
                    AzureLogger.error(m_lastErrorString);
                    return null;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
                return null;
            }

            // This loop runs outside the try block, so an exception thrown while it runs reaches
            // the caller instead of being turned into null.
            foreach (var blobItem in blobs)
            {
                SBlobInfoLib blobInfo = new SBlobInfoLib();

                // The name is the blob URI minus the container URI and the slash after it.
                // Example: a container URI ending in "/vhds" and a blob URI ending in
                // "/vhds/dir/disk.vhd" give "dir/disk.vhd". For a snapshot, Uri carries no
                // snapshot query, so the name equals the base blob's.
                String name = blobItem.Uri.ToString().Substring(container.Uri.ToString().Length + 1);
                
                blobInfo.name = name;
                blobInfo.uri = blobItem.Uri.ToString();

                // Exact type comparisons, not is-tests, so only these two blob classes count as
                // blobs; every other item becomes Directory or Unknown.
                if (blobItem.GetType() == typeof(CloudBlockBlob) || blobItem.GetType() == typeof(CloudPageBlob))
                {
                    ICloudBlob cloudBlob = (ICloudBlob)blobItem;
                    blobInfo.size = cloudBlob.Properties.Length;
                    // Metadata is already present on listed items because the listing asked for
                    // BlobListingDetails.Metadata.
                    blobInfo.metadata = (Dictionary<string, string>)cloudBlob.Metadata;
                    
                    if (metadataFilter != null)
                    {
                        if (cloudBlob.Metadata != null)
                        {
                            AzureLogger.debugLow("Metadata assoicated with blob [{0}]", blobInfo.name);
                            foreach (var kvp in cloudBlob.Metadata)
                            {
                                AzureLogger.debugLow(" Key [{0}] Value [{1}]", kvp.Key, kvp.Value);
                            }
                        }

                        // Filter rule: the key must be present; an empty or null expected value
                        // accepts any value, otherwise the value must match exactly, case
                        // included. Example: the filter ("snapKey", "") keeps every blob or
                        // snapshot that has snapKey at all.
                        bool bResult = false;

                        if (cloudBlob.Metadata.ContainsKey(metadataFilter.Item1))
                        {
                            if (string.IsNullOrEmpty(metadataFilter.Item2) ||
                                cloudBlob.Metadata[metadataFilter.Item1] == metadataFilter.Item2)
                            {
                                bResult = true;
                            }
                        }

                        if (!bResult)
                        {
                            continue;
                        }
                    }

                    if (blobItem.GetType() == typeof(CloudBlockBlob))
                    {
                        blobInfo.type = EBlobTypeLib.Block;
                    }
                    else if (blobItem.GetType() == typeof(CloudPageBlob))
                    {
                        blobInfo.type = EBlobTypeLib.Page;
                    }

                    // Snapshots get their snapshot-qualified URI so later calls address the
                    // snapshot rather than the base blob; the time is kept in UTC, while the
                    // snapshot string is read from the query.
                    if (cloudBlob.IsSnapshot)
                    {
                        blobInfo.uri = cloudBlob.SnapshotQualifiedUri.ToString();
                        if (cloudBlob.SnapshotTime.HasValue)
                        {
                            blobInfo.time = cloudBlob.SnapshotTime.Value.UtcDateTime;
                        }

                        // SnapshotTime prove to be not same as the Snapshot url. Extract from url
                        NameValueCollection snapshotInfo = HttpUtility.ParseQueryString(cloudBlob.SnapshotQualifiedUri.GetComponents(UriComponents.Query, UriFormat.UriEscaped));
                        blobInfo.snapshot = snapshotInfo["snapshot"];
                    }
                }
                else if (blobItem.GetType() == typeof(CloudBlobDirectory))
                {
                    blobInfo.type = EBlobTypeLib.Directory;
                }
                else
                {
                    blobInfo.type = EBlobTypeLib.Unknown;
                }

                blobInfoList.Add(blobInfo);
            }

            return blobInfoList;
        }
        
        /// <summary>
        /// Keeps the host's first label. Example: a host made of "acct" followed by dotted service
        /// suffixes yields "acct"; a host without a dot is returned whole.
        /// </summary>
        public void ParseMediaLinkForStorageAccount(string mediaLink, out string storageAccount)
        {
            Uri u = new Uri(mediaLink);
            storageAccount = u.GetComponents(UriComponents.Host, UriFormat.UriEscaped);

            if (storageAccount.Contains('.'))
            {
                storageAccount = storageAccount.Substring(0, storageAccount.IndexOf('.'));
            }
        }

        /// <summary>
        /// Every media-link split in this class goes through this one helper, so cache keys built
        /// from its outputs stay consistent between caching and eviction.
        /// </summary>
        public void ParseMediaLink(string mediaLink, out string storageAccount, out string container, out string blob, out string snapshot)
        {
            AzureUtils.ParseMediaLink(mediaLink, out storageAccount, out container, out blob, out snapshot);
        }

        /// <summary>
        /// Resolves the blob or snapshot through the account-key path and hands it to the shared
        /// page-range routine with no known size, so a segmented fallback has to look the size up
        /// itself.
        /// </summary>
        public bool GetBlobPageRanges(string storageAccountName, string containerName, string blobName, string snapshot, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();

            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName, snapshot);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}] in storage account [{1}]]", blobName, storageAccountName);
                    return false;
                }

                return GetBlobPageRanges(pageBlob, startOffset, ref blobPageRanges);
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// For SAS URIs the attributes are fetched again and the blob's own length replaces
        /// blobSize, so a segmented fallback never needs GetBlobSize. For other URIs the caller's
        /// blobSize is passed through, with 0 meaning unknown.
        /// </summary>
        public bool GetBlobPageRanges(string strMediaLink, long startOffset, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI = false, long blobSize = 0)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();

            try
            {
                AzureLogger.debugLow("Fetching Blob page ranges for URI [{0}]", strMediaLink);

                CloudPageBlob pageBlob = GetCloudPageBlob(strMediaLink, bSASTokenURI);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob with URL [{0}]", strMediaLink);
                    return false;
                }

                //For Managed disk
                if(bSASTokenURI)
                {
                    pageBlob.FetchAttributes();

                    if (pageBlob.Properties != null)
                    {
                        AzureLogger.debugLow("Managed disk, Blob Size : [{0}], Blob URI [{1}]", pageBlob.Properties.Length.ToString(), strMediaLink);
                        blobSize = pageBlob.Properties.Length;
                    }
                }

                return GetBlobPageRanges(pageBlob, startOffset, ref blobPageRanges, blobSize);
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns a page blob's length in bytes, or 0 when it cannot be found. A positive cached
        /// Properties.Length is used directly. Otherwise the blob's URI is split and, for accounts
        /// whose name does not start with "md-", the container is listed flat with snapshots under
        /// the blob name as prefix, and the entry whose URI equals the blob's URI supplies the
        /// size. For "md-" accounts no listing is tried and 0 comes back.
        /// </summary>
        private long GetBlobSize(CloudPageBlob pageBlob)
        {
            long blobSize = 0;

            if (pageBlob.Properties != null && pageBlob.Properties.Length > 0)
            {
                return pageBlob.Properties.Length;
            }
            
            if(pageBlob.Uri == null)
            {
                AzureLogger.error("Blob URI is not available. Failed to get blob size");
                return 0;
            }

            string strStorageAccount, strContainer, strBlobName, strSnapshot;
            ParseMediaLink(pageBlob.Uri.ToString(), out strStorageAccount, out strContainer, out strBlobName, out strSnapshot);

            // Fetch blob size by listing all blobs in the container. 
           
            //Note : ListBlobs is not supported for archived storage. Hence blob size fetch may not succeed for archived storage account
            if (!IsManagedStorageAccount(strStorageAccount))
            {
                List<SBlobInfoLib> blobs = _GetBlobsOnStorageAccount(strStorageAccount, strContainer, strBlobName, true, null);

                if (blobs == null)
                {
                    AzureLogger.error("Failed to get blobs in storage account to get blob size for [{0}]", pageBlob.Uri.ToString());
                    return 0;
                }

                foreach (var blob in blobs)
                {
                    if (blob.uri == pageBlob.Uri.ToString())
                    {
                        blobSize = blob.size;
                        break;
                    }
                }
            }

            return blobSize;
        }

        /// <summary>
        /// Any account name starting with "md-" counts as managed; callers use this to choose the
        /// SAS path and to skip listing or staging copies.
        /// </summary>
        private bool IsManagedStorageAccount(string strStorageAccount)
        {
            return strStorageAccount.StartsWith("md-");
        }

        /// <summary>
        /// Returns true with the cached list only while both the list and its timestamp exist and
        /// the timestamp is at most 60 seconds old. Example: cached at time t, a call at t + 45 s
        /// hits and a call at t + 61 s evicts both entries and returns false, so the caller fetches
        /// fresh ranges. The list handed out is the cached object itself, so callers must not
        /// change it.
        /// </summary>
        private bool GetBlobPageRangesFromCache(CloudPageBlob pageBlob, ref List<SBlobPageRangeLib> blobPageRanges)
        {
            if (m_blobPageRangescachedTime.ContainsKey(pageBlob.Uri) && m_blobPageRanges.ContainsKey(pageBlob))
            {
                if (m_blobPageRangescachedTime[pageBlob.Uri].AddSeconds(60) < System.DateTime.Now)
                {
                    DateTime dtTmp;
                    m_blobPageRangescachedTime.TryRemove(pageBlob.Uri, out dtTmp);
                    List<SBlobPageRangeLib> ranges;
                    m_blobPageRanges.TryRemove(pageBlob, out ranges);
                    return false;
                }
                else
                {
                    blobPageRanges = m_blobPageRanges[pageBlob];
                    return true;
                }
            }

            return false;
        }

        // pageBlob must be CloudBlob instance which represents a snapshot. We need blob name to list all blobs
        // in the container to obtain blob size
        private bool GetBlobPageRanges(CloudPageBlob pageBlob, long startOffset, ref List<SBlobPageRangeLib> blobPageRanges, long inputBlobSize = 0)
        {
            try
            {
                if(GetBlobPageRangesFromCache(pageBlob, ref blobPageRanges))
                {
                    return true;
                }

                // pageBlob.GetPageRanges() on large blobs takes lot of time and also causes long time out
                // we are going to process few 100 MBs at one time

                if (!GetBlobPageRangesAll(pageBlob, startOffset, ref blobPageRanges))
                {
                    AzureLogger.debug("Failed to get page ranges for the entire blob. Fetching page ranges in segments...");

                    long blobSize = 0;

                    if (inputBlobSize > 0)
                    {
                        blobSize = inputBlobSize;
                    }
                    else
                    {
                        blobSize = GetBlobSize(pageBlob);
                    }
                    
                    if (blobSize <= 0)
                    {
                        // When the primary URI parses with a snapshot part, the size is asked of
                        // the reference without that part.
                        if (pageBlob.StorageUri != null && pageBlob.StorageUri.PrimaryUri != null)
                        {
                            System.String strStorageAccount, strContainer, strBlobName, strSnapshot;
                            ParseMediaLink(pageBlob.StorageUri.PrimaryUri.ToString(), out strStorageAccount, out strContainer, out strBlobName, out strSnapshot);

                            if (!string.IsNullOrEmpty(strSnapshot))
                            {
                                CloudPageBlob pageBlobTmp = GetCloudPageBlob(strStorageAccount, strContainer, strBlobName);

                                if (pageBlobTmp != null)
                                {
                                    blobSize = GetBlobSize(pageBlobTmp);
                                }
                            }
                        }

                        if (blobSize <= 0)
                        {
                            AzureLogger.error("Failed to get blob size");
                            return false;
                        }
                    }

                    AzureLogger.debug("GetBlobPageRanges Blob Size [{0}]", blobSize);

                    // 150 MiB, that is 157,286,400 bytes, per page-range request.
                    long segmentSize = 150 * 1024 * 1024;

                    if (!GetBlobPageRangesInSegments(pageBlob, null, startOffset, ref blobPageRanges, blobSize, segmentSize))
                    {
                        AzureLogger.debug("Failed to get page ranges for blob [{0}].", pageBlob.Uri.ToString());
                        return false;
                    }
                }

                // Caches the same list object that is handed back to the caller; failure paths
                // return before this point and cache nothing.
                m_blobPageRanges[pageBlob] = blobPageRanges;
                m_blobPageRangescachedTime[pageBlob.Uri] = System.DateTime.Now;

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// Fetches attributes first so Properties.Length holds the real size, then asks for ranges
        /// from startOffset using that length. Any exception is logged only at low level and
        /// returned as false, which the caller takes as the cue to switch to segments.
        /// </summary>
        private bool GetBlobPageRangesAll(CloudPageBlob pageBlob, long startOffset, ref List<SBlobPageRangeLib> blobPageRanges)
        {
            try
            {
                pageBlob.FetchAttributes();

                // if blob is downloadable, you want to start at start offset. Only problem is, when you start at start offset of a disk, it ends up downloading a large span of pages.
                // if we match all downloaded pages against Azure provided page ranges, we will see that Azure is not providing all the pages as downloaded though that seems to be the case on the disk.
                // for the entire disk of size 128 GB, Azure provided 601 pages of total size 98304 KB whereas agent actually downloaded all the pages for the entire disk (128 * 1024)

                foreach (var range in pageBlob.GetPageRanges(new Nullable<long>(startOffset), new Nullable<long>(pageBlob.Properties.Length)))
                {
                    SBlobPageRangeLib blobPageRangeRef = new SBlobPageRangeLib();
                    blobPageRangeRef.start = range.StartOffset;
                    blobPageRangeRef.end = range.EndOffset;
                    blobPageRanges.Add(blobPageRangeRef);
                    AzureLogger.debugLow("Adding page range [{0}] - [{1}]", blobPageRangeRef.start, blobPageRangeRef.end);
                }

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.debugLow("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the ranges that changed in the current blob or snapshot since the snapshot named
        /// in the previous link. Only the snapshot part of that link is used, so both links must
        /// belong to the same base blob. The size always comes from GetBlobSize, the walk is
        /// segmented at 150 MiB, and the result is not cached, unlike plain page ranges.
        /// </summary>
        public bool GetBlobPageRangesDiff(string strCurrentSnapshotMediaLink, string strPrevSnapshotMediaLink, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();

            try
            {
                CloudPageBlob currentBlob = GetCloudPageBlob(strCurrentSnapshotMediaLink, false);

                if (currentBlob == null)
                {
                    AzureLogger.error("Failed to get blob with URL [{0}]", strCurrentSnapshotMediaLink);
                    return false;
                }

                string strStorageAccount, strContainer, strBlobName, strSnapshotTime;
                ParseMediaLink(strPrevSnapshotMediaLink, out strStorageAccount, out strContainer, out strBlobName, out strSnapshotTime);

                long blobSize = GetBlobSize(currentBlob);
                if (blobSize <= 0)
                {
                    m_lastErrorString = "Failed to get blob size to query blob for changed page ranges";
                    AzureLogger.error("Failed to get blob size to query PageRangesDiff for blob [{0}]", currentBlob.Name);
                    return false;
                }

                long segmentSize = 150 * 1024 * 1024;

                if (!GetBlobPageRangesInSegments(currentBlob, strSnapshotTime, startOffset, ref blobPageRanges, blobSize, segmentSize))
                {
                    AzureLogger.debug("Failed to get PageRangesDiff for blob [{0}].", currentBlob.Name);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// Walks from startOffset to blobSize in steps of segmentSize, trimming the last step to
        /// end at blobSize. Each step asks for a diff against strSnapshotTime when one is given,
        /// otherwise for plain page ranges, and appends what it gets. A step whose request throws
        /// is not retried: the whole step is appended as one range from its start to its end, so
        /// its data is treated as present rather than skipped. Example: blobSize 400 MiB, segment
        /// 150 MiB, start 0 gives requests at 0, 150 and 300 MiB, the last 100 MiB long.
        /// </summary>
        private bool GetBlobPageRangesInSegments(CloudPageBlob pageBlob, string strSnapshotTime, long startOffset, ref List<SBlobPageRangeLib> blobPageRanges, long blobSize, long segmentSize)
        {
            try
            {
                if (startOffset > blobSize)
                {
                    AzureLogger.Error("GetBlobPageRangesInSegments", "Requested startOffset [{0}] is out of range for blob size [{1}]", startOffset, blobSize);
                    return false;
                }

                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                long currentSegmentSize = segmentSize;
                do
                {
                    if (startOffset + currentSegmentSize > blobSize)
                    {
                        currentSegmentSize = blobSize - startOffset;
                    }

                    try
                    {
                        IEnumerable<PageRange> rangeRefs = null;
                        if (!String.IsNullOrEmpty(strSnapshotTime))
                        {
                            DateTimeOffset dtNew;
                            DateTimeOffset.TryParse(strSnapshotTime, out dtNew);
                            rangeRefs = pageBlob.GetPageRangesDiff(dtNew, new Nullable<long>(startOffset), new Nullable<long>(currentSegmentSize), null, GetBlobRequestOptions(false));
                        }
                        else
                        {
                            rangeRefs = pageBlob.GetPageRanges(new Nullable<long>(startOffset), new Nullable<long>(currentSegmentSize), null, GetBlobRequestOptions(false));
                        }

                        if (rangeRefs != null)
                        {
                            foreach (var range in rangeRefs)
                            {
                                SBlobPageRangeLib blobPageRangeRef = new SBlobPageRangeLib();
                                blobPageRangeRef.start = range.StartOffset;
                                blobPageRangeRef.end = range.EndOffset;
                                blobPageRanges.Add(blobPageRangeRef);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AzureLogger.debug("Exception - {0}", e.ToString());

                        long downloadSize = startOffset + currentSegmentSize;
                        AzureLogger.debug("Failed to find allocated page ranges within [{0}] and [{1}]. Considering pages as allocated", startOffset, downloadSize);
                        SBlobPageRangeLib range = new SBlobPageRangeLib();
                        range.start = startOffset;
                        range.end = downloadSize;
                        blobPageRanges.Add(range);
                    }

                    startOffset = startOffset + currentSegmentSize;

                } while (startOffset < blobSize);

                stopWatch.Stop();
                AzureLogger.debugLow("Time to get page ranges: [{0}] Milliseconds", stopWatch.ElapsedMilliseconds);

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Downloads one page-sized range, where the page size is the reference's
        /// StreamMinimumReadSizeInBytes, into a newly created or truncated local file. Example:
        /// with a 4 MiB page size, page 3 covers 12 MiB up to 16 MiB. The product is computed in
        /// long because pageSize is long.
        /// </summary>
        public bool DownloadBlobPageToFile(string storageAccountName, string containerName, string blobName, int page, string localFileName)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);

                if (pageBlob == null)
                {
                    return false;
                }

                long pageSize = pageBlob.StreamMinimumReadSizeInBytes;
                long offset = page * pageSize;

                using (var fileStream = new System.IO.FileStream(localFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    pageBlob.DownloadRangeToStream(fileStream, new Nullable<long>(offset), new Nullable<long>(pageSize), null, BlobRequestDownloadOptions);
                }

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        // Offset and Size must align on page boundaries that are 512 bytes
        public bool DownloadBlobPageToFile(string storageAccountName, string containerName, string blobName, long offset, int sizeInBytes, string localFileName)
        {
            // Writes exactly the requested range into a file that is created or truncated first; a
            // missing blob or any exception returns false without touching the last-error string.
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);

                if (pageBlob == null)
                {
                    return false;
                }

                using (var fileStream = new System.IO.FileStream(localFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    pageBlob.DownloadRangeToStream(fileStream, new Nullable<long>(offset), new Nullable<long>(sizeInBytes), null, BlobRequestDownloadOptions);
                }

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same as the account-based page download, but the blob is resolved from a URI; a SAS URI
        /// is used as given and, not being cached here, has its attributes fetched on every call.
        /// </summary>
        public bool DownloadBlobPageToFile(string strURI, int page, string localFileName, bool isSASTokenURI = false)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(strURI, isSASTokenURI);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob with URL [{0}]", strURI);
                    return false;
                }

                long pageSize = pageBlob.StreamMinimumReadSizeInBytes;
                long offset = page * pageSize;

                using (var fileStream = new System.IO.FileStream(localFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    pageBlob.DownloadRangeToStream(fileStream, new Nullable<long>(offset), new Nullable<long>(pageSize), null, BlobRequestDownloadOptions);
                }

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Here the page number counts 512-byte units, unlike the file downloads above: page
        /// &lt;&lt; 9 is page × 512, so page 8192 starts at 4 MiB. The buffer is replaced by a new
        /// array of bufferSize bytes and the range is fetched in one request with the shared
        /// download options, which retry inside the library, wrapped in an outer loop of up to
        /// nAzureMaxDownloadAttempt attempts, default 5, spaced 5 seconds apart. Cancelling the
        /// shared token makes an attempt throw, which counts as a failure.
        /// </summary>
        public bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, long page, long bufferSize, ref byte[] buffer)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}] in storage account [{1}]", blobName, storageAccountName);
                    return false;
                }
                
                long offset = page << 9;
                buffer = new byte[bufferSize];

                int retryCount = 0;
                bool success = false;
                int retryMaxCount = DOWNLOAD_RETRY_COUNT;

                CVVSWrapperLibManaged.TalleVik zalrevex = new CVVSWrapperLibManaged.TalleVik();
                // The attempt count is read on every call; a value of 1 or less still allows
                // exactly one attempt, because the limit is checked only after a failure.
                zalrevex.getRegistryValue("nAzureMaxDownloadAttempt", ref retryMaxCount, int.MinValue, int.MaxValue);

                while (!success)
                {
                    try
                    {
                        Task<int> task = pageBlob.DownloadRangeToByteArrayAsync(buffer, 0, new Nullable<long>(offset), new Nullable<long>(bufferSize), null, BlobRequestDownloadOptions, null, CancellationTokenSource.Token);
                        task.Wait();

                        // Wait throws when the download faults or is cancelled, so reaching this
                        // line means the range was read.
                        success = task.IsCompleted;
                    }
                    catch (Exception e)
                    {
                        AzureLogger.error("Exception- {0}", e.ToString());
                    }

                    if(!success)
                    {
                        retryCount ++;

                        if (retryCount < retryMaxCount)
                        {
                            AzureLogger.error("Retrying to download page {0} after 5 seconds", page);
                            System.Threading.Thread.Sleep(5000);
                            // The buffer is zeroed before the next attempt so bytes from a partly
                            // filled failed attempt cannot mix into the result.
                            Array.Clear(buffer, 0, buffer.Length);
                        }
                        else
                        {
                            AzureLogger.error("All attempts to download page {0} has failed", page);
                            break;
                        }
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// An empty snapshot delegates to the overload above with its single-request retry loop; a
        /// snapshot uses its cached reference and the segmented parallel download with its own
        /// retry loop, so the two paths retry differently.
        /// </summary>
        public bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, string snapshot, long page, long bufferSize, ref byte[] buffer)
        {
            try
            {
                if (string.IsNullOrEmpty(snapshot))
                {
                    return DownloadBlobPageToBuffer(storageAccountName, containerName, blobName, page, bufferSize, ref buffer);
                }

                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName, snapshot);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}] in storage account [{1}]]", blobName, storageAccountName);
                    return false;
                }

                if (!DownloadBlobPageToBuffer(pageBlob, page, bufferSize, ref buffer))
                {
                    AzureLogger.error("Failed to download page [{0}] for Blob [{1}]", page, blobName);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Looks up the full URI in the reference cache first, which finds SAS references cached by
        /// earlier calls. On a miss, "md-" accounts are opened as SAS URIs and cached under the
        /// URI, while other accounts go through the account-key path and its own key. The download
        /// then uses the segmented parallel routine with retries.
        /// </summary>
        public bool DownloadBlobPageToBuffer(string strURI, long page, long bufferSize, ref byte[] buffer)
        {
            try
            {
                string strStorageAccount, strContainer, strBlobName, strSnapshot;
                ParseMediaLink(strURI, out strStorageAccount, out strContainer, out strBlobName, out strSnapshot);

                bool bIsManaged = IsManagedStorageAccount(strStorageAccount);

                CloudPageBlob pageBlob = null;
                lock (m_cloudPageBlobReferenceCacheLock)
                {
                    if (m_cloudPageBlobReferenceCache.ContainsKey(strURI))
                    {
                        pageBlob = m_cloudPageBlobReferenceCache[strURI];
                    }
                }

                if (pageBlob == null)
                {
                    pageBlob = GetCloudPageBlob(strURI, bIsManaged, true);
                }

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob with URL [{0}]", strURI);
                    return false;
                }

                if (!DownloadBlobPageToBuffer(pageBlob, page, bufferSize, ref buffer))
                {
                    AzureLogger.error("Failed to download page [{0}] for URI [{1}]", page, strURI);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        private long GetDownloadPageSize()
        {
            CVVSWrapperLibManaged.TalleVik wrapper = new CVVSWrapperLibManaged.TalleVik();
            bool bEnableDirectDownload = true;
            wrapper.getRegistryValue(REG_AZURE_ENABLE_DIRECT_DOWNLOAD, ref bEnableDirectDownload);

            return bEnableDirectDownload ? 16 * 1024 * 1024 : 4 * 1024 * 1024;
        }

        /// <summary>
        /// Builds the options shared by all page downloads: exponential retry starting from 2
        /// seconds for up to 5 retries, 2 minutes in total for an operation including its retries,
        /// 2 minutes server-side per request, and the primary location only. They are built once in
        /// the constructor, so a change here affects every download made by that instance.
        /// </summary>
        public static BlobRequestOptions GetBlobRequestDownloadOptions()
        {
            TimeSpan deltaBackoff = TimeSpan.FromSeconds(DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ);
            BlobRequestOptions blobRequestDownloadOptions = new BlobRequestOptions
            {
                RetryPolicy = new ExponentialRetry(deltaBackoff, DOWNLOAD_RETRY_COUNT),
                MaximumExecutionTime = TimeSpan.FromMinutes(2),
                ServerTimeout = TimeSpan.FromMinutes(2),
                LocationMode = LocationMode.PrimaryOnly,
                DisableContentMD5Validation = (true) /*MD5 hash mismatch doesn't work on Linux. As a temp fix disabling MD5 validation at client.*/
            };
            return blobRequestDownloadOptions;
        }

        /// <summary>
        /// Options for chunked uploads: the same retry policy as downloads, with no timeouts set
        /// here.
        /// </summary>
        public static BlobRequestOptions GetBlobRequestUploadOptions()
        {
            TimeSpan deltaBackoff = TimeSpan.FromSeconds(DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ);
            BlobRequestOptions blobRequestUploadOptions = new BlobRequestOptions
            {
                RetryPolicy = new ExponentialRetry(deltaBackoff, DOWNLOAD_RETRY_COUNT),
                DisableContentMD5Validation = (true) /*MD5 hash mismatch doesn't work on Linux. As a temp fix disabling MD5 validation at client.*/
            };
            return blobRequestUploadOptions;
        }

        private BlobRequestOptions BlobRequestDownloadOptions { get; }
        private BlobRequestOptions BlobRequestUploadOptions { get; }
        /// <summary>
        /// Shared by the resource-manager back end, page downloads and snapshot deletes. Once
        /// SignalTimeToQuit cancels it, it stays cancelled for the object's life, so later
        /// operations that pass its token fail.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; }
        /// <summary>
        /// Set only by SignalTimeToQuit and read by the whole-page download retry loop.
        /// </summary>
        private bool TimeToQuit { get; set; }

        /// <summary>
        /// Repeats the segmented download up to five times, waiting m_ConfiguredDownloadDelay
        /// seconds after a failure unless SignalTimeToQuit was called. Each attempt allocates a
        /// fresh buffer, so nothing from a failed attempt carries over.
        /// </summary>
        private bool DownloadBlobPageToBuffer(CloudPageBlob pageBlob, long page, long pageSize, ref byte[] buffer)
        {
            int currentAttempt = 0;
            bool success = false;
            while (!success && currentAttempt < DOWNLOAD_RETRY_COUNT)
            {
                success = DownloadBlobPageToBufferInParallel(pageBlob, page, pageSize, ref buffer);

                if (!success && !TimeToQuit)
                {
                    AzureLogger.error("Failed to download page [{0}]. Retrying after {1} seconds...", page, m_ConfiguredDownloadDelay);
                    Thread.Sleep(m_ConfiguredDownloadDelay * 1000);
                }
                currentAttempt ++;
            }

            return success;
        }

        /// <summary>
        /// Downloads pageSize bytes starting at page × 512 into a new buffer. Ranges over 4 MiB are
        /// split into 4 MiB segments (the last one shorter when pageSize is not a whole number of
        /// them) fetched concurrently, at most m_MaxBlobParallelDownloadThreads
        /// at a time, each into its own array that is then copied to its place; the offsets are
        /// disjoint, so the copies never overlap. Example: pageSize 16 MiB gives segments at 0, 4,
        /// 8 and 12 MiB. A range of 4 MiB or less is one request straight into the buffer. Any
        /// failure comes out of Parallel.ForEach or task.Result as an exception, and the whole call
        /// returns false.
        /// </summary>
        private bool DownloadBlobPageToBufferInParallel(CloudPageBlob pageBlob, long page, long pageSize, ref byte[] buffer)
        {
            try
            {
                long offset = page << 9;
                buffer = new byte[pageSize];

                //Split the range to segment size
                List<long> downloadSegments = new List<long>();
                long segSize = 4 * 1024 * 1024;
                if(segSize > pageSize)
                {
                    segSize = pageSize;
                }

                // The lambda captures this local because C# does not allow a ref parameter to be
                // used inside a lambda.
                var localBufferRef = buffer;
                var segCount = (pageSize + segSize - 1) / segSize;
                for (var segment = 0; segment < segCount; segment++)
                {
                    long segmentOffset = segment * segSize;
                    downloadSegments.Add(segmentOffset);
                }

                if (segCount > 1)
                {
                    // The blob length comes from the reference's properties, which the resolvers
                    // fill when they first cache a reference.
                    var BlobSize = pageBlob.Properties.Length;
                    Parallel.ForEach(downloadSegments, new ParallelOptions{MaxDegreeOfParallelism = m_MaxBlobParallelDownloadThreads}, (sOffset) =>
                    {
                        byte[] localBuffer = new byte[Math.Min(segSize, pageSize - sOffset)];

                        // DownloadRangeToByteArrayAsync executes with size > 68719476736 and startRange == null || size < 0
                        // due to above criteria, it makes Storage SDK pass this on x-ms-range header
                        // due to size limit, request gets rejected by Azure
                        if (BlobSize >= offset + sOffset)
                        {
                            var task = pageBlob.DownloadRangeToByteArrayAsync(localBuffer, 0, new Nullable<long>(offset + sOffset), new Nullable<long>(localBuffer.Length), null, BlobRequestDownloadOptions, null, CancellationTokenSource.Token);
                            var result = task.Result;
                        }

                        // A segment whose start lies beyond the blob's length is never requested,
                        // and its zero-filled array is still copied in, so the part of the range
                        // past the end of the blob reads as zeros.
                        localBuffer.CopyTo(localBufferRef, sOffset);
                    });
                }
                else
                {
                    var task = pageBlob.DownloadRangeToByteArrayAsync(buffer, 0, new Nullable<long>(offset), new Nullable<long>(pageSize), null, BlobRequestDownloadOptions, null, CancellationTokenSource.Token);
                    var result = task.Result;
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("DownloadBlobPageToBuffer Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Writes one page, where the page size is the reference's StreamMinimumReadSizeInBytes, so
        /// page n lands at n times that size. Cached page ranges for the blob are dropped first
        /// because they no longer describe the blob once data is written. The buffer is sent whole
        /// through UploadBufferWithRetry, even when it is longer than one page.
        /// </summary>
        public bool UploadBlobPageFromBuffer(string storageAccountName, string containerName, string blobName, long page, byte[] buffer, bool bDirectUploadEnabled)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);
                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get details of blob [{0}] in storage account [{1}] ]", blobName, storageAccountName);
                    return false;
                }

                if (m_blobPageRangescachedTime.ContainsKey(pageBlob.Uri) && m_blobPageRanges.ContainsKey(pageBlob))
                {
                    DateTime dtTmp;
                    m_blobPageRangescachedTime.TryRemove(pageBlob.Uri, out dtTmp);
                    List<SBlobPageRangeLib> ranges;
                    m_blobPageRanges.TryRemove(pageBlob, out ranges);
                }

                long pageSize = pageBlob.StreamMinimumReadSizeInBytes;
                long offset = page * pageSize;

                AzureLogger.debugLow("Uploading page [{0}] of size [{1}] at offset [{2}] for blob [{3}]", page, buffer.Length, offset, pageBlob.Uri.ToString());

                if (!UploadBufferWithRetry(pageBlob, offset, buffer))
                {
                    AzureLogger.error("Failed to Upload page [{0}] for blob [{1}]", page, pageBlob.Uri.ToString());
                    return false;
                }

                AzureLogger.debugLow("Page [{0}] uploaded successfully", page);

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Repeats the whole write, either one WritePages call or the chunked upload, until it
        /// succeeds or the attempt limit is reached, sleeping 2 seconds between attempts. The limit
        /// is read from nAzureMaxBlobUploadAttempts after each failure and is never below 2.
        /// Example: a configured 0 or 1 allows two attempts, 5 allows five. A chunked attempt that
        /// fails partway is repeated in full, rewriting chunks that had already landed with the
        /// same bytes at the same offsets.
        /// </summary>
        private bool UploadBufferWithRetry(CloudPageBlob pageBlob, long offset, byte[] buffer)
        {
            int RetryCounter = 0;
            const int sleepTimeBeforeRetry = 2;

            bool bSuccess;

            while (true)
            {
                RetryCounter++;

                if (m_BlobUploadInChunksEnabled)
                {
                    bSuccess = UploadBufferInChunks(pageBlob, offset, buffer);
                }
                else
                {
                    bSuccess = UploadBuffer(pageBlob, offset, buffer);
                }

                if (bSuccess)
                {
                    break;
                }
                else //retry 
                {
                    AzureLogger.debug("Failed to Upload buffer at offset [{0}] for Blob [{1}], Attempt Count [{2}]", offset, pageBlob.Uri.ToString(), RetryCounter);
    
                    CVVSWrapperLibManaged.TalleVik wrapper = new CVVSWrapperLibManaged.TalleVik();
                    int nAzureMaxBlobUploadAttempts = 0;
                    wrapper.getRegistryValue("nAzureMaxBlobUploadAttempts", ref nAzureMaxBlobUploadAttempts, int.MinValue, int.MaxValue);
                    if (nAzureMaxBlobUploadAttempts <= sleepTimeBeforeRetry)
                    {
                        nAzureMaxBlobUploadAttempts = sleepTimeBeforeRetry;
                    }

                    if (RetryCounter >= nAzureMaxBlobUploadAttempts)
                    {
                        return false;
                    }
                    System.Threading.Thread.Sleep(sleepTimeBeforeRetry * 1000);
                }
            }
            
            return true;
        }


        /// <summary>
        /// Account-key overload: resolves the blob and hands it to the splitting upload below.
        /// </summary>
        public bool UploadBlobPageFromBufferForOffset(string storageAccountName, string containerName, string blobName, long offset, byte[] buffer)
        {
            CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);

            if (pageBlob == null)
            {
                AzureLogger.error("UploadBlobPageFromBufferForOffset", "Failed to get details of blob [{0}] in storage account [{1}] ]", blobName, storageAccountName);
                return false;
            }

            return UploadBlobPageFromBufferForOffset(ref pageBlob, offset, buffer);
        }

        /// <summary>
        /// SAS overload: reuses the reference cached for the exact URI or creates and caches one,
        /// fetching attributes once. Only that lookup is guarded here; the upload reports its own
        /// errors. ClosePageBlobForURI removes the cached reference when the caller is finished.
        /// </summary>
        public bool UploadBlobPageFromBufferForOffset(string SASUri, long offset, byte[] buffer)
        {
            CloudPageBlob pageBlob = null;

            try
            {

                lock (m_cloudPageBlobReferenceCacheLock)
                {
                    if (m_cloudPageBlobReferenceCache.ContainsKey(SASUri))
                    {
                        pageBlob = m_cloudPageBlobReferenceCache[SASUri];
                    }
                }

                if (pageBlob == null)
                {
                    pageBlob = GetCloudPageBlob(SASUri, true, true);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("UploadBlobPageFromBufferForOffsetForURI", "Exception- {0}", e.ToString());
                return false;
            }

            return UploadBlobPageFromBufferForOffset(ref pageBlob, offset, buffer);
        }

        /// <summary>
        /// Drops cached page ranges for the blob, then writes the buffer at offset. A buffer longer
        /// than StreamMinimumReadSizeInBytes is cut into pieces of that size, each copied into its
        /// own array and uploaded with retries in order; the first piece that fails ends the loop
        /// with false and leaves the earlier pieces written. Example: a 10 MiB buffer with a 4 MiB
        /// page size uploads 4 MiB at offset, 4 MiB at offset + 4 MiB and 2 MiB at offset + 8 MiB.
        /// </summary>
        public bool UploadBlobPageFromBufferForOffset(ref CloudPageBlob pageBlob, long offset, byte[] buffer)
        {
            try
            {
                // Clear page ranges since we have uploaded pages now
                if (m_blobPageRangescachedTime.ContainsKey(pageBlob.Uri) && m_blobPageRanges.ContainsKey(pageBlob))
                {
                    DateTime dtTmp;
                    m_blobPageRangescachedTime.TryRemove(pageBlob.Uri, out dtTmp);
                    List<SBlobPageRangeLib> ranges;
                    m_blobPageRanges.TryRemove(pageBlob, out ranges);
                }

                long pageSize = pageBlob.StreamMinimumReadSizeInBytes;
                
                // Upload in segments of PageSize
                if (buffer.Length > pageSize)
                {
                    long origOffset = offset;

                    AzureLogger.debugLow("Uploading at offset [{0}] for blob [{1}]", origOffset, pageBlob.Uri.ToString());

                    long bufferLength = (long)buffer.Length;
                    long bufferOffset = 0;
                    while (bufferLength > 0)
                    {
                        long currentOffset = origOffset + bufferOffset;

                        long sizeToUpload = pageSize;

                        if (bufferLength < pageSize)
                        {
                            sizeToUpload = bufferLength;
                        }

                        byte[] segBuffer = new byte[sizeToUpload];

                        AzureLogger.debugLow("BaseOffset [{0}], segmentOffset [{1}], ActualOffset [{2}], Buffer Size [{3}]", origOffset, bufferOffset, currentOffset, sizeToUpload);

                        // The int casts stay in range because bufferOffset and sizeToUpload never
                        // exceed buffer.Length, which is an int.
                        Buffer.BlockCopy(buffer, (int)bufferOffset, segBuffer, 0, (int)sizeToUpload);

                        if (!UploadBufferWithRetry(pageBlob, currentOffset, segBuffer))
                        {
                            AzureLogger.error("UploadBlobPageFromBufferForOffset", "Failed to Upload buffer at offset [{0}] for blob [{1}]", offset, pageBlob.Uri.ToString());
                            return false;
                        }

                        bufferOffset += sizeToUpload;
                        bufferLength -= sizeToUpload;
                    }
                    AzureLogger.debugLow("Buffer at offset [{0}] uploaded successfully", origOffset);
                }
                else
                {
                    AzureLogger.debugLow("Uploading buffer of size [{0}] at offset [{1}] for blob [{2}]", buffer.Length, offset, pageBlob.Uri.ToString());

                    if (!UploadBufferWithRetry(pageBlob, offset, buffer))
                    {
                        AzureLogger.error("UploadBlobPageFromBufferForOffset", "Failed to Upload buffer at offset [{0}] for blob [{1}]", offset, pageBlob.Uri.ToString());
                        return false;
                    }

                    AzureLogger.debugLow("Buffer at offset [{0}] uploaded successfully", offset);
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("UploadBlobPageFromBufferForOffset", "Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// One WritePages call for the whole buffer at offset, with four parallel threads in the
        /// request options and no retry beyond the library policy. Page-blob writes must start and
        /// end on 512-byte boundaries, so offset and buffer length must both be multiples of 512.
        /// </summary>
        public bool UploadBuffer(string storageAccountName, string containerName, string blobName, long offset, byte[] buffer)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get details of blob [{0}] in storage account [{1}] ]", blobName, storageAccountName);
                    return false;
                }

                MemoryStream inputStream = new MemoryStream(buffer);

                pageBlob.WritePages(inputStream, offset, null, null, GetBlobRequestOptions(true));
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("UploadBuffer Exception- {0} for Blob [{1}], Offset [{2}]", e.ToString(), blobName, offset);
                return false;
            }
        }

        /// <summary>
        /// Single-call write used by UploadBufferWithRetry when chunking is off; failures are
        /// logged and returned as false so that the caller can try again.
        /// </summary>
        public bool UploadBuffer(CloudPageBlob pageBlob, long offset, byte[] buffer)
        {
            try
            {
                MemoryStream inputStream = new MemoryStream(buffer);

                pageBlob.WritePages(inputStream, offset, null, null, GetBlobRequestOptions(true));
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("UploadBuffer Exception- {0} for Blob [{1}], Offset [{2}]", e.ToString(), pageBlob.Uri.ToString(), offset);
                return false;
            }
        }

        /// <summary>
        /// Splits the buffer into chunks of m_BlobUploadChunkSizeKB KiB, the last one holding the
        /// remainder, and writes them concurrently on up to m_MaxBlobParallelUploadThreads threads,
        /// each at offset plus its chunk start. Example: a 300 KiB buffer with 128 KiB chunks gives
        /// 3 chunks at 0, 128 and 256 KiB, the last 44 KiB long. Each chunk reads the caller's
        /// array through its own MemoryStream over that slice, so the buffer must not change until
        /// this returns. A failure in any chunk arrives as one AggregateException and the result is
        /// false, possibly with some chunks written.
        /// </summary>
        public bool UploadBufferInChunks(CloudPageBlob pageBlob, long offset, byte[] buffer)
        {
            try
            {
                int segmentSizeBytes = m_BlobUploadChunkSizeKB * 1024;
                int bufferDataSize = buffer.Length;
                if (bufferDataSize < segmentSizeBytes)
                {
                    segmentSizeBytes = bufferDataSize;
                }

                //Split the range to segment size
                List<int> segmentOffsetsForUpload = new List<int>();

                // Ceiling division, so a partial last chunk is still uploaded.
                int segCount = (int)Math.Ceiling((double)bufferDataSize / (double)segmentSizeBytes);
                for (int segment = 0; segment < segCount; segment++)
                {
                    int segmentOffset = segment * segmentSizeBytes;
                    segmentOffsetsForUpload.Add(segmentOffset);
                }

                Parallel.ForEach(segmentOffsetsForUpload, new ParallelOptions {MaxDegreeOfParallelism = m_MaxBlobParallelUploadThreads}, (sOffset) =>
                {
                    MemoryStream inputStream = new MemoryStream(buffer, sOffset, Math.Min(segmentSizeBytes, bufferDataSize - sOffset));
                    pageBlob.WritePages(inputStream, offset+sOffset, null, null, BlobRequestUploadOptions);
                });

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("UploadBufferInChunks Exception- {0} for Blob [{1}], Offset [{2}]", e.ToString(), pageBlob.Uri.ToString(), offset);
                return false;
            }
        }

        /// <summary>
        /// Public entry to the account-key path with no snapshot.
        /// </summary>
        public CloudPageBlob GetCloudPageBlob(string storageAccountName, string containerName, string blobName)
        {
            return GetCloudPageBlob(storageAccountName, containerName, blobName, null);
        }

        /// <summary>
        /// Main account-key resolver. The cache key is "account:container:blob", with ":snapshot"
        /// appended for a snapshot, where container is the path exactly as passed, folders
        /// included. On a miss the container must exist, the folder part of the path becomes a
        /// directory reference, and the blob is tried with the name as given and then URL-decoded
        /// if that name does not exist. The reference is cached only after FetchAttributes succeeds
        /// when its length is still 0; a blob that exists under neither name makes that fetch
        /// throw, which is caught and returned as null, so misses are never cached and are looked
        /// up again on each call.
        /// </summary>
        private CloudPageBlob GetCloudPageBlob(string storageAccountName, string containerName, string blobName, string snapshot)
        {
            try
            {
                string strKey = "";
                if (string.IsNullOrEmpty(snapshot))
                {
                    strKey = string.Format("{0}:{1}:{2}", storageAccountName, containerName, blobName);
                }
                else
                {
                    strKey = string.Format("{0}:{1}:{2}:{3}", storageAccountName, containerName, blobName, snapshot);
                }

                lock (m_cloudPageBlobReferenceCacheLock)
                {
                    if (m_cloudPageBlobReferenceCache.ContainsKey(strKey))
                    {
                        return m_cloudPageBlobReferenceCache[strKey];
                    }
                }

                string container;
                string prefix;

                GetContainerAndDirectoryFromPath(containerName, out container, out prefix);

                CloudBlobContainer containerRef = GetCloudBlobContainer(storageAccountName, container);

                // A missing container returns null here without touching the last-error string;
                // only exceptions set it.
                if (containerRef == null || !containerRef.Exists())
                {
                    AzureLogger.error("Failed to find container [{0}] in storage account [{1}]", container, storageAccountName);
                    return null;
                }

                CloudBlobDirectory dirRef = containerRef.GetDirectoryReference(prefix);

                CloudPageBlob blobRef = null;
                if (!string.IsNullOrEmpty(snapshot))
                {
                    DateTimeOffset dtNew;
                    // The snapshot string is parsed as a date-time offset to build a
                    // snapshot-qualified reference.
                    DateTimeOffset.TryParse(snapshot, out dtNew);
                    blobRef = dirRef.GetPageBlobReference(blobName, dtNew);
                    if (!blobRef.Exists())
                    {
                        //Handle URL escape character
                        blobRef = dirRef.GetPageBlobReference(Uri.UnescapeDataString(blobName), dtNew);
                    }
                }
                else
                {
                    blobRef = dirRef.GetPageBlobReference(blobName);
                    if (!blobRef.Exists())
                    {
                        //Handle URL escape character
                        blobRef = dirRef.GetPageBlobReference(Uri.UnescapeDataString(blobName));
                    }
                }

                // Check and add run under the lock again because another thread may have cached
                // the same key since the first check; the first entry stored wins, and this call
                // returns its own reference.
                lock (m_cloudPageBlobReferenceCacheLock)
                {
                    if (blobRef != null && !m_cloudPageBlobReferenceCache.ContainsKey(strKey))
                    {
                        if (blobRef.Properties == null || blobRef.Properties.Length == 0)
                        {
                            blobRef.FetchAttributes();
                        }

                        m_cloudPageBlobReferenceCache.Add(strKey, blobRef);
                    }
                }

                return blobRef;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns a container reference without contacting the service; callers that need the
        /// container to exist call Exists themselves.
        /// </summary>
        private CloudBlobContainer GetCloudBlobContainer(string storageAccountName, string containerName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return null;
                }

                return blobClient.GetContainerReference(containerName);
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Helper function to download a page blob to given file
        /// </summary>
        /// <param name="storageAccountName"></param>
        /// <param name="containerName"></param>
        /// <param name="blobName"></param>
        /// <param name="localFileName"></param>
        /// <returns></returns>
        public bool DownloadPageBlobFromStorageAccount(string storageAccountName, string containerName, string blobName, string localFileName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return false;
                }

                // Uses the container name as given, with no folder split and no reference cache,
                // and overwrites the local file; exceptions are logged but the last-error string
                // is left alone.
                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                CloudPageBlob pageBlob = container.GetPageBlobReference(blobName);
                using (System.IO.FileStream stream = new System.IO.FileStream(localFileName, FileMode.Create))
                {
                    pageBlob.DownloadToStream(stream);
                }

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Helper function to upload a given page blob to storage account
        /// </summary>
        /// <param name="storageAccountName"></param>
        /// <param name="containerName"></param>
        /// <param name="blobName"></param>
        /// <param name="localFileName"></param>
        /// <returns></returns>
        public bool UploadPageBlobToStorageAccount(string storageAccountName, string containerName, string blobName, string localFileName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return false;
                }

                // UploadFromFile creates or replaces the page blob from the file, whose length
                // must be a multiple of 512 bytes as page blobs require.
                CloudBlobContainer container = blobClient.GetContainerReference(containerName);
                CloudPageBlob pageBlob = container.GetPageBlobReference(blobName);
                pageBlob.UploadFromFile(localFileName);

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Downloads a block blob into memory and decodes it with Encoding.Unicode, that is UTF-16
        /// little-endian, so the blob must have been written in that encoding. On Linux the content
        /// MD5 check is turned off for this request. Failures leave the output empty and store the
        /// full exception text, not just its message, in the last-error string.
        /// </summary>
        public bool DownloadBlockBlobToString(string storageAccountName, string containerName, string blobName, out string buffer)
        {
            buffer = "";
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return false;
                }

                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                CloudBlockBlob blockBlob = container.GetBlockBlobReference(blobName);
                BlobRequestOptions blobRequestOptions = GetBlobRequestOptions(true);

                if (AzureUtils.IsLinuxEnvironment())
                {
                    blobRequestOptions.DisableContentMD5Validation = true;
                }

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    blockBlob.DownloadToStream(memoryStream, null/*accessCondition*/, blobRequestOptions);
                    buffer = System.Text.Encoding.Unicode.GetString(memoryStream.ToArray());
                    return true;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Uploads length bytes starting at startIndex as a block blob, replacing any blob of that
        /// name, with four parallel threads; on Linux no content MD5 is stored with it.
        /// </summary>
        public bool UploadBlockBlobFromBuffer(string storageAccountName, string containerName, string blobName, byte[] buffer, int startIndex, int length)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return false;
                }

                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                CloudBlockBlob blockBlob = container.GetBlockBlobReference(blobName);

                BlobRequestOptions blobRequestOptions = GetBlobRequestOptions(true);

                if (AzureUtils.IsLinuxEnvironment())
                {
                    blobRequestOptions.StoreBlobContentMD5 = false;
                }

                blockBlob.UploadFromByteArray(buffer, startIndex, length, null, blobRequestOptions);
                
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Helper function to download a blob to given file
        /// </summary>
        /// <param name="storageAccountName"></param>
        /// <param name="containerName"></param>
        /// <param name="blobName"></param>
        /// <param name="localFileName"></param>
        /// <returns></returns>
        public bool DownloadBlockBlobFromStorageAccount(string storageAccountName, string containerName, string blobName, string localFileName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return false;
                }

                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                // Downloads the whole block blob, overwriting the local file; exceptions are
                // logged and returned as false.
                CloudBlockBlob pageBlob = container.GetBlockBlobReference(blobName);
                using (System.IO.FileStream stream = new System.IO.FileStream(localFileName, FileMode.Create))
                {
                    pageBlob.DownloadToStream(stream);
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Helper function to upload a given block blob to storage account
        /// </summary>
        /// <param name="storageAccountName"></param>
        /// <param name="containerName"></param>
        /// <param name="blobName"></param>
        /// <param name="localFileName"></param>
        /// <returns></returns>
        public bool UploadBlockBlobToStorageAccount(string storageAccountName, string containerName, string blobName, string localFileName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return false;
                }

                CloudBlobContainer container = blobClient.GetContainerReference(containerName);
                // UploadFromFile creates or replaces the block blob with the file's contents in
                // one library call.
                CloudBlockBlob pageBlob = container.GetBlockBlobReference(blobName);
                pageBlob.UploadFromFile(localFileName);

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Account objects come from the active back end and are cached by name for the life of
        /// this instance; a null from the back end is logged and not cached.
        /// </summary>
        private CloudStorageAccount GetCloudStorageAccount(string storageAccountName)
        {
            if(m_CloudStorageAccountCache.ContainsKey(storageAccountName))
            {
                return m_CloudStorageAccountCache[storageAccountName];                
            }
            
            CloudStorageAccount storageAccount = null;

            if (m_IsResourceManager)
            {
                storageAccount = m_resourceStorageManage.GetCloudStorageAccount(storageAccountName);
            }
            else
            {
                storageAccount = m_classicStorageManage.GetCloudStorageAccount(storageAccountName);
            }

            if (storageAccount != null)
            {
                m_CloudStorageAccountCache[storageAccountName] = storageAccount;
                return storageAccount;
            }

            AzureLogger.error("Failed to get storage account [{0}]", storageAccountName);

            return null;
        }

        /// <summary>
        /// Checks the client cache under its lock, builds a client from the account outside the
        /// lock, and stores it under the lock again. Two threads that miss together may each build
        /// a client, and the last one stored is kept. Any exception is logged, stored as the last
        /// error and returned as null.
        /// </summary>
        private CloudBlobClient GetCloudBlobClient(string storageAccountName)
        {
            try
            {
                lock (m_cloudBlobClientCacheLock)
                {
                    if (m_cloudBlobClientCache.ContainsKey(storageAccountName) && m_cloudBlobClientCache[storageAccountName] != null)
                    {
                        return m_cloudBlobClientCache[storageAccountName];
                    }
                }

                CloudStorageAccount account = GetCloudStorageAccount(storageAccountName);

                if (account == null)
                {
                    AzureLogger.error("Failed to find cloud storage account with name [{0}]", storageAccountName);
                    return null;
                }

                CloudBlobClient blobClient = account.CreateCloudBlobClient();

                if (blobClient != null)
                {
                    lock (m_cloudBlobClientCacheLock)
                    {
                        m_cloudBlobClientCache[storageAccountName] = blobClient;
                    }
                }
                else
                {
                    AzureLogger.error("Failed to get cloud blob client for storage account [{0}]", storageAccountName);
                }

                return blobClient;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Only account, container and blob name are used; a snapshot part of the link is ignored,
        /// so this reports whether the base blob exists.
        /// </summary>
        public bool CheckIfBlobExists(string mediaLink)
        {
            string storageAccount, container, blob, snapshot;
            ParseMediaLink(mediaLink, out storageAccount, out container, out blob, out snapshot);

            return CheckIfBlobExists(storageAccount, container, blob);
        }

        /// <summary>
        /// Lists one level of the container, or of its folder when the container argument holds a
        /// path, and looks for an entry whose name equals blobName or ends in "/" + blobName. Listed
        /// names are relative to the container, so a blob inside a folder carries its folder path.
        /// A failed listing or a missing container gives false.
        /// </summary>
        public bool CheckIfBlobExists(string storageAccount, string container, string blobName)
        {
            try
            {
                List<SBlobInfoLib> blobList = GetBlobsOnStorageAccount(storageAccount, container);

                if (blobList == null)
                {
                    return false;
                }

                return blobList.Exists(delegate(SBlobInfoLib x) { return x.name == blobName || x.name.EndsWith("/" + blobName); });
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        public bool DeleteBlob(string mediaLink)
        {
            string storageAccount, container, blob, snapshot;
            ParseMediaLink(mediaLink, out storageAccount, out container, out blob, out snapshot);

            return DeleteBlob(storageAccount, container, blob);
        }

        /// <summary>
        /// A missing storage account, container reference or blob counts as success. If any
        /// snapshot of the blob carries the "__GX_BACKUP__SNAP__" metadata key, nothing is deleted
        /// and true is returned. Otherwise every snapshot is deleted first, because the service
        /// refuses to delete a blob that still has snapshots when DeleteSnapshotsOption.None is
        /// given, and then the blob, whose cached reference is dropped. A failed snapshot delete
        /// returns false before the blob is touched.
        /// </summary>
        public bool DeleteBlob(string storageAccountName, string containerName, string blobName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    // Storage account itself was deleted or moved
                    AzureLogger.error("Couldn't find storage account [{0}]]", storageAccountName);
                    return true;
                }

                CloudBlobContainer blobContainer = blobClient.GetContainerReference(containerName);

                if (blobContainer == null)
                {
                    return true;
                }

                if (CheckIfBlobExists(storageAccountName, containerName, blobName))
                {   
                    // Fetches the blob from the server, which throws if it vanished after the
                    // existence check; the catch below reports that as a failure.
                    ICloudBlob blob = blobContainer.GetBlobReferenceFromServer(blobName);

                    if (blob != null)
                    {
                        List<SBlobInfoLib> snapshots = GetBlobSnapshots(storageAccountName, containerName, blob.Name);
                        if (snapshots != null && snapshots.Count > 0)
                        {
                            foreach (var snapshot in snapshots)
                            {
                                if (snapshot.metadata != null && snapshot.metadata.ContainsKey("__GX_BACKUP__SNAP__"))
                                {
                                    AzureLogger.debug("Blob has snapshot from previous snap backup. Not deleting blob");
                                    return true;
                                }
                            }

                            foreach (var snapshot in snapshots)
                            {
                                if (!DeleteBlobSnapshot(snapshot.uri))
                                {
                                    m_lastErrorString = string.Format("Failed to delete snapshot on blob [{0}]", blobName);
                                    return false;
                                }
                            }
                        }

                        if (blob.DeleteIfExists(DeleteSnapshotsOption.None))
                        {
                            RemovePageBlobFromCache(blob.Uri.ToString());
                            return true;
                        }

                        m_lastErrorString = string.Format("Failed to delete blob [{0}]", blobName);
                        return false;
                    }
                }

                return true;
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException storageException)
            {
                AzureLogger.error("Exception- {0}", storageException.ToString());
                if (storageException.RequestInformation != null && storageException.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = storageException.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = storageException.Message;
                }
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Resizes through the cached reference; the new size must be a multiple of 512 bytes.
        /// </summary>
        public bool ResizePageBlob(string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                pageBlob.Resize(pageBlobSize, null, GetBlobRequestOptions(false));
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Creates the container when it is missing, then the page blob at the given size under the
        /// folder part of the path. Creating over an existing blob replaces it with an empty blob
        /// of the new size. CopyBlob and the staging copy methods call this before starting a copy.
        /// </summary>
        public bool CreatePageBlob(string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
            try
            {
                AzureLogger.debug("Creating Blob [{0}] of size [{1}] in Storage Account [{2}][{3}]", blobName, pageBlobSize, storageAccountName, containerName);

                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    // Storage account itself was deleted or moved
                    AzureLogger.error("Couldn't find storage account [{0}]", storageAccountName);
                    return false;
                }

                string container;
                string prefix;
                GetContainerAndDirectoryFromPath(containerName, out container, out prefix);

                CloudBlobContainer blobContainer = blobClient.GetContainerReference(container);

                // GetContainerReference does not contact the service, so Exists decides; a fresh
                // reference is taken after creation.
                if (blobContainer == null || !blobContainer.Exists())
                {
                    if (!CreateStorageAccountContainer(storageAccountName, container))
                    {
                        AzureLogger.error("Failed to create container [{0}] in storage account [{1}]", container, storageAccountName);
                        return false;
                    }

                    blobContainer = blobClient.GetContainerReference(container);
                }

                if (blobContainer != null && blobContainer.Exists())
                {
                    CloudBlobDirectory dirRef = blobContainer.GetDirectoryReference(prefix);
                    CloudPageBlob pageBlob = dirRef.GetPageBlobReference(blobName);

                    pageBlob.Create(pageBlobSize, null, GetBlobRequestOptions(false));
                    return true;
                }
                
                return false;
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException storageException)
            {
                AzureLogger.error("Exception- {0}", storageException.ToString());
                if (storageException.RequestInformation != null && storageException.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = storageException.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = storageException.Message;
                }
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Forgets the cached reference for a SAS URI so that a later upload or download builds a
        /// new one; a URI that was never cached is only logged.
        /// </summary>
        public bool ClosePageBlobForURI(string SASUri)
        {
            const string strLOGTag = "ClosePageBlobForURI";
            try
            {
                AzureLogger.debug("Closing page Blob by SASURI [{0}]", AzureUtils.RemoveQueryStringByKey(SASUri, "sig"));
                
                lock (m_cloudPageBlobReferenceCacheLock)
                {
                    if (m_cloudPageBlobReferenceCache.ContainsKey(SASUri))
                    {
                        m_cloudPageBlobReferenceCache.Remove(SASUri);
                    }
                    else
                    {
                        AzureLogger.debug("Could not find page Blob key [{0}]", AzureUtils.RemoveQueryStringByKey(SASUri, "sig"));
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error(strLOGTag, "Exception - [{0}].", m_lastErrorString);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds and caches the SAS reference, fetching the blob's attributes unless it was
        /// already cached, so it returns true only when the blob can be read through the URI or was
        /// cached before. No blob is created here.
        /// </summary>
        public bool CreateDirectUploadManagedPageBlob(string SASURI)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(SASURI, true, true);
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        public bool CreateBlobSnapshot(string mediaLink, out SBlobInfoLib snapshotBlobInfo)
        {
            return CreateBlobSnapshot(mediaLink, null, out snapshotBlobInfo);
        }

        /// <summary>
        /// Snapshots the blob named by a non-SAS media link. Metadata given here is stored on the
        /// snapshot; without it the service gives the snapshot the base blob's metadata. The output
        /// holds the snapshot-qualified URI plus the blob name and snapshot string parsed from it;
        /// account and container are discarded. StorageException messages go to the last-error
        /// string, other exceptions only to the log.
        /// </summary>
        public bool CreateBlobSnapshot(string mediaLink, Dictionary<string, string> metadata, out SBlobInfoLib snapshotBlobInfo)
        {
            snapshotBlobInfo = null;

            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(mediaLink, false);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", mediaLink);
                    return false;
                }

                if (metadata?.Count > 0)
                {
                    foreach (var md in metadata)
                    {
                        AzureLogger.debugLow("Metadata key [{0}] value [{1}] will be associated with blob [{2}] snapshot", md.Key, md.Value, mediaLink);
                    }
                }

                CloudPageBlob newPageBlob = pageBlob.CreateSnapshot(metadata, null, GetBlobRequestOptions(false));

                if (newPageBlob == null)
                {
                    AzureLogger.error("Couldn't create snapshot for Blob [{0}]", mediaLink);
                    return false;
                }

                snapshotBlobInfo = new SBlobInfoLib();
                snapshotBlobInfo.uri = newPageBlob.SnapshotQualifiedUri.ToString();

                string strStorageAccount;
                string strContainer;
                ParseMediaLink(snapshotBlobInfo.uri, out strStorageAccount, out strContainer, out snapshotBlobInfo.name, out snapshotBlobInfo.snapshot);

                return true;
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException stoargeException)
            {
                AzureLogger.error("CreateBlobSnapshot Storage Exception- {0}", stoargeException.ToString());
                if (stoargeException.RequestInformation != null && stoargeException.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = stoargeException.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = stoargeException.Message;
                }
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("CreateBlobSnapshot Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes every snapshot found for the blob, continuing past failures, and returns false
        /// if any delete failed: the flag means some delete failed and is inverted on return. A
        /// null listing counts as no snapshots and gives true.
        /// </summary>
        public bool DeleteAllSnapshotsForBlob(SBlobInfoLib blobInfo)
        {
            bool bResult = false;
            var snapshots = GetBlobSnapshots(blobInfo);

            foreach (var snapshot in snapshots ?? Enumerable.Empty<SBlobInfoLib>())
            {
                if (!DeleteBlobSnapshot(snapshot.uri))
                {
                    bResult = true;
                }
            }

            return !bResult;
        }

        /// <summary>
        /// Blocks on the async delete through Result.
        /// </summary>
        public bool DeleteBlobSnapshot(string storageAccountName, string containerName, string blobName, string snapshot)
        {
            return DeleteBlobSnapshotAsync(storageAccountName, containerName, blobName, snapshot).Result;
        }

        /// <summary>
        /// Deletes one blob or snapshot reference with DeleteSnapshotsOption.None; after success
        /// the cache entry whose key is rebuilt from pageBlob.Uri is removed. Cancelling the shared
        /// token raises an exception that is caught and returned as false.
        /// </summary>
        public async Task<bool> DeleteBlobSnapshotAsync(string storageAccountName, string containerName, string blobName, string snapshot)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName, snapshot);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}] snapshot [{1}]", blobName, snapshot);
                    return false;
                }

                var deleteTask = pageBlob.DeleteAsync(DeleteSnapshotsOption.None, null /*accessCondition*/, GetBlobRequestOptions(false), null /*operationContext*/, CancellationTokenSource.Token);
                await deleteTask;

                RemovePageBlobFromCache(pageBlob.Uri.ToString());

                return deleteTask.IsCompleted;
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException storageException)
            {
                AzureLogger.error("Exception- {0}", storageException.ToString());
                if (storageException.RequestInformation != null && storageException.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = storageException.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = storageException.Message;
                }
                return false;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Splits the snapshot-qualified link so that its snapshot part selects the snapshot to
        /// delete.
        /// </summary>
        public bool DeleteBlobSnapshot(string mediaLink)
        {
            AzureLogger.debug("Processing Blob snapshot [{0}] for deletion...", mediaLink);

            string storageAccount, container, blob, snapshot;
            ParseMediaLink(mediaLink, out storageAccount, out container, out blob, out snapshot);

            return DeleteBlobSnapshot(storageAccount, container, blob, snapshot);
        }

        /// <summary>
        /// Rebuilds the key format of the four-argument GetCloudPageBlob from the link's parts. If
        /// the container part does not match the path string the reference was cached under, the
        /// entry is not found and stays. Removing a key that is absent does nothing.
        /// </summary>
        private bool RemovePageBlobFromCache(string medialink)
        {
            string storageAccount, container, blob, snapshot;
            ParseMediaLink(medialink, out storageAccount, out container, out blob, out snapshot);

            string strKey = "";
            if (string.IsNullOrEmpty(snapshot))
            {
                strKey = string.Format("{0}:{1}:{2}", storageAccount, container, blob);
            }
            else
            {
                strKey = string.Format("{0}:{1}:{2}:{3}", storageAccount, container, blob, snapshot);
            }

            lock (m_cloudPageBlobReferenceCacheLock)
            {
                m_cloudPageBlobReferenceCache.Remove(strKey);
            }

            return true;
        }


        /// <summary>
        /// Returns the size, in whole GiB, of the first listed blob whose name is strBlobName or
        /// ends with "/" followed by it, skipping entries whose size is 0. The quotient of bytes by
        /// 1 GiB is kept as is only when the size minus 512 is a whole number of GiB; otherwise one
        /// is added. Example: 10 GiB + 512 bytes gives 10, while 10.5 GiB gives 11. No match or a
        /// failed listing gives 0.
        /// </summary>
        public long GetBlobSize(string strStorageAccount, string strContainer, string strBlobName)
        {
            long blobSize = 0;
            
            List<SBlobInfoLib> blobs = GetBlobsOnStorageAccount(strStorageAccount, strContainer);
            if (blobs != null)
            {
                foreach (var blob in blobs)
                {
                    if (blob.name == strBlobName || blob.name.EndsWith("/" + strBlobName))
                    {
                        if (blob.size > 0)
                        {                            
                            blobSize = blob.size / (1024 * 1024 * 1024);
                            long remainder = blob.size - 512;

                            if (remainder % (1024 * 1024 * 1024) == 0)
                            {
                                //size in GB is accurate
                                break;
                            }

                            blobSize++;

                            break;
                        }
                    }
                }
            }

            return blobSize;
        }

        /// <summary>
        /// Byte length straight from the service: FetchAttributes always runs, so a stale cached
        /// reference does not matter. "md-" accounts are opened as SAS URIs. Errors give 0 and set
        /// LastErrorString.
        /// </summary>
        public long GetBlobSizeInBytes(string strURI)
        {
            long nBlobSize = 0;
            try
            {
                string srcStorageAccount, srcContainer, srcBlobName, srcSnapshot;
                ParseMediaLink(strURI, out srcStorageAccount, out srcContainer, out srcBlobName, out srcSnapshot);
                bool bIsManagedMediaLink = IsManagedStorageAccount(srcStorageAccount);

                CloudPageBlob pageBlob = GetCloudPageBlob(strURI, bIsManagedMediaLink);

                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob with URL [{0}]", strURI);
                    return nBlobSize;
                }
                pageBlob.FetchAttributes();
                nBlobSize = pageBlob.Properties.Length;
                return nBlobSize;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.error("GetBlobSizeInBytes Exception - {0}", e.ToString());
                return nBlobSize;
            }
        }

        // Check whether the container exists in the storage account
        public bool DoesContainerExists(string storageAccount, string strContainer)
        {
            // A missing client or any exception counts as the container not existing.
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccount);
                if (blobClient != null)
                {
                    CloudBlobContainer blobContainer = blobClient.GetContainerReference(strContainer);
                    if (blobContainer != null)
                        return blobContainer.Exists();
                }
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Lists the base blob's snapshots that carry snapshotKey with any value and deletes those
        /// whose snapshot time plus snapshotExpiryInHours is before now (UTC), except those whose
        /// snapshotKey value is in snapshotGUIDsToSkip. If every listed snapshot has expired, the
        /// last one in listing order is spared, so one always remains. Example:
        /// with expiry 24 and snapshots 30, 26 and 2 hours old, the first two are deleted; if all
        /// three were older than 24 hours, still only the first two would be. The first failed
        /// delete stops the loop with false.
        /// </summary>
        public bool DeleteExpiredSnapshots(string mediaLink, int snapshotExpiryInHours, string snapshotKey, List<string> snapshotGUIDsToSkip = null)
        {
            try
            {
                List<SBlobInfoLib> blobSnapshots = GetBlobSnapshots(mediaLink, new Tuple<string, string>(snapshotKey, ""));
                if ((blobSnapshots == null) || (blobSnapshots.Count == 0))
                {
                    AzureLogger.debug("No Snapshots for blob [{0}]", mediaLink);
                    return true;
                }

                List<SBlobInfoLib> expiredSnapshots = new List<SBlobInfoLib>();
                foreach (SBlobInfoLib snapshotInfo in blobSnapshots)
                {
                    if (snapshotInfo.time.AddHours(snapshotExpiryInHours) < System.DateTime.UtcNow
                        && snapshotGUIDsToSkip?.Contains(snapshotInfo.metadata[snapshotKey]) != true)
                    {
                        expiredSnapshots.Add(snapshotInfo);
                    }
                }

                if (expiredSnapshots.Count == 0)
                {
                    AzureLogger.debug("No Snapshots qualified for expiry for blob [{0}]", mediaLink);
                    return true;
                }

                // azure doesn't like deleting last snapshot
                if (expiredSnapshots.Count == blobSnapshots.Count)
                {
                    expiredSnapshots.RemoveAt(expiredSnapshots.Count - 1);
                }

                AzureLogger.debug("Total Snashots qualified for expiry : [{0}]", expiredSnapshots.Count);

                foreach (var expiredSnapshot in expiredSnapshots)
                {
                    if (!DeleteBlobSnapshot(expiredSnapshot.uri))
                    {
                        AzureLogger.error("Failed to delete Expired Snapshot [{0}]", expiredSnapshot.uri);
                        return false;
                    }
                }
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException storageException)
            {
                AzureLogger.error("Exception- {0}", storageException.ToString());
                if (storageException.RequestInformation != null && storageException.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = storageException.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = storageException.Message;
                }
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

            return true;
        }

        // Revert snapshot by copying it over the source blob
        public bool RevertSnapshot(string storageAccount, string containerName, string blobName, string snapshotKey, string snapshotName)
        {
            // Finds the single snapshot whose metadata holds snapshotKey with value snapshotName
            // and copies it over the base blob through CopyBlob, which recreates the base blob at
            // the snapshot's size and waits for the copy to end. Zero or several matches give
            // false with the reason in the last-error string.
            try
            {
                CloudPageBlob snapshotBlob = GetCloudPageBlob(storageAccount, containerName, blobName, snapshotKey, snapshotName);

                if (snapshotBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                // Don't need to delete source blob. Azure CopyBlob api will take care of it src vhd is different than destination vhd

                CloudPageBlob srcBlob = GetCloudPageBlob(storageAccount, containerName, blobName);

                if (srcBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                return CopyBlob(snapshotBlob, ref srcBlob);
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Resolves a snapshot by metadata: exactly one snapshot of the blob must have key
        /// snapshotKey with value snapshotName, or with any value when snapshotName is empty. The
        /// match's snapshot-qualified URI is then resolved through the account-key path, which
        /// caches it.
        /// </summary>
        private CloudPageBlob GetCloudPageBlob(string storageAccount, string containerName, string blobName, string snapshotKey, string snapshotName)
        {
            CloudPageBlob snapshotBlob = null;

            try
            {
                var snapshots = GetBlobSnapshots(storageAccount, containerName, blobName, new Tuple<string, string>(snapshotKey, snapshotName));                    
                
                if (snapshots == null || snapshots.Count == 0 || snapshots[0] == null)
                {
                    m_lastErrorString = string.Format("Snapshot is missing for blob [{0}]", blobName);
                    AzureLogger.error(m_lastErrorString);
                    return null;
                }

                if (snapshots.Count > 1)
                {
                    m_lastErrorString = string.Format("Blob has more than one snapshot wth snapshot key [{0}", snapshotKey);
                    return null;
                }

                snapshotBlob = GetCloudPageBlob(snapshots[0].uri);

                if (snapshotBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    m_lastErrorString = string.Format("Failed to get source snapshot blob" , snapshots[0].uri);
                    return null;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }

            return snapshotBlob;
        }

        /// <summary>
        /// Copies a blob or snapshot onto baseBlob and waits. Within one account, or from an "md-"
        /// account, the source reference is used as is; across accounts from other accounts it is
        /// re-addressed through a read-only SAS valid from 5 minutes in the past until 24 hours
        /// ahead, so a small clock difference with the service does not make the token not yet
        /// valid. The destination is then created at the source's size, the server-side copy is
        /// started and polled every 5 seconds until it leaves Pending, and the copy state's
        /// description is stored as the last error whatever the outcome. The destination's cached
        /// reference is dropped because its properties changed.
        /// </summary>
        private bool CopyBlob(CloudPageBlob sourceblob, ref CloudPageBlob baseBlob)
        {

            try
            {
                if (sourceblob == null || sourceblob.Uri == null || baseBlob == null)
                {
                    AzureLogger.error("source/destination blob information is missing");
                    return false;
                }

                string strSrcStorageAccount, strSrcContainer, strSrcBlobName, strSrcSnapshot;
                ParseMediaLink(sourceblob.Uri.ToString(), out strSrcStorageAccount, out strSrcContainer, out strSrcBlobName, out strSrcSnapshot);
                string strDestStorageAccount, strDestContainer, strDestBlobName, strDestSnapshot;
                ParseMediaLink(baseBlob.Uri.ToString(), out strDestStorageAccount, out strDestContainer, out strDestBlobName, out strDestSnapshot);

                AzureLogger.debug("Copying blob from [{0}] to [{1}]", sourceblob.SnapshotQualifiedUri.ToString(), baseBlob.Uri.ToString());

                bool bResult = false;


                Boolean bIsSrcManagedStorageAcct = IsManagedStorageAccount(strSrcStorageAccount);
                if ((strSrcStorageAccount != strDestStorageAccount) && (bIsSrcManagedStorageAcct == false))
                {
                    /* Azure does not allow cross Storage Account SRC-DEST operation, unless the SRC Storage Account is non-Native. E.g., SRC is MD or Archived

                     * However, the Azure REST API's SRC can be specified as an Absolute URI.
                       Not sure why - but this option works, which is cheaper for intra datacenter, inter StorageAccount operations
                       So construct a src-uri, that includes a SAS Token
                       */

                    string strSASToken = sourceblob.GetSharedAccessSignature(new SharedAccessBlobPolicy()
                    {
                        SharedAccessStartTime = DateTimeOffset.UtcNow.AddMinutes(-5),
                        SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(24),
                        Permissions = SharedAccessBlobPermissions.Read
                    });
                    // The token starts with '?', while SnapshotQualifiedUri of a snapshot already
                    // has a "?snapshot=" query, so the '?' becomes '&' to append the token as
                    // further query parameters.
                    strSASToken = strSASToken.Replace('?', '&');

                    string strSrcSASUri = sourceblob.SnapshotQualifiedUri + strSASToken;

                    AzureLogger.debug("Using SAS URL for source blob [{0}]", sourceblob.SnapshotQualifiedUri.ToString());

                    sourceblob = new Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob(new System.Uri(strSrcSASUri)); //to completely initialize the structure for the streaming call
                }

                // The size is read from the source reference; the SAS reference just built has no
                // loaded length, so GetBlobSize falls back to listing the source container.
                if (!CreatePageBlob(strDestStorageAccount, strDestContainer, strDestBlobName, GetBlobSize(sourceblob)))
                {
                    AzureLogger.error("Failed to create blob in destination storage account [{0}]", strDestStorageAccount);
                    return false;
                }

                baseBlob.StartCopy(sourceblob, null, null, GetBlobRequestOptions(false));

                // FetchAttributes refreshes CopyState on each round; the loop has no time limit,
                // so a copy that stays pending keeps this thread blocked.
                while ((baseBlob.CopyState != null) && (baseBlob.CopyState.Status == CopyStatus.Pending))
                {
                    Thread.Sleep(5000);
                    baseBlob.FetchAttributes();
                }

                if (baseBlob.CopyState != null)
                {
                    if (baseBlob.CopyState.Status == CopyStatus.Success)
                    {
                        AzureLogger.debug("Successfully copied snapshot to blob [{0}]", strDestBlobName);
                        bResult = true;
                    }

                    m_lastErrorString = baseBlob.CopyState.StatusDescription;
                }

                // Key without a snapshot part, the form under which the destination was cached by
                // the account-key path.
                string strKey = string.Format("{0}:{1}:{2}", strDestStorageAccount, strDestContainer, strDestBlobName);
                lock (m_cloudPageBlobReferenceCacheLock)
                {
                    if (m_cloudPageBlobReferenceCache.ContainsKey(strKey))
                    {
                        m_cloudPageBlobReferenceCache.Remove(strKey);
                    }
                }

                return bResult;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        // Copy blob.
        // For cross storage account operation, this call is blocking
        public bool CreateDiskFromSnapshot(string sourceDiskUri, string destStorageAccount, string container, string blobName, string snapshotName, string snapshotKey, out string destinationUri, bool isSASTokenURI = false)
        {
            // destinationUri stays empty unless the copy succeeds.
            destinationUri = "";

            try
            {
                if (string.IsNullOrEmpty(sourceDiskUri))
                {
                    AzureLogger.error("Source blob snapshot URI is empty");
                    return false;
                }

                CloudPageBlob snapshotBlob = null;
                              
                string srcStorageAccount, srcContainer, srcBlobName, srcSnapshot;
                ParseMediaLink(sourceDiskUri, out srcStorageAccount, out srcContainer, out srcBlobName, out srcSnapshot);

                // A SAS source is used as addressed; otherwise the snapshot is found among the
                // source blob's snapshots by metadata, and sourceDiskUri only supplies account,
                // container and blob name.
                if (isSASTokenURI)
                {
                    snapshotBlob = GetCloudPageBlob(sourceDiskUri, isSASTokenURI);
                }
                else
                {
                    snapshotBlob = GetCloudPageBlob(srcStorageAccount, srcContainer, srcBlobName, snapshotName, snapshotKey);
                }

                // Exists is checked even for a cached reference, so a snapshot deleted since it
                // was cached is caught here.
                if (snapshotBlob == null || !snapshotBlob.Exists())
                {
                    AzureLogger.error("Failed to get blob snapshot [{0}]", srcBlobName);
                    m_lastErrorString = string.Format("Snapshot is missing on Blob [{0}] with snapshot name [{1}] and snapshot id [{2}]", snapshotBlob, snapshotName, snapshotKey);
                    return false;
                }

                CloudPageBlob destBlob = GetCloudPageBlob(destStorageAccount, container, blobName);

                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                // CopyBlob recreates the destination at the snapshot's size, uses a SAS source
                // across accounts, and blocks until the copy ends.
                if (CopyBlob(snapshotBlob, ref destBlob))
                {
                    AzureLogger.debug("Blob is created successfully from snapshot");
                    destinationUri = destBlob.Uri.ToString();
                    return true;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Returns the blob's URI, or an empty string when the blob cannot be resolved.
        /// </summary>
        public string GetBlobMediaLinkUri(string storageAccount, string container, string blobName)
        {
            CloudPageBlob blob = GetCloudPageBlob(storageAccount, container, blobName);

            if (blob != null)
            {
                if (blob.Uri != null)
                {
                    return blob.Uri.ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// Returns a fresh options object on every call, so callers may change it, as the Linux
        /// branches above do, without affecting anyone else: exponential retry from 2 seconds for
        /// up to 5 retries and, when asked, four parallel threads for transfers that split their
        /// data.
        /// </summary>
        public BlobRequestOptions GetBlobRequestOptions(bool bEnableParallelThread)
        {
            TimeSpan deltaBackoff = TimeSpan.FromSeconds(DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ);
            BlobRequestOptions blobRequestOptions = new BlobRequestOptions
            {
                RetryPolicy = new ExponentialRetry(deltaBackoff, 5)
            };

            if (bEnableParallelThread)
            {
                blobRequestOptions.ParallelOperationThreadCount = BLOB_UPLOAD_PARALLEL_THREAD;
            }

            return blobRequestOptions;
        }

        public bool CopyBlobToDifferentStorageAcount(CloudPageBlob sourceBlob, CloudPageBlob destBlob)
        {
            return false;
        }

        // Only support copying premium based snapshots to standard backup account
        public bool CreateBackupBlobFromSnapshot(string sourceDiskUri, string storageAccount, string container, string blobName, out string destinationUri)
        {
            // destinationUri starts as the source URI, so when no copy happens, because the target
            // account is "md-" or its type does not contain "Premium", the caller gets false with
            // the source link.
            destinationUri = sourceDiskUri;

            if (IsManagedStorageAccount(storageAccount))
            {
                return false;
            }

            SStorageAccountInfoLib storageAccountInfo = GetStorageAccountInfo(storageAccount, 0, 0);
            if (storageAccountInfo != null && !string.IsNullOrEmpty(storageAccountInfo.strAccountType) && storageAccountInfo.strAccountType.Contains("Premium"))
            {
                CloudPageBlob sourceSnapshotBlob = GetCloudPageBlob(sourceDiskUri, false);

                if (sourceSnapshotBlob == null || !sourceSnapshotBlob.Exists())
                {
                    AzureLogger.error("Source snapshot blob [{0}] is missing", sourceDiskUri );
                    m_lastErrorString = $"Snapshot blob [{sourceDiskUri}] is missing";
                    return false;
                }

                CloudPageBlob destBlob = GetCloudPageBlob(storageAccount, container, blobName);

                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                // The cached reference is dropped because the blob is about to be replaced; an
                // existing destination whose URI contains "_GX_BACKUP" is first deleted outright,
                // with its snapshots.
                RemovePageBlobFromCache(destBlob.Uri.ToString());

                if (destBlob.Exists() && destBlob.Uri.ToString().Contains("_GX_BACKUP"))
                {
                    destBlob.Delete(DeleteSnapshotsOption.IncludeSnapshots);
                }

                if (!CreatePageBlob(storageAccount, container, blobName, GetBlobSize(sourceSnapshotBlob)))
                {
                    AzureLogger.error("Failed to create staging blob in storage account [{0}]", storageAccount);
                    return false;
                }

                // Resolved again after creation, so the reference and its cache entry describe the
                // new blob.
                destBlob = GetCloudPageBlob(storageAccount, container, blobName);

                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                // Tags the staging blob with the CreatedBy key and value that CleanupStagingBlobs
                // requires before it deletes an expired staging blob.
                if (!destBlob.Metadata.ContainsKey("CreatedBy"))
                {
                    destBlob.Metadata.Add("CreatedBy", "CVBackup");
                    destBlob.SetMetadata(null, new BlobRequestOptions(), new OperationContext());
                }

                destBlob.StartCopy(sourceSnapshotBlob, null, null, GetBlobRequestOptions(false));

                while ((destBlob.CopyState != null) && (destBlob.CopyState.Status == CopyStatus.Pending))
                {
                    Thread.Sleep(5000);
                    destBlob.FetchAttributes();
                }

                if (destBlob.CopyState != null)
                {
                    if (destBlob.CopyState.Status == CopyStatus.Success)
                    {
                        AzureLogger.debug("Successfully copied snapshot to blob [{0}]", blobName);
                        destinationUri = destBlob.Uri.ToString();

                        SBlobInfoLib snapshotBlobInfo = new SBlobInfoLib();
                        CreateBlobSnapshot(destBlob.Uri.ToString(), out snapshotBlobInfo);
                        return true;
                    }
                    else
                    {
                        m_lastErrorString = destBlob.CopyState.StatusDescription;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Same staging copy as CreateBackupBlobFromSnapshot but for any account type except "md-",
        /// from a blob or snapshot that may be SAS-addressed, and without deleting, tagging or
        /// snapshotting the destination. blobSize reports the source size used to create the
        /// destination, even when the copy then fails.
        /// </summary>
        public bool CreateBlobFromBlobOrSnapshot(string sourceDiskUri, string storageAccount, string container, string blobName, out string destinationUri, out long blobSize, bool isSourceSASTokenUri=false)
        {
            destinationUri = "";
            blobSize = 0;

            if (IsManagedStorageAccount(storageAccount))
            {
                return false;
            }

            SStorageAccountInfoLib storageAccountInfo = GetStorageAccountInfo(storageAccount, 0, 0);

            if (storageAccountInfo != null && !string.IsNullOrEmpty(storageAccountInfo.strAccountType))
            {
                CloudPageBlob sourceSnapshotBlob = GetCloudPageBlob(sourceDiskUri, isSourceSASTokenUri);

                if (sourceSnapshotBlob == null || !sourceSnapshotBlob.Exists())
                {
                    AzureLogger.error("Source blob/snapshot [{0}] is missing", sourceDiskUri);
                    m_lastErrorString = $"Source blob/snapshot [{sourceDiskUri}] is missing";
                    return false;
                }

                CloudPageBlob destBlob = GetCloudPageBlob(storageAccount, container, blobName);

                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                blobSize = GetBlobSize(sourceSnapshotBlob);

                if (!CreatePageBlob(storageAccount, container, blobName, blobSize))
                {
                    AzureLogger.error("Failed to create staging blob in storage account [{0}]", storageAccount);
                    return false;
                }

                destBlob = GetCloudPageBlob(storageAccount, container, blobName);

                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                destBlob.StartCopy(sourceSnapshotBlob, null, null, GetBlobRequestOptions(false));

                while ((destBlob.CopyState != null) && (destBlob.CopyState.Status == CopyStatus.Pending))
                {
                    Thread.Sleep(5000);
                    destBlob.FetchAttributes();
                }

                if (destBlob.CopyState != null)
                {
                    if (destBlob.CopyState.Status == CopyStatus.Success)
                    {
                        AzureLogger.debug("Successfully copied blob/snapshot to blob [{0}]", blobName);
                        destinationUri = destBlob.Uri.ToString();
                        return true;
                    }
                    else
                    {
                        m_lastErrorString = destBlob.CopyState.StatusDescription;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the given staging blob with its snapshots. Unless bSkipExpiredStagingBlobCleanup
        /// is set, it then sweeps the top level of the same container: page blobs whose name
        /// contains "_GX_BACKUP", last modified more than nAzureStagingBlobExpiryHours ago (default
        /// 48) and carrying the CreatedBy value written by CreateBackupBlobFromSnapshot are deleted
        /// with their snapshots. The listing is not flat, so blobs inside folders are never seen.
        /// Errors are only logged.
        /// </summary>
        public void CleanupStagingBlobs(string uri)
        {
            try
            {
                CloudPageBlob stagingBlob = GetCloudPageBlob(uri, false);

                if (stagingBlob != null)
                {
                    stagingBlob.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
                    AzureLogger.debug("Deleted staging blob [{0}]", uri);
                }

                CVVSWrapperLibManaged.TalleVik wrapper = new CVVSWrapperLibManaged.TalleVik();
                bool bSkipExpiredStagingBlobCleanup = false;
                wrapper.getRegistryValue("bSkipExpiredStagingBlobCleanup", ref bSkipExpiredStagingBlobCleanup);

                int nAzureStagingBlobExpiryHours = 48;
                wrapper.getRegistryValue("nAzureStagingBlobExpiryHours", ref nAzureStagingBlobExpiryHours, int.MinValue, int.MaxValue);

                if (!bSkipExpiredStagingBlobCleanup)
                {
                    string storageAccount, containerName, blobName, snapshot;
                    ParseMediaLink(uri, out storageAccount, out containerName, out blobName, out snapshot);

                    AzureLogger.debug("Checking for expired staging blobs");

                    if (!string.IsNullOrEmpty(storageAccount) && !string.IsNullOrEmpty(containerName))
                    {
                        CloudBlobContainer container = GetCloudBlobContainer(storageAccount, containerName);
                        if (container == null)
                        {
                            AzureLogger.error("Failed to get storage container [{0}] in storage account [{1}]]", containerName, storageAccount);
                            return;
                        }
                       
                        // The listing includes metadata so that the CreatedBy check below needs no
                        // extra request per blob.
                        IEnumerable<IListBlobItem> blobs = container.ListBlobs(null, false/*useFlatBlobListing*/, BlobListingDetails.Metadata, GetBlobRequestOptions(false));

                        blobs = blobs.Where(b =>
                        {
                            return b.Uri != null && b.Uri.ToString().Contains("_GX_BACKUP");
                        });

                        if (blobs != null)
                        {
                            AzureLogger.debug("CleanupStagingBlobs() - Total Blobs selected for processing [{0}]",  blobs.Count());

                            List<ICloudBlob> blobsForDeletion = new List<ICloudBlob>();
                            foreach (var blobItem in blobs)
                            {
                                if (blobItem.GetType() == typeof(CloudPageBlob))
                                {
                                    ICloudBlob cloudBlob = (ICloudBlob)blobItem;

                                    if (cloudBlob.Name.Contains("_GX_BACKUP") && cloudBlob.Properties != null)
                                    {
                                        if (cloudBlob.Properties.LastModified != null)
                                        {
                                            var timeElapsedSinceLastModified = DateTimeOffset.Now.UtcDateTime - cloudBlob.Properties.LastModified.Value.UtcDateTime;
                                            // Example: with the 48-hour default, a blob last
                                            // modified 50 hours ago qualifies and one modified 47
                                            // hours ago does not; both times are compared in UTC.
                                            if (timeElapsedSinceLastModified.TotalHours > nAzureStagingBlobExpiryHours)
                                            {
                                                AzureLogger.debug("Staging blob [{0}] is older than [{1}] hours.  Adding to expired list for deletion", cloudBlob.Name, nAzureStagingBlobExpiryHours);
                                                blobsForDeletion.Add(cloudBlob);
                                            }
                                        }
                                    }
                                }
                            }

                            //As an added protection, let us ensure we only delete staging blobs created by this product
                            foreach (var cloudBlob in blobsForDeletion)
                            {
                                if (cloudBlob.Metadata.ContainsKey("CreatedBy") && cloudBlob.Metadata["CreatedBy"] == "CVBackup")
                                {
                                    cloudBlob.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
                                    AzureLogger.debug("Deleted staging blob [{0}]", cloudBlob.Name);
                                }
                            }
                        }
                    }

                    AzureLogger.debug("Expired staging blob cleanup completed successfully!");
                }
                else
                {
                    AzureLogger.debug("Skipping staging blob cleanup as the registry key [bSkipExpiredStagingBlobCleanup] has been set");  
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
        }

        public long GetBlockBlobSize(string storageAccountName, string containerName, string blobName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);

                if (blobClient == null)
                {
                    AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                    return 0;
                }

                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                CloudBlockBlob blob = container.GetBlockBlobReference(blobName);
                blob.FetchAttributes();

                return blob.Properties.Length;
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return 0;
        }
        
        public bool IsBlobDisposable(string storageAccount, string container, string blobName, DateTime expiredTime)
        {
            // Decides whether a blob may be removed: false when its metadata holds any of the four
            // listed keys, when properties are unavailable, when the lease state is anything but
            // Available, or when the creation time is unknown; true only when it was created
            // before expiredTime, compared in UTC. Exceptions give false with the exception text
            // stored.
            try
            {
                var blobClient = GetCloudBlobClient(storageAccount);
                if (blobClient == null)
                {
                    AzureLogger.Error("Failed to get blob client for storage account [{0}]", storageAccount);
                    m_lastErrorString = string.Format("Failed to get blob client for storage account [{0}]", storageAccount);
                    return false;
                }
                var blob = blobClient.GetContainerReference(container).GetBlobReference(blobName);
                blob.FetchAttributes();
                var metadata = blob?.Metadata as Dictionary<string, string>;

                // Do not delete the blob if its metadata holds a live sync key
                if (metadata?.ContainsKey("__GX_BACKUP__") == true || metadata?.ContainsKey("__GX_BACKUP__SNAP__") == true || metadata?.ContainsKey("_GXMD_") == true || metadata?.ContainsKey("_PELVEVEL_GXMD_SNAP_") == true)
                {
                    AzureLogger.debug("Blob [{0}] was created as part of live sync. Cannot delete blob.", blobName);
                    return false;
                }

                var props = blob?.Properties;
                if (props == null)
                {
                    AzureLogger.Error("Failed to get properties for the blob [{0}]", blobName);
                    m_lastErrorString = string.Format("Failed to get properties for the blob [{0}]", blobName);
                    return false;
                }

                if (props.LeaseState != LeaseState.Available)
                {
                    AzureLogger.Debug("Blob is not available to dispose - [{0}]", blobName);
                    m_lastErrorString = string.Format("Blob is not available to dispose - [{0}]", blobName);
                    return false;
                }
                
                if (props.Created.HasValue )
                {
                    if (props.Created.Value.ToUniversalTime() < expiredTime.ToUniversalTime())
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Unescapes the URI before splitting it, then reads metadata through the account-key path;
        /// an empty URI or one without an account name gives false with a null list.
        /// </summary>
        public bool GetBlobMetadataForURI(string uri, out List<SInventoryInfoLib> tags, bool bSkipMicrosoftMetadata)
        {
            tags = null;

            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            string storageAccount, container, blob, snapshot;
            AzureUtils.ParseMediaLink(AzureResourceBase.GetUnescapedUri(uri), out storageAccount, out container, out blob, out snapshot);

            if (string.IsNullOrEmpty(storageAccount))
            {
                return false;
            }

            return GetBlobMetadata(storageAccount, container, blob, out tags, bSkipMicrosoftMetadata);
        }

        // Make sure blob exits before calling this function
        public bool GetBlobMetadata(string storageAccount, string containerName, string blobName, out List<SInventoryInfoLib> tags, bool bSkipMicrosoftMetadata = true)
        {
            // The list is created before anything can fail, so callers get an empty list, not
            // null, on failure.
            tags = new List<SInventoryInfoLib>();

            if(string.IsNullOrEmpty(containerName))
            {
                containerName = "vhds";
            }

            try
            {
                CloudPageBlob blobRef = GetCloudPageBlob(storageAccount, containerName, blobName);

                if (blobRef == null)
                {
                    AzureLogger.Error("Blob [{0}] doesn't exist in container [{1}] of storage account [{2}]", blobName, containerName, storageAccount);
                    return false;
                }
                
                // Attributes are fetched again because the cached reference may still hold the
                // metadata from when it was first resolved.
                blobRef.FetchAttributes();

                // Prefixes are compared ignoring case; with bSkipMicrosoftMetadata false every
                // pair is returned. Each pair becomes a tag whose name is the key and whose Id is
                // the value.
                foreach (var data in blobRef.Metadata)
                {
                    // Don't read metadata that has been set by Azure
                    if (!bSkipMicrosoftMetadata ||
                        (!data.Key.StartsWith("microsoft", StringComparison.OrdinalIgnoreCase) &&
                        !data.Key.StartsWith("azure", StringComparison.OrdinalIgnoreCase) &&
                        !data.Key.StartsWith("windows", StringComparison.OrdinalIgnoreCase)))
                    {
                        SInventoryInfoLib tag = new SInventoryInfoLib();
                        tag.name = data.Key;
                        tag.Id = data.Value;
                        tags.Add(tag);
                    }
                }

                return true;
            }
            catch(Exception e)
            {
                AzureLogger.Error("Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Merges the given name/Id pairs into the blob's metadata, overwriting matching names and
        /// keeping the rest. Attributes are fetched first because SetMetadata sends the whole
        /// collection and replaces what the service holds. An empty list returns true without
        /// contacting the service, and an empty container means "vhds".
        /// </summary>
        public bool SetBlobMetadata(string storageAccount, string container, string blobName, List<SInventoryInfoLib> metadata)
        {
            if(metadata.Count == 0)
            {
                return true;
            }

            if (string.IsNullOrEmpty(container))
            {
                container = "vhds";
            }

            try
            {
                CloudPageBlob blobRef = GetCloudPageBlob(storageAccount, container, blobName);

                if (blobRef == null)
                {
                    AzureLogger.Error("SetBlobMetadata", "Failed to get reference for blob [{0}]", blobName);
                    return false;
                }

                blobRef.FetchAttributes();

                foreach (var data in metadata)
                {
                    blobRef.Metadata[data.name] = data.Id;
                }

                blobRef.SetMetadata();
            }
            catch (Exception e)
            {
                AzureLogger.Error("SetBlobMetadata", "Exception: [{0}]", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits at the first '/': "vhds" gives container "vhds" and prefix "", while "vhds/a/b"
        /// gives "vhds" and "a/b/". The trailing slash lets the prefix serve both as a listing
        /// prefix and as a directory reference. Always returns true.
        /// </summary>
        public bool GetContainerAndDirectoryFromPath(string path, out string containerName, out string prefix)
        {
            containerName = path;
            prefix = "";

            if (containerName.Contains('/'))
            {
                containerName = path.Substring(0, path.IndexOf('/'));
                prefix = path.Substring(path.IndexOf('/') + 1) + "/";
            }

            return true;
        }

        /// <summary>
        /// Fills a disk description from the blob. The size is whole GiB rounded down, so a 127.5
        /// GiB blob reports 127 and a blob under 1 GiB reports 0. The container is stored as
        /// passed, folder path included.
        /// </summary>
        public bool GetBlobInfo(string storageAccount, string container, string blobName, ref SDiskInfoLib blobRef)
        {
            blobRef = new SDiskInfoLib();
            CloudPageBlob blob = GetCloudPageBlob(storageAccount, container, blobName);

            if (blob == null || !blob.Exists())
            {
                AzureLogger.error("Unable to fetch blob details. Blob [{0}] may not exist in storage account [{1}]", blobName, storageAccount);
                return false;
            }

            blob.FetchAttributes();

            blobRef.strMediaLink = blob.Uri.ToString();
            blobRef.strStorageAccount = storageAccount;
            blobRef.strContainer = container;
            blobRef.strDiskLabel = blobName;
            blobRef.strName = blobName;
            blobRef.diskSizeInGB = blob.Properties.Length / (1024 * 1024 * 1024);

            return true;
        }

        /// <summary>
        /// This operation is blocking
        /// </summary>
        /// <param name="sourceBlob"></param>
        /// <param name="destBlob"></param>
        /// <returns></returns>
        public bool CopyBlob(SDiskInfoLib sourceBlob, SDiskInfoLib destBlob)
        {
            string loggingTag = "CopyBlob";
            // The source is resolved from its media link and the destination from its account,
            // container and name, so the destination's media link is not used; CopyBlob then
            // recreates the destination at the source's size and waits for the copy.
            CloudPageBlob srcBlob = GetCloudPageBlob(sourceBlob.strMediaLink, false);

            if (srcBlob == null)
            {
                AzureLogger.Error(loggingTag, "Blob [{0}] was not found", sourceBlob.strMediaLink);
                return false;
            }

            CloudPageBlob destBlobRef = GetCloudPageBlob(destBlob.strStorageAccount, destBlob.strContainer, destBlob.strName);

            if (destBlobRef == null)
            {
                AzureLogger.Error(loggingTag, "Blob [{0}/{1}] was not found in storage account [{2}]", sourceBlob.strContainer, sourceBlob.strName, sourceBlob.strStorageAccount);
                return false;
            }

            return CopyBlob(srcBlob, ref destBlobRef);
        }

        /// <summary>
        /// Sets TimeToQuit for the download retry loop and, when cancelOperations is true, cancels
        /// the shared token, which aborts in-flight downloads and snapshot deletes and any work the
        /// resource-manager back end started with it. A token source cannot be reset, so the
        /// cancellation lasts for the rest of this instance's life.
        /// </summary>
        public void SignalTimeToQuit(bool cancelOperations)
        {
            try
            {
                AzureLogger.debug("AzureStorage SignalTimeToQuit: Received time to quit signal. Cancel Operations = [{0}]", cancelOperations.ToString());
                TimeToQuit = true;
                if (cancelOperations)
                {
                    CancellationTokenSource.Cancel();
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("SignalTimeToQuit", "Exception - [{0}]", e.ToString());
            }
        }

        /// <summary>
        /// Guarded by m_bHasBeenDisposed so that repeated calls do nothing. Only the
        /// resource-manager back end is disposed, on both the Dispose and the finalizer path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            string method = this.GetType().Name + ".Dispose";
            AzureLogger?.DebugLow(method, "isDisposing = [{0}], isDisposed = [{1}]", disposing.ToString(), m_bHasBeenDisposed.ToString());
            
            if (!m_bHasBeenDisposed)
            {
                m_resourceStorageManage?.Dispose();

                m_bHasBeenDisposed = true;
            }
        }

        /// <summary>
        /// Runs the shared cleanup with disposing set to true.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            // Take this object off the finalization queue and prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        // To detect redundant calls
        private bool m_bHasBeenDisposed;
    }
}
