/*
 * A base class whose public virtual methods give default answers for Azure VM, disk, blob,
 * snapshot, storage, network and database operations, so a subclass overrides only the operations
 * it supports. Most methods write a Debug line that names the method, then return a default such
 * as false, zero, an empty string, or a new empty object or list. Out parameters are set to empty
 * values and ref parameters are left as passed. All instances share one logger singleton, which
 * Initialize and SetLogParameters configure. Errors are reported through two protected fields that
 * subclasses fill in and two getters read. The methods that do real work here are Initialize,
 * ParseStorageAccountToContainer and GetBlobStorageSuffixForAzureEndpoint.
 */
using System;
using System.Collections.Generic;
using CVVSWrapperLib;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper
{
    // Interface to be implemented by the Azure wrapper initially to allow for multiple implementations
    // in the future (and to facilitate unit testing)
    public class CAzureWrapper
    {
        /// <summary>
        /// The logger comes from a singleton, so every wrapper instance, including subclass
        /// instances, writes through the same logger object. A call to Initialize or
        /// SetLogParameters on any instance therefore changes logging for all of them.
        /// </summary>
        protected AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        /// <summary>
        /// Starts as an empty string and no method in this class assigns it, so GetLastErrorString
        /// returns "" until a subclass records an error.
        /// </summary>
        protected string m_lastErrorString = "";
        /// <summary>
        /// Holds the enum's zero value until a subclass assigns it. GetLastErrorCode exposes it to
        /// callers as an int.
        /// </summary>
        protected WrapperErrorCode m_lastErrorCode;

        // Empty implemenations for backwards compatibility

        protected CAzureWrapper()
        {
        }

        /// <summary>
        /// The finalizer runs when the object is collected and calls the virtual Disconnect, so a
        /// subclass override of Disconnect runs during finalization. The base Disconnect does
        /// nothing.
        /// </summary>
        ~CAzureWrapper()
        {
            Disconnect();
        }

        // Hack to make sure our native code is always loaded. As a public function on the wrapper, the compiler won't aggresively
        // optimize these function away. Additionally, we add an attribute to not optimize this function anyway.
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public bool Initialize(string focus, string appName, long jobId)
        {
            // Hands the application name, focus and job id to the shared logger. The order differs
            // from this method's parameters: focus comes first here, but appName comes first in
            // the logger call.
            AzureLogger.Initialize(appName, focus, jobId);

            try
            {
                // Using a JObject makes the runtime load the Newtonsoft.Json assembly during
                // Initialize rather than at its first real use. If that load throws, the exception
                // is logged below and not rethrown.
                JObject testObj = new JObject();
            }
            catch (Exception e)
            {
                AzureLogger.error("AzureWrapper.Initialize() Exception [{0}]", e.ToString());
            }

            // Returns true in every case, including after the exception above, so the result
            // cannot tell the caller whether the JSON library loaded.
            return true;
        }

        public void SetLogParameters(int maxLogFiles, int maxLogFilesDefault, int logFileSize, int logFileSizeDefault)
        {
            // Forwards all four values unchanged. Choosing between each value and its default is
            // left to the logger.
            AzureLogger.SetLogParameters(maxLogFiles, maxLogFilesDefault, logFileSize, logFileSizeDefault);
        }

        /// <summary>
        /// The default ignores the proxy address and credentials, so proxy settings take effect
        /// only in a subclass that overrides this method.
        /// </summary>
        public virtual void SetWebProxy(string proxyServer, string username, string password)
        {
        }

        /// <summary>
        /// The default contacts no service and reports success. A true result from the base class
        /// therefore does not mean the subscription or credentials were checked.
        /// </summary>
        public virtual bool Connect(string subscriptionId, string strApplicatonId, string password)
        {
            AzureLogger.Debug("Connect", "Not implemented");
            return true;
        }

        /// <summary>
        /// Also called from the finalizer, so an override must cope with running on the finalizer
        /// thread and after a Connect that failed or never happened.
        /// </summary>
        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// Always true here, so only a subclass override can report a lost connection.
        /// </summary>
        public virtual bool CheckConnection()
        {
            return true;
        }

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }
        
        public int GetLastErrorCode()
        {
            // Casts the enum to int. With no recorded error this returns the enum's zero value.
            return (int)m_lastErrorCode;
        }

        /// <summary>
        /// Ignores both property flag sets and returns a newly constructed SVMInfoLib rather than
        /// null. Callers cannot use null to detect that no VM was found.
        /// </summary>
        public virtual SVMInfoLib GetVMInfoForVM(string vmName, string vmID, string resourceGroup, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new SVMInfoLib();

            AzureLogger.Debug("GetVMInfoForVM", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// Returns an empty list, never null, so callers can iterate the result without a null
        /// check.
        /// </summary>
        public virtual List<SHostInfoLib> GetHostInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new List<SHostInfoLib>();

            AzureLogger.Debug("GetHostInfoList", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// Returns a new default SDCInfoLib for any location, including null or empty.
        /// </summary>
        public virtual SDCInfoLib GetDCInfoForDC(string location, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new SDCInfoLib();

            AzureLogger.Debug("GetDCInfoForDC", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// Like the other single-object getters here, returns a new default instance rather than
        /// null.
        /// </summary>
        public virtual SHostInfoLib GetHostInfoForHost(string cloudService, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new SHostInfoLib();

            AzureLogger.Debug("GetHostInfoForHost", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// Each call builds its own new empty list, so a caller that changes the list affects
        /// nothing shared.
        /// </summary>
        public virtual List<SVMInfoLib> GetTemplateInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new List<SVMInfoLib>();

            AzureLogger.Debug("GetTemplateInfoList", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// The region name is not read, and the result is an empty list for every input.
        /// </summary>
        public virtual List<SVMInfoLib> GetVMInfoListForRegion(string strRegionName, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new List<SVMInfoLib>();

            AzureLogger.Debug("GetVMInfoListForRegion", "Not implemented");

            return ret;
        }

        public virtual List<SVMInfoLib> GetVMInfoListForStorageAccount(string strStorageAccountName, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new List<SVMInfoLib>();

            AzureLogger.Debug("GetVMInfoListForStorageAccount", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The encoded tag is passed through unread, so no tag format is checked by the default.
        /// </summary>
        public virtual List<SVMInfoLib> GetVMInfoListForTag(string strEncodedTag, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new List<SVMInfoLib>();

            AzureLogger.Debug("GetVMInfoListForTag", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false and leaves vmInfo untouched. The ref parameter lets an override replace
        /// the caller's SVMInfoLib with details of the deployed VM.
        /// </summary>
        public virtual bool DeployVM(ref SVMInfoLib vmInfo, string template, bool bCreatePublicIP)
        {
            var ret = false;
            
            AzureLogger.Debug("DeployVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// A false result leaves the caller's vmInfo exactly as it was passed in.
        /// </summary>
        public virtual bool ReconfigureVM(ref SVMInfoLib vmInfo)
        {
            var ret = false;
            
            AzureLogger.Debug("ReconfigureVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The disk list is not read or changed, and vmInfo stays as passed.
        /// </summary>
        public virtual bool AddDisksToVM(ref SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            var ret = false;            
            
            AzureLogger.Debug("AddDisksToVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Unlike its neighbors, this returns false without writing a debug line, so a call leaves
        /// no trace in the log.
        /// </summary>
        public virtual bool DeleteDisksFromVM(SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            return false;
        }

        /// <summary>
        /// Returns false and leaves vmInfo untouched, like ReconfigureVM.
        /// </summary>
        public virtual bool UpdateVM(ref SVMInfoLib vmInfo)
        {
            var ret = false;
            
            AzureLogger.Debug("UpdateVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Neither deletion flag is read, so nothing is deleted in storage or networking by the
        /// default.
        /// </summary>
        public virtual bool DeleteVM(string vmName, string vmID, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            var ret = false;

            AzureLogger.Debug("DeleteVM", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// Returns false for any VM name or id, including empty ones.
        /// </summary>
        public virtual bool StartVM(string vmName, string vmID)
        {
            var ret = false;
            
            AzureLogger.Debug("StartVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The deallocate flag is ignored, and the false result means no shutdown was requested.
        /// </summary>
        public virtual bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
            var ret = false;
            
            AzureLogger.Debug("ShutdownVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// C# requires every out parameter to be assigned before return. This default sets
        /// snapshotId and strSnapshotMetadata to "" and snapshotDiskList to null. Callers must
        /// null-check the disk list, unlike the page-range methods, which return an empty list.
        /// </summary>
        public virtual bool CreateVMSnapshot(string vmName, string vmID, bool isSnapBackup, string strFilteredDisks, long nJobId, out string snapshotId, out List<SDiskInfoLib> snapshotDiskList, out string strSnapshotMetadata)
        {
            var ret = false;
            
            AzureLogger.Debug("CreateVMSnapshot", "Not implemented");
            snapshotDiskList = null;
            snapshotId = "";
            strSnapshotMetadata = "";

            return ret;
        }

        public virtual bool DeleteVMSnapshot(string vmName, string vmID, string snapshotId, string strSnapshotMetadata, bool isSnapBackup)
        {
            var ret = false;
            
            AzureLogger.Debug("DeleteVMSnapshot", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Same out contract as CreateVMSnapshot: an empty snapshotId and a null disk list with a
        /// false result.
        /// </summary>
        public virtual bool CreateDiskSnapshots(List<SDiskInfoLib> inputDiskList, string strResourceGroup, string strLocation, string vmName, ulong nSubclientId, long nJobId, out string snapshotId, out List<SDiskInfoLib> snapshotDiskList)
        {
            var ret = false;
            
            AzureLogger.Debug("CreateDiskSnapshots", "Not implemented");
            snapshotDiskList = null;
            snapshotId = "";

            return ret;
        }

        /// <summary>
        /// Returns false, and the caller's disk list is neither read nor modified.
        /// </summary>
        public virtual bool DeleteDiskSnapshots(string snapshotId, List<SDiskInfoLib> snapshotDiskList, string strResourceGroup, bool isSnapBackup)
        {           
            var ret = false;

            AzureLogger.Debug("DeleteDiskSnapshots", "Not implemented");

            return ret;
        }

        /// <summary>
        /// On the false result the out URI is "", so callers should check the return value before
        /// building a request from it.
        /// </summary>
        public virtual bool GetSnapshotURI(string strDiskURI, string snapshotId, bool isSnapBackup, out string strSnapshotURI)
        {
            var ret = false;
            strSnapshotURI = "";

            AzureLogger.Debug("GetSnapshotURI", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// Region is not read, and the result is a new empty list.
        /// </summary>
        public virtual List<SStorageAccountInfoLib> GetStorageAccountInfoListForRegion(string region, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new List<SStorageAccountInfoLib>();

            AzureLogger.Debug("GetStorageAccountInfoListForRegion", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// The optional bIncludeManagedStorageAccounts defaults to false when omitted. The base
        /// ignores it along with the flags.
        /// </summary>
        public virtual List<SStorageAccountInfoLib> GetStorageAccountInfoList(string resourceGroup, UInt64 nBasicPropFlags, Int32 nExPropFlags, bool bIncludeManagedStorageAccounts = false)
        {
            var ret = new List<SStorageAccountInfoLib>();

            AzureLogger.Debug("GetStorageAccountInfoList", "Not implemented");
            
            return ret;
        }

        /// <summary>
        /// Returns a new default SStorageAccountInfoLib rather than null.
        /// </summary>
        public virtual SStorageAccountInfoLib GetStorageAccountInfo(string storageAccount, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            var ret = new SStorageAccountInfoLib();

            AzureLogger.Debug("GetStorageAccountInfo", "Not implemented");

            return ret;
        }
        /// <summary>
        /// Both out strings are "" on the false result. A caller must check the return value before
        /// using them as a URL or an access key.
        /// </summary>
        public virtual bool GetTableStorageAuthenticationInfo(string storageAccountName, out string tableStorageUrl, out string accessKey)
        {
            var ret = false;
            tableStorageUrl = "";
            accessKey = "";

            AzureLogger.Debug("GetTableStorageAuthenticationInfo", "Not implemented");
            return ret;
        }

        /// <summary>
        /// Returns false without logging and leaves all three ref strings exactly as the caller
        /// passed them.
        /// </summary>
        public virtual bool GetVMConfigAndKeyBackups(string resGrp, string vmName, ref string vmConfigJson, ref string diskEncrKeyBkp, ref string keyEncrKeyBkp)
        {
            return false;
        }

        /// <summary>
        /// An empty container list, so callers iterating containers do nothing.
        /// </summary>
        public virtual List<SBlobInfoLib> GetStorageAccountContainers(string resourceGroup, string storageAccount)
        {
            var ret = new List<SBlobInfoLib>();

            AzureLogger.Debug("GetStorageAccountContainers", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The path argument is not read, and the result is an empty list.
        /// </summary>
        public virtual List<SBlobInfoLib> GetBlobsOnStorageAccount(string resourceGroup, string storageAccount, string container, string path)
        {
            var ret = new List<SBlobInfoLib>();

            AzureLogger.Debug("GetBlobsOnStorageAccount", "Not implemented");

            return ret;
        }

        /// <summary>
        /// One of two GetBlobSnapshots overloads. Overriding one does not override the other, so a
        /// subclass must override both to change both.
        /// </summary>
        public virtual List<SBlobInfoLib> GetBlobSnapshots(string storageAccount, string container, string path)
        {
            var ret = new List<SBlobInfoLib>();
            
            AzureLogger.Debug("GetBlobSnapshots", "Not implemented");

            return ret;
        }

        /// <summary>
        /// This overload is given an SBlobInfoLib instead of separate names. It also returns an
        /// empty list.
        /// </summary>
        public virtual List<SBlobInfoLib> GetBlobSnapshots(SBlobInfoLib blobInfo)
        {
            var ret = new List<SBlobInfoLib>();

            AzureLogger.Debug("GetBlobSnapshots", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The out list is a new empty list, not null, even on the false result, so callers can
        /// iterate it without a null check.
        /// </summary>
        public virtual bool GetBlobPageRanges(string storageAccountName, string containerName, string blobName, string snapshot, out List<SBlobPageRangeLib> blobPageRanges)
        {
            var ret = false;
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetBlobPageRanges", "Not implemented");

            return ret;
        }

        /// <summary>
        /// bSASTokenURI defaults to false when omitted. The default reads neither it nor the URL.
        /// </summary>
        public virtual bool GetBlobPageRangesForBlobURI(string url, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI = false)
        {
            var ret = false;
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetBlobPageRangesForBlobURI", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Same out-list contract as the other page-range methods: an empty list with a false
        /// result.
        /// </summary>
        public virtual bool GetBlobPageRangesForDiskURI(string url, string strResourceGroup, string strDiskName, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI = false)
        {
            var ret = false;
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetBlobPageRangesForDiskURI", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The diff methods share one contract: false with an empty list. An empty list alone
        /// therefore cannot be read as "no changed ranges".
        /// </summary>
        public virtual bool GetBlobPageRangesDiff(string strCurrentSnapshotURL, string strPrevSnapshotURL, out List<SBlobPageRangeLib> blobPageRanges)
        {
            var ret = false;
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetBlobPageRangesDiff", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Same contract as GetBlobPageRangesDiff, for managed-disk snapshot ids.
        /// </summary>
        public virtual bool GetBlobPageRangesDiffForManagedDisks(string strCurrentSnapshotID, string strPrevSnapshotID, out List<SBlobPageRangeLib> blobPageRanges)
        {
            var ret = false;
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetBlobPageRangesDiffForManagedDisks", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Same contract again, taking snapshot URLs instead of ids.
        /// </summary>
        public virtual bool GetBlobPageRangesDiffForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, out List<SBlobPageRangeLib> blobPageRanges)
        {
            var ret = false;
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetBlobPageRangesDiffForManagedDiskURIs", "Not implemented");

            return ret;
        }

        /// <summary>
        /// This overload addresses data by page index; the next one addresses it by byte offset and
        /// size. Both return false and write no file.
        /// </summary>
        public virtual bool DownloadBlobPageToFile(string resourceGroup, string storageAccountName, string containerName, string blobName, int page, string localFileName)
        {
            var ret = false;

            AzureLogger.Debug("DownloadBlobPageToFile", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The offset and sizeInBytes are not checked, so negative or zero values also just return
        /// false.
        /// </summary>
        public virtual bool DownloadBlobPageToFile(string storageAccountName, string containerName, string blobName, long offset, int sizeInBytes, string localFileName)
        {
            var ret = false;

            AzureLogger.Debug("DownloadBlobPageToFile", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Takes page before bufferSize, while the snapshot overload below takes bufferSize before
        /// page. Both are long, so swapped arguments still compile; keep the order straight when
        /// calling or overriding.
        /// </summary>
        public virtual bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, long page, long bufferSize, ref byte[] buffer)
        {
            var ret = false;

            AzureLogger.Debug("DownloadBlobPageToBuffer", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false and leaves the caller's buffer array reference unchanged.
        /// </summary>
        public virtual bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, string snapshot, long bufferSize, long page, ref byte[] buffer)
        {
            var ret = false;

            AzureLogger.Debug("DownloadBlobPageToBuffer", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The ref buffer is neither resized nor filled, so its old contents remain after the false
        /// result.
        /// </summary>
        public virtual bool DownloadBlobPageToBufferForURI(string strSASTokenURI, long page, long bufferSize, ref byte[] buffer)
        {
            var ret = false;
            
            AzureLogger.Debug("DownloadBlobPageToBufferForURI", "Not implemented");

            return ret;
        }

        /// <summary>
        /// bDirectUploadEnabled is ignored, and nothing is written from the buffer.
        /// </summary>
        public virtual bool UploadBlobPageFromBuffer(string storageAccountName, string containerName, string blobName, long page, byte[] buffer, bool bDirectUploadEnabled)
        {
            var ret = false;

            AzureLogger.Debug("UploadBlobPageFromBuffer", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The offset is not checked against any page alignment by the default.
        /// </summary>
        public virtual bool UploadBlobPageFromBufferForOffset(string storageAccountName, string containerName, string blobName, long offset, byte[] buffer)
        {
            var ret = false;
            
            AzureLogger.Debug("UploadBlobPageFromBufferForOffset", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The SAS URI is not parsed, so a malformed URI still just returns false.
        /// </summary>
        public virtual bool UploadBlobPageFromBufferForOffsetForURI(string SASUri, long offset, byte[] buffer)
        {
            var ret = false;
            
            AzureLogger.Debug("UploadBlobPageFromBufferForOffsetForURI", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The out string is "" on the false result.
        /// </summary>
        public virtual bool DownloadBlockBlobToString(string storageAccountName, string containerName, string blobName, out string buffer)
        {
            var ret = false;
            buffer = "";

            AzureLogger.Debug("DownloadBlockBlobToString", "Not implemented");

            return ret;
        }
        
        /// <summary>
        /// startIndex and length are not checked against the buffer's size, so out-of-range values
        /// do not throw here.
        /// </summary>
        public virtual bool UploadBlockBlobFromBuffer(string storageAccountName, string containerName, string blobName, byte[] buffer, int startIndex, int length)
        {
            var ret = false;

            AzureLogger.Debug("UploadBlockBlobFromBuffer", "Not implemented");

            return ret;
        }
        
        /// <summary>
        /// Returns false and creates no local file at localFileName.
        /// </summary>
        public virtual bool DownloadPageBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            var ret = false;

            AzureLogger.Debug("DownloadPageBlobFromStorageAccount", "Not implemented");

            return ret;
        }
        
        public virtual bool UploadPageBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            var ret = true;
            
            AzureLogger.Debug("UploadPageBlobToStorageAccount", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Like the page blob download, returns false and writes nothing locally.
        /// </summary>
        public virtual bool DownloadBlockBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            var ret = false;

            AzureLogger.Debug("DownloadBlockBlobFromStorageAccount", "Not implemented");

            return ret;
        }

        public virtual bool UploadBlockBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            var ret = true;
            
            AzureLogger.Debug("UploadBlockBlobToStorageAccount", "Not implemented");

            return ret;
        }

        /// <summary>
        /// bDeployAsManagedVM defaults to false when omitted. The vm argument is left as passed.
        /// </summary>
        public virtual bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bDeployAsManagedVM = false)
        {
            var ret = false;

            AzureLogger.Debug("DeployVMFromOSDisk", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false for any blob, so callers cannot tell from this default whether the blob
        /// existed.
        /// </summary>
        public virtual bool DeletePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName)
        {
            var ret = false;

            AzureLogger.Debug("DeletePageBlob", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Two DeleteBlobSnapshot overloads: one takes separate names and a snapshot, the other
        /// takes a single blob URI. Both return false.
        /// </summary>
        public virtual bool DeleteBlobSnapshot(string resourceGroup, string storageAccountName, string containerName, string blobName, string snapshot)
        {
            var ret = false;

            AzureLogger.Debug("DeleteBlobSnapshot", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The blob URI form is not parsed or validated here.
        /// </summary>
        public virtual bool DeleteBlobSnapshot(string resourceGroup, string blobUri)
        {
            var ret = false;

            AzureLogger.Debug("DeleteBlobSnapshot", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The isWindows flag is ignored, and no disk registration takes place.
        /// </summary>
        public virtual bool RegisterBlobAsOSDisk(string storageAccountName, string containerName, string blobName, bool isWindows)
        {
            var ret = false;

            AzureLogger.Debug("RegisterBlobAsOSDisk", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The requested size is not checked, so zero or negative sizes also just return false.
        /// </summary>
        public virtual bool ResizePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, Int64 pageBlobSize)
        {
            var ret = false;

            AzureLogger.Debug("ResizePageBlob", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false, so a caller that creates a blob and then uploads to it stops at this
        /// step.
        /// </summary>
        public virtual bool CreatePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, Int64 pageBlobSize)
        {
            var ret = false;

            AzureLogger.Debug("CreatePageBlob", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false for any disk name, group or SAS URI.
        /// </summary>
        public virtual bool ClosePageBlobForURI(string managedDiskName, string resourceGroup, string SASUri)
        {
            var ret = false;

            AzureLogger.Debug("ClosePageBlobForURI", "Not implemented");

            return ret;
        }

        /// <summary>
        /// An empty list means no VM sizes are offered for the host.
        /// </summary>
        public virtual List<SVMSizeInfoLib> GetAvailableVMSizesInHost(string hostName)
        {
            var ret = new List<SVMSizeInfoLib>();

            AzureLogger.Debug("GetAvailableVMSizesInHost", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The parameter is a resource group, not a location; the default ignores it either way.
        /// </summary>
        public virtual List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(string resourceGroup)
        {
            var ret = new List<SVMSizeInfoLib>();

            AzureLogger.Debug("GetAvailableVMSizesInLocation", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns a new default SVMSizeInfoLib rather than null for any size name.
        /// </summary>
        public virtual SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName, string location)
        {
            var ret = new SVMSizeInfoLib();
            
            AzureLogger.Debug("GetVMSizeInfoForSize", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The out JSON is "" on the false result, not an empty JSON object.
        /// </summary>
        public virtual bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfigurationJson)
        {
            var ret = false;
            vmConfigurationJson = "";

            AzureLogger.Debug("GetVMConfigurationForVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// All eleven parameters are ignored. It returns false, and vm keeps the values the caller
        /// passed in.
        /// </summary>
        public virtual bool RestoreVM(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM, bool bCleanupOnFailure, string dekBkp, string kekBkp, bool bCleanupStagingBlobs, bool bConvertFullVM)
        {
            var ret = false;

            AzureLogger.Debug("RestoreVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// bRestoreAsManagedVM defaults to false. The disk list is not read or cleared.
        /// </summary>
        public virtual bool CleanupRestoreVM(ref SVMInfoLib vm, List<SDiskInfoLib> disks, bool bRestoreAsManagedVM = false)
        {
            var ret = false;
            
            AzureLogger.Debug("CleanupRestoreVM", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The existence checks answer false by default. A caller that then tries to create the
        /// missing container gets false again from CreateStorageContainer.
        /// </summary>
        public virtual bool DoesBlobExist(string resourceGroup, string storageAccount, string container, string blobName)
        {
            var ret = false;

            AzureLogger.Debug("DoesBlobExist", "Not implemented");

            return ret;
        }

        public virtual bool DoesContainerExist(string resourceGroup, string storageAccount, string container)
        {
            var ret = false;

            AzureLogger.Debug("DoesContainerExist", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false, so no container is created whatever the names.
        /// </summary>
        public virtual bool CreateStorageContainer(string resourceGroup, string storageAccount, string container)
        {
            var ret = false;

            AzureLogger.Debug("CreateStorageContainer", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Neither the hour threshold nor the skip list is read, and nothing is deleted.
        /// </summary>
        public virtual bool DeleteExpiredSnapshots(string resourceGroup, string vmName, int expiredInHours, List<string> snapshotGUIDsToSkip)
        {
            var ret = false;

            AzureLogger.Debug("DeleteExpiredSnapshots", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns "" for any size string.
        /// </summary>
        public virtual string GetSize(string vmSize)
        {
            var ret = "";

            AzureLogger.Debug("GetSize", "Not implemented");

            return ret;
        }
        
        /// <summary>
        /// Each Browse method returns a new empty list whatever the parent node, so inventory
        /// browsing finds no children.
        /// </summary>
        public virtual List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            var ret = new List<SInventoryInfoLib>();

            AzureLogger.Debug("BrowseImages", "Not implemented");

            return ret;
        }
        
        public virtual List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            var ret = new List<SInventoryInfoLib>();

            AzureLogger.Debug("BrowseRegions", "Not implemented");

            return ret;
        }
        
        public virtual List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            var ret = new List<SInventoryInfoLib>();

            AzureLogger.Debug("BrowseStorageAccounts", "Not implemented");

            return ret;
        }
        
        public virtual List<SInventoryInfoLib> BrowseTags(SInventoryInfoLib parent)
        {
            var ret = new List<SInventoryInfoLib>();

            AzureLogger.Debug("BrowseTags", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The disk list is not read, and the false result means no revert happened.
        /// </summary>
        public virtual bool RevertBlobSnapshots(List<SDiskInfoLib> inputDiskList)
        {
            var ret = false;

            AzureLogger.Debug("RevertBlobSnapshots", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The out count is 0 on the false result. Only the return value tells a real zero count
        /// apart from a failed lookup.
        /// </summary>
        public virtual bool GetVMSnapshotCount(string vmName, string vmId, string resourceGroup, out int snapshotCount)
        {
            var ret = false;
            snapshotCount = 0;

            AzureLogger.Debug("GetVMSnapshotCount", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns 0 with no separate success flag, so a zero from the default looks the same as a
        /// blob with no snapshots.
        /// </summary>
        public virtual int GetBlobSnapshotCount(string storageAccount, string container, string blobName, bool isSnapBackup)
        {
            int ret = 0;

            AzureLogger.Debug("GetBlobSnapshotCount", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Unlike most methods here, this one does real work: it asks AzureUtils for the blob
        /// storage suffix of the given endpoint under the ARM deployment model. It returns true
        /// whatever the helper returns.
        /// </summary>
        public virtual bool GetBlobStorageSuffixForAzureEndpoint(string strEndpoint, out string strSuffix)
        {
            strSuffix = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.BlobStorageSuffix, strEndpoint, EAzureDeploymentModel.ARM);
            return true;
        }

        // Helper function. Not big enough to break it out to a utility source file in the wrapper.
        // It may have more usages in the future.
        public void ParseStorageAccountToContainer(string storageAccount, out string storageAccountName, out string container) 
	    {
		    // The storage account is a composite of the storage account and container: \\<storage account>\<container>
            storageAccountName = storageAccount;
            // Defaults: the whole input is the account name and the container is empty, to be
            // replaced below. A null storageAccount throws on the Contains call.
            container = "";

            // The split is at the last backslash. "acct\cont" gives account "acct" and container
            // "cont". "\\acct\cont" gives account "\\acct", keeping the leading backslashes.
            // "a\b\c" gives account "a\b" and container "c".
            if (storageAccount.Contains("\\"))
            {
                // Get right side of the '\'. This should be the container. 
                container = storageAccount.Substring((storageAccount.LastIndexOf("\\") + 1));

                // Get the left side of the '\'. This should be the storage account.
                storageAccountName = storageAccount.Substring(0, storageAccount.LastIndexOf("\\"));
            }

            // An empty container, from input such as "acct" or "acct\", falls back to "vhds". For
            // example, "acct\" yields account "acct" and container "vhds".
            if (String.IsNullOrEmpty(container))
            {
                container = "vhds";
            }
        }

        /// <summary>
        /// isSASTokenURI defaults to false. The out destinationUri is "" on the false result.
        /// </summary>
        public virtual bool CreateDiskFromSnapshot(string sourceDiskUri, string destStorageAccount, string container, string blobName, string snapshotId, out string destinationUri, bool isSnapBackup, bool isSASTokenURI = false)
        {
            var ret = false;

            destinationUri = "";

            AzureLogger.Debug("CreateDiskFromSnapshot", "Not implemented");

            return ret;
        }

        /// <summary>
        /// None of the thirteen inputs is read. The out managed disk id is "" with a false result.
        /// </summary>
        public virtual bool CreateManagedDiskFromSnapshot(string strSourceDiskID, string strSourceLocation, string strSnapshotGUID, string strManagedDiskName, string strResourceGroup, string strLocation, string strVMSize, string strDiskSku, string strVMConfigJSON, bool bSnapBackup, bool bOSDisk, bool bManagedDiskSnapshot, string strAvailabilityZones, out string strManagedDiskID)
        {
            var ret = false;

            strManagedDiskID = "";

            AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The out source disk id is "" on the false result.
        /// </summary>
        public virtual bool GetSourceDiskForSnapshot(string strSnapshotID, out string strSourceDiskID)
        {
            var ret = false;

            strSourceDiskID = "";

            AzureLogger.Debug("GetSourceDiskForSnapshot", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The optional strResourceGroup defaults to "" and comes after the out parameter, so
        /// callers that omit it pass only four arguments.
        /// </summary>
        public virtual bool GetManagedDiskSnapshotIDForSnapshotGUID(string strSourceDiskID, string strSnapshotGUID, bool bSnap, out string strSnapshotID, string strResourceGroup = "")
        {
            var ret = false;

            strSnapshotID = "";

            AzureLogger.Debug("GetManagedDiskSnapshotIDForSnapshotGUID", "Not implemented");

            return ret;
        }

        /// <summary>
        /// bSnapBackup, resourceGroup and bValidateSnapshotGUID all have defaults. The result is an
        /// empty list, never null.
        /// </summary>
        public virtual List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo, string strSnapshotGUID, bool bSnapBackup = false, string resourceGroup = "", bool bValidateSnapshotGUID = true)
        {
            var lstSnapshotInfo = new List<SDiskInfoLib>();

            AzureLogger.Debug("GetManagedDiskSnapshots", "Not implemented");

            return lstSnapshotInfo;
        }

        /// <summary>
        /// An empty page-range list with a false result, matching the blob page-range methods.
        /// </summary>
        public virtual bool GetManagedDiskPageRanges(string strResourceGroup, string strDiskName, out List<SBlobPageRangeLib> blobPageRanges)
        {
            var ret = false;
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetManagedDiskPageRanges", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false and writes no file for any page number.
        /// </summary>
        public virtual bool DownloadManagedDiskPageToFile(string resourceGroup, string strSnapshotName, int page, string localFileName)
        {
            var ret = false;

            AzureLogger.Debug("DownloadManagedDiskPageToFile", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The ref size is left as the caller set it. A caller that pre-sets it to 0 still sees 0
        /// after the false result.
        /// </summary>
        public virtual bool GetBlobSizeInBytes(string strURI, ref long blobSizeInBytes)
        {
            var ret = false;

            AzureLogger.Debug("GetBlobSizeInBytes", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The out SAS URI is "" on the false result, so no disk access is granted.
        /// </summary>
        virtual public bool GetSASTokenURI(string strResourceGroup, string strManagedDiskName, out string strSASTokenURI)
        {
            var ret = false;

            strSASTokenURI = "";

            AzureLogger.Debug("GetSASTokenURI", "Not implemented");


            return ret;
        }

        /// <summary>
        /// Returns false, so a caller that revokes access after reading from a disk sees the revoke
        /// fail.
        /// </summary>
        public virtual bool RevokeSASToken(string strResourceGroup, string strSnapshotName)
        {
            var ret = false;

            AzureLogger.Debug("RevokeSASToken", "Not implemented");

            return ret;
        }

        public virtual bool GetStorageAccessToken(out string strStorageAccessToken)
        {
            var ret = true;

            strStorageAccessToken = "";

            AzureLogger.Debug("GetStorageAccessToken", "Not implemented");

            return ret;
        }


        /// <summary>
        /// Returns false and leaves the caller's network description unchanged through the ref
        /// parameter.
        /// </summary>
        public virtual bool CreateVirtualNetwork(ref SNetworkInfoLib network)
        {
            var ret = false;

            AzureLogger.Debug("CreateVirtualNetwork", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false, and nothing is deleted for the given network.
        /// </summary>
        public virtual bool DeleteVirtualNetwork(SNetworkInfoLib network)
        {
            var ret = false;

            AzureLogger.Debug("DeleteVirtualNetwork", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false with destinationUri set to "", and writes no debug line.
        /// </summary>
        public virtual bool CreateBackupBlobFromSnapshot(string sourceDiskUri, string storageAccount, string container, string blobName, out string destinationUri)
        {
            destinationUri = "";

            return false;
        }
        
        /// <summary>
        /// Does nothing and logs nothing for any URI.
        /// </summary>
        public virtual void CleanupStagingBlobs(string uri)
        {
        }

        /// <summary>
        /// Parameters match most of RestoreVM; the default returns false and leaves vm as passed.
        /// </summary>
        public virtual bool DelayVMDeployment(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM, string dekBkp, string kekBkp)
        {
            var ret = false;

            AzureLogger.Debug("DelayVMDeployment", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns 0L, which looks the same as a genuinely empty blob.
        /// </summary>
        public virtual long GetBlockBlobSize(string storageAccountName, string containerName, string blobName)
        {
            var ret = 0L;

            AzureLogger.Debug("GetBlockBlobSize", "Not implemented");

            return ret;
        }

        /// <summary>
        /// bCleanupStagingBlobs defaults to false. vm is left as passed on the false result.
        /// </summary>
        public virtual bool DeployVMFromConfig(string vmConfiguration, ref SVMInfoLib vm, bool bCleanupStagingBlobs = false)
        {
            var ret = false;

            AzureLogger.Debug("DeployVMFromConfig", "Not implemented");

            return ret;
        }

        /// <summary>
        /// expiredTime is not compared with anything, so no disks are removed.
        /// </summary>
        public virtual bool DeleteExpiredDisks(string regionName, DateTime expiredTime)
        {
            var ret = false;

            AzureLogger.Debug("DeleteExpiredDisks", "Not implemented");

            return ret;
        }

        public virtual int RefreshDBInstanceInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags, string tagName, string tagValue, SDBInstanceFilterLib dbInstanceFilter)
        {
            AzureLogger.Debug("RefreshDBInstanceInfoList", "Not implemented");

            return 1;
        }

        /// <summary>
        /// Unlike the other list getters, this returns null, so callers must null-check before
        /// iterating.
        /// </summary>
        public virtual List<SDBInstanceInfoLib> GetDBInstanceInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            AzureLogger.Debug("GetDBInstanceInfoList", "Not implemented");

            return null;
        }
        
        /// <summary>
        /// Returns false, so staging resources are not removed for the VM.
        /// </summary>
        public virtual bool CleanupStagingResources(string vmName, string resourceGroup)
        {
            var ret = false;

            AzureLogger.Debug("CleanupStagingResources", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false, and no disks are looked up or deleted for the blob.
        /// </summary>
        public virtual bool DeleteDisksOriginatingFromBlob(string resourceGroup, string storageAccount, string container, string blobName)
        {
            var ret = false;

            AzureLogger.Debug("DeleteDisksOriginatingFromBlob", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The tags list is not cleared or filled, so it keeps whatever entries the caller put in
        /// it.
        /// </summary>
        public virtual bool GetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, ref List<SInventoryInfoLib> tags)
        {
            var ret = false;

            AzureLogger.Debug("GetDiskTagInfo", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The tags are not applied, and the false result reports that.
        /// </summary>
        public virtual bool SetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, List<SInventoryInfoLib> tags)
        {
            var ret = false;

            AzureLogger.Debug("SetDiskTagInfo", "Not implemented");

            return ret;
        }

        /// <summary>
        /// All three ref strings keep their incoming values, so callers should not read them as the
        /// new disk's SAS token, id or name after false.
        /// </summary>
        public virtual bool CreateDirectUploadManagedDisk(string managedDiskName, string resoureGroup, string region, long blobSize, bool isOSDisk, string vmSize, string firmware, ref string sasToken, ref string strManagedDiskID, ref string createdDiskName)
        {
            var ret = false;

            AzureLogger.Debug("CreateDirectUploadManagedDisk", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false, and the managed disk is not copied to the staging blob.
        /// </summary>
        public virtual bool ConvertManagedDiskToStagingBlob(string resourceGroup, string storageAccount, string container, string blobName, SDiskInfoLib managedDisk)
        {
            var ret = false;

            AzureLogger.Debug("ConvertManagedDiskToStagingBlob", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false, and the disk size is left unchanged.
        /// </summary>
        public virtual bool ResizeDiskForReplication(SDiskInfoLib disk, string resourceGroup)
        {
            var ret = false;

            AzureLogger.Debug("ResizeDiskForReplication", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false and leaves vm as passed, like DeployVMFromConfig.
        /// </summary>
        public virtual bool CloneVMFromConfig(string vmConfiguration, ref SVMInfoLib vm)
        {
            var ret = false;

            AzureLogger.Debug("CloneVMFromConfig", "Not implemented");

            return ret;
        }

        /// <summary>
        /// blobRef is left as passed, so its fields keep the caller's values after the false
        /// result.
        /// </summary>
        public virtual bool GetBlobInfo(string storageAccount, string container, string blobName, ref SDiskInfoLib blobRef)
        {
            var ret = false;

            AzureLogger.Debug("GetBlobInfo", "Not implemented");

            return ret;
        }

        /// <summary>
        /// dbServerHost is "" on the false result, so callers must check the return value before
        /// connecting.
        /// </summary>
        public virtual bool CreateDBServer(SCreateDBServerReqLib req, out string dbServerHost)
        {
            var ret = false;

            AzureLogger.Debug("CreateDBInstance", "Not implemented");

            dbServerHost = "";
            return ret;
        }

        /// <summary>
        /// Returns false, and no firewall rule is created.
        /// </summary>
        public virtual bool CreateDBServerFirewallRule(SCreateDBServerFirewallRuleReqLib req)
        {
            var ret = false;

            AzureLogger.Debug("CreateDBServerFirewallRule", "Not implemented");

            return ret;
        }

        /// <summary>
        /// False by default, so callers that branch on this treat every restore as within the same
        /// subscription.
        /// </summary>
        public virtual bool IsCrossSubscriptionRestore(string vmConfig)
        {
            var ret = false;

            AzureLogger.Debug("IsCrossSubscriptionRestore", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The script and parameters are not sent anywhere, and the false result reports that.
        /// </summary>
        public virtual bool RunScript(string resourceGroupName, string vmName, string vmGuid, string script, string parameters)
        {
            var ret = false;

            AzureLogger.Debug("RunScript", "Not implemented");

            return ret;
        }

        /// <summary>
        /// The ref image list is neither cleared nor filled, so existing entries remain after
        /// false.
        /// </summary>
        public virtual bool GetLocationFilteredImages(string location, string filterImageName, string osType, ref List<SVMInfoLib> images)
        {
            var ret = false;

            AzureLogger.Debug("GetLocationFilteredImages", "Not implemented");

            return ret;
        }
        
        /// <summary>
        /// The out snapshotInfo is null, not a default object, on the false result.
        /// </summary>
        public virtual bool GetDiskSnapshotWithGUID(string strSourceDiskID, string strSnapshotGUID, out SDiskInfoLib snapshotInfo)
        {
            var ret = false;

            snapshotInfo = null;

            AzureLogger.Debug("GetDiskSnapshotWithGUID", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns false for any VM and snapshot id.
        /// </summary>
        public virtual bool CleanupVMSnapshot(string vmName, string vmID, string snapshotId, bool isSnapBackup)
        {
            var ret = false;

            AzureLogger.Debug("CleanupVMSnapshot", "Not implemented");

            return ret;
        }

        /// <summary>
        /// Returns null, unlike GetVMInfoForVM, which returns an empty object, so callers of this
        /// method must null-check.
        /// </summary>
        public virtual SVMInfoLib GetLocalVMInfo(string vmName, string vmID, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            AzureLogger.Debug("GetLocalVMInfo", "Not implemented");

            return null;
        }
    }
}
