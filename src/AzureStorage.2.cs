/*
 * Wraps Azure Storage blob access for one connection. It lists containers, blobs and snapshots,
 * reads and writes page-blob ranges, creates, resizes, copies, snapshots and deletes blobs, and
 * cleans up staging blobs. Storage accounts are resolved by either a resource-manager or a classic
 * management helper, chosen once in the constructor. Accounts, blob clients and page-blob
 * references are each cached in concurrent dictionaries, and page-range lists are cached for one
 * minute per blob. Failing public methods usually return false, null, an empty string or 0 and
 * leave a message in the one shared m_lastErrorString. Download delay and thread tunables are read
 * through TalleVik in the constructor, while others are reread on each call.
 */
using System;
using System.Text;
using System.Linq;
using CVVSWrapperLibManaged;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using System.Diagnostics;
using System.Threading.Tasks;
using AzureSDKWrapper.AzureCommon;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Connection and ManageClient are open type parameters. The constructor narrows them with
    /// as-casts to the resource or classic concrete types, so passing any other type gives the
    /// helper a null argument instead of failing here.
    /// </summary>
    internal class AzureStorage<Connection, ManageClient> : AzureCommon.IAzureStorage
    {
        public const string REST_API_VERSION = "2015-06-15";
        public const string REST_API_STORAGE_USER_CLIENT = "Microsoft.Azure.Management.Storage.StorageManagementClient/3.0.0.0";

        /// <summary>
        /// Exactly one of these two helpers is assigned by the constructor, as chosen by
        /// m_IsResourceManager. The other stays null, so every dispatch must test the flag before
        /// using one.
        /// </summary>
        private AzureServiceStorage m_classicStorageManage;
        private AzureResourceStorage m_resourceStorageManage;
        private bool m_IsResourceManager;

        private AzureLoggerSingleton AzureLogger
        {
            get
            {
                return AzureLoggerSingleton.Instance;
            }
        }

        /// <summary>
        /// Holds the message of the most recent failure seen by any method of this instance. It is
        /// overwritten rather than appended, and some failure paths log without setting it, so read
        /// it right after the call that failed.
        /// </summary>
        public string m_lastErrorString;//This should be public
        public string LastErrorString
        {
            get { return m_lastErrorString; }
            set { m_lastErrorString = value; }
        }

        /// <summary>
        /// Built once in the constructor, because the property has only a getter. All range
        /// downloads share it, including the concurrent segment downloads in
        /// DownloadBlobPageToBufferInParallel.
        /// </summary>
        private BlobRequestOptions BlobRequestDownloadOptions { get; }

        protected IDictionary<string, string> storageToResourcegroupMap;
        /// <summary>
        /// Maps an "account:container:blob" key, an "account:container:blob:snapshot" key or a full
        /// SAS link to a resolved page-blob reference. Entries are added under a lock on this
        /// dictionary.
        /// </summary>
        protected IDictionary<string, CloudPageBlob> m_cloudPageBlobReferenceCache;
        protected IDictionary<string, CloudBlobClient> m_cloudBlobClientCache;
        /// <summary>
        /// Page-range lists keyed by the CloudPageBlob instance. The fetch times in
        /// m_blobPageRangescachedTime are keyed by that blob's Uri, and a cache hit needs entries
        /// in both maps, so the two are always added and removed as a pair.
        /// </summary>
        protected IDictionary<CloudPageBlob, List<SBlobPageRangeLib>> m_blobPageRanges;
        protected IDictionary<Uri, DateTime> m_blobPageRangescachedTime;
        /// <summary>
        /// Caches only successful account lookups, so a failed name is looked up again on the next
        /// call.
        /// </summary>
        private IDictionary<string, CloudStorageAccount> m_CloudStorageAccountCache;
        /// <summary>
        /// Thread count set on request options by GetBlobRequestOptions(true), which the page-write
        /// and block-upload paths use.
        /// </summary>
        private const int BLOB_UPLOAD_PARALLEL_THREAD = 4;
        private const int STORAGE_RETRY_COUNTER = 6;
        private const int DATA_MOVEMENT_PARALLEL_OPERATIONS_COUNT = 100;
        /// <summary>
        /// Seconds. This is the base delay of the exponential retry policy in both option builders,
        /// and also the fallback for nConfiguredDownloadDelay.
        /// </summary>
        private const int DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ = 2;//secs
        /// <summary>
        /// Retry count given to the SDK retry policies. It also caps the outer loop in the private
        /// DownloadBlobPageToBuffer and is the default attempt limit in the page-index buffer
        /// download.
        /// </summary>
        private const int DOWNLOAD_RETRY_COUNT = 5;
        /// <summary>
        /// Names of the tunables read through TalleVik.getRegistryValue. Each read passes a preset
        /// value by ref, so that value stands as the default when the call leaves it unchanged.
        /// </summary>
        private string REG_AZURE_ENABLE_DIRECT_DOWNLOAD = "bAzureEnableDirectDownload";
        private string REG_AZURE_DOWNLOAD_PAGE_RETRY_DELAY = "nAzureWaitToRetryDownload";
        private string REG_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS = "nAzureMaxBlobParallelDownloadThreads";
        /// <summary>
        /// Upper bound on concurrent 4 MiB segment downloads within one page. It is 4 unless
        /// configured to 1 or more.
        /// </summary>
        private int nMaxBlobParallelDownloadThreads;
        /// <summary>
        /// Seconds to sleep between whole-page download attempts in the private
        /// DownloadBlobPageToBuffer. Only values from 1 to 100 are kept.
        /// </summary>
        private int nConfiguredDownloadDelay;
        private const int DEFAULT_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS = 4;

        /// <summary>
        /// Sets up all caches, builds the download options, picks the classic or resource-manager
        /// helper and reads the two download tunables. Call it before any other member, since every
        /// method relies on the caches and the helper it creates.
        /// </summary>
        public AzureStorage(Connection c, ManageClient m, bool isResourceManager)
        {
            m_lastErrorString = "";
            nMaxBlobParallelDownloadThreads = DEFAULT_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS;

            storageToResourcegroupMap = new ConcurrentDictionary<string, string>();
            m_cloudPageBlobReferenceCache = new ConcurrentDictionary<string, CloudPageBlob>();
            m_cloudBlobClientCache = new ConcurrentDictionary<string, CloudBlobClient>();
            m_blobPageRanges = new ConcurrentDictionary<CloudPageBlob, List<SBlobPageRangeLib>>();
            m_blobPageRangescachedTime = new ConcurrentDictionary<Uri, DateTime>();
            m_CloudStorageAccountCache = new ConcurrentDictionary<string, CloudStorageAccount>();
            // Must be built before any download starts. It is shared across threads and never
            // rebuilt.
            BlobRequestDownloadOptions = GetBlobRequestDownloadOptions();
            m_IsResourceManager = isResourceManager;
            if (isResourceManager)
            {
                // The as-casts give null when the arguments are not the resource-manager types,
                // and that null is passed on to AzureResourceStorage unchecked.
                AzureResourceConnection connection = c as AzureResourceConnection;
                AzureResourceManagement management = m as AzureResourceManagement;
                m_resourceStorageManage = new AzureResourceStorage(connection, management);
            }
            else
            {
                AzureConnection connection = c as AzureConnection;
                AzureManagement management = m as AzureManagement;
                m_classicStorageManage = new AzureServiceStorage(connection, management);      
            }
            // This is a static flag on CloudStorageAccount, so setting it affects every storage
            // account object in the process, not just this instance.
            CloudStorageAccount.UseV1MD5 = false;
            TalleVik regReadWrite = new TalleVik();
            // nConfiguredDownloadDelay starts at the field default 0. If the read does not set it,
            // the range check below replaces it with 2 seconds.
            regReadWrite.getRegistryValue(REG_AZURE_DOWNLOAD_PAGE_RETRY_DELAY, ref nConfiguredDownloadDelay);
            // Keeps configured delays from 1 to 100 seconds. For example, 0 or 250 become 2, while
            // 30 stays 30.
            if(nConfiguredDownloadDelay <= 0 || nConfiguredDownloadDelay > 100)
            {
                nConfiguredDownloadDelay = DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ;
            }
            // The default of 4 assigned at the top of the constructor goes in by ref, so it
            // survives when nothing is configured.
            regReadWrite.getRegistryValue(REG_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS, ref nMaxBlobParallelDownloadThreads);
            // Zero or negative values fall back to 4. There is no upper bound, so a configured 64
            // allows 64 concurrent segment requests per page.
            if (nMaxBlobParallelDownloadThreads < 1)
            {
                nMaxBlobParallelDownloadThreads = DEFAULT_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS;
            }
            if (nMaxBlobParallelDownloadThreads != DEFAULT_MAX_BLOB_PARALLEL_DOWNLOAD_THREADS)
            {
                AzureLogger.debug("AzureStorage:  Setting max parallel download threads per blob to {0}", nMaxBlobParallelDownloadThreads);
            }
        }

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Dispatches to the active helper and tries up to 6 times, sleeping 60 seconds after every
        /// null result, including the sixth. A total failure therefore blocks the caller for about
        /// six minutes before null is returned.
        /// </summary>
        public List<SStorageAccountInfoLib> GetStorageAccountInfoList(string location, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            List<SStorageAccountInfoLib> lstStorageAccountInfo = null;
            for (int i = 0; i < 6; i++)
            {
                if (m_IsResourceManager)
                {
                    lstStorageAccountInfo = m_resourceStorageManage.GetStorageAccountInfoList(location, nBasicPropFlags, nExPropFlags);
                }
                else
                {
                    lstStorageAccountInfo = m_classicStorageManage.GetStorageAccountInfoList(location, nBasicPropFlags, nExPropFlags);
                }

                
                // A non-null list, even an empty one, counts as success and ends the retries.
                if (lstStorageAccountInfo != null)
                {
                    return lstStorageAccountInfo;
                }
                AzureLogger.error("Failed to get storage account. Retrying after 60 seconds...");
                Thread.Sleep(60000);
            }
            return null;
        }

        /// <summary>
        /// Plain dispatch to the active helper with no retry. A null from the helper is passed
        /// straight back.
        /// </summary>
        public SStorageAccountInfoLib GetStorageAccountInfo(string storageAccountName, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            if (m_IsResourceManager)
            {
                return m_resourceStorageManage.GetStorageAccountInfo(storageAccountName, nBasicPropFlags, nExPropFlags);
            }
            else
            {
                return m_classicStorageManage.GetStorageAccountInfo(storageAccountName, nBasicPropFlags, nExPropFlags);
            }
        }

        /// <summary>
        /// Only the resource-manager helper is asked for the table endpoint and key. In classic
        /// mode both outs stay empty strings and the method still returns true, so callers must
        /// check the strings as well as the result.
        /// </summary>
        public bool GetTableStorageAuthenticationInfo(string storageAccountName, out string tableStorageUrl, out string accessKey)
        {
            tableStorageUrl = "";
            accessKey = "";
            bool bRetVal = true;

            if (m_IsResourceManager)
            {
                bRetVal = m_resourceStorageManage.GetTableStorageAuthenticationInfo(
                    storageAccountName,
                    ref tableStorageUrl,
                    ref accessKey);
            }

            return bRetVal;
        }

        /// <summary>
        /// Returns true when the container already exists or is newly created. An exception thrown
        /// by the existence check is swallowed so that creation is still tried.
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
                    if (blobClient.GetContainerReference(containerName).Exists())
                    {
                        return true;//return true if it already exists
                    }
                }
                catch
                {
                    //ignore 
                }
                // Builds the container object from the client's base URI plus the name and the
                // client's credentials, rather than reusing the reference from
                // GetContainerReference.
                CloudBlobContainer container = new CloudBlobContainer(new Uri(blobClient.BaseUri, containerName), blobClient.Credentials);
                // CreateIfNotExists returns false when the container exists at that moment, and
                // this method reports that case as a failure with an error message.
                bool rv = container.CreateIfNotExists(GetBlobRequestOptions(false));
                if (rv == false)
                {
                    m_lastErrorString = "Failed to create container";
                    AzureLogger.error("Failed to create container {0}", containerName);
                }
                return rv;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }
        /// <summary>
        /// A null or empty path lists the account's containers. Otherwise the path is "container"
        /// or "container/folder...", and only that one level is listed.
        /// </summary>
        public List<SBlobInfoLib> BrowseStorageAccount(string storageAccountName, string path)
        {
            List<SBlobInfoLib> blobs;

            if (String.IsNullOrEmpty(path))
            {
                blobs = GetStorageAccountContainers(storageAccountName);
            }
            else
            {
                blobs = GetBlobsOnStorageAccount(storageAccountName, path);
            }
            return blobs;
        }

        /// <summary>
        /// Lists every container with no prefix and no metadata. Null is returned only when no blob
        /// client can be had; listing errors are not caught here.
        /// </summary>
        public List<SBlobInfoLib> GetStorageAccountContainers(string storageAccountName)
        {
            CloudBlobClient client = GetCloudBlobClient(storageAccountName);
            if (client == null)
            {
                AzureLogger.error("Failed to get blob client for storage account [{0}]", storageAccountName);
                return null;
            }

            List<SBlobInfoLib> containers = new List<SBlobInfoLib>();
            foreach (CloudBlobContainer cContainer in client.ListContainers(null, ContainerListingDetails.None, GetBlobRequestOptions(false)))
            {
                SBlobInfoLib sBlob = new SBlobInfoLib();
                sBlob.name = cContainer.Name;
                sBlob.uri = cContainer.Uri.ToString();
                sBlob.type = EBlobTypeLib.Container;
                containers.Add(sBlob);
            }
            return containers;
        }
        /// <summary>
        /// Splits at the first slash, adding a trailing slash to the folder part so the listing
        /// prefix matches only items inside that folder. For example, "vhds/a/b" gives container
        /// "vhds" and prefix "a/b/", while "vhds" gives prefix "".
        /// </summary>
        public List<SBlobInfoLib> GetBlobsOnStorageAccount(string storageAccountName, string containerName)
        {
            string container;
            string folderName = "";
            int index = containerName.IndexOf('/');
            if (index != -1)
            {
                container = containerName.Substring(0, index);
                folderName = containerName.Substring(containerName.IndexOf('/') + 1)+ "/";
            }
            else
            {
                container = containerName;
            }
            return GetBlobsOnStorageAccount(storageAccountName, container, folderName);
        }
        public List<SBlobInfoLib> GetBlobsOnStorageAccount(string storageAccountName, string containerName, string folderName)
        {
            return _GetBlobsOnStorageAccount(storageAccountName, containerName, folderName, false, null);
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
        /// Parses the link into account, container path (which keeps any folder) and blob name,
        /// then lists snapshots for that blob. Any snapshot query on the link itself is ignored.
        /// </summary>
        public List<SBlobInfoLib> GetBlobSnapshots(string mediaLink, Tuple<string, string> metadataFilter)
        {
            string storageAccount;
            string container;
            string blobName;
            string snapshot;
            ParseMediaLink(mediaLink, out storageAccount, out container, out blobName, out snapshot);
            return GetBlobSnapshots(storageAccount, container, blobName, metadataFilter);
        }
        public List<SBlobInfoLib> GetBlobSnapshots(string storageAccountName, string containerName, string blobName)
        {
            return GetBlobSnapshots(storageAccountName, containerName, blobName, null);
        }
        /// <summary>
        /// containerName may carry a folder. It is split, and the folder prefix is joined to
        /// blobName to form the listing prefix: "vhds/dir" with "disk.vhd" lists with prefix
        /// "dir/disk.vhd".
        /// </summary>
        public List<SBlobInfoLib> GetBlobSnapshots(string storageAccountName, string containerName, string blobName, Tuple<string, string> metadataFilter)
        {
            string container;
            string directory;
            GetContainerAndDirectoryFromPath(containerName, out container, out directory);
            // Asks for a flat listing with snapshots and metadata. metadataFilter keeps only
            // entries that carry the filter key, and also the filter value unless that value is
            // empty.
            List<SBlobInfoLib> blobs = _GetBlobsOnStorageAccount(storageAccountName, container, directory +blobName, true, metadataFilter);
            if (blobs == null)
            {
                return null;
            }

            List<SBlobInfoLib> snapshots = new List<SBlobInfoLib>();
            foreach (SBlobInfoLib blob in blobs)
            {
                // Base blobs have no snapshot value set by the listing, so only snapshot entries
                // are kept.
                if (!String.IsNullOrEmpty(blob.snapshot))
                {
                    // Replaces the listed name, which includes any folder path, with the bare
                    // blobName the caller passed.
                    blob.name = blobName;
                    snapshots.Add(blob);
                }
            }
            return snapshots;
        }

        /// <summary>
        /// Core listing routine. It returns null on a lookup failure or a caught exception, an
        /// empty list when the container does not exist, and otherwise one entry per listed item.
        /// With includeSnapshots it lists flat, so all nested blobs and their snapshots appear.
        /// Without it, only one level is listed and subfolders come back as Directory items.
        /// </summary>
        List<SBlobInfoLib> _GetBlobsOnStorageAccount(string storageAccountName, string containerName, string folderName, bool includeSnapshots, Tuple<string, string> metadataFilter)
        {
            IEnumerable<IListBlobItem> listBlobs = null;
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

                // A missing container yields an empty list, not null, so callers that test only
                // for null see it as a container with no blobs.
                if (!container.Exists())
                {
                    m_lastErrorString = String.Format("Container [{0}] doesn't exist in storage account [{1}]", containerName, storageAccountName);
                    AzureLogger.error(m_lastErrorString);
                    return blobInfoList;
                }

                if (includeSnapshots)
                {
                    // The storage SDK accepts snapshot listing only together with a flat listing,
                    // hence the true second argument whenever snapshots are requested.
                    listBlobs = container.ListBlobs(folderName, true, BlobListingDetails.Snapshots | BlobListingDetails.Metadata, GetBlobRequestOptions(false), null);
                }
                else
                {
                    listBlobs = container.ListBlobs(folderName, false, BlobListingDetails.Metadata, GetBlobRequestOptions(false), null);
                }

                // Count() enumerates the lazy listing, so the first service request happens here,
                // inside the try. If nothing matches, the prefix is URL-unescaped and the listing
                // retried, so a prefix such as "my%20disk" is tried again as "my disk". The
                // foreach below enumerates the listing again outside this try, so errors from that
                // second pass reach the caller.
                if (listBlobs == null || listBlobs.Count() == 0)
                {

                    folderName = Uri.UnescapeDataString(folderName);
                    if (includeSnapshots)
                    {
                        listBlobs = container.ListBlobs(folderName, true, BlobListingDetails.Snapshots | BlobListingDetails.Metadata, GetBlobRequestOptions(false), null);
                    }
                    else
                    {
                        listBlobs = container.ListBlobs(folderName, false, BlobListingDetails.Metadata, GetBlobRequestOptions(false), null);
                    }
                }
                if (listBlobs == null)
                {
                    m_lastErrorString = String.Format("Storage account [{0}] container [{1}] doesn't have any blobs", storageAccountName, containerName);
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

            foreach (IListBlobItem listBlobItem in listBlobs)
            {
                SBlobInfoLib sBlob = new SBlobInfoLib();
                // The name is the item URI text after the container URI and its slash, so any
                // folder path is kept. For example, container ".../vhds" and item
                // ".../vhds/dir/a.vhd" give "dir/a.vhd".
                String name = listBlobItem.Uri.ToString().Substring(container.Uri.ToString().Length + 1);
                sBlob.name = name;
                sBlob.uri = listBlobItem.Uri.ToString();
                // The type tests are exact. Only block and page blobs get a size, metadata and the
                // metadata filter; any other blob item type is added as Unknown without filtering.
                if (listBlobItem.GetType() == typeof(CloudBlockBlob) || listBlobItem.GetType() == typeof(CloudPageBlob))
                {
                    ICloudBlob currBlob = (ICloudBlob)listBlobItem;
                    sBlob.size = currBlob.Properties.Length;
                    sBlob.metadata = (Dictionary<string, string>)currBlob.Metadata;
                    // With a filter, a blob lacking the key, or holding a different value when a
                    // value is given, is skipped entirely. For example, the filter ("k", "") keeps
                    // any blob that has key k, while ("k", "v1") keeps only blobs where k is "v1".
                    if (metadataFilter != null)
                    {
                        bool bValidMetadata = false;
                        if (currBlob.Metadata.ContainsKey(metadataFilter.Item1))
                        {
                            if (String.IsNullOrEmpty(metadataFilter.Item2) || (currBlob.Metadata[metadataFilter.Item1] == metadataFilter.Item2))
                            {
                                bValidMetadata = true;
                            }
                        }
                        if (!bValidMetadata)
                        {
                            continue;
                        }
                    }

                    if (listBlobItem.GetType() == typeof(CloudBlockBlob))
                    {
                        sBlob.type = EBlobTypeLib.Block;
                    }
                    else if (listBlobItem.GetType() == typeof(CloudPageBlob))
                    {
                        sBlob.type = EBlobTypeLib.Page;
                    }

                    // For a snapshot, uri becomes the snapshot-qualified URI carrying a snapshot
                    // query, time becomes the snapshot timestamp in UTC, and the snapshot field
                    // holds the raw value of that query. GetBlobSnapshots relies on this field to
                    // tell snapshots apart from the base blob.
                    if (currBlob.IsSnapshot)
                    {
                        sBlob.uri = currBlob.SnapshotQualifiedUri.ToString();
                        if (currBlob.SnapshotTime != null)
                        {
                            sBlob.time = currBlob.SnapshotTime.Value.UtcDateTime;
                        }

                        var queryStrings = HttpUtility.ParseQueryString(currBlob.SnapshotQualifiedUri.GetComponents(UriComponents.Query, UriFormat.UriEscaped));
                        sBlob.snapshot = queryStrings["snapshot"];
                    }
                }
                else if (listBlobItem.GetType() == typeof(CloudBlobDirectory))
                {
                    sBlob.type = EBlobTypeLib.Directory;
                }
                else
                {
                    sBlob.type = EBlobTypeLib.Unknown;
                }
                blobInfoList.Add(sBlob);
            }
            return blobInfoList;
        }


        /// <summary>
        /// The account name is the first dot-separated label of the host: a host "acct.blob.x"
        /// gives "acct". A host with no dot is returned whole, and a malformed link throws from the
        /// Uri constructor.
        /// </summary>
        public void ParseMediaLinkForStorageAccount(string mediaLink, out string storageAccount)
        {
            Uri m = new Uri(mediaLink);
            storageAccount = m.GetComponents(UriComponents.Host, UriFormat.UriEscaped); //storage account URL

            if (storageAccount.Contains('.'))
            {
                storageAccount = storageAccount.Substring(0, storageAccount.IndexOf('.'));
            }
        }

        /// <summary>
        /// Splits a blob link into four parts: the account (first host label), the container (the
        /// path minus its last segment, so folders stay with the container), the blob (the raw text
        /// after the last slash, with any query cut off), and the snapshot query value. For
        /// example, a link to host acct.x with path "vhds/dir/a.vhd" and query "snapshot=T" gives
        /// "acct", "vhds/dir", "a.vhd" and "T".
        /// </summary>
        public void ParseMediaLink(string mediaLink, out string storageAccount, out string container, out string blob, out string snapshot)
        {

            // A null or empty link returns four empty strings without throwing. A non-empty link
            // that is not an absolute URI throws from the Uri constructor below.
            if (String.IsNullOrEmpty(mediaLink))
            {
                storageAccount = "";
                container = "";
                blob = "";
                snapshot = "";
                return;
            }
            Uri m = new Uri(mediaLink);
            storageAccount = m.GetComponents(UriComponents.Host, UriFormat.UriEscaped); //storage account URL

            if (storageAccount.Contains('.'))
            {
                storageAccount = storageAccount.Substring(0, storageAccount.IndexOf('.'));
            }
            // The Path component comes without its leading slash. Cutting at the last slash
            // therefore leaves "vhds/dir" for "vhds/dir/a.vhd" and "vhds" for "vhds/a.vhd".
            container = m.GetComponents(UriComponents.Path, UriFormat.UriEscaped); //container name
            if (container.Contains('/'))
            {
                container = container.Substring(0, container.LastIndexOf('/'));
            }

            blob = "";
            if (mediaLink.Contains('/'))
            {
                // The blob name is taken from the raw input string, not the parsed Uri, so it
                // keeps whatever escaping the caller used. GetCloudPageBlob later retries an
                // escaped name in unescaped form.
                blob = mediaLink.Substring(mediaLink.LastIndexOf('/') + 1);
                if (blob.Contains('?'))
                {
                    blob = blob.Substring(0, blob.IndexOf('?'));
                }
            }
            string query = m.GetComponents(UriComponents.Query, UriFormat.UriEscaped); //snapshot string
            if (!String.IsNullOrEmpty(query))
            {
                var queryStrings = HttpUtility.ParseQueryString(query);
                // The NameValueCollection indexer returns null when the query has no snapshot key,
                // so snapshot can be null here even though a missing query gives "".
                snapshot = queryStrings["snapshot"];
            }
            else
            {
                snapshot = "";
            }
        }
        /// <summary>
        /// Resolves the blob, or its snapshot when one is given, through the reference cache, then
        /// hands off to the cached or fetched range lookup. A fresh empty list is returned on every
        /// failure.
        /// </summary>
        public bool GetBlobPageRanges(string storageAccountName, string containerName, string blobName, string snapshot, out List<SBlobPageRangeLib> blobPageRanges)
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
                return GetBlobPageRanges(pageBlob, ref blobPageRanges);
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// For SAS links the blob's length from FetchAttributes replaces the blobSize argument. The
        /// size matters only if the single full query fails and the segmented fallback needs a
        /// bound.
        /// </summary>
        public bool GetBlobPageRanges(string strMediaLink, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI = false, long blobSize = 0)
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
                if (bSASTokenURI)
                {
                    pageBlob.FetchAttributes();
                    if(pageBlob.Properties != null)
                    {
                        AzureLogger.debugLow("Managed disk, Blob Size : [{0}], Blob URI [{1}]", pageBlob.Properties.Length.ToString(), strMediaLink);
                        blobSize = pageBlob.Properties.Length;
                    }
                }
                return GetBlobPageRanges(pageBlob, ref blobPageRanges, blobSize);
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }
                                
        /// <summary>
        /// Returns the length from the reference's properties when it is positive. Otherwise, for
        /// accounts not starting with "md-", it lists the blob's name prefix with snapshots and
        /// takes the size of the entry whose uri equals the reference's Uri. Managed-account blobs
        /// with no known length give 0.
        /// </summary>
        private long GetBlobSize(CloudPageBlob pageBlob)
        {
            long pageBlobSize = 0;
            if (pageBlob.Properties != null && pageBlob.Properties.Length > 0)
            {
                return pageBlob.Properties.Length;
            }
            if (pageBlob.Uri == null)
            {
                AzureLogger.error("Blob URI is not available. Failed to get blob size");
                return 0;
            }            
            string storageAccountName;
            string containerName;
            string blobName;
            string snapshot;
            ParseMediaLink(pageBlob.Uri.ToString(), out storageAccountName, out containerName, out blobName, out snapshot);
            if (!IsManagedStorageAccount(storageAccountName))
            {
                // The Uri of a reference carries no snapshot query, so the exact-string match
                // below selects the base blob's entry, whose uri also has no query.
                List<SBlobInfoLib> blobs = _GetBlobsOnStorageAccount(storageAccountName, containerName, blobName, true, null);
                if (blobs == null)
                {
                    AzureLogger.error("Failed to get blobs in storage account to get blob size for [{0}]", pageBlob.Uri.ToString());
                    return 0;
                }

                foreach (SBlobInfoLib sBlob in blobs)
                {
                    if (sBlob.uri == pageBlob.Uri.ToString())
                    {
                        pageBlobSize = sBlob.size;
                        break;
                    }
                }
            }
            return pageBlobSize;
        }

        /// <summary>
        /// Names beginning with "md-" are treated as managed-disk accounts, whose blobs are reached
        /// through SAS links rather than account keys. StartsWith here is case-sensitive.
        /// </summary>
        private bool IsManagedStorageAccount(string strStorageAccount)
        {
            if (strStorageAccount.StartsWith("md-"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serves a cached range list only when both maps hold the blob and the entry is under 60
        /// seconds old. An entry fetched at time t is served until t+60 s; after that, both entries
        /// are removed and false is returned so the caller fetches again. The list handed out is
        /// the cached instance itself.
        /// </summary>
        private bool GetBlobPageRangesFromCache(CloudPageBlob pageBlob, ref List<SBlobPageRangeLib> blobPageRanges)
        {
            if (m_blobPageRangescachedTime.ContainsKey(pageBlob.Uri) && m_blobPageRanges.ContainsKey(pageBlob))
            {
                if (m_blobPageRangescachedTime[pageBlob.Uri].AddSeconds(1 * 60) < DateTime.Now)
                {
                    m_blobPageRangescachedTime.Remove(pageBlob.Uri);
                    m_blobPageRanges.Remove(pageBlob);
                }
                else
                {
                    blobPageRanges = m_blobPageRanges[pageBlob];
                    return true;
                }
            }
            return false;
        }

        //Function get page ranges for the blob
        private bool GetBlobPageRanges(CloudPageBlob pageBlob, ref List<SBlobPageRangeLib> blobPageRanges, long inputBlobSize = 0)
        {
            try
            {
                if (GetBlobPageRangesFromCache(pageBlob, ref blobPageRanges))
                {
                    return true;
                }
                if (!GetBlobPageRangesAll(pageBlob, ref blobPageRanges))
                {
                    AzureLogger.debug("Failed to get page ranges for the entire blob. Fetching page ranges in segments...");
                    //fallback to segmentation algorithm
                    long BlobSize = 0;
                    if (inputBlobSize > 0)
                    {
                        BlobSize = inputBlobSize;
                    }
                    else
                    {
                        BlobSize = GetBlobSize(pageBlob);
                    }

                    // Some references report a length of 0. When the link parsed from the primary
                    // URI carries a snapshot value, the size of the base blob at that account,
                    // container and name is used instead.
                    if (BlobSize <= 0)
                    {
                        if (pageBlob.StorageUri != null && pageBlob.StorageUri.PrimaryUri != null)
                        {
                            string strStorageAccount;
                            string strContainer;
                            string strBlobName;
                            string strSnapshot;
                            ParseMediaLink(pageBlob.StorageUri.PrimaryUri.ToString(), out strStorageAccount, out strContainer, out strBlobName, out strSnapshot);
                            if (!String.IsNullOrEmpty(strSnapshot))
                            {
                                CloudPageBlob basePageBlob = GetCloudPageBlob(strStorageAccount, strContainer, strBlobName);
                                if (basePageBlob != null)
                                {
                                    BlobSize = GetBlobSize(basePageBlob);
                                }
                            }
                        }
                        if (BlobSize <= 0)
                        {
                            AzureLogger.error("Failed to get blob size");
                            return false;
                        }
                    }

                    AzureLogger.debug("GetBlobPageRanges Blob Size [{0}]", BlobSize);

                    // Segments are 150 MiB, or 157,286,400 bytes. A 1 GiB blob needs 7 queries:
                    // six full ones and a last one of 1024 − 900 = 124 MiB.
                    long SegmetSize = 150 * 1024 * 1024;
                    if (!GetBlobPageRangesInSegments(pageBlob, null, ref blobPageRanges, BlobSize, SegmetSize))
                    {
                        AzureLogger.debug("Failed to get page ranges for blob [{0}].", pageBlob.Uri.ToString());
                        return false;
                    }
                }
                // The cache stores the same list object that goes back to the caller. A later
                // change to that list by the caller also changes what the cache serves.
                m_blobPageRanges[pageBlob] = blobPageRanges;
                m_blobPageRangescachedTime[pageBlob.Uri] = DateTime.Now;
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        //Function get page ranges for the blob
        private bool GetBlobPageRangesAll(CloudPageBlob pageBlob, ref List<SBlobPageRangeLib> blobPageRanges)
        {
            try
            {
                var pageRagese = pageBlob.GetPageRanges();
                foreach (var pageRange in pageRagese)
                {
                    SBlobPageRangeLib m = new SBlobPageRangeLib();
                    // The SDK's EndOffset is inclusive, so a single 512-byte page at offset 0 is
                    // stored as start 0, end 511.
                    m.start = pageRange.StartOffset;
                    m.end = pageRange.EndOffset;
                    blobPageRanges.Add(m);
                    AzureLogger.debugLow("Adding page range [{0}] - [{1}]", m.start, m.end);
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.debugLow("Exception- {0}", e.ToString());
                return false;
            }
        }

        //Function to get page ranges between the snapshot and base blob
        public bool GetBlobPageRangesDiff(string strCurrentSnapshotMediaLink, string strPrevSnapshotMediaLink, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(strCurrentSnapshotMediaLink);
                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob with URL [{0}]", strCurrentSnapshotMediaLink);
                    return false;
                }

                string strSAccount, strContainer, strBlobName, strSnapshotTime;
                // Only the snapshot timestamp of the previous link is used. Its account, container
                // and name are parsed and then ignored.
                ParseMediaLink(strPrevSnapshotMediaLink, out strSAccount, out strContainer, out strBlobName, out strSnapshotTime);


                // The size bounds the segment loop. Without a positive size there is nothing to
                // iterate, so the method fails and sets an error message.
                long BlobSize = GetBlobSize(pageBlob);
                if (BlobSize <= 0)
                {
                    m_lastErrorString = "Failed to get blob size to query blob for changed page ranges";
                    AzureLogger.error("Failed to get blob size to query PageRangesDiff for blob [{0}]", pageBlob.Name);
                    return false;
                }

                long SegmetSize = 150 * 1024 * 1024;

                //Fetching page ranges in blob in segments to overcome the query limits -->
                //http://stackoverflow.com/questions/23185877/getpageranges-go-only-gets-4194304-bytes-regardless
                //https://msdn.microsoft.com/en-us/library/azure/ee691975.aspx
                if (!GetBlobPageRangesInSegments(pageBlob, strSnapshotTime, ref blobPageRanges, BlobSize, SegmetSize))
                {
                    AzureLogger.debug("Failed to get PageRangesDiff for blob [{0}].", pageBlob.Name);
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
        /// Walks the range from 0 to blobSize in segmentSize steps, adding ranges to the caller's
        /// list. A failed query for one segment is recorded as that whole segment being in use, so
        /// the caller reads more data rather than missing changed pages. The method therefore
        /// returns true even if every segment query failed.
        /// </summary>
        private bool GetBlobPageRangesInSegments(CloudPageBlob pageBlob, String strSnapshotTime, ref List<SBlobPageRangeLib> blobPageRanges, long blobSize, long segmentSize)
        {
            IEnumerable<PageRange> pageRanges;
            try
            {
                var watch = new Stopwatch();
                watch.Start();
                long curSegmentSize = segmentSize;
                long curSegmentOffset = 0;
                // A do-while loop runs at least once. The shown callers pass a positive blobSize,
                // which keeps the first segment non-empty.
                do
                {
                    // Clamps the last segment to the blob end. For example, a 400 MiB blob in 150
                    // MiB steps queries 150, 150 and then 100 MiB.
                    if (curSegmentOffset + curSegmentSize > blobSize)
                    {
                        curSegmentSize = blobSize - curSegmentOffset;
                    }

                    try
                    {
                        if (!String.IsNullOrEmpty(strSnapshotTime))
                        {
                            DateTimeOffset offset;
                            // The TryParse result is not checked. An unparsable snapshot string
                            // leaves offset at DateTimeOffset's default value.
                            DateTimeOffset.TryParse(strSnapshotTime, out offset);
                            // The diff compares the current blob against the snapshot at that
                            // time, returning only pages written or cleared since then within this
                            // segment.
                            pageRanges = pageBlob.GetPageRangesDiff(offset, curSegmentOffset, curSegmentSize, null, GetBlobRequestOptions(false), null);
                        }
                        else
                        {
                            pageRanges = pageBlob.GetPageRanges(curSegmentOffset, curSegmentSize, null, GetBlobRequestOptions(false), null);
                        }

                        if (pageRanges != null)
                        {
                            foreach (var pageRange in pageRanges)
                            {
                                SBlobPageRangeLib m = new SBlobPageRangeLib();
                                m.start = pageRange.StartOffset;
                                m.end = pageRange.EndOffset;
                                blobPageRanges.Add(m);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AzureLogger.debug("Exception - {0}", e.ToString());
                        // A synthetic range covers the whole failed segment, ending at start plus
                        // size. For a first 150 MiB segment this gives start 0 and end
                        // 157,286,400.
                        long curOffset = curSegmentOffset + curSegmentSize;
                        AzureLogger.debug("Failed to find allocated page ranges within [{0}] and [{1}]. Considering pages as allocated", curSegmentOffset, curOffset);
                        //Ignoring sparse check error as we have a chance to miss the dirty pages.
                        //Considering all the pages in this range as changed. This will avoid dirty page read errors.
                        SBlobPageRangeLib m = new SBlobPageRangeLib();
                        m.start = curSegmentOffset;
                        m.end = curOffset;
                        blobPageRanges.Add(m);

                    }
                    curSegmentOffset += curSegmentSize;
                } while (curSegmentOffset < blobSize);
                watch.Stop();
                AzureLogger.debugLow("Time to get page ranges: [{0}] Milliseconds", watch.ElapsedMilliseconds);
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
        /// The page size is the reference's StreamMinimumReadSizeInBytes, so page n starts at n
        /// times that size. With a 4 MiB value, page 3 starts at byte 12,582,912. The local file is
        /// created or truncated on every call.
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

                using (FileStream fileStream = new FileStream(localFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    pageBlob.DownloadRangeToStream(fileStream, offset, pageSize);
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
        /// Downloads exactly sizeInBytes bytes from the given byte offset, with no page arithmetic,
        /// into a newly created or truncated file.
        /// </summary>
        public bool DownloadBlobPageToFile(string storageAccountName, string containerName, string blobName, long offset, int sizeInBytes, string localFileName)
        {
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(storageAccountName, containerName, blobName);
                if (pageBlob == null)
                {
                    return false;
                }
                using (FileStream fileStream = new FileStream(localFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    pageBlob.DownloadRangeToStream(fileStream, offset, sizeInBytes);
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
        /// With isSASTokenURI set, the reference is built straight from the link and its attributes
        /// fetched on every call, without caching. Otherwise the link is parsed and resolved
        /// through the reference cache.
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

                using (FileStream fileStream = new FileStream(localFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    pageBlob.DownloadRangeToStream(fileStream, offset, pageSize);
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
        /// Reads bufferSize bytes starting at page times bufferSize into a newly allocated buffer
        /// with one async request per attempt. Each request carries the SDK's own retry policy, and
        /// this loop adds outer attempts 5 seconds apart.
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

                long offset = page * bufferSize;
                // The caller's array is replaced, not filled, so the ref parameter is what makes
                // the new data visible to the caller.
                buffer = new byte[bufferSize];
                int count = 0;
                bool bStatus = false;
                int nMaxDownloadRetryCount = DOWNLOAD_RETRY_COUNT;
                TalleVik regReadWrite = new TalleVik();
                // The attempt limit defaults to 5 and can be overridden by the
                // nAzureMaxDownloadAttempt setting, which is read on every call.
                regReadWrite.getRegistryValue("nAzureMaxDownloadAttempt", ref nMaxDownloadRetryCount);

                while (!bStatus)
                {
                    try
                    {
                        // Wait throws an AggregateException when the request fails. That exception
                        // is caught below and leaves bStatus false, so IsCompleted is read only
                        // after a successful wait.
                        var task = pageBlob.DownloadRangeToByteArrayAsync(buffer, 0, offset, bufferSize, null, BlobRequestDownloadOptions, null);
                        {
                            task.Wait();
                            bStatus = task.IsCompleted;
                        }
                    }
                    catch (Exception e)
                    {
                        AzureLogger.error("Exception- {0}", e.ToString());
                    }

                    if (!bStatus)
                    {
                        count++;

                        // With the default limit of 5, the first four failures are each followed
                        // by a 5-second sleep and a cleared buffer. The fifth failure ends the
                        // loop, after about 20 seconds of sleeping.
                        if (count < nMaxDownloadRetryCount)
                        {
                            AzureLogger.error("Retrying to download page {0} after 5 seconds", page);
                            Thread.Sleep(5 * 1000);
                            Array.Clear(buffer, 0, buffer.Length);
                        }
                        else
                        {
                            AzureLogger.error("All attempts to download page {0} has failed", page);
                            break;
                        }
                    }
                }
                return bStatus;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// An empty snapshot delegates to the single-request overload. A snapshot value instead
        /// resolves the snapshot reference and uses the parallel segmented download with outer
        /// retries.
        /// </summary>
        public bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, string snapshot, long page, long bufferSize, ref byte[] buffer)
        {
            try
            {
                if (String.IsNullOrEmpty(snapshot))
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
        /// Accounts named with "md-" are treated as SAS links and built directly, with attributes
        /// fetched on each call. Other links are parsed into account, container, blob and snapshot
        /// and resolved through the reference cache.
        /// </summary>
        public bool DownloadBlobPageToBuffer(string strURI, long page, long bufferSize, ref byte[] buffer)
        {
            try
            {
                string storageAccount;
                string container;
                string blobName;
                string snapshot;
                ParseMediaLink(strURI, out storageAccount, out container, out blobName, out snapshot);
                bool bManagedDisk = IsManagedStorageAccount(storageAccount);
                CloudPageBlob pageBlob = GetCloudPageBlob(strURI, bManagedDisk);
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
        /// <summary>
        /// Returns 16 MiB when direct download is enabled, which it is by default, or 4 MiB
        /// otherwise. The setting is reread on every call.
        /// </summary>
        private long GetDownloadPageSize()
        {
            TalleVik regReadWrite = new TalleVik();
            bool bEnableDirectDownload = true;
            regReadWrite.getRegistryValue(REG_AZURE_ENABLE_DIRECT_DOWNLOAD, ref bEnableDirectDownload);
            return (bEnableDirectDownload ? 16 : 4) * (1024 * 1024);
        }

        /// <summary>
        /// Static, so it reads only constants. It gives a 2-second base delay, 5 retries, a
        /// 2-minute server timeout per request, a 2-minute total limit that spans all retries of
        /// one call, and primary-location-only reads.
        /// </summary>
        public static BlobRequestOptions GetBlobRequestDownloadOptions()
        {
            //Configured timeouts and retry counts to match Microsoft defaults. Unlike storage SDK,
            //Azure SDK is necessarily parallel.  So we don't need MaximumExecutionTime with the aggregate M x N
            //delay configured.  
            var delay = TimeSpan.FromSeconds(DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ);

            return new BlobRequestOptions()
            {
                //This policy results in delays of wait offset*(n^2) + rnd_small
                RetryPolicy = new ExponentialRetry(delay, DOWNLOAD_RETRY_COUNT),
                MaximumExecutionTime = TimeSpan.FromMinutes(2),
                ServerTimeout = TimeSpan.FromMinutes(2),
                LocationMode = Microsoft.WindowsAzure.Storage.RetryPolicies.LocationMode.PrimaryOnly,
            };
        }

        /// <summary>
        /// Makes up to DOWNLOAD_RETRY_COUNT (5) whole-page attempts, sleeping
        /// nConfiguredDownloadDelay seconds after each failure, including the last. With the
        /// default 2 seconds, a total failure adds 10 seconds of sleep on top of the SDK's own
        /// retries.
        /// </summary>
        private bool DownloadBlobPageToBuffer(CloudPageBlob pageBlob, long page, long pageSize, ref byte[] buffer)
        {

            int count = 0;
            bool bStatus = false;
            while (!bStatus && count < DOWNLOAD_RETRY_COUNT)
            {
                bStatus = DownloadBlobPageToBufferInParallel(pageBlob, page, pageSize, ref buffer);
                if (!bStatus)
                {
                    AzureLogger.error("Failed to download page [{0}]. Retrying after {1} seconds...", page, nConfiguredDownloadDelay);
                    Thread.Sleep(nConfiguredDownloadDelay * 1000);
                    count++;
                }
            }

            return bStatus;
        }

        /// <summary>
        /// Allocates a new page buffer and fills it with segment reads of 4 MiB each, run
        /// concurrently up to nMaxBlobParallelDownloadThreads at a time. For example, a 16 MiB page
        /// with index 2 starts at 32 MiB and runs four reads at 32, 36, 40 and 44 MiB. Pages
        /// smaller than two segments go in a single request.
        /// </summary>
        private bool DownloadBlobPageToBufferInParallel(CloudPageBlob pageBlob, long page, long pageSize, ref byte[] buffer)
        {
            try
            {
                long offset = page * pageSize;
                buffer = new byte[pageSize];

                List<long> indexList = new List<long>();
                long segSize = 4 * 1024 * 1024;
                if (segSize > pageSize)
                {
                    segSize = pageSize;
                }
                // Lambdas cannot capture a ref parameter, so the new array is copied to a local
                // variable that the parallel body can use.
                var localBufferRef = buffer;
                long cnt = pageSize / segSize;

                for (int index = 0; index < cnt; index++)
                {
                    indexList.Add(index * segSize);
                }

                if (cnt > 1)
                {
                    // The blob length comes from the reference's cached properties. A segment that
                    // starts past that length is not requested, and its slice of the buffer stays
                    // zero.
                    long BlobSize = pageBlob.Properties.Length;
                    Parallel.ForEach(indexList, new ParallelOptions { MaxDegreeOfParallelism = nMaxBlobParallelDownloadThreads }, sOffset =>
                    {
                        byte[] bytes = new byte[segSize];
                        if (BlobSize >= (offset + sOffset))
                        {
                            // Each parallel task reads into its own array and then copies it into
                            // a disjoint slice of the shared buffer, so tasks never write to the
                            // same bytes. An exception in any task surfaces from ForEach as an
                            // AggregateException, caught below.
                            pageBlob.DownloadRangeToByteArray(bytes, 0, offset + sOffset, segSize, null, BlobRequestDownloadOptions, null);
                        }
                        bytes.CopyTo(localBufferRef, (int)(sOffset));
                    });
                }
                else
                {
                    pageBlob.DownloadRangeToByteArray(buffer, 0, offset, pageSize, null, BlobRequestDownloadOptions, null);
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
        /// Drops the blob's cached page ranges, since they go stale once pages are written. It then
        /// writes the buffer with retries at page times StreamMinimumReadSizeInBytes. Page-blob
        /// writes need an offset and length that are multiples of 512 bytes.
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
                    m_blobPageRangescachedTime.Remove(pageBlob.Uri);
                    m_blobPageRanges.Remove(pageBlob);
                }
                long offset = (page * pageBlob.StreamMinimumReadSizeInBytes);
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
        /// Retries UploadBuffer with 2-second sleeps. The limit is 2 attempts unless
        /// nAzureMaxBlobUploadAttempts gives a larger number; that value is reread after each
        /// failure, and smaller values are ignored. With a configured 4, the first three failures
        /// each sleep, and the fourth returns false.
        /// </summary>
        private bool UploadBufferWithRetry(CloudPageBlob pageBlob, long offset, byte[] buffer)
        {
            int attempts = 0;
            int nBlobUploadRetryDelay = 2;
            int nblobUploadRetryAttemptCnt = 2;
            while (true)
            {
                attempts++;
                if (UploadBuffer(pageBlob, offset, buffer))
                {
                    break;
                }
                else
                {
                    AzureLogger.debug("Failed to Upload buffer at offset [{0}] for Blob [{1}], Attempt Count [{2}]", offset, pageBlob.Uri.ToString(), attempts);
                    TalleVik regReadWrite = new TalleVik();
                    int nblobUploadRetryAttemptCntReg = nblobUploadRetryAttemptCnt;
                    regReadWrite.getRegistryValue("nAzureMaxBlobUploadAttempts", ref nblobUploadRetryAttemptCntReg);
                    if (nblobUploadRetryAttemptCntReg > nblobUploadRetryAttemptCnt)
                        nblobUploadRetryAttemptCnt = nblobUploadRetryAttemptCntReg;
                    
                    if (attempts >= nblobUploadRetryAttemptCnt)
                    {
                        return false;
                    }
                    Thread.Sleep(nBlobUploadRetryDelay * 1000);
                }
            }
            return true;
        }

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
        /// Looks the SAS link up in the reference cache under the lock. On a miss, GetCloudPageBlob
        /// builds the reference, fetches its attributes and caches it under the full link, so a
        /// link with a new signature gets a new entry.
        /// </summary>
        public bool UploadBlobPageFromBufferForOffset(string SASUri, long offset, byte[] buffer)
        {
            CloudPageBlob pageBlob = null;
            try
            {
                lock (m_cloudPageBlobReferenceCache)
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
        /// Buffers larger than StreamMinimumReadSizeInBytes are split into chunks of that size,
        /// written at consecutive offsets. With 4 MiB chunks, a 10 MiB buffer at offset O writes 4
        /// MiB at O, 4 MiB at O+4 MiB and 2 MiB at O+8 MiB. A failed chunk stops the loop, and
        /// earlier chunks stay written.
        /// </summary>
        public bool UploadBlobPageFromBufferForOffset(ref CloudPageBlob pageBlob, long offset, byte[] buffer)
        {
            try
            {
                // Page ranges cached for this blob would no longer match its contents after the
                // write, so both paired entries are removed first.
                if (m_blobPageRangescachedTime.ContainsKey(pageBlob.Uri) && m_blobPageRanges.ContainsKey(pageBlob))
                {
                    m_blobPageRangescachedTime.Remove(pageBlob.Uri);
                    m_blobPageRanges.Remove(pageBlob);
                }

                long pageSize = pageBlob.StreamMinimumReadSizeInBytes;
                if (buffer.Length > pageSize)
                {
                    long baseOffset = offset;
                    AzureLogger.debugLow("Uploading at offset [{0}] for blob [{1}]", baseOffset, pageBlob.Uri.ToString());
                    long bufSize = (long)(buffer.Length);
                    long segmentOffset = 0;
                    while (bufSize > 0)
                    {
                        long currTargetoffset = baseOffset + segmentOffset;
                        long uploadSize = pageSize; // except last one.
                        if (bufSize < pageSize)
                        {
                            uploadSize = bufSize;
                        }

                        byte[] segmentBuffer = new byte[uploadSize];
                        AzureLogger.debugLow("BaseOffset [{0}], segmentOffset [{1}], ActualOffset [{2}], Buffer Size [{3}]", baseOffset, segmentOffset, currTargetoffset, uploadSize);
                        // Copies chunk-sized slices out of the caller's buffer. The int casts
                        // limit this path to buffers under 2 GiB.
                        System.Buffer.BlockCopy(buffer, (int)segmentOffset, segmentBuffer, 0, (int)uploadSize);
                        if (!UploadBufferWithRetry(pageBlob, currTargetoffset, segmentBuffer))
                        {
                            AzureLogger.error("UploadBlobPageFromBufferForOffset", "Failed to Upload buffer at offset [{0}] for blob [{1}]", offset, pageBlob.Uri.ToString());
                            return false;
                        }

                        segmentOffset = segmentOffset + uploadSize;
                        bufSize = bufSize - uploadSize;

                    }
                    AzureLogger.debugLow("Buffer at offset [{0}] uploaded successfully", offset);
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
        //This function is used by Non-DiskWriter Blob update path.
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
                MemoryStream fs = new MemoryStream(buffer);
                pageBlob.WritePages(fs, offset, null, null, GetBlobRequestOptions(true));
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("UploadBuffer Exception- {0} for Blob [{1}], Offset [{2}]", e.ToString(), blobName, offset);
                return false;
            }
        }

        //This function is used by DiskWriter write path.
        public bool UploadBuffer(CloudPageBlob pageBlob, long offset, byte[] buffer)
        {
            try
            {
                MemoryStream fs = new MemoryStream(buffer);
                pageBlob.WritePages(fs, offset, null, null, GetBlobRequestOptions(true));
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
        /// A SAS link carries its own credentials in the query, so the reference is built straight
        /// from it with no account lookup. It is cached under the full link only when bAddToCache
        /// is set; otherwise its attributes are fetched on every call. Other links are parsed and
        /// resolved through the account, container and blob cache.
        /// </summary>
        public CloudPageBlob GetCloudPageBlob(string mediaLink, bool isSASTokenURI = false, bool bAddToCache = false)
        {
            if (isSASTokenURI)
            {
                CloudPageBlob tmpBlob = new CloudPageBlob(new Uri(mediaLink));
                if (bAddToCache)
                {
                    lock (m_cloudPageBlobReferenceCache)
                    {
                        if (tmpBlob != null && !m_cloudPageBlobReferenceCache.ContainsKey(mediaLink))
                        {
                            // Attributes are fetched once before caching so that Properties.Length
                            // is known to later size checks and segment bounds.
                            if ((tmpBlob.Properties == null) || (tmpBlob.Properties.Length == 0))
                            {
                                tmpBlob.FetchAttributes();
                            }
                            m_cloudPageBlobReferenceCache.Add(mediaLink, tmpBlob);
                        }
                    }
                }
                else
                {
                    tmpBlob.FetchAttributes();
                }
                return tmpBlob;
            }

            string storageAccountName;
            string containerName;
            string blobName;
            string snapshot;
            ParseMediaLink(mediaLink, out storageAccountName, out containerName, out blobName, out snapshot);
            return GetCloudPageBlob(storageAccountName, containerName, blobName, snapshot);
        }

        public CloudPageBlob GetCloudPageBlob(string storageAccountName, string containerName, string blobName)
        {
            return GetCloudPageBlob(storageAccountName, containerName, blobName, null);
        }

        /// <summary>
        /// Builds the key "account:container:blob", adding ":snapshot" when a snapshot is given;
        /// ("acct", "vhds/dir", "a.vhd", null) gives "acct:vhds/dir:a.vhd". On a miss, the
        /// container must exist, the blob is looked up under its folder, and a name not found as
        /// given is retried URL-unescaped. A blob that exists under neither name makes
        /// FetchAttributes throw, so null is returned and nothing is cached.
        /// </summary>
        private CloudPageBlob GetCloudPageBlob(string storageAccountName, string containerName, string blobName, string snapshot)
        {
            try
            {
                string pbMappingKey = "";
                if (String.IsNullOrEmpty(snapshot))
                {
                    pbMappingKey = string.Format("{0}:{1}:{2}", storageAccountName, containerName, blobName);
                }
                else
                {
                    pbMappingKey = string.Format("{0}:{1}:{2}:{3}", storageAccountName, containerName, blobName, snapshot);
                }
                // The lookup and the later insert are locked separately. Two threads missing at
                // the same time may both build a reference, and only the first is stored because
                // of the ContainsKey check below.
                lock (m_cloudPageBlobReferenceCache)
                {
                    if (m_cloudPageBlobReferenceCache.ContainsKey(pbMappingKey))
                    {
                            return m_cloudPageBlobReferenceCache[pbMappingKey];
                    }
                }

                string container;
                string directory;
                GetContainerAndDirectoryFromPath(containerName, out container, out directory);
                CloudBlobContainer azureContainer = GetCloudBlobContainer(storageAccountName, container);
                if (azureContainer == null || !azureContainer.Exists())
                {
                    AzureLogger.error("Failed to find container [{0}] in storage account [{1}]", container, storageAccountName);
                    return null;
                }
                CloudBlobDirectory rootDirectory = azureContainer.GetDirectoryReference(directory);
                CloudPageBlob tmpPageBlob = null;
                if (!String.IsNullOrEmpty(snapshot))
                {
                    DateTimeOffset offset;
                    // The TryParse result is ignored, as in the segmented query, so an unparsable
                    // snapshot value becomes DateTimeOffset's default.
                    DateTimeOffset.TryParse(snapshot, out offset);
                    tmpPageBlob = rootDirectory.GetPageBlobReference(blobName, offset);
                    // Exists makes a service request. This is how a name that the link carried in
                    // escaped form is found by its unescaped form.
                    if (!tmpPageBlob.Exists())//if not found, try after URI unescape
                    {
                        tmpPageBlob = rootDirectory.GetPageBlobReference(Uri.UnescapeDataString(blobName), offset);						
                    }
                }
                else
                {
                    tmpPageBlob = rootDirectory.GetPageBlobReference(blobName);
                    if (!tmpPageBlob.Exists())//if not found, try after URI unescape
                    {
                        tmpPageBlob = rootDirectory.GetPageBlobReference(Uri.UnescapeDataString(blobName));
                    }
                }

                lock (m_cloudPageBlobReferenceCache)
                {
                    if (tmpPageBlob != null && !m_cloudPageBlobReferenceCache.ContainsKey(pbMappingKey))
                    {
                        if ((tmpPageBlob.Properties == null) || (tmpPageBlob.Properties.Length == 0))
                        {
                            tmpPageBlob.FetchAttributes();
                        }
                        m_cloudPageBlobReferenceCache.Add(pbMappingKey, tmpPageBlob);
                    }
                }

                return tmpPageBlob;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns only a local container reference built from the cached client. It makes no
        /// existence check, and callers test existence themselves where they need it.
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
        /// Downloads the whole blob to a file, bypassing the reference cache. containerName is used
        /// as a single container name with no folder split.
        /// </summary>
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

                CloudPageBlob pageBlob = blobClient.GetContainerReference(containerName).GetPageBlobReference(blobName);
                using (FileStream fileStream = new FileStream(localFileName, FileMode.Create))
                {
                    pageBlob.DownloadToStream(fileStream);
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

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
                // Uploads the local file as a page blob, replacing any existing blob of that name.
                // A page blob's length must be a multiple of 512 bytes, so the file size must be
                // one too.
                blobClient.GetContainerReference(containerName).GetPageBlobReference(blobName).UploadFromFile(localFileName);
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The downloaded bytes are decoded as UTF-16 little-endian (Encoding.Unicode), so the blob
        /// must have been written in that encoding for the text to come out right.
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

                CloudBlockBlob blockBlob = blobClient.GetContainerReference(containerName).GetBlockBlobReference(blobName);
                using (var memoryStream = new MemoryStream())
                {
                    blockBlob.DownloadToStream(memoryStream);
                    buffer = Encoding.Unicode.GetString(memoryStream.ToArray());
                    return true;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = String.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Uploads buffer bytes from startIndex through startIndex + length − 1 as the whole
        /// content of the block blob, replacing any existing content, with 4 parallel upload
        /// threads.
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

                blobClient.GetContainerReference(containerName).GetBlockBlobReference(blobName).UploadFromByteArray(buffer, startIndex, length, null, GetBlobRequestOptions(true), null);
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = String.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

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

                CloudBlockBlob blockBlob = blobClient.GetContainerReference(containerName).GetBlockBlobReference(blobName);
                using (FileStream fileStream = new FileStream(localFileName, FileMode.Create))
                {
                    blockBlob.DownloadToStream(fileStream);
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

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

                blobClient.GetContainerReference(containerName).GetBlockBlobReference(blobName).UploadFromFile(localFileName);
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the cached account when present. Otherwise it asks the active helper, caching
        /// only non-null results, so a failed lookup is retried on the next call.
        /// </summary>
        CloudStorageAccount GetCloudStorageAccount(string storageAccountName)
        {
            if (m_CloudStorageAccountCache.ContainsKey(storageAccountName))
            {
                return m_CloudStorageAccountCache[storageAccountName];
            }
            CloudStorageAccount azureStorageAccount = null;

            if (m_IsResourceManager)
            {
                azureStorageAccount = m_resourceStorageManage.GetCloudStorageAccount(storageAccountName);
            }
            else
            {
                azureStorageAccount = m_classicStorageManage.GetCloudStorageAccount(storageAccountName);
            }

            if (azureStorageAccount != null)
            {
                m_CloudStorageAccountCache[storageAccountName] = azureStorageAccount;
                return azureStorageAccount;
            }
            AzureLogger.error("Failed to get storage account [{0}]", storageAccountName);
            return null;
        }
        /// <summary>
        /// A cached non-null client is returned at once. Otherwise one is created from the cached
        /// or freshly looked-up account and stored under the account name.
        /// </summary>
        CloudBlobClient GetCloudBlobClient(string storageAccountName)
        {
            try
            {
                if (m_cloudBlobClientCache.ContainsKey(storageAccountName) && m_cloudBlobClientCache[storageAccountName] != null)
                    return m_cloudBlobClientCache[storageAccountName];

                CloudStorageAccount azureStorageAccount = GetCloudStorageAccount(storageAccountName);
                if (azureStorageAccount == null)
                {
                    AzureLogger.error("Failed to find cloud storage account with name [{0}]", storageAccountName);
                    return null;
                }

                CloudBlobClient blobClient = azureStorageAccount.CreateCloudBlobClient();
                if (blobClient != null)
                {
                    m_cloudBlobClientCache[storageAccountName] = blobClient;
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
        /// The container parsed from the link keeps any folder. GetBlobsOnStorageAccount splits it
        /// again into container and prefix before listing.
        /// </summary>
        public bool CheckIfBlobExists(string mediaLink)
        {
            string storageAccount;
            string container;
            string blobName;
            string snapshot;
            ParseMediaLink(mediaLink, out storageAccount, out container, out blobName, out snapshot);
            return CheckIfBlobExists(storageAccount, container, blobName);
        }
        /// <summary>
        /// Lists one level under container or container/folder and accepts an exact name or one
        /// ending in "/" plus blobName, so "dir/a.vhd" matches "a.vhd". A listing failure yields
        /// false, the same result as not found.
        /// </summary>
        public bool CheckIfBlobExists(string storageAccount, string container, string blobName)
        {
            try
            {
                List<SBlobInfoLib> blobs = GetBlobsOnStorageAccount(storageAccount, container);
                if (blobs == null)
                {
                    return false;
                }

                return blobs.Exists(x => x.name == blobName || x.name.EndsWith("/" + blobName));
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        public bool DeleteBlob(string mediaLink)
        {
            string storageAccount;
            string container;
            string blobName;
            string snapshot;
            ParseMediaLink(mediaLink, out storageAccount, out container, out blobName, out snapshot);
            return DeleteBlob(storageAccount, container, blobName);
        }

        /// <summary>
        /// Treats a missing account, container or blob as already deleted and returns true. A blob
        /// with any snapshot carrying the backup-snapshot metadata key is left in place, also
        /// returning true. Otherwise every snapshot is deleted first, because the service refuses
        /// to delete a blob that still has snapshots unless told to include them, and then the blob
        /// itself is deleted.
        /// </summary>
        public bool DeleteBlob(string storageAccountName, string containerName, string blobName)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);
                if (blobClient == null)
                {
                    AzureLogger.error("Couldn't find storage account [{0}]]", storageAccountName);
                    return true;//storage account may have deleted by other process to this return true;
                }

                CloudBlobContainer containerRef = blobClient.GetContainerReference(containerName);
                if (containerRef == null)
                {
                    return true;
                }

                if (CheckIfBlobExists(storageAccountName, containerName, blobName))
                {
                    // Unlike the local reference builders, this makes a service request and
                    // returns the actual blob type. It throws a StorageException if the blob
                    // disappeared after the listing.
                    ICloudBlob blobRef = containerRef.GetBlobReferenceFromServer(blobName);
                    if (blobRef != null)
                    {
                        List<SBlobInfoLib> snapshots = GetBlobSnapshots(storageAccountName, containerName, blobRef.Name);//Storage SDK returns deleted snapshots also. Need to ignore those
                        if (snapshots != null && snapshots.Count > 0)
                        {
                            foreach (var snapshot in snapshots)
                            {
                                if (snapshot.metadata != null)
                                {
                                    if (snapshot.metadata.ContainsKey("__GX_BACKUP__SNAP__"))
                                    {
                                        AzureLogger.debug("Blob has snapshot from previous snap backup. Not deleting blob");
                                        return true;
                                    }
                                }
                            }
                            //Need to delete snapshots for the page blob
                            foreach (var snapshot in snapshots)
                            {
                                // Stops at the first failed snapshot deletion, so snapshots
                                // deleted before it stay deleted while the blob itself remains.
                                if (!DeleteBlobSnapshot(snapshot.uri))
                                {
                                    m_lastErrorString = String.Format("Failed to delete snapshot on blob [{0}]", blobName);
                                    return false;
                                }
                            }
                        }
                        if (blobRef.DeleteIfExists())
                        {
                            // Drops the cached reference, whose key is rebuilt from the deleted
                            // blob's URI, so later lookups do not return a reference to a blob
                            // that no longer exists.
                            RemovePageBlobFromCache(blobRef.Uri.ToString());
                            return true;
                        }
                        else
                        {
                            m_lastErrorString = String.Format("Failed to delete blob [{0}]", blobName);
                            return false;
                        }
                    }
                }
                return true;//Blob doesn't exist
            }
            catch (StorageException se)
            {
                AzureLogger.error("Exception- {0}", se.ToString());
                if (se.RequestInformation != null &&
                   se.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = se.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = se.Message;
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
        /// Resizes through the cached reference. The new size must be a multiple of 512 bytes;
        /// growing adds zeroed pages and shrinking drops data past the new end.
        /// </summary>
        public bool ResizePageBlob(string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
            try
            {
                CloudPageBlob pblob = GetCloudPageBlob(storageAccountName, containerName, blobName);
                if (pblob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }
                pblob.Resize(pageBlobSize, null, GetBlobRequestOptions(false));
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
        /// containerName may be "container/folder". A missing container is created first, then the
        /// page blob is created under the folder with the given size, which must be a multiple of
        /// 512. Creating over an existing blob replaces its contents with empty pages.
        /// </summary>
        public bool CreatePageBlob(string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
            try
            {
                AzureLogger.debug("Creating Blob [{0}] of size [{1}] in Storage Account [{2}][{3}]", blobName, pageBlobSize, storageAccountName, containerName);
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccountName);
				if(blobClient == null)
                {
                    AzureLogger.error("Couldn't find storage account [{0}]", storageAccountName);
                    return false;//storage account may have been deleted by other process
                }

                string container;
                string directory;
                GetContainerAndDirectoryFromPath(containerName, out container, out directory);
                CloudBlobContainer containerRef = blobClient.GetContainerReference(container);
                // Creation goes through CreateStorageAccountContainer, which returns true for a
                // container that already exists, and the reference is then rebuilt to check Exists
                // again below.
                if (containerRef == null || !containerRef.Exists())
                {
                    if (!CreateStorageAccountContainer(storageAccountName, container))
                    {
                        AzureLogger.error("Failed to create container [{0}] in storage account [{1}]", container, storageAccountName);
                        return false;
                    }
                    else
                    {
                        containerRef = blobClient.GetContainerReference(container);
                    }
                }

                if ((containerRef != null) && (containerRef.Exists()))
                {
                    CloudBlobDirectory rootDirectory = containerRef.GetDirectoryReference(directory);
                    CloudPageBlob bRef = rootDirectory.GetPageBlobReference(blobName);
                    bRef.Create(pageBlobSize, null, GetBlobRequestOptions(false));
                    return true;
                }
                return false;
            }
            catch (StorageException se)
            {
                AzureLogger.error("Exception- {0}", se.ToString());
                if (se.RequestInformation != null &&
                   se.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = se.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = se.Message;
                }
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }


        //This will close the current open blob ref. This call is necessary to avoid duplicate blob ref.
        //This is useful for blob re-size operation called by background worker. This will not block any
        //future pb operation. This will simply close open instance before re-size operation.
        public bool ClosePageBlobForURI(string SASUri)
        {
            string errMethodName = "ClosePageBlobForURI";
            try
            {
                AzureLogger.debug("Closing page Blob by SASURI [{0}]", AzureUtils.RemoveQueryStringByKey(SASUri, "sig"));
                lock (m_cloudPageBlobReferenceCache)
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
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error(errMethodName, "Exception - [{0}].", m_lastErrorString);
            }
            return false;
        }

        /// <summary>
        /// Only resolves the SAS link and caches the reference with fetched attributes. It returns
        /// false when that fetch throws, for example when the blob behind the link cannot be
        /// reached.
        /// </summary>
        public bool CreateDirectUploadManagedPageBlob(string SASURI)
        {
            try
            {
                GetCloudPageBlob(SASURI, true, true);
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
        /// Snapshots the blob named by the link. On success, the out value holds the
        /// snapshot-qualified URI, the blob name and the snapshot timestamp taken from that URI's
        /// query.
        /// </summary>
        public bool CreateBlobSnapshot(string mediaLink, Dictionary<string, string> metadata, out SBlobInfoLib snapshotBlobInfo)
        {
            snapshotBlobInfo = null;
            try
            {
                CloudPageBlob pageBlob = GetCloudPageBlob(mediaLink);
                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", mediaLink);
                    return false;
                }
                CloudPageBlob snapshotBlob = pageBlob.CreateSnapshot(metadata, null, GetBlobRequestOptions(false));
                if (snapshotBlob == null)
                {
                    AzureLogger.error("Couldn't create snapshot for Blob [{0}]", mediaLink);
                    return false;
                }

                snapshotBlobInfo = new SBlobInfoLib();
                snapshotBlobInfo.uri = snapshotBlob.SnapshotQualifiedUri.ToString();
                string storageAccount;
                string container;
                // Account and container are parsed only to fill the positional out parameters and
                // are then discarded.
                ParseMediaLink(snapshotBlobInfo.uri, out storageAccount, out container, out snapshotBlobInfo.name, out snapshotBlobInfo.snapshot);
                return true;
            }
            catch (StorageException se)
            {
                AzureLogger.error("CreateBlobSnapshot Storage Exception- {0}", se.ToString());
                if (se.RequestInformation != null &&
                   se.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = se.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = se.Message;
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
        /// Tries every snapshot even after a failure and returns false if any one failed. A null
        /// snapshot list counts as nothing to delete and returns true.
        /// </summary>
        public bool DeleteAllSnapshotsForBlob(SBlobInfoLib blobInfo)
        {
            bool bIsDeleteSnapshotFailed = false;

            IEnumerable<SBlobInfoLib> currSnaps = GetBlobSnapshots(blobInfo);
            foreach (var snap in currSnaps ?? Enumerable.Empty<SBlobInfoLib>())
            {
                if (!DeleteBlobSnapshot(snap.uri))
                {
                    bIsDeleteSnapshotFailed = true;
                }
            }

            return !bIsDeleteSnapshotFailed;
        }

        /// <summary>
        /// The snapshot value must be the timestamp string from the snapshot query. The resolved
        /// reference is the snapshot itself, so DeleteSnapshotsOption.None removes only that one
        /// snapshot.
        /// </summary>
        public bool DeleteBlobSnapshot(string storageAccountName, string containerName, string blobName, string snapshot)
        {
            try
            {
                CloudPageBlob snapshotBlob = GetCloudPageBlob(storageAccountName, containerName, blobName, snapshot);
                if (snapshotBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}] snapshot [{1}]", blobName, snapshot);
                    return false;
                }

                snapshotBlob.Delete(DeleteSnapshotsOption.None, null, GetBlobRequestOptions(false));
                RemovePageBlobFromCache(snapshotBlob.Uri.ToString());
                return true;
            }
            catch (StorageException se)
            {
                AzureLogger.error("Exception- {0}", se.ToString());
                if (se.RequestInformation != null &&
                   se.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = se.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = se.Message;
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
        public bool DeleteBlobSnapshot(string mediaLink)
        {
            AzureLogger.debug("Processing Blob snapshot [{0}] for deletion...", mediaLink);
            string storageAccountName;
            string containerName;
            string blobName;
            string snapshot;
            ParseMediaLink(mediaLink, out storageAccountName, out containerName, out blobName, out snapshot);
            return DeleteBlobSnapshot(storageAccountName, containerName, blobName, snapshot);
        }
        /// <summary>
        /// Rebuilds the key format used by GetCloudPageBlob from the parsed link and removes that
        /// entry without taking the lock. A missing entry is not an error, and the result is always
        /// true.
        /// </summary>
        private bool RemovePageBlobFromCache(string medialink)
        {
            string storageAccountName;
            string containerName;
            string blobName;
            string snapshot;
            ParseMediaLink(medialink, out storageAccountName, out containerName, out blobName, out snapshot);
            string pbMappingKey = "";

            if (String.IsNullOrEmpty(snapshot))
            {
                pbMappingKey = string.Format("{0}:{1}:{2}", storageAccountName, containerName, blobName);
            }
            else
            {
                pbMappingKey = string.Format("{0}:{1}:{2}:{3}", storageAccountName, containerName, blobName, snapshot);
            }
            m_cloudPageBlobReferenceCache.Remove(pbMappingKey);
            return true;
        }
        /// <summary>
        /// Returns the size in GiB, found by listing one level and taking the first matching name
        /// that has a positive size. 10 GiB + 512 bytes gives 10, because (size − 512) divides
        /// evenly; 10 GiB + 4096 bytes gives 11. No match gives 0.
        /// </summary>
        public long GetBlobSize(string strStorageAccount, string strContainer, string strBlobName)
        {
            long blobSize = 0;
            List<SBlobInfoLib> blobs = GetBlobsOnStorageAccount(strStorageAccount, strContainer);
            if (blobs != null)
            {
                foreach (SBlobInfoLib sBlob in blobs)
                {
                    if ((sBlob.name == strBlobName) || sBlob.name.EndsWith("/" + strBlobName))
                    {
                        if (sBlob.size > 0)
                        {
                            blobSize = sBlob.size / (1024 * 1024 * 1024);//convert to GB
                            if (((sBlob.size - 512) % (1024 * 1024 * 1024)) != 0)
                            {
                                blobSize = blobSize + 1;//round off total value to nearest value in GB.
                            }
                            break;
                        }
                    }
                }
            }
            return blobSize;
        }

        /// <summary>
        /// "md-" accounts are treated as SAS links. Attributes are fetched again here even for
        /// cached references, so the length is current. Any failure gives 0.
        /// </summary>
        public long GetBlobSizeInBytes(string strURI)
        {
            long blobSize = 0;
            try
            {
                string storageAccount;
                string container;
                string blobName;
                string snapshot;
                ParseMediaLink(strURI, out storageAccount, out container, out blobName, out snapshot);
                bool bManagedDisk = IsManagedStorageAccount(storageAccount);
                CloudPageBlob pageBlob = GetCloudPageBlob(strURI, bManagedDisk);
                if (pageBlob == null)
                {
                    AzureLogger.error("Failed to get blob with URL [{0}]", strURI);
                    return blobSize;
                }
                pageBlob.FetchAttributes();

                blobSize = pageBlob.Properties.Length;
                return blobSize;
            }
            catch (Exception e)
            {
                AzureLogger.error("GetBlobSizeInBytes Exception - {0}", e.ToString());
                return blobSize;
            }

        }

        /// <summary>
        /// True only when a client can be had and the container exists. Any exception counts as
        /// false.
        /// </summary>
        public bool DoesContainerExists(string storageAccount, string strContainer)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccount);
                if (blobClient != null)
                {
                    CloudBlobContainer container = blobClient.GetContainerReference(strContainer);
                    if (container != null && container.Exists())
                    {
                        return true;
                    }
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
        /// Lists snapshots that carry snapshotKey with any value and deletes those whose snapshot
        /// time plus snapshotExpiryInHours is past, unless their key value is in
        /// snapshotGUIDsToSkip. If every snapshot qualifies, the last one in listing order is
        /// spared. With 24 hours and snapshots 50, 30 and 2 hours old, the first two go; with 1
        /// hour, all three qualify and the last listed is kept.
        /// </summary>
        public bool DeleteExpiredSnapshots(string mediaLink, int snapshotExpiryInHours, string snapshotKey, List<string> snapshotGUIDsToSkip = null)
        {
            try
            {
                Tuple<string, string> txMetadata = new Tuple<string, string>(snapshotKey, "");
                List<SBlobInfoLib> snaps = GetBlobSnapshots(mediaLink, txMetadata);
                if (snaps == null || snaps.Count == 0)
                {
                    AzureLogger.debug("No Snapshots for blob [{0}]", mediaLink);
                    return true;
                }

                List<SBlobInfoLib> expiredSnaps = new List<SBlobInfoLib>();

                foreach (var snap in snaps)
                {
                    // The metadata indexing is always valid here, because the listing filter kept
                    // only snapshots that have snapshotKey. A null skip list makes the comparison
                    // null, which counts as not skipped.
                    if (snap.time.AddHours(snapshotExpiryInHours) < DateTime.UtcNow
                        && snapshotGUIDsToSkip?.Contains(snap.metadata[snapshotKey]) != true)
                    {
                        expiredSnaps.Add(snap);
                    }
                }
                if (expiredSnaps.Count == 0)
                {
                    AzureLogger.debug("No Snapshots qualified for expiry for blob [{0}]", mediaLink);
                    return true;
                }

                // Dropping the last entry keeps at least one matching snapshot on the blob.
                if (expiredSnaps.Count == snaps.Count)
                {
                    expiredSnaps.RemoveAt(expiredSnaps.Count - 1); //remove last element its there is not active snapshot.
                }
                AzureLogger.debug("Total Snashots qualified for expiry : [{0}]", expiredSnaps.Count);
                foreach (var expiredSnap in expiredSnaps)
                {
                    // Deletion stops at the first failure, leaving the remaining expired snapshots
                    // in place.
                    if (!DeleteBlobSnapshot(expiredSnap.uri))
                    {
                        AzureLogger.error("Failed to delete Expired Snapshot [{0}]", expiredSnap.uri);
                        return false;
                    }
                }
            }
            catch (StorageException se)
            {
                AzureLogger.error("Exception- {0}", se.ToString());
                if (se.RequestInformation != null &&
                   se.RequestInformation.HttpStatusMessage != null)
                {
                    m_lastErrorString = se.RequestInformation.HttpStatusMessage;
                }
                else
                {
                    m_lastErrorString = se.Message;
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

        /// <summary>
        /// Finds the single snapshot whose snapshotKey metadata equals snapshotName. It then copies
        /// that snapshot over the base blob, which CopyBlob first recreates at the snapshot's size.
        /// </summary>
        public bool RevertSnapshot(string storageAccount, string containerName, string blobName, string snapshotKey, string snapshotName)
        {
            try
            {
                CloudPageBlob snapshotBlob = GetCloudPageBlob(storageAccount, containerName, blobName, snapshotKey, snapshotName);
                if (snapshotBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }
                //Copy snapshot to base blob
                CloudPageBlob baseBlob = GetCloudPageBlob(storageAccount, containerName, blobName);
                if (baseBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                return CopyBlob(snapshotBlob, ref baseBlob);
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Selects a snapshot by metadata, where key snapshotKey must hold value snapshotName; an
        /// empty snapshotName matches any value. It returns null with an error message when no
        /// snapshot matches or more than one does.
        /// </summary>
        private CloudPageBlob GetCloudPageBlob(string storageAccount, string containerName, string blobName, string snapshotKey, string snapshotName)
        {
            CloudPageBlob snapshotBlob = null;
            try
            {
                Tuple<string, string> metadata = new Tuple<string, string>(snapshotKey, snapshotName);
                List<SBlobInfoLib> snaps = GetBlobSnapshots(storageAccount, containerName, blobName, metadata);
                if (snaps == null || snaps.Count == 0 || snaps[0] == null)
                {
                    m_lastErrorString = String.Format("Snapshot is missing for blob [{0}]", blobName);
                    AzureLogger.error(m_lastErrorString);
                    return null; ;
                }

                if (snaps.Count > 1)
                {
                    m_lastErrorString = String.Format("Blob has more than one snapshot wth snapshot key [{0}", snapshotKey);
                    return null;
                }

                snapshotBlob = GetCloudPageBlob(snaps[0].uri);
                if (snapshotBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    m_lastErrorString = String.Format("Failed to get source snapshot blob", snaps[0].uri);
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
        /// Server-side copy into baseBlob. The destination is recreated at the source's size, which
        /// empties it; the copy is then started and polled every 5 seconds until it is no longer
        /// pending, and the destination's cached reference is dropped. Returns true only on
        /// CopyStatus.Success.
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
                string srcStorageAccount;
                string srcContainer;
                string srcBlobName;
                string srcSnapshot;
                ParseMediaLink(sourceblob.Uri.ToString(), out srcStorageAccount, out srcContainer, out srcBlobName, out srcSnapshot);
                string dstStorageAccount;
                string dstContainer;
                string dstBlobName;
                string dstSnapshot;
                ParseMediaLink(baseBlob.Uri.ToString(), out dstStorageAccount, out dstContainer, out dstBlobName, out dstSnapshot);
                AzureLogger.debug("Copying blob from [{0}] to [{1}]", sourceblob.SnapshotQualifiedUri.ToString(), baseBlob.Uri.ToString());
                bool bStatus = false;
                // Copying across accounts needs the source to be readable by the destination
                // account's service. For accounts not starting with "md-", a read-only SAS is made
                // for the source, valid from five minutes ago to 24 hours ahead.
                if (!String.Equals(srcStorageAccount, dstStorageAccount))
                {
                    //Use shared access signature to authenticate blob access.
                    if (!IsManagedStorageAccount(srcStorageAccount))
                    {
                        SharedAccessBlobPolicy policy = new SharedAccessBlobPolicy
                        {
                            SharedAccessStartTime = DateTimeOffset.UtcNow.AddMinutes(-5),
                            SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(24),
                            Permissions = SharedAccessBlobPermissions.Read
                        };
                        string sharedAccessSignature = sourceblob.GetSharedAccessSignature(policy);
                        // The SAS string begins with "?", while the snapshot-qualified URI already
                        // has a snapshot query. Turning "?" into "&" appends the SAS as more
                        // parameters, giving a link that ends "...?snapshot=T&sv=...".
                        sharedAccessSignature = sharedAccessSignature.Replace('?', '&');
                        string uri = sourceblob.SnapshotQualifiedUri?.ToString() + sharedAccessSignature;
                        AzureLogger.debug("Using SAS URL for source blob: [{0}]", sourceblob.SnapshotQualifiedUri?.ToString());
                        sourceblob = new CloudPageBlob(new Uri(uri));
                    }
                }

                // CreatePageBlob replaces any existing destination with empty pages of the
                // source's size, whether that size comes from the source's properties or from a
                // listing.
                if (!CreatePageBlob(dstStorageAccount, dstContainer, dstBlobName, GetBlobSize(sourceblob)))
                {
                    AzureLogger.error("Failed to create blob in destination storage account [{0}]", dstStorageAccount);
                    return false;
                }

                // StartCopy returns once the service accepts the copy. FetchAttributes refreshes
                // CopyState on each poll, and the wait has no upper bound.
                baseBlob.StartCopy(sourceblob, null, null, GetBlobRequestOptions(false), null);
                while (baseBlob.CopyState != null && baseBlob.CopyState.Status == CopyStatus.Pending)
                {
                    Thread.Sleep(5000);
                    baseBlob.FetchAttributes();
                }

                if (baseBlob.CopyState != null)
                {
                    if (baseBlob.CopyState.Status == CopyStatus.Success)
                    {
                        AzureLogger.debug("Successfully copied snapshot to blob [{0}]", dstBlobName);
                        bStatus = true;
                    }
                    // The status description is stored even on success, so m_lastErrorString may
                    // hold a service text after a true result.
                    m_lastErrorString = baseBlob.CopyState.StatusDescription;
                }

                // The cached destination reference still holds the properties from before the
                // copy, so it is removed and the next lookup fetches fresh attributes.
                string pbMappingKey = string.Format("{0}:{1}:{2}", dstStorageAccount, dstContainer, dstBlobName);
                if (m_cloudPageBlobReferenceCache.ContainsKey(pbMappingKey))
                {
                    m_cloudPageBlobReferenceCache.Remove(pbMappingKey);
                }
                return bStatus;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// A SAS source link is used directly. Otherwise the source is the single snapshot found by
        /// metadata: the arguments go in as metadata key snapshotName and value snapshotKey. The
        /// destination must already exist, since the lookup returns null for a missing blob, and it
        /// is then recreated and overwritten by CopyBlob.
        /// </summary>
        public bool CreateDiskFromSnapshot(string sourceDiskUri,
            string destStorageAccount,
            string container,
            string blobName,
            string snapshotName,
            string snapshotKey,
            out string destinationUri,
            bool isSASTokenURI = false)
        {
            destinationUri = "";
            try
            {
                if (String.IsNullOrEmpty(sourceDiskUri))
                {
                    AzureLogger.error("Source blob snapshot URI is empty");
                    return false;
                }
                CloudPageBlob sourceBlob = null;
                string sourceStorageAccount;
                string sourceContainer;
                string sourceBlobName;
                string sourceDiskSnapshot;
                ParseMediaLink(sourceDiskUri, out sourceStorageAccount, out sourceContainer, out sourceBlobName, out sourceDiskSnapshot);
                if (isSASTokenURI)
                {
                    sourceBlob = GetCloudPageBlob(sourceDiskUri, isSASTokenURI);
                }
                else
                {
                    sourceBlob = GetCloudPageBlob(sourceStorageAccount, sourceContainer, sourceBlobName, snapshotName, snapshotKey);
                }

                // Exists is checked again here because the SAS path builds a reference without
                // confirming that the blob is there.
                if ((sourceBlob == null) || (!sourceBlob.Exists()))
                {
                    AzureLogger.error("Failed to get blob snapshot [{0}]", sourceBlobName);
                    m_lastErrorString = String.Format("Snapshot is missing on Blob [{0}] with snapshot name [{1}] and snapshot id [{2}]", sourceBlob, snapshotName, snapshotKey);
                    return false;
                }

                CloudPageBlob destBlob = GetCloudPageBlob(destStorageAccount, container, blobName);
                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                if (CopyBlob(sourceBlob, ref destBlob))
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
        /// Returns the blob's URI as resolved through the reference cache, or an empty string when
        /// the blob cannot be found.
        /// </summary>
        public string GetBlobMediaLinkUri(string storageAccount, string container, string blobName)
        {
            CloudPageBlob pageBlob = GetCloudPageBlob(storageAccount, container, blobName);
            if (pageBlob != null && pageBlob.Uri != null)
            {
                return pageBlob.Uri.ToString();
            }
            return "";
        }

        /// <summary>
        /// Builds a new options object on every call: exponential retry with a 2-second base and 5
        /// retries. The flag adds 4 parallel threads, which upload paths pass as true.
        /// </summary>
        public BlobRequestOptions GetBlobRequestOptions(bool bEnableParallelThread)
        {
            BlobRequestOptions rv = new BlobRequestOptions()
            {
                RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(DEFAULT_WAIT_TIME_TO_RETRY_DOWNLOAD_REQ), DOWNLOAD_RETRY_COUNT),
            };
            if (bEnableParallelThread)
            {
                rv.ParallelOperationThreadCount = BLOB_UPLOAD_PARALLEL_THREAD;
            }
            return rv;
        }
        public bool CopyBlobToDifferentStorageAcount(CloudPageBlob sourceBlob, CloudPageBlob destBlob)
        {
            return false;
        }

        /// <summary>
        /// Runs only for accounts whose type contains "Premium"; "md-" accounts and all other types
        /// return false with destinationUri left equal to sourceDiskUri. On Premium accounts it
        /// recreates the staging blob at the source's size, marks it with CreatedBy metadata,
        /// copies the source into it, waits for the copy and snapshots the result.
        /// </summary>
        public bool CreateBackupBlobFromSnapshot(string sourceDiskUri,
            string storageAccount,
            string container,
            string blobName,
            out string destinationUri)
        {
            destinationUri = sourceDiskUri;
            if (IsManagedStorageAccount(storageAccount))//Hub managed disk storage account
            {
                return false;
            }
            SStorageAccountInfoLib storageAccountInfo = GetStorageAccountInfo(storageAccount, 0, 0);
            if (storageAccountInfo != null && !String.IsNullOrEmpty(storageAccountInfo.strAccountType) &&
                storageAccountInfo.strAccountType.Contains("Premium"))
            {
                CloudPageBlob sourceBlob = GetCloudPageBlob(sourceDiskUri);
                if ((sourceBlob == null) || (!sourceBlob.Exists()))
                {
                    AzureLogger.error("Source snapshot blob [{0}] is missing", sourceDiskUri);
                    m_lastErrorString = String.Format("Snapshot blob [{0}] is missing", sourceDiskUri);
                    return false;
                }

                // The destination must already exist, because this lookup returns null for a
                // missing blob and that ends the method.
                CloudPageBlob destBlob = GetCloudPageBlob(storageAccount, container, blobName);
                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }

                // The cached reference is dropped, since the blob is about to be deleted or
                // replaced and the old attributes would be stale.
                RemovePageBlobFromCache(destBlob.Uri.ToString());
                // An existing destination is deleted together with its snapshots only when its URI
                // contains "_GX_BACKUP"; any other destination is just overwritten by
                // CreatePageBlob below.
                if (destBlob.Exists() && destBlob.Uri.ToString().Contains("_GX_BACKUP"))
                {
                    destBlob.Delete(DeleteSnapshotsOption.IncludeSnapshots);
                }

                if (!CreatePageBlob(storageAccount, container, blobName, GetBlobSize(sourceBlob)))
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

                // The freshly fetched reference holds the service's current metadata. The
                // CreatedBy entry is what CleanupStagingBlobs checks before deleting an expired
                // staging blob.
                if (!destBlob.Metadata.ContainsKey("CreatedBy"))
                {
                    destBlob.Metadata.Add("CreatedBy", "CVBackup");
                    destBlob.SetMetadata();
                }

                destBlob.StartCopy(sourceBlob, null, null, GetBlobRequestOptions(false), null);
                while (destBlob.CopyState != null && destBlob.CopyState.Status == CopyStatus.Pending)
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
                        // The result of the snapshot is not checked, so true is returned once the
                        // copy itself succeeds.
                        CreateBlobSnapshot(destBlob.Uri.ToString(), out snapshotBlobInfo);
                        return true;
                    }
                    m_lastErrorString = destBlob.CopyState.StatusDescription;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies a blob or snapshot into a newly recreated blob on any account type except "md-"
        /// accounts, with no staging metadata and no snapshot afterwards. blobSize returns the
        /// source size used to create the destination, and the destination must exist beforehand
        /// for the first lookup to succeed.
        /// </summary>
        public bool CreateBlobFromBlobOrSnapshot(string sourceDiskUri,
            string storageAccount,
            string container,
            string blobName,
            out string destinationUri,
            out long blobSize,
            bool isSourceSASTokenUri = false)
        {
            destinationUri = "";
            blobSize = 0;
            if (IsManagedStorageAccount(storageAccount))//Hub managed disk storage account
            {
                return false;
            }
            SStorageAccountInfoLib storageAccountInfo = GetStorageAccountInfo(storageAccount, 0, 0);
            if (storageAccountInfo != null && !String.IsNullOrEmpty(storageAccountInfo.strAccountType))
            {
                CloudPageBlob sourceBlob = GetCloudPageBlob(sourceDiskUri, isSourceSASTokenUri);
                if ((sourceBlob == null) || (!sourceBlob.Exists()))
                {
                    AzureLogger.error("Source blob/snapshot [{0}] is missing", sourceDiskUri);
                    m_lastErrorString = String.Format("Source blob/snapshot [{0}] is missing", sourceDiskUri);
                    return false;
                }

                CloudPageBlob destBlob = GetCloudPageBlob(storageAccount, container, blobName);
                if (destBlob == null)
                {
                    AzureLogger.error("Failed to get blob [{0}]", blobName);
                    return false;
                }
                blobSize = GetBlobSize(sourceBlob);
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

                destBlob.StartCopy(sourceBlob, null, null, GetBlobRequestOptions(false), null);
                while (destBlob.CopyState != null && destBlob.CopyState.Status == CopyStatus.Pending)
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
                    m_lastErrorString = destBlob.CopyState.StatusDescription;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the given staging blob and its snapshots. Unless bSkipExpiredStagingBlobCleanup
        /// is set, it then lists the top level of the link's container and deletes page blobs whose
        /// name contains "_GX_BACKUP", that are older than nExpiryTime hours (48 by default), and
        /// whose CreatedBy metadata matches the value set by CreateBackupBlobFromSnapshot. Errors
        /// are only logged.
        /// </summary>
        public void CleanupStagingBlobs(string uri)
        {
            try
            {
                //Remove input staging blob
                CloudPageBlob blob = GetCloudPageBlob(uri);
                if (blob != null)
                {
                    blob.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
                    AzureLogger.debug("Deleted staging blob [{0}]", uri);
                }

                //Check for any other expired blobs
                TalleVik regReadWrite = new TalleVik();
                bool bSkipStagingCleanup = false;
                regReadWrite.getRegistryValue("bSkipExpiredStagingBlobCleanup", ref bSkipStagingCleanup);

                int nExpiryTime = 48;//Default expiry time is 48 hours

                regReadWrite.getRegistryValue("nAzureStagingBlobExpiryHours", ref nExpiryTime);

                if (!bSkipStagingCleanup)
                {
                    string strStorageAccount;
                    string strContainer;
                    string strBlobName;
                    string strSnapshot;
                    ParseMediaLink(uri, out strStorageAccount, out strContainer, out strBlobName, out strSnapshot);
                    AzureLogger.debug("Checking for expired staging blobs");
                    if ((!String.IsNullOrEmpty(strStorageAccount)) && (!String.IsNullOrEmpty(strContainer)))
                    {
                        CloudBlobContainer container = GetCloudBlobContainer(strStorageAccount, strContainer);
                        if (container == null)
                        {
                            AzureLogger.error("Failed to get storage container [{0}] in storage account [{1}]]", strContainer, strStorageAccount);
                            return;
                        }

                        IEnumerable<IListBlobItem> listBlobs = container.ListBlobs(null, false, BlobListingDetails.Metadata, GetBlobRequestOptions(false), null);

                        // Where is lazy, so Count() and the foreach below each run the listing
                        // again. The result of Where is never null.
                        listBlobs = listBlobs.Where(b => b.Uri != null && b.Uri.ToString().Contains("_GX_BACKUP"));
                        if (listBlobs != null)
                        {
                            int totalBlobCnt = listBlobs.Count();
                            AzureLogger.debug("CleanupStagingBlobs() - Total Blobs selected for processing [{0}]", totalBlobCnt);
                            List<ICloudBlob> cleanupList = new List<ICloudBlob>();
                            foreach (IListBlobItem listBlobItem in listBlobs)
                            {
                                if (listBlobItem.GetType() == typeof(CloudPageBlob))
                                {
                                    ICloudBlob currBlob = (ICloudBlob)listBlobItem;
                                    //to related blob name having incremental blob suffix.
                                    if (currBlob.Name.Contains("_GX_BACKUP") && currBlob.Properties != null)
                                    {
                                        if (currBlob.Properties.LastModified.HasValue)
                                        {
                                            // Age is measured from the last modification in UTC.
                                            // With the default of 48 hours, a blob modified 50
                                            // hours ago is queued for deletion and one modified 47
                                            // hours ago is kept.
                                            TimeSpan elapsedTime = DateTimeOffset.Now.UtcDateTime - currBlob.Properties.LastModified.Value.UtcDateTime;
                                            if (elapsedTime.TotalHours > nExpiryTime)
                                            {
                                                AzureLogger.debug("Staging blob [{0}] is older than [{1}] hours.  Adding to expired list for deletion", currBlob.Name, nExpiryTime);
                                                cleanupList.Add(currBlob);
                                            }
                                        }
                                    }
                                }
                            }

                            foreach (ICloudBlob blobToDelete in cleanupList)
                            {
                                // Metadata is available without another request because the
                                // listing asked for BlobListingDetails.Metadata.
                                if (blobToDelete.Metadata.ContainsKey("CreatedBy") &&
                                    blobToDelete.Metadata["CreatedBy"] == "CVBackup")
                                {
                                    blobToDelete.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
                                    AzureLogger.debug("Deleted staging blob [{0}]", blobToDelete.Name);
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
                return;
            }
        }

        /// <summary>
        /// Fetches the block blob's attributes and returns its length in bytes. Any failure gives 0
        /// and records the exception text.
        /// </summary>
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

                CloudBlob cloudBlob = blobClient.GetContainerReference(containerName).GetBlockBlobReference(blobName);
                cloudBlob.FetchAttributes();
                CloudBlockBlob blockBlob = (CloudBlockBlob)cloudBlob;
                return blockBlob.Properties.Length;
            }
            catch (Exception e)
            {
                m_lastErrorString = String.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
                return 0;
            }
        }


        /// <summary>
        /// Returns true only when the blob has none of the four marker metadata keys, its lease
        /// state is Available, and it was created before expiredTime. All other outcomes, including
        /// exceptions and a missing creation time, give false.
        /// </summary>
        public bool IsBlobDisposable(string storageAccount, string container, string blobName, DateTime expiredTime)
        {
            try
            {
                CloudBlobClient blobClient = GetCloudBlobClient(storageAccount);
                if (blobClient == null)
                {
                    AzureLogger.Error("Failed to get blob client for storage account [{0}]", storageAccount);
                    m_lastErrorString = String.Format("Failed to get blob client for storage account [{0}]", storageAccount);
                    return false;
                }

                CloudBlob blobRef = blobClient.GetContainerReference(container).GetBlobReference(blobName);
                blobRef.FetchAttributes();

                //Need to check if the blob part of any live sync job or it was created by Live Sync job.
                //The metadata dictionary stores extra info to identify live sync blob. This info is
                //added by Live Sync- Disk writer process
                var blobMetadata = blobRef?.Metadata as Dictionary<string, string>;
                // If the SDK's metadata object is not a Dictionary, the as-cast yields null and
                // the marker check is skipped.
                if (blobMetadata != null)
                {
                    if (blobMetadata.ContainsKey("__GX_BACKUP__") ||
                        blobMetadata.ContainsKey("__GX_BACKUP__SNAP__") ||
                        blobMetadata.ContainsKey("_GXMD_") ||
                        blobMetadata.ContainsKey("_PELVEVEL_GXMD_SNAP_"))
                    {
                        AzureLogger.debug("Blob [{0}] was created as part of live sync. Cannot delete blob.",
                            blobName);
                        return false;
                    }
                }

                var blobProps = blobRef?.Properties;
                if (blobProps == null)
                {
                    AzureLogger.Error("Failed to get properties for the blob [{0}]", blobName);
                    m_lastErrorString = String.Format("Failed to get properties for the blob [{0}]", blobName);
                    return false;
                }

                if (blobProps.LeaseState != LeaseState.Available)
                {
                    AzureLogger.Debug("Blob is not available to dispose - [{0}]", blobName);
                    m_lastErrorString = String.Format("Blob is not available to dispose - [{0}]", blobName);
                    return false;
                }

                if (blobProps.Created.HasValue)
                {
                    // Both times are compared in UTC. A blob created five days ago with
                    // expiredTime three days ago gives true.
                    if (blobProps.Created.Value.ToUniversalTime() < expiredTime.ToUniversalTime())
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = String.Format("Exception - {0}", e.ToString());
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// An empty container name defaults to "vhds". Attributes are fetched again so the metadata
        /// is current even for a cached reference, and each entry becomes a name/Id pair.
        /// </summary>
        public bool GetBlobMetadata(string storageAccount, string containerName, string blobName, out List<SInventoryInfoLib> tags)
        {
            tags = new List<SInventoryInfoLib>();
            if (String.IsNullOrEmpty(containerName))
            {
                containerName = "vhds";
            }
            try
            {
                CloudPageBlob cloudBlob = GetCloudPageBlob(storageAccount, containerName, blobName);
                if (cloudBlob == null)
                {
                    AzureLogger.Error("Blob [{0}] doesn't exist in container [{1}] of storage account [{2}]", blobName, containerName, storageAccount);
                    return false;
                }
                cloudBlob.FetchAttributes();
                foreach (var items in cloudBlob.Metadata)
                {
                    tags.Add(new SInventoryInfoLib
                    {
                        name = items.Key,
                        Id = items.Value
                    });
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.Error("Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        /// <summary>
        /// An empty list returns true without any request. Existing metadata is fetched first, so
        /// keys not in the list are kept and listed keys are added or overwritten. SetMetadata then
        /// writes the whole set back.
        /// </summary>
        public bool SetBlobMetadata(string storageAccount, string container, string blobName, List<SInventoryInfoLib> metadata)
        {
            if (metadata.Count == 0)
            {
                return true;
            }
            if (String.IsNullOrEmpty(container))
            {
                container = "vhds";
            }
            try
            {
                CloudPageBlob cloudBlob = GetCloudPageBlob(storageAccount, container, blobName);
                if (cloudBlob == null)
                {
                    AzureLogger.Error("SetBlobMetadata", "Failed to get reference for blob [{0}]", blobName);
                    return false;
                }
                cloudBlob.FetchAttributes();
                foreach (var item in metadata)
                {
                    cloudBlob.Metadata[item.name] = item.Id;
                }
                cloudBlob.SetMetadata();
            }
            catch (Exception ex)
            {
                AzureLogger.Error("SetBlobMetadata", "Exception: [{0}]", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits at the first slash: "vhds" gives ("vhds", ""), "vhds/a/b" gives ("vhds", "a/b/"),
        /// and "vhds/" gives ("vhds", "/"). Always returns true.
        /// </summary>
        public bool GetContainerAndDirectoryFromPath(string path, out string containerName, out string prefix)
        {
            containerName = path;
            prefix = "";
            if (path.Contains('/'))
            {
                containerName = path.Substring(0, path.IndexOf('/'));
                prefix = path.Substring(path.IndexOf('/') + 1) + "/";
            }
            return true;
        }

        /// <summary>
        /// Fills the disk info from the resolved blob. There is no try here, so an exception from
        /// FetchAttributes reaches the caller.
        /// </summary>
        public bool GetBlobInfo(string storageAccount, string container, string blobName, ref SDiskInfoLib blobRef)
        {
            blobRef = new SDiskInfoLib();
            CloudPageBlob pageBlob = GetCloudPageBlob(storageAccount, container, blobName);
            if (pageBlob == null)
            {
                AzureLogger.error("Unable to fetch blob details. Blob [{0}] may not exist in storage account [{1}]", blobName, storageAccount);
                return false;
            }
            pageBlob.FetchAttributes();
            blobRef.strMediaLink = pageBlob.Uri.ToString();
            blobRef.strStorageAccount = storageAccount;
            blobRef.strContainer = container;
            blobRef.strDiskLabel = blobName;
            blobRef.strName = blobName;
            // Integer division truncates to whole GiB: 10 GiB + 512 bytes gives 10 and 1.5 GiB
            // gives 1. This differs from the rounding in the public GetBlobSize.
            blobRef.diskSizeInGB = pageBlob.Properties.Length / (1024 * 1024 * 1024);//Convert total size to GB value
            return true;
        }
    }
}
