/*
 * An unmanaged (page blob VHD) disk of a saved VM configuration: its blob URI, lookup name,
 * size, blob metadata, storage account type and ADE settings. The storage account, container
 * and VHD name are read from the URI.
 */
using System.Collections.Generic;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// An unmanaged disk of a VM configuration.
    /// </summary>
    public class AzureUnmanagedDisk
    {
        [JsonProperty("isOsDisk")]
        public bool IsOsDisk { get; set; }

        /// <summary>
        /// Blob URI of the VHD, e.g. https://account.blob.core.windows.net/vhds/disk.vhd
        /// </summary>
        [JsonProperty("uri", NullValueHandling = NullValueHandling.Ignore)]
        public string Uri { get; set; }

        /// <summary>
        /// Disk name in the VM's storage profile.
        /// </summary>
        [JsonProperty("lookupName", NullValueHandling = NullValueHandling.Ignore)]
        public string LookupName { get; set; }

        [JsonProperty("diskSizeGB", NullValueHandling = NullValueHandling.Ignore)]
        public int? DiskSizeGB { get; set; }

        /// <summary>
        /// Blob metadata.
        /// </summary>
        [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Metadata { get; set; }

        [JsonProperty("storageAccountType", NullValueHandling = NullValueHandling.Ignore)]
        public string StorageAccountType { get; set; }

        [JsonProperty("encryptionSettingsCollection", NullValueHandling = NullValueHandling.Ignore)]
        public EncryptionSettingsCollection EncryptionSettingsCollection { get; set; }

        [JsonIgnore]
        public string StorageAccount
        {
            get
            {
                AzureUtils.ParseMediaLink(Uri, out string storageAccount, out string container, out string blob, out string snapshot);
                return storageAccount;
            }
        }

        [JsonIgnore]
        public string Container
        {
            get
            {
                AzureUtils.ParseMediaLink(Uri, out string storageAccount, out string container, out string blob, out string snapshot);
                return container;
            }
        }

        [JsonIgnore]
        public string VhdName
        {
            get
            {
                AzureUtils.ParseMediaLink(Uri, out string storageAccount, out string container, out string blob, out string snapshot);
                return blob;
            }
        }
    }
}
