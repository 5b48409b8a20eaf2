/*
 * Parses a virtual machine configuration JSON document once and answers typed queries about it:
 * size, OS, disk caching and LUN, encryption keys, network cards, endpoints, tags, zones,
 * availability set, plan, licence and the disk-encryption extension. LoadVMConfiguration must run
 * first. It stores the parsed root in m_configObject, which every getter reads, and picks a power
 * schedule parser from the same text. Most getters resolve fixed JSONPath strings through
 * GetProperty. Network settings in the colon-separated layout are walked one segment at a time by
 * GetPropertyFromTokenList. Nearly every getter catches its own exceptions, logs them and returns
 * an empty, default or null value instead of throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;
using AzureSDKWrapper.AzureCommon.DevTestLab.Schedules;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Reads the powerSchedule section when its configSchemaVersion is "2" and turns it into the
    /// single power schedule entry that CAzureLegacyConfigurationParser hands back to its callers.
    /// </summary>
    class ScheduleParserV2 : IScheduleConfigParser
    {
        /// <summary>
        /// Filled once by the constructor and never left null, because a document that is not
        /// accepted gets a freshly constructed Schedule instead.
        /// </summary>
        internal AzureSDKWrapper.AzureCommon.DevTestLab.Schedules.Schedule m_schedule;
 
        /// <summary>
        /// Takes raw JSON text; text that does not parse as a JSON object makes JObject.Parse
        /// throw, and that exception is swallowed so the answer is simply false.
        /// </summary>
        internal static bool IsSupportedVersion(string vmConfigJSON)
        {
            try
            {
                JObject configObject = JObject.Parse(vmConfigJSON);
                return IsSupportedVersion(configObject);
            }
            catch (Exception)
            {
                // Simply return false.
            }
            return false;
        }
        /// <summary>
        /// Returns true only when powerSchedule.configSchemaVersion reads as the string "2". A
        /// missing section, a missing version or any other value gives false, and so does an
        /// exception from indexing a powerSchedule value that is not an object.
        /// </summary>
        internal static bool IsSupportedVersion(JObject configObject)
        {
            try
            {
                // Ensure powerSchedule is present in config, we can overlook other changes.
                if (configObject["powerSchedule"] != null
                    && configObject["powerSchedule"]["configSchemaVersion"] != null
                    && (string)configObject["powerSchedule"]["configSchemaVersion"] == "2")
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Simply return false.
            }
            return false;
        }

        private AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        /// <summary>
        /// Parses the text again rather than sharing the caller's JObject, so invalid JSON throws
        /// here; GetScheduleConfigParser calls this only after IsSupportedVersion has returned
        /// true.
        /// </summary>
        internal ScheduleParserV2(string vmConfigJSON)
        {
            JObject configObject = JObject.Parse(vmConfigJSON);
            if (IsSupportedVersion(configObject)) {
                // ToObject maps the whole powerSchedule section onto a Schedule with Newtonsoft
                // deserialisation.
                m_schedule = configObject["powerSchedule"].ToObject<AzureSDKWrapper.AzureCommon.DevTestLab.Schedules.Schedule>();
                AzureLogger.debug("Using VM Config Schedule Parser V2");
            }
            else {
                AzureLogger.debug("Unable to parse config file for VM Config Schedule Parser V2.");
                // Resort to default behaviour, i.e. return empty schedule definition.
                m_schedule = new AzureSDKWrapper.AzureCommon.DevTestLab.Schedules.Schedule();
            }
        }

        /// <summary>
        /// Builds exactly one SVirtualMachinePowerSchedule and returns it in a one-item list, so
        /// callers see one entry even when the document has no schedule properties; in that case
        /// every field keeps its default. Only an exception inside the try leaves the list empty.
        /// </summary>
        public List<SVirtualMachinePowerSchedule> GetPowerScheduleConfiguration()
        {
            List<SVirtualMachinePowerSchedule> powerScheduleList = new List<SVirtualMachinePowerSchedule>();

            try
            {
                SVirtualMachinePowerSchedule powerSchedule = new SVirtualMachinePowerSchedule();
                // If Config file did not specify any power schedule, this object would be null.
                // This means custom schedule are not supported, which is the case for AzureClassic.
                // For this case, we return a schedule with default values.
                // Which essentially means no custom schedules.
                // It is important that we return empty schedule since this type of check is use by the calling
                // method to determine whether or not custom schedules are supported.
                if (m_schedule.Properties != null)
                {
                    powerSchedule.status = m_schedule.Properties.Status;
                    powerSchedule.taskType = m_schedule.Properties.TaskType;
                    // A missing DailyRecurrence or a missing Time becomes an empty string rather
                    // than null, so the recurrence settings object is always created.
                    powerSchedule.dailyRecurrence = new SVirtualMachinePowerScheduleDailyRecurrenceSettings(m_schedule.Properties.DailyRecurrence?.Time ?? "");

                    powerSchedule.timeZoneId = m_schedule.Properties.TimeZoneId;
                    // Each notification value is null-propagated on its own. Absent
                    // NotificationSettings gives three nulls, and an absent TimeInMinutes gives a
                    // null string rather than "0"; a value of 30 becomes "30".
                    powerSchedule.notificationSettings = new SVirtualMachinePowerScheduleNotificationSettings(
                        m_schedule?.Properties.NotificationSettings?.Status,
                        m_schedule?.Properties.NotificationSettings?.TimeInMinutes?.ToString(), // Int to String conversion.
                        m_schedule?.Properties.NotificationSettings?.WebHookUrl);
                    powerSchedule.targetResourceId = m_schedule.Properties.TargetResourceId;
                }
                powerScheduleList.Add(powerSchedule);
                return powerScheduleList;
            }
            catch (Exception ex)
            {
                // The list is still empty here, because every step that can throw runs before the
                // Add.
                AzureLogger.error("Exception - [{0}].", ex.ToString());
                return powerScheduleList;
            }
        }
    }
    // Configuration parser class for Azure VM configuration file (cspVM.json).
    // This class provides functions to get VM properties from the configuration file.
    public class CAzureLegacyConfigurationParser
    {
        ///////////////////////////////////////////////////////////////////////
        ///                         CONSTANTS                               ///
        ///////////////////////////////////////////////////////////////////////
        public const string CONFIG_SCHEMA_VERSION_KEY = "configSchemaVersion";
        public const string CONFIG_SCHEMA_VERSION_V2 = "2";
        public const string CONFIG_SECTION_OBJECT_POWER_SCHEDULE = "powerSchedule";
        public const string CONFIG_SECTION_OBJECT_POWER_SCHEDULE_VERSION_VALUE = "2";


        //ARM json
        private const string ARM_VM_SIZE = "properties.hardwareProfile.vmSize";
        /// <summary>
        /// ARM paths are JSONPath expressions that SelectToken resolves from the document root.
        /// Those with {0} are filled by String.Format with a zero-based array index; for example,
        /// ARM_DATA_DISK_LUN with 2 becomes properties.storageProfile.dataDisks[2].lun.
        /// </summary>
        private const string ARM_OS_TYPE = "properties.storageProfile.osDisk.osType";
        private const string ARM_OS_DISK_CACHING = "properties.storageProfile.osDisk.caching";
        private const string ARM_DATA_DISK_CACHING = "properties.storageProfile.dataDisks[{0}].caching";
        private const string ARM_DATA_DISK_LUN = "properties.storageProfile.dataDisks[{0}].lun";
        private const string ARM_DATA_DISKS = "properties.storageProfile.dataDisks";
        /// <summary>
        /// Network paths always read the first IP configuration of the chosen card, so further IP
        /// configurations on a card are not read.
        /// </summary>
        private const string ARM_PRIVATE_IP = "networks[{0}].IpConfigurations[0].PrivateIpAddress";
        private const string ARM_PRIVATE_IP_ALLOC_TYPE = "networks[{0}].IpConfigurations[0].PrivateIpAllocationMethod";
        private const string ARM_IPCONFIG_NAME = "networks[{0}].IpConfigurations[0].Name";
        private const string ARM_NETWORK_SECURITY_GROUP = "networks[{0}].NetworkSecurityGroup.Id";
        private const string ARM_NETWORK_INTERFACE_ID = "networks[{0}].Id";
        private const string ARM_NETWORK_INTERFACE_LOCATION = "networks[{0}].Location";
        private const string ARM_NETWORK_SUBNET_ID = "networks[{0}].IpConfigurations[0].Subnet.Id";
        private const string ARM_NETWORKS = "networks";
        private const string ARM_NETWORK_TAGS = "networks[{0}].tags";
        private const string ARM_AVAILABILITY_SET_ID = "properties.availabilitySet.id";
        private const string ARM_PUBLIC_IP = "networks[{0}].IpConfigurations[0].PublicIpAddress.Id";
        /// <summary>
        /// Bracket notation lets SelectToken read top-level keys whose names contain spaces.
        /// </summary>
        private const string ARM_PUBLIC_IP_ADDRESS = "['Public IP Address']";
        private const string ARM_PUBLIC_IP_ADDRESS_ALLOCATION_TYPE = "['Public IP Allocation Type']";
        private const string ARM_DOMAIN_NAME_LABEL = "['Domain Name Label']";
        private const string ARM_FQDN = "['FQDN']";
        private const string ARM_REVERSE_FQDN = "['Reverse FQDN']";
        private const string ARM_DISK_DETAILS = "diskDetails";

        // Cx v2 config file formats for the above fields (with network index).
        private const string ARM_PRIVATE_IP_V2 = "networks:{0}:properties.ipConfigurations:0:properties.privateIPAddress";
        /// <summary>
        /// These are not JSONPath. GetListFromTokenString splits them on ':' and each piece becomes
        /// one lookup, so a piece such as properties.ipConfigurations is a single property name
        /// that contains a dot, and numeric pieces index arrays.
        /// </summary>
        private const string ARM_PRIVATE_IP_ALLOC_TYPE_V2 = "networks:{0}:properties.ipConfigurations:0:properties.privateIPAllocationMethod";
        private const string ARM_IPCONFIG_NAME_V2 = "networks:{0}:properties.ipConfigurations:0:name";
        private const string ARM_NETWORK_SECURITY_GROUP_V2 = "networks:{0}:properties.networkSecurityGroup:properties.resourceGuid";
        private const string ARM_NETWORK_INTERFACE_ID_V2 = "networks:{0}:id";
        private const string ARM_NETWORK_INTERFACE_LOCATION_V2 = "networks:{0}:location";
        private const string ARM_NETWORK_SUBNET_ID_V2 = "networks:{0}:properties.ipConfigurations:0:properties.subnet:id";
        private const string ARM_PUBLIC_IP_V2 = "networks:{0}:properties.ipConfigurations:0:properties.publicIPAddress:id";

        //Classic json
        private const string CLASSIC_VM_SIZE = "RoleSize";
        /// <summary>
        /// Classic paths replace the ARM ones only for size, OS type, OS disk caching, data disk
        /// caching and data disk LUN, and only when the parser was constructed with isClassic true.
        /// </summary>
        private const string CLASSIC_OS_TYPE = "OSVirtualHardDisk.OperatingSystem";
        private const string CLASSIC_OS_DISK_CACHING = "OSVirtualHardDisk.HostCaching";
        private const string CLASSIC_DATA_DISK_CACHING = "DataVirtualHardDisks[{0}].HostCaching";
        private const string CLASSIC_DATA_DISK_LUN = "DataVirtualHardDisks[{0}].LogicalUnitNumber";
        private const string CLASSIC_DATA_DISKS = "DataVirtualHardDisks";

        /// <summary>
        /// Also used as the key for the location of an ARM-format availability set.
        /// </summary>
        private const string VM_LOCATION = "location";

        private const string PLAN_NAME = "plan.name";
        private const string PLAN_PRODUCT = "plan.product";
        private const string PLAN_PUBLISHER = "plan.publisher";
        private const string LICENSE_TYPE = "properties.licenseType";
                
        // ADE extension fields
        private const string ADE_NAME = "resources[{0}].name";
        /// <summary>
        /// Each extension path is formatted with the index of the resources entry that
        /// GetADEExtension picked as the disk-encryption extension.
        /// </summary>
        private const string ADE_PUBLISHER = "resources[{0}].properties.publisher";
        private const string ADE_FORCE_UPDATE_TAG = "resources[{0}].properties.forceUpdateTag";
        private const string ADE_EXTENSION_TYPE = "resources[{0}].properties.type";
        private const string ADE_TYPE_HANDLER_VERSION = "resources[{0}].properties.typeHandlerVersion";
        private const string ADE_KEY_ENCRYPTION_ALGORITHM = "resources[{0}].properties.settings.KeyEncryptionAlgorithm";
        private const string ADE_VOLUME_TYPE = "resources[{0}].properties.settings.VolumeType";
        private const string ADE_ENCRYPTION_OPERATION = "resources[{0}].properties.settings.EncryptionOperation";

        //Disk fields
        private const string DISKNAME = "strName";
        /// <summary>
        /// Key names inside the per-disk objects of the disks and diskDetails sections; lookups
        /// with them are case-sensitive.
        /// </summary>
        private const string TAGNAME = "strTagName";
        private const string TAGVALUE = "strTagValue";
        private const string DISKTAGLIST = "diskTagList";

        ///////////////////////////////////////////////////////////////////////
        ///                         MEMBERS                                 ///
        ///////////////////////////////////////////////////////////////////////
        private JObject m_configObject;

        /// <summary>
        /// Set only by the constructor. It chooses between classic and ARM paths for the getters
        /// that branch on it, and every other getter ignores it.
        /// </summary>
        private bool m_IsAzureClassic;

        /// <summary>
        /// Stays null until LoadVMConfiguration succeeds, and remains null when no schedule parser
        /// accepts the document; GetPowerScheduleConfiguration checks for that.
        /// </summary>
        private IScheduleConfigParser m_scheduleParser;

        private AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;

        /// <summary>
        /// Only records the format and parses nothing. Until LoadVMConfiguration is called the root
        /// is null, so getters hit a null reference, log it and return their fallback value.
        /// </summary>
        public CAzureLegacyConfigurationParser(bool isClassic)
        {
            m_IsAzureClassic = isClassic;
        }

        ///////////////////////////////////////////////////////////////////////
        ///                         Public Functions                        ///
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Load json data in to the parser
        /// </summary>
        /// <param name="vmConfiguration">json data string</param>
        /// <returns></returns>
        public bool LoadVMConfiguration(string vmConfiguration)
        {
            try
            {
                // JObject.Parse throws for malformed text and for a top-level array or plain
                // value, so those inputs reach the catch and return false. When parsing throws,
                // the assignment never happens and any earlier m_configObject stays in place.
                m_configObject = JObject.Parse(vmConfiguration);
                if (m_configObject == null)
                {
                    AzureLogger.error("Failed to load VMconfiguration");
                    return false;
                }
                // The schedule parser is chosen from the same raw text, so it reflects this
                // document rather than an earlier one.
                m_scheduleParser = GetScheduleConfigParser(vmConfiguration);
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get property as string
        /// </summary>
        /// <param name="path">Path of property in json</param>
        /// <returns>Property value as string</returns>
        private string GetProperty(string path)
        {
            // Returns null, not the "" default, when the path matches nothing, because casting a
            // missing token yields null. The "" comes back only when SelectToken or the cast
            // throws. That happens when the path reaches an object or array, which cannot be cast
            // to string, or when no document is loaded yet.
            string property = "";
            try
            {
                //Parse and get the value
                property = (string)m_configObject.SelectToken(path);
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return property;
        }

        // Get list of tokens by delimiting tokenString into list.
        public List<string> GetListFromTokenString(string tokenString)
        {
            // Splits on every ':' with no escaping, so a property name containing a colon cannot
            // be addressed; "networks:1:id" yields ["networks", "1", "id"].
            return new List<string>(tokenString.Split(':'));
        }

        // Get property by iterating over the list of tokens in map.
        private string GetPropertyFromTokenList(List<string> tokens)
        {
            string property = null;
            try
            {
                int tokenAsInt = 0;
                JToken configObject = null;

                // Starting from root, find the json object.
                foreach (string token in tokens)
                {
                    try
                    {
                        // Reuse tokenAsInt for improved efficiency.
                        if (configObject == null)
                        {
                            // For "networks:0:id" the first step looks up the property networks,
                            // the second takes element 0 of that array and the third reads id from
                            // it.
                            configObject = m_configObject[!Int32.TryParse(token, out tokenAsInt) ? (object)token : tokenAsInt];
                        }
                        else
                        {
                            // Indexing an array with a name, or an object with a number, throws
                            // here, and the whole lookup then returns null at once.
                            configObject = configObject[!Int32.TryParse(token, out tokenAsInt) ? (object)token : tokenAsInt];
                        }
                        if (configObject == null)
                        {
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        // There can be multiple reason for exception. Most common being the key doesn't exists, but could be object type mismatch too!
                        AzureLogger.debugLow("Value of {0} doesn't exist. One of it's parent's token is null/empty.", String.Join(":", tokens));
                        return null;
                    }
                }

                // When the final value is missing, configObject is null, ToString throws, the
                // error is logged and null is returned. A string value comes back without quotes,
                // while an object or array comes back as its JSON text.
                property = configObject.ToString();
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception for token {0} - {1}", String.Join(":", tokens), ex.ToString());
            }

            return property;
        }

        /// <summary>
        /// Get the VM size from config file
        /// </summary>
        /// <returns></returns>
        public string GetVMSize()
        {
            // The path follows the format given to the constructor; the result follows
            // GetProperty, so null means the key is absent and "" means reading it failed.
            if (m_IsAzureClassic)
                return GetProperty(CLASSIC_VM_SIZE);
            else
                return GetProperty(ARM_VM_SIZE);
        }

        /// <summary>
        /// Get OS type from config file
        /// </summary>
        /// <returns></returns>
        public string GetOSType()
        {
            if (m_IsAzureClassic)
                return GetProperty(CLASSIC_OS_TYPE);
            else
                return GetProperty(ARM_OS_TYPE);
        }

        /// <summary>
        /// Get OS disk caching from config file
        /// </summary>
        /// <returns></returns>
        public string GetOSDiskCaching()
        {
            if (m_IsAzureClassic)
                return GetProperty(CLASSIC_OS_DISK_CACHING);
            else
                return GetProperty(ARM_OS_DISK_CACHING);
        }

        /// <summary>
        /// GetDataDiskCachingAndLUN
        /// </summary>
        /// <param name="diskName"></param>
        /// <param name="caching"></param>
        /// <param name="lun"></param>
        public void GetDataDiskCachingAndLUN(string diskName, out string caching, out int lun)
        {
            // Defaults are set first so the out parameters hold values on every path. A disk that
            // is not found, a missing data disk array or any failure leaves caching "" and lun 0,
            // which is indistinguishable from a real LUN 0.
            caching = "";
            lun = 0;

            try
            {
                string path = "";
                if (m_IsAzureClassic)
                    path = CLASSIC_DATA_DISKS;
                else
                    path = ARM_DATA_DISKS;

                //Parse and get the data disks
                JArray dataDiskNode = m_configObject.SelectToken(path) as JArray;

                // When the data disk section is missing or is not an array, the as-cast gives null
                // and Count throws; the exception is logged and the defaults stay in place.
                for (int j = 0; j < dataDiskNode.Count; ++j)
                {
                    //Check for mis-match in data disk counts in json
                    if (m_IsAzureClassic)
                    {
                        // Classic disks are matched on the key Name and ARM disks on name.
                        // Matching is exact and case-sensitive, and the break makes the first
                        // match win.
                        if (String.Compare((string)dataDiskNode[j]["Name"], diskName) == 0)
                        {
                            caching = GetProperty(String.Format(CLASSIC_DATA_DISK_CACHING, j));
                            // The LUN cast throws when lun is absent or not numeric. Caching is
                            // already set by then, so the caller can get a caching value with lun
                            // still 0.
                            lun = (int)m_configObject.SelectToken(String.Format(CLASSIC_DATA_DISK_LUN, j));
                            break;
                        }
                    }
                    else
                    {
                        if (String.Compare((string)dataDiskNode[j]["name"], diskName) == 0)
                        {
                            caching = GetProperty(String.Format(ARM_DATA_DISK_CACHING, j));
                            lun = (int)m_configObject.SelectToken(String.Format(ARM_DATA_DISK_LUN, j));
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                AzureLogger.error("GetDataDiskCachingAndLUN Exception: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Get private IP address from config file
        /// </summary>
        /// <returns></returns>
        public string GetPrivateIP(int nicIdentifier)
        {
            // Reads only the JSONPath layout; it does not probe the colon-separated layout that
            // GetNetworkConfiguration tries first.
            string path = String.Format(ARM_PRIVATE_IP, nicIdentifier);
            return GetProperty(path);
        }

        /// <summary>
        /// Get private IP allocation type from the config file
        /// </summary>
        /// <returns></returns>
        public string GetPrivateIPAllocType(int nicIdentifier)
        {
            string path = String.Format(ARM_PRIVATE_IP_ALLOC_TYPE, nicIdentifier);
            return GetProperty(path);
        }

        /// <summary>
        /// Get end point configuration for a VM (Azure classic specific)
        /// </summary>
        /// <returns></returns>
        public List<EndPoint> GetEndPoints()
        {
            // Reads the classic layout. Only ConfigurationSets entries whose ConfigurationSetType
            // is NetworkConfiguration contribute, and each of their InputEndpoints becomes one
            // EndPoint.
            List<EndPoint> endpointList = new List<EndPoint>();

            try
            {
                // Without a ConfigurationSets key the foreach throws on null, which is logged and
                // gives an empty list; an error partway through keeps the endpoints already added.
                foreach (JObject networkconfig in m_configObject["ConfigurationSets"])
                {
                    if ((string)networkconfig["ConfigurationSetType"] != "NetworkConfiguration")
                        continue;

                    foreach (JObject endpoint in networkconfig["InputEndpoints"])
                    {
                        EndPoint newendPoint = new EndPoint();
                        newendPoint.name = (string)endpoint["Name"];
                        // The int casts throw on a missing or non-numeric port, which ends the
                        // scan at that endpoint.
                        newendPoint.privatePort = (int)endpoint["LocalPort"];
                        newendPoint.publicPort = (int)endpoint["Port"];
                        newendPoint.protocol = (string)endpoint["Protocol"];

                        endpointList.Add(newendPoint);
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
            }

            return endpointList;
        }

        /// <summary>
        /// Get Tag list for a VM (azure resource manager VM specific)
        /// </summary>
        /// <returns></returns>
        public bool GetVirtualMachineTags(ref Dictionary<string, string> tags)
        {
            // The caller supplies the dictionary, which must not be null. Tag names already
            // present are overwritten rather than rejected. On failure, the tags copied so far
            // stay in the dictionary while false is returned.
            try
            {
                if (m_configObject["tags"] != null)
                {
                    foreach (JProperty tag in m_configObject["tags"])
                    {
                        tags[tag.Name] = (string)tag.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get Availability Zones configured for the VM (azure resource manager VM specific)
        /// </summary>
        /// <returns></returns>
        public bool GetAvailabilityZones(ref List<string> avZones)
        {
            // avZones is replaced only when a zones key exists, so without one the caller's list
            // is left untouched and true is returned. A zones value that cannot be read as a list
            // of strings returns false.
            try
            {
                if (m_configObject["zones"] != null)
                {
                    avZones = JsonConvert.DeserializeObject<List<string>>(m_configObject["zones"].ToString());
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("GetAvailabilityZones Exception- {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get availability set identifier from config file
        /// </summary>
        /// <returns></returns>
        public string GetAvailabilitySetId()
        {
            return GetProperty(ARM_AVAILABILITY_SET_ID);
        }

        /// <summary>
        /// Get VM location from config file
        /// </summary>
        /// <returns></returns>
        public string GetVMLocation()
        {
            return GetProperty(VM_LOCATION);
        }

        /// <summary>
        /// Get encryption key and key encryption key settings
        /// </summary>
        /// <returns>List of SDiskInfoLib</returns>
        public List<SDiskInfoLib> GetEncryptionSettings()
        {
            // The disks entry holds a JSON array stored as text, so it is parsed a second time
            // here. The method returns null when that entry is missing or empty, an empty list for
            // an empty array, and the disks collected so far when an error occurs.
            List<SDiskInfoLib> diskList = new List<SDiskInfoLib>();

            try
            {
                // The OS disk name is compared exactly and case-sensitively with each entry's
                // strName to flag the OS disk.
                string os_disk_name = GetProperty("properties.storageProfile.osDisk.name");

                // Parse op_disk from VMEncryptionStatus
                string disks = (string)m_configObject["disks"];
                if (string.IsNullOrEmpty(disks))
                {
                    return null;
                }
                // A disks string that holds something other than a JSON array makes this cast
                // throw, and the method ends in the catch with an empty list.
                JArray tmpdisks = (JArray)JsonConvert.DeserializeObject(disks);

                if (tmpdisks != null)
                {
                    foreach (JObject disk in tmpdisks)
                    {
                        if (disk != null)
                        {
                            SDiskInfoLib diskInfo = new SDiskInfoLib();
                            diskInfo.strName = (string)disk[DISKNAME];

                            if (String.Equals(os_disk_name, diskInfo.strName))
                            {
                                diskInfo.isOSDisk = true;
                            }

                            // For case of BEK/KEK at the VM level:
                            // If this vm is not encrypted, there won't be any diskEncryptionKey or keyEncryptionKey at the VM level, even though it might have at the diskDetail level.
                            // BEK/KEK's are currently stored at 2 levels : VM level and Disk level
                            JToken disk_ek = disk["encryptionSettings"];

                            // Settings are taken only when encryptionSettings has content and
                            // bEnabled reads "True" in any letter case. Otherwise the disk is
                            // still added, without encryption settings.
                            if (disk_ek != null && disk_ek.HasValues 
                                && String.Compare((string)disk_ek["bEnabled"], "True", true) == 0)
                            {
                                SEncryptionSettings diskEncryptionSettings = new SEncryptionSettings();
                                diskEncryptionSettings.bEnabled = true;

                                diskEncryptionSettings.diskEncryptionKey = new SKeySettings();
                                // A missing diskEncryptionKey makes the next reads throw on null.
                                // That stops the whole scan in the catch and drops this disk and
                                // all later ones.
                                JToken ek = disk_ek["diskEncryptionKey"];
                                diskEncryptionSettings.diskEncryptionKey.strId = (string)ek["strId"];
                                diskEncryptionSettings.diskEncryptionKey.strVaultId = (string)ek["strVaultId"];

                                // The key encryption key is optional; without it keyEncryptionKey
                                // stays unset and only the disk encryption key is carried.
                                JToken kek = disk_ek["keyEncryptionKey"];

                                // KEK may not always be present for some non-default scenarios
                                if (kek != null && kek.HasValues)
                                {
                                    diskEncryptionSettings.keyEncryptionKey = new SKeySettings();
                                    diskEncryptionSettings.keyEncryptionKey.strId = (string)kek["strId"];
                                    diskEncryptionSettings.keyEncryptionKey.strVaultId = (string)kek["strVaultId"];
                                }
                                diskInfo.encryptionSettings = diskEncryptionSettings;
                            }
                            diskList.Add(diskInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return diskList;
       }

        /// <summary>
        /// Get VM Disk configuration
        /// </summary>
        /// <returns></returns>
        public List<SDiskInfoLib> GetVMDiskConfiguration()
        {
            string method = "GetVMDiskConfiguration";
            
            List<SDiskInfoLib> disksList = new List<SDiskInfoLib>();

            try
            {                
                // diskDetails is the only node where we have the disk details present with the disk lun information as well.
                // diskDetails will be an array for azure resournce manager
                if (m_configObject[ARM_DISK_DETAILS] != null)
                {                    
                    // The cast throws when diskDetails is present but is not an array; the error
                    // is logged and an empty list is returned.
                    JArray configObject = (JArray)m_configObject[ARM_DISK_DETAILS];
                    foreach (var disk in configObject)
                    {
                        SDiskInfoLib diskInfo = new SDiskInfoLib();
                        // Each element is deserialised whole into one SDiskInfoLib, and the list
                        // keeps array order.
                        diskInfo = JsonConvert.DeserializeObject<SDiskInfoLib>(disk.ToString());
                        disksList.Add(diskInfo);
                    }                                        
                }
                else
                { 
                    // A missing diskDetails section is logged as an error and gives an empty list,
                    // the same result as a present but empty array.
                    AzureLogger.Error(method, "Unable to find data disks from the Source VM config file...");
                    return disksList;
                }
                    
            }
            catch (Exception ex)
            {
                AzureLogger.Error(method, "Exception- {0}", ex.ToString());
            }

            return disksList;
        }

        /// <summary>
        /// Get network card configuration
        /// </summary>
        /// <returns></returns>
        public List<SNetworkCardInfoLib> GetNetworkConfiguration()
        {
            List<SNetworkCardInfoLib> networkList = new List<SNetworkCardInfoLib>();

            try
            {
                //Parse and get the configuration node
                if (m_configObject[ARM_NETWORKS] != null)
                {
                    // Children().Count() counts the items of the networks array. Each index from 0
                    // to that count minus one becomes one card, in array order.
                    int numberOfNetworkNodes = m_configObject[ARM_NETWORKS].Children().Count();
                    String path = "";

                    for (int nicCountIndex = 0; nicCountIndex < numberOfNetworkNodes; nicCountIndex++)
                    {
                        SNetworkCardInfoLib nicInfoObj = new SNetworkCardInfoLib();

                        // Check if the configuration is using v2 format.
                        // Ideally we should look for the api version instead (i.e. if api version is set to 2017-12-01), but
                        // Since the configuration file is built using the API response of Azure, api version for networks in the config file
                        // won't say the api version which was used in figure them out.
                        if (GetPropertyFromTokenList(GetListFromTokenString(String.Format(ARM_PRIVATE_IP_V2, nicCountIndex))) == null)
                        {
                            //Parse and get the values
                            path = String.Format(ARM_PRIVATE_IP, nicCountIndex);
                            // Reaching this branch means the colon-path probe for this card's
                            // private IP returned null, so the card is read through the JSONPath
                            // layout. A colon-layout card without a private IP also lands here.
                            // Because the probe runs per card, different cards in one document can
                            // be read with different layouts.
                            nicInfoObj.privateIPAddress = GetProperty(path);

                            path = String.Format(ARM_PRIVATE_IP_ALLOC_TYPE, nicCountIndex);
                            nicInfoObj.privateIPAllocType = GetProperty(path);

                            path = String.Format(ARM_IPCONFIG_NAME, nicCountIndex);
                            nicInfoObj.ipconfigName = GetProperty(path);

                            path = String.Format(ARM_NETWORK_INTERFACE_ID, nicCountIndex);
                            nicInfoObj.id = GetProperty(path);

                            path = String.Format(ARM_NETWORK_SUBNET_ID, nicCountIndex);
                            nicInfoObj.subnet = GetProperty(path);

                            path = String.Format(ARM_NETWORK_SECURITY_GROUP, nicCountIndex);
                            nicInfoObj.securityGroup = GetProperty(path);

                            path = String.Format(ARM_PUBLIC_IP, nicCountIndex);
                            nicInfoObj.publicIPAddressId = GetProperty(path);
                        }
                        else
                        {
                            // Path to retrieve for cx v2 format.

                            //Parse and get the values
                            path = String.Format(ARM_PRIVATE_IP_V2, nicCountIndex);
                            // Colon-path lookups return null for any missing piece, whereas the
                            // JSONPath branch returns null for missing keys and "" on errors.
                            nicInfoObj.privateIPAddress = GetPropertyFromTokenList(GetListFromTokenString(path));

                            path = String.Format(ARM_PRIVATE_IP_ALLOC_TYPE_V2, nicCountIndex);
                            nicInfoObj.privateIPAllocType = GetPropertyFromTokenList(GetListFromTokenString(path));

                            path = String.Format(ARM_IPCONFIG_NAME_V2, nicCountIndex);
                            nicInfoObj.ipconfigName = GetPropertyFromTokenList(GetListFromTokenString(path));

                            path = String.Format(ARM_NETWORK_INTERFACE_ID_V2, nicCountIndex);
                            nicInfoObj.id = GetPropertyFromTokenList(GetListFromTokenString(path));

                            path = String.Format(ARM_NETWORK_SUBNET_ID_V2, nicCountIndex);
                            nicInfoObj.subnet = GetPropertyFromTokenList(GetListFromTokenString(path));

                            path = String.Format(ARM_NETWORK_SECURITY_GROUP_V2, nicCountIndex);
                            nicInfoObj.securityGroup = GetPropertyFromTokenList(GetListFromTokenString(path));

                            path = String.Format(ARM_PUBLIC_IP_V2, nicCountIndex);
                            nicInfoObj.publicIPAddressId = GetPropertyFromTokenList(GetListFromTokenString(path));
                        }
                        // Location falls back to the colon-separated path; the public address
                        // fields are read the same way for both layouts.
                        path = String.Format(ARM_NETWORK_INTERFACE_LOCATION, nicCountIndex);
                        nicInfoObj.location = GetProperty(path) ?? GetPropertyFromTokenList(GetListFromTokenString(String.Format(ARM_NETWORK_INTERFACE_LOCATION_V2, nicCountIndex)));

                        path = String.Format(ARM_PUBLIC_IP_ADDRESS, nicCountIndex);
                        nicInfoObj.publicIPaddress = GetProperty(path);

                        path = String.Format(ARM_DOMAIN_NAME_LABEL, nicCountIndex);
                        nicInfoObj.domainNameLabel = GetProperty(path);

                        path = String.Format(ARM_FQDN, nicCountIndex);
                        nicInfoObj.fqdn = GetProperty(path);

                        path = String.Format(ARM_PUBLIC_IP_ADDRESS_ALLOCATION_TYPE, nicCountIndex);
                        nicInfoObj.publicIpAllocationType = GetProperty(path);

                        // GetNicTagsByIndex gives an empty list for a card without tags and null
                        // if reading them fails.
                        nicInfoObj.tags = GetNicTagsByIndex(nicCountIndex);

                        networkList.Add(nicInfoObj);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception drops the card being built and every later card; cards already
                // added are still returned.
                AzureLogger.error("Exception- {0}", ex.ToString());
            }

            return networkList;
        }

        /// <summary>
        /// Get PowerSchedule Configuration. Parser is determined using the version specifid in Config file.
        /// </summary>
        /// <returns></returns>
        public List<SVirtualMachinePowerSchedule> GetPowerScheduleConfiguration()
        {
            // The schedule parser exists only in case the config was loaded. In case the class wasn't initialized, we would need to return empty.
            if (m_scheduleParser == null)
            {
                // Without a loaded document, or when no schedule format was accepted, callers get
                // an empty list. A loaded V2 parser instead returns one entry, possibly with
                // default values.
                return new List<SVirtualMachinePowerSchedule>();
            }
            return m_scheduleParser.GetPowerScheduleConfiguration();
        }

        /// <summary>
        /// Get availability set configuration
        /// </summary>
        /// <returns>SAvailabilitySetInfoLib</returns>
        public SAvailabilitySetInfoLib GetAvailabilitySetConfiguration()
        {
            SAvailabilitySetInfoLib availabilitySetInfo = new SAvailabilitySetInfoLib();

            try
            {
                // Returns null when there is no availabilitySet key or when reading it fails, and
                // a filled object otherwise.
                if (m_configObject["availabilitySet"] != null)
                {
                    JObject availabilitySetInfoObj = (JObject)m_configObject["availabilitySet"];

                    // arm format
                    if (availabilitySetInfoObj["properties.platformFaultDomainCount"] != null)
                    {
                        availabilitySetInfo.Location = (string)availabilitySetInfoObj[VM_LOCATION];
                        // The int casts throw on a missing or non-numeric count, so the method
                        // returns null rather than a partly filled object.
                        availabilitySetInfo.PlatformFaultDomainCount = (int)availabilitySetInfoObj["properties.platformFaultDomainCount"];
                        availabilitySetInfo.PlatformUpdateDomainCount = (int)availabilitySetInfoObj["properties.platformUpdateDomainCount"];

                        if (availabilitySetInfoObj["tags"] != null)
                            availabilitySetInfo.Tags = JsonConvert.DeserializeObject<Dictionary<string, string>>(availabilitySetInfoObj["tags"].ToString());

                    }
                    // classic format
                    else
                    {
                        // The classic layout uses the capitalised keys Location,
                        // PlatformFaultDomainCount, PlatformUpdateDomainCount and Tags, and these
                        // lookups are case-sensitive.
                        availabilitySetInfo.Location = (string)availabilitySetInfoObj["Location"];
                        availabilitySetInfo.PlatformFaultDomainCount = (int)availabilitySetInfoObj["PlatformFaultDomainCount"];
                        availabilitySetInfo.PlatformUpdateDomainCount = (int)availabilitySetInfoObj["PlatformUpdateDomainCount"];
                        
                        if (availabilitySetInfoObj["Tags"] != null)
                            availabilitySetInfo.Tags = JsonConvert.DeserializeObject<Dictionary<string, string>>(availabilitySetInfoObj["Tags"].ToString());
                    }

                    return availabilitySetInfo;
                }
                else
                {
                    AzureLogger.debug("No AvailabilitySet information present in Config file.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("GetAvailabilitySetConfiguration Exception - [{0}].", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Get vm plan name
        /// </summary>
        /// <returns>Plan name string</returns>
        public string GetPlanName()
        {
            // Plan and licence getters return null when the key is absent; a VM without a plan
            // section gives null for all three plan values.
            return GetProperty(PLAN_NAME);
        }

        /// <summary>
        /// Get vm plan product
        /// </summary>
        /// <returns>Plan product string</returns>
        public string GetPlanProduct()
        {
            return GetProperty(PLAN_PRODUCT);
        }

        /// <summary>
        /// Get vm plan publisher
        /// </summary>
        /// <returns>Plan publisher string</returns>
        public string GetPlanPublisher()
        {
            return GetProperty(PLAN_PUBLISHER);
        }

        /// <summary>
        /// Get vm license type
        /// </summary>
        /// <returns>license typer</returns>
        public string GetLicenseType()
        {
            return GetProperty(LICENSE_TYPE);
        }

        /// <summary>
        /// Get ADE extension parameters
        /// </summary>
        /// <returns>JObject of ADE object</returns>
        public JObject GetADEExtension()
        {
            // Scans resources in order and returns the first entry whose type contains
            // "extensions" and whose name contains "AzureDiskEncryption", copied into a new flat
            // JObject. It returns null when nothing matches or when resources is absent.
            JObject ADEObject = null;
            try
            {
                if (m_configObject["resources"] != null)
                {
                    int resourceCount = m_configObject["resources"].Children().Count();
                    for (int resourceIndex = 0; resourceIndex < resourceCount; resourceIndex++)
                    {
                        // Contains is case-sensitive. A resource without a type makes GetProperty
                        // return null, Contains then throws, and the method returns null even if a
                        // later resource would have matched.
                        if (GetProperty(String.Format("resources[{0}].type", resourceIndex)).Contains("extensions"))
                        {
                            if (GetProperty(String.Format(ADE_NAME, resourceIndex)).Contains("AzureDiskEncryption"))
                            {
                                // Every value comes from GetProperty, so an absent setting appears
                                // as a null value in the returned object rather than being left
                                // out.
                                ADEObject = new JObject {
                                    {"encryptionOperation", GetProperty(String.Format(ADE_ENCRYPTION_OPERATION, resourceIndex))},
                                    { "name", GetProperty(String.Format(ADE_NAME, resourceIndex)) },
                                    { "publisher", GetProperty(String.Format(ADE_PUBLISHER, resourceIndex)) },
                                    { "forceUpdateTag", GetProperty(String.Format(ADE_FORCE_UPDATE_TAG, resourceIndex)) },
                                    { "type", GetProperty(String.Format(ADE_EXTENSION_TYPE, resourceIndex)) },
                                    { "typeHandlerVersion", GetProperty(String.Format(ADE_TYPE_HANDLER_VERSION, resourceIndex)) },
                                    { "keyEncryptionAlgorithm", GetProperty(String.Format(ADE_KEY_ENCRYPTION_ALGORITHM, resourceIndex)) },
                                    { "volumeType", GetProperty(String.Format(ADE_VOLUME_TYPE, resourceIndex)) }
                                };
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                AzureLogger.error("GetADEExtension: Exception - {0}", ex.ToString());
                ADEObject = null;
            }
            return ADEObject;
        }

        /// <summary>
        /// Get Disk tags
        /// </summary>
        /// <param name="diskName"></param>
        /// <returns>List of disk tags</returns>
        public List<STagInfoLib> GetDiskTags(String diskName)
        {
            List<STagInfoLib> diskTagList = new List<STagInfoLib>();

            try
            {
                string path = "";
                path = ARM_DISK_DETAILS;

                // diskDetails will be an array for ARM vm
                JArray configObject = m_configObject.SelectToken(path) as JArray;
                
                // A missing diskDetails section gives an empty list rather than null.
                if (configObject != null)
                {
                    foreach (JObject disk in configObject)
                    {
                        // Disk names match ignoring case, and every matching entry contributes, so
                        // two entries with the same name give the combined tags of both.
                        if (disk[DISKNAME] != null && String.Compare((string)disk[DISKNAME], diskName, true) == 0)
                        {
                            // A matching disk without a diskTagList array makes the foreach throw
                            // on null, and the method returns null. A tag missing strTagName or
                            // strTagValue ends the same way.
                            foreach (JObject tag in disk[DISKTAGLIST] as JArray)
                            {
                                STagInfoLib diskTag = new STagInfoLib();
                                diskTag.strTagName = tag.GetValue(TAGNAME).ToString();
                                diskTag.strTagValue = tag.GetValue(TAGVALUE).ToString();
                                diskTagList.Add(diskTag);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("GetDiskTags: Exception - {0}", ex.ToString());
                return null;
            }
            return diskTagList;
        }

        /// <summary>
        /// Get Nic tags
        /// </summary>
        /// <param name="nicIdentifier"></param>
        /// <returns>List of Nic tags</returns>
        public List<STagInfoLib> GetNicTagsByIndex(int nicIdentifier)
        {
            List<STagInfoLib> nicTagList = new List<STagInfoLib>();

            try
            {
                JArray networkInterfaces = m_configObject.SelectToken(ARM_NETWORKS) as JArray;

                // The loop only locates the element at nicIdentifier. An index outside the array,
                // a negative index or a missing networks section leaves the list empty.
                for (int networkInterface = 0; networkInterface < networkInterfaces?.Count; ++networkInterface)
                {
                    if (networkInterface == nicIdentifier)
                    {
                        // Tags is matched ignoring case, so both tags and Tags are accepted. A
                        // card element that is not an object makes the cast throw, and the method
                        // returns null.
                        JToken tags = ((JObject)networkInterfaces[networkInterface]).GetValue("Tags", StringComparison.OrdinalIgnoreCase);
                        if (tags == null)
                        {
                            // There are no tags for this nic.
                            break;
                        }
                        // NIC: Tags
                        foreach (JProperty tag in tags)
                        {
                            // Each tag property becomes one entry; a value that cannot be cast to
                            // string throws, and the method returns null.
                            STagInfoLib nicTag = new STagInfoLib();
                            nicTag.strTagName = tag.Name;
                            nicTag.strTagValue = ((string)tag.Value);
                            nicTagList.Add(nicTag);
                        }
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                AzureLogger.error("GetNICTags Exception - {0}", ex.ToString());
                return null;
            }
            return nicTagList;
        }

        // Static methods

        // Used to initialize the appropriate configuration parser. 
        // returns null if not able to find appropriate configuration parse.
        static internal IScheduleConfigParser GetScheduleConfigParser(string vmConfigJSON)
        {
            // Try parsing with v2 first.
            if (ScheduleParserV2.IsSupportedVersion(vmConfigJSON))
            {
                // Checked before V1, so a document marked as version 2 always gets the V2 parser,
                // even if the V1 check would also accept it.
                return new ScheduleParserV2(vmConfigJSON);
            }
            if (ScheduleParserV1.IsSupportedVersion(vmConfigJSON))
            {
                return new ScheduleParserV1(vmConfigJSON);
            }
            // LoadVMConfiguration stores this null when neither parser accepts the document, and
            // GetPowerScheduleConfiguration then returns an empty list.
            return null;
        }
    }
}
