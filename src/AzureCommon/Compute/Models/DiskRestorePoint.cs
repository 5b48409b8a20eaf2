/*
 * Models a disk restore point read from the resource manager. Id, name and type come from
 * ProxyOnlyResource, and the details sit under "properties". Three computed properties derive the
 * resource group, the parent collection name and the parent restore point name from the id.
 * Because they are marked JsonIgnore, they are never written to or read from JSON. FromJSON turns
 * a response body into an instance.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Linq;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    ///Resource class for DiskRestorePoint
    /// </summary>
    public class DiskRestorePoint : ProxyOnlyResource
    {
        /// <summary>
        /// Initializes a new instance of the DiskRestorePoint class.
        /// </summary>
        public DiskRestorePoint()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskRestorePoint class.
        /// </summary>
        /// <param name="properties">Properties of an incremental disk restore
        /// point</param>
        public DiskRestorePoint(string id = null, string name = null, string type = null, DiskRestorePointProperties properties = null)
            : base(id, name, type)
        {
            // id, name and type go to ProxyOnlyResource; properties is stored as given, defaulting
            // to null.
            Properties = properties;
        }

        /// <summary>
        /// Gets or sets properties of an incremental disk restore point
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public DiskRestorePointProperties Properties { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            // Only the nested properties are validated, and a null Properties passes.
            if (Properties != null)
            {
                Properties.Validate();
            }
        }

        /// <summary>
        /// Get the ResourceGroup from the disk restore point's ID
        /// </summary>
        [JsonIgnore]
        public string ResourceGroup
        {
            // Computed from Id on every read, so it follows any later change to Id; nothing is
            // cached.
            get { return AzureUtils.GetResourceGroupFromResourceId(this.Id); }
        }

        /// <summary>
        /// Get the Collection Name from the disk restore point's ID
        /// </summary>
        [JsonIgnore]
        public string ParentCollectionName
        {
            // Parsing the collection name out of the id is left to RestorePointUtils, again on
            // every read.
            get { return RestorePointUtils.GetParentCollectionNameFromId(this.Id); }
        }

        /// <summary>
        /// Get the RestorePoint Name from the disk restore point's ID
        /// </summary>
        [JsonIgnore]
        public string ParentRestorePointName
        {
            get { return RestorePointUtils.GetParentRestorePointNameFromId(this.Id); }
        }

        public static DiskRestorePoint FromJSON(string jsonString)
        {
            // Parse requires a JSON object, so an array or malformed text throws
            // JsonReaderException here, and the caller must handle it.
            var obj = Newtonsoft.Json.Linq.JObject.Parse(jsonString);

            // ToObject maps fields by their JsonProperty names. This includes the properties with
            // private setters in DiskRestorePointProperties, which are filled because of those
            // attributes.
            DiskRestorePoint returnInfo = obj?.ToObject<DiskRestorePoint>();

            return (returnInfo != null ? returnInfo : null);
        }
    }
}
