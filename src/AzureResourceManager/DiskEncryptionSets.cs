/*
 * Fetches the subscription's disk encryption sets through the management REST interface and turns
 * the JSON reply into a list of SDiskEncryptionSetLib entries, keeping only those whose
 * provisioning state is Succeeded. GetDiskEncryptionSets builds the URL, sends an authenticated
 * GET through RestAPIHelper with ParentCancellationToken, and passes the body to
 * ConvertJSONToWrapperStruct. Any exception is written to LastErrorString, which also copies it to
 * AzCompute, and is then logged. The static helpers convert between the type and resource-id pair
 * stored on an SDiskInfoLib and an Encryption object, treating an empty type and the platform-key
 * type as the same cleared setting. IsEquivalent uses that same rule to compare two settings.
 */
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using AzureSDKWrapper.AzureCommon;

namespace AzureSDKWrapper.AzureResourceManager
{
    /// <summary>
    /// Instances hold the connection, logger and REST helper that GetDiskEncryptionSets needs; the
    /// static members use none of them.
    /// </summary>
    public class DiskEncryptionSets
    {
        public IAzureCompute AzCompute { get;  }
        public IAzureConnection AzConnection { get; set; }
        public IAzureLogger AzureLogger { get; set; }
        public IAzureStorage AzStorage { get; }
        public IAzureRESTHelper RestAPIHelper { get; set; }

        private string _lastErrorString = "";

        /// <summary>
        /// The setter copies every message into AzCompute.LastErrorString, so AzCompute must be
        /// non-null whenever an error is recorded.
        /// </summary>
        public string LastErrorString
        {
            get
            {
                return this._lastErrorString;
            }
            set
            {
                this._lastErrorString = value;
                this.AzCompute.LastErrorString = this._lastErrorString;
            }
        }

        public bool TimeToQuit { get; set; }
        public CancellationToken ParentCancellationToken { get; set; }

        /// <summary>
        /// Builds a default AzureSDKRESTHelper over the given connection and logger, with the
        /// common exception retry delegate deciding which failed calls are retried.
        /// </summary>
        public DiskEncryptionSets(IAzureCompute compute, IAzureConnection connection, IAzureLogger logger, CancellationToken cancellationToken)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzureLogger = logger;
            ParentCancellationToken = cancellationToken;
            RestAPIHelper = new AzureSDKRESTHelper(AzConnection, AzureLogger)
            {
                ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new AzureRESTExceptionDelegate().CommonExceptionRetryDelegate),
            };
        }

        /// <summary>
        /// Uses the caller's IAzureRESTHelper as given, in place of the default helper built by the
        /// other constructor.
        /// </summary>
        public DiskEncryptionSets(IAzureCompute compute, IAzureConnection connection, IAzureLogger logger, CancellationToken cancellationToken, IAzureRESTHelper restHelper)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzureLogger = logger;
            ParentCancellationToken = cancellationToken;
            RestAPIHelper = restHelper;
        }

        internal string GenerateGetDiskEncryptionSetsURL()
        {
            // GET https://management.azure.com/subscriptions/{subscriptionId}/providers/Microsoft.Compute/diskEncryptionSets?api-version=2020-12-01
            string APIVersion = "2020-12-01";
            // No separator is inserted after the management endpoint, so GetManagementEndPoint
            // must return a base that ends with a slash for the path to be well formed.
            string uri = string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/diskEncryptionSets?api-version={2}", AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), APIVersion);

            return uri;
        }

        /// <summary>
        /// Returns true whenever it runs to the end, even if the list is empty. Malformed JSON, or
        /// a missing "value" or nested node on a kept entry, throws instead; GetDiskEncryptionSets
        /// catches that exception and reports failure.
        /// </summary>
        internal bool ConvertJSONToWrapperStruct(string JsonString, out List<SDiskEncryptionSetLib> diskEncryptionSets)
        {
            diskEncryptionSets = new List<SDiskEncryptionSetLib>();

            var bodyObj = JsonConvert.DeserializeObject(JsonString) as JObject;

            JArray valueArray = bodyObj["value"] as JArray;

            foreach(JObject obj in valueArray)
            {
                // The comparison is exact and case-sensitive, so any other state, including one
                // still in progress, drops the entry.
                if ((string)obj["properties"]["provisioningState"] == "Succeeded")
                {
                    var diskEncryptionSetLib = new SDiskEncryptionSetLib();

                    diskEncryptionSetLib.name = (string)obj["name"];
                    diskEncryptionSetLib.resourceId = (string)obj["id"];
                    diskEncryptionSetLib.location = (string)obj["location"];
                    // The source vault id and key URL come from properties.activeKey, so every
                    // kept entry must carry that object.
                    diskEncryptionSetLib.sourceVaultId = (string)obj["properties"]["activeKey"]["sourceVault"]["id"];
                    diskEncryptionSetLib.keyUrl = (string)obj["properties"]["activeKey"]["keyUrl"];
                    diskEncryptionSetLib.encryptionType = (string)obj["properties"]["encryptionType"];

                    diskEncryptionSets.Add(diskEncryptionSetLib);
                }
            }

            return true;
        }

        /// <summary>
        /// On a failed request or an exception, the out list stays null and false is returned. On
        /// success the list is non-null but may be empty.
        /// </summary>
        public bool GetDiskEncryptionSets(out List<SDiskEncryptionSetLib> diskEncryptionSets)
        {
            bool ret = false;
            diskEncryptionSets = null;

            try
            {
                string uri = GenerateGetDiskEncryptionSetsURL();
                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Uri = uri,
                    Method = "GET",
                    NeedsAuth = true
                };

                RESTResponseInfo wrapperResponseInfo;
                // Retries follow the helper's exception delegate, and cancellation comes from the
                // token passed in at construction.
                ret = RestAPIHelper.InvokeRESTAPI(requestInfo, out wrapperResponseInfo, ParentCancellationToken);
                if (ret)
                {
                    return ConvertJSONToWrapperStruct(wrapperResponseInfo.ContentString, out diskEncryptionSets);
                }
            }
            catch (System.Exception ex)
            {
                // Assigning through the property, not the field, also pushes the message to
                // AzCompute before it is logged.
                this.LastErrorString = string.Format("{0} - Exception - [{1}]", "GetDiskEncryptionSets", ex.ToString());
                this.AzureLogger.debug(this.LastErrorString);
                return false;
            }

            return ret;
        }

        /// <summary>
        /// A null diskInfoLib yields a null type id, so the result is null without any logging.
        /// </summary>
        public static Encryption GetDiskEncryptionSetFromSDiskInfo(SDiskInfoLib diskInfoLib)
        {
            return GetDiskEncryptionSet(diskInfoLib?.diskEncryptionSetTypeId, diskInfoLib?.diskEncryptionSetResourceId);
        }

        /// <summary>
        /// An Encryption object is returned only for the customer-key or platform-and-customer-key
        /// types with a non-empty resource id; every other case returns null. For example, the
        /// platform-key type returns null with only a debug message, while the customer-key type
        /// with an empty id logs an error. All type checks use ==, so they are case-sensitive.
        /// </summary>
        public static Encryption GetDiskEncryptionSet(string diskEncryptionSetTypeId, string diskEncryptionSetResourceId)
        {
            if (string.IsNullOrEmpty(diskEncryptionSetTypeId))
            {
                return null;
            }
            else if (diskEncryptionSetTypeId == Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey)
            {
                AzureLoggerSingleton.Instance.Debug(nameof(GetDiskEncryptionSet), "DiskEncryptionSet type [EncryptionAtRestWithPlatformKey] specified.");
                return null;
            }
            else if (string.IsNullOrEmpty(diskEncryptionSetResourceId))
            {
                AzureLoggerSingleton.Instance.Error(nameof(GetDiskEncryptionSet), "DiskEncryptionSet type [{0}] provided without a corresponding resource ID", diskEncryptionSetTypeId);
                return null;
            }
            else if (diskEncryptionSetTypeId == Encryption.EncryptionTypes.EncryptionAtRestWithCustomerKey ||
                diskEncryptionSetTypeId == Encryption.EncryptionTypes.EncryptionAtRestWithPlatformAndCustomerKeys)
            {
                return new Encryption() { DiskEncryptionSetId = diskEncryptionSetResourceId, Type = diskEncryptionSetTypeId };
            }
            else
            {
                AzureLoggerSingleton.Instance.Error(nameof(GetDiskEncryptionSet), "Invalid DiskEncryptionSet type [{0}] specified", diskEncryptionSetTypeId);
                return null;
            }
        }

        /// <summary>
        /// A null updateSettings, an empty type or the platform-key type all clear the disk to the
        /// platform-key type with an empty resource id. Any other type is copied with its id
        /// unchanged and is not validated here. Nothing happens when diskInfoLib is null.
        /// </summary>
        public static void UpdateEncryptionSettings(Encryption updateSettings, ref SDiskInfoLib diskInfoLib)
        {
            if (diskInfoLib != null)
            {
                if (string.IsNullOrEmpty(updateSettings?.Type) || updateSettings.Type == Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey)
                {
                    diskInfoLib.diskEncryptionSetTypeId = Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey;
                    diskInfoLib.diskEncryptionSetResourceId = "";
                }
                else
                {
                    diskInfoLib.diskEncryptionSetTypeId = updateSettings.Type;
                    diskInfoLib.diskEncryptionSetResourceId = updateSettings.DiskEncryptionSetId;
                }
            }
        }

        // If there are no encryption settings, the TypeId and DiskEncryptionSetId are set to the default values for a cleared setting
        public static void GetTypeAndIdFromEncryptionSettings(Encryption encryption, out string diskEncryptionSetTypeId, out string diskEncryptionSetResourceId)
        {
            // This uses the same normalization as UpdateEncryptionSettings, so both produce
            // identical pairs for the same input.
            if (string.IsNullOrEmpty(encryption?.Type) || encryption.Type == Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey)
            {
                diskEncryptionSetTypeId = Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey;
                diskEncryptionSetResourceId = "";
            }
            else
            {
                diskEncryptionSetTypeId = encryption.Type;
                diskEncryptionSetResourceId = encryption.DiskEncryptionSetId;
            }
        }

        // These are equivalent if the type id and disk encryption set illustrate two "clear" type encryptions
        // (EncryptionAtRestWithPlatformKey and null) or they match exactly, ignoring case per
        // https://docs.microsoft.com/en-us/dotnet/standard/base-types/best-practices-strings#recommendations-for-string-comparison
        public static bool IsEquivalent(Encryption lhs, Encryption rhs)
        {
            // Missing types are normalized first. For example, a null lhs against an rhs with the
            // platform-key type and id "x" gives two platform-key types, and the result is true.
            string lhsTypeId = string.IsNullOrEmpty(lhs?.Type) ? Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey : lhs.Type;
            string rhsTypeId = string.IsNullOrEmpty(rhs?.Type) ? Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey : rhs.Type;
            
            // A null object or a null id both become an empty string, so the ignore-case Equals
            // below never sees a null.
            string lhsResourceId = lhs?.DiskEncryptionSetId ?? "";
            string rhsResourceId = rhs?.DiskEncryptionSetId ?? "";

            if (lhsTypeId.Equals(rhsTypeId, System.StringComparison.OrdinalIgnoreCase))
            {
                // For the platform-key type the resource ids are ignored. Otherwise the ids must
                // match ignoring case, so customer-key settings with ids "A" and "a" count as
                // equivalent.
                if (lhsTypeId == Encryption.EncryptionTypes.EncryptionAtRestWithPlatformKey ||
                    lhsResourceId.Equals(rhsResourceId, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
