/*
 * Models the JSON request body for creating one restore point: an optional name, plus properties
 * naming a source restore point, the disks to exclude and a consistency mode. These types share
 * names with the collection body types in the parent namespace but are separate classes. ToJSON
 * drops members left null, so an unused disk list or mode is not sent.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections.RestorePoints
{
    public class CreateBodyResourceId
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// Text values meant for CreateBodyProperties.ConsistencyMode, although that property accepts
    /// any string.
    /// </summary>
    public static class ConsistencyModeTypes
    {
        public static string ApplicationConsistent { get; } = "ApplicationConsistent";
        public static string CrashConsistent { get; } = "CrashConsistent";
        public static string FileSystemConsistent { get; } = "FileSystemConsistent";
    }


    public class CreateBodyProperties
    {
        [JsonProperty("sourceRestorePoint")]
        public CreateBodyResourceId SourceRestorePoint { get; set; }

        [JsonProperty("excludeDisks")]
        public List<CreateBodyResourceId> ExcludeDisks { get; set; }

        /// <summary>
        /// A null list does nothing. The result is always true, even when some entries were skipped
        /// as empty.
        /// </summary>
        public bool AddExcludeDiskResourceIds(List<string> diskResourceIds)
        {
            if (diskResourceIds != null)
            {
                foreach (string diskResourceId in diskResourceIds)
                {
                    AddExcludeDiskResourceId(diskResourceId);
                }
            }

            return true;
        }


        [JsonProperty("consistencyMode")]
        public string ConsistencyMode { get; set; }

        /// <summary>
        /// Empty ids return false. The list is created only for the first valid id, so it otherwise
        /// stays null and is not sent. Duplicates are matched ignoring case: adding "D1" after "d1"
        /// keeps one entry and still returns true.
        /// </summary>
        public bool AddExcludeDiskResourceId(string diskResourceId)
        {
            if (string.IsNullOrEmpty(diskResourceId))
            {
                return false;
            }

            if (ExcludeDisks == null)
            {
                ExcludeDisks = new List<CreateBodyResourceId>();
            }

            if (!ExcludeDisks.Exists(x => String.Compare(x.Id, diskResourceId, true) == 0))
            {
                ExcludeDisks.Add(new CreateBodyResourceId() { Id = diskResourceId });
            }

            return true;
        }
    }

    public class CreateBody
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("properties")]
        public CreateBodyProperties Properties { get; set; } = new CreateBodyProperties();

        public static CreateBody FromJSON(string jsonString)
        {
            JObject jsonObject = JObject.Parse(jsonString);
            return jsonObject?.ToObject<CreateBody>();
        }

        public string ToJSON()
        {
            JsonSerializerSettings jsonSettings = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(this, jsonSettings);
        }
    }
}
