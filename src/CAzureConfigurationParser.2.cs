/*
 * Reads a virtual machine's configuration, supplied as JSON text, and answers questions about its
 * size, OS, disks, network cards, endpoints, tags, zones, availability set, power schedules,
 * marketplace plan, license type and disk encryption. LoadVMConfiguration must run first, because
 * it parses the text into the shared JObject that the getters read. The constructor's classic flag
 * picks between classic and ARM property paths for size, OS and data disk lookups. Most getters
 * call GetProperty, which resolves a dotted path with SelectToken. Newer network entries, whose
 * keys themselves contain dots, are walked one segment at a time through GetListFromTokenString
 * and GetPropertyFromTokenList. Lookup errors are logged and become null, empty or default results
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper
{
    public class CAzureConfigurationParser
    {
        /// <summary>
        /// Every error and debug message from this parser goes to the process-wide logger instance.
        /// </summary>
        AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance; 

        /// <summary>
        /// Null until LoadVMConfiguration succeeds, and the getters index into it directly. A load
        /// that later fails with a parse exception never reaches the assignment, so the previously
        /// loaded document stays in place.
        /// </summary>
        private JObject m_configObject;
        /// <summary>
        /// Fixed at construction. When true, VM size, OS type, OS disk caching and data disk
        /// lookups use the CLASSIC_ paths; all other getters use ARM or format-neutral paths either
        /// way.
        /// </summary>
        private bool m_IsAzureClassic;

        /// <summary>
        /// SelectToken paths into an ARM VM resource. The dataDisks entries take the array index
        /// found by GetDataDiskCachingAndLUN through string.Format.
        /// </summary>
        private const string ARM_VM_SIZE = "properties.hardwareProfile.vmSize";
        private const string ARM_OS_TYPE = "properties.storageProfile.osDisk.osType";
        private const string ARM_OS_DISK_CACHING = "properties.storageProfile.osDisk.caching";
        private const string ARM_DATA_DISK_CACHING = "properties.storageProfile.dataDisks[{0}].caching";
        private const string ARM_DATA_DISK_LUN = "properties.storageProfile.dataDisks[{0}].lun";
        private const string ARM_DATA_DISKS = "properties.storageProfile.dataDisks";

        /// <summary>
        /// {0} is the network card's position in the top-level networks array, and only the first
        /// IP configuration of each card is read. These are the older-format paths resolved with
        /// SelectToken.
        /// </summary>
        private const string ARM_PRIVATE_IP = "networks[{0}].IpConfigurations[0].PrivateIpAddress";
        private const string ARM_PRIVATE_IP_ALLOC_TYPE = "networks[{0}].IpConfigurations[0].PrivateIpAllocationMethod";
        private const string ARM_NETWORK_SECURITY_GROUP = "networks[{0}].NetworkSecurityGroup.Id";
        private const string ARM_NETWORK_INTERFACE_ID = "networks[{0}].Id";
        private const string ARM_NETWORK_INTERFACE_LOCATION = "networks[{0}].Location";
        private const string ARM_NETWORK_SUBNET_ID = "networks[{0}].IpConfigurations[0].Subnet.Id";
        private const string ARM_AVAILABILITY_SET_ID = "properties.availabilitySet.id";
        private const string ARM_PUBLIC_IP = "networks[{0}].IpConfigurations[0].PublicIpAddress.Id";
        /// <summary>
        /// Bracket notation is needed because these top-level keys contain spaces. They carry no
        /// {0} placeholder, so string.Format leaves them unchanged and every network card reads the
        /// same keys.
        /// </summary>
        private const string ARM_PUBLIC_IP_ADDRESS = "['Public IP Address']";
        private const string ARM_PUBLIC_IP_ADDRESS_ALLOCATION_TYPE = "['Public IP Allocation Type']";
        private const string ARM_DOMAIN_NAME_LABEL = "['Domain Name Label']";
        private const string ARM_FQDN = "['FQDN']";
        private const string ARM_REVERSE_FQDN = "['Reverse FQDN']";

        /// <summary>
        /// {0} is the index into the top-level schedules array, filled in by
        /// GetPowerScheduleConfiguration.
        /// </summary>
        private const string ARM_VM_SCHEDULE_STATUS = "schedules[{0}].status";
        private const string ARM_VM_SCHEDULE_TASK_TYPE = "schedules[{0}].taskType";
        private const string ARM_VM_SCHEDULE_DAILY_RECURRENCE_TIME = "schedules[{0}].dailyRecurrence.time";
        private const string ARM_VM_SCHEDULE_TIME_ZONE_ID = "schedules[{0}].timeZoneId";
        private const string ARM_VM_SCHEDULE_NOTIF_STATUS = "schedules[{0}].notificationSettings.status";
        private const string ARM_VM_SCHEDULE_NOTIF_TIME = "schedules[{0}].notificationSettings.timeInMinutes";
        private const string ARM_VM_SCHEDULE_NOTIF_WEBHOOKURL = "schedules[{0}].notificationSettings.webhookUrl";
        private const string ARM_VM_SCHEDULE_TARGET_RES_ID = "schedules[{0}].targetResourceId";

        // ARM Config Files for Windows 8.4 +
        private const string ARM_PRIVATE_IP_V2 = "networks:{0}:properties.ipConfigurations:0:properties.privateIPAddress";
        /// <summary>
        /// Colon-separated paths are not JSONPath. GetPropertyFromTokenList splits them on ':' so
        /// that a segment such as properties.ipConfigurations is looked up as one key containing a
        /// dot, and a numeric segment such as 0 becomes an array index.
        /// </summary>
        private const string ARM_PRIVATE_IP_ALLOC_TYPE_V2 = "networks:{0}:properties.ipConfigurations:0:properties.privateIPAllocationMethod";
        private const string ARM_NETWORK_SECURITY_GROUP_V2 = "networks:{0}:properties.networkSecurityGroup:properties.resourceGuid";
        private const string ARM_NETWORK_INTERFACE_ID_V2 = "networks:{0}:id";
        private const string ARM_NETWORK_INTERFACE_LOCATION_V2 = "networks:{0}:location";
        private const string ARM_NETWORK_SUBNET_ID_V2 = "networks:{0}:properties.ipConfigurations:0:properties.subnet:id";
        private const string ARM_PUBLIC_IP_V2 = "networks:{0}:properties.ipConfigurations:0:properties.publicIPAddress:id";

        // CLASSIC VM SECTION
        private const string CLASSIC_VM_SIZE = "RoleSize";
        /// <summary>
        /// Classic configurations use PascalCase property names, and data disks are matched on
        /// "Name" rather than "name".
        /// </summary>
        private const string CLASSIC_OS_TYPE = "OSVirtualHardDisk.OperatingSystem";
        private const string CLASSIC_OS_DISK_CACHING = "OSVirtualHardDisk.HostCaching";
        private const string CLASSIC_DATA_DISK_CACHING = "DataVirtualHardDisks[{0}].HostCaching";
        private const string CLASSIC_DATA_DISK_LUN = "DataVirtualHardDisks[{0}].LogicalUnitNumber";
        private const string CLASSIC_DATA_DISKS = "DataVirtualHardDisks";

        /// <summary>
        /// Used both as a SelectToken path on the whole document and as a plain key on the
        /// availabilitySet object.
        /// </summary>
        private const string VM_LOCATION = "location";

        // ARM Config Files for Windows 8.5
        private const string PLAN_NAME = "plan.name";
        /// <summary>
        /// Read from the top level of the document with GetProperty, which returns null when the
        /// plan or license is absent.
        /// </summary>
        private const string PLAN_PRODUCT = "plan.product";
        private const string PLAN_PUBLISHER = "plan.publisher";
        private const string LICENSE_TYPE = "properties.licenseType";

        // ADE extension
        private const string ADE_NAME = "resources[{0}].name";
        /// <summary>
        /// {0} is the index of the matching entry in the resources array, found by GetADEExtension.
        /// </summary>
        private const string ADE_PUBLISHER = "resources[{0}].properties.publisher";
        private const string ADE_FORCE_UPDATE_TAG = "resources[{0}].properties.forceUpdateTag";
        private const string ADE_EXTENSION_TYPE = "resources[{0}].properties.type";
        private const string ADE_TYPE_HANDLER_VERSION = "resources[{0}].properties.typeHandlerVersion";
        private const string ADE_KEY_ENCRYPTION_ALGORITHM = "resources[{0}].properties.settings.KeyEncryptionAlgorithm";
        private const string ADE_VOLUME_TYPE = "resources[{0}].properties.settings.VolumeType";
        private const string ADE_ENCRYPTION_OPERATION = "resources[{0}].properties.settings.EncryptionOperation";
              
        /// <summary>
        /// The classic flag cannot change afterwards, so a configuration in the other format needs
        /// a new parser.
        /// </summary>
        public CAzureConfigurationParser(bool isClassic)
        {
            m_IsAzureClassic = isClassic;
        }

        /// <summary>
        /// This function loads the VM configuration json passed as string.
        /// </summary>
        /// <param name="vmConfiguration">VM configuration json</param>
        /// <returns>true on success, flase on failure</returns>
        public bool LoadVMConfiguration(string vmConfiguration)
        {
            try
            {
                // JObject.Parse throws on invalid JSON or on a top-level array, and the catch
                // below turns that into false.
                m_configObject = JObject.Parse(vmConfiguration);
                if (m_configObject == null)
                {
                    AzureLogger.error("Failed to load VMconfiguration");
                    return false;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// SelectToken returns null for a missing path, so an absent property yields null. The
        /// empty-string start value survives only when the lookup throws, for example when the cast
        /// to string fails on an object or array token. A call before a successful load throws on
        /// the null object and also yields "".
        /// </summary>
        private string GetProperty(string path)
        {
            string value = "";
            try
            {
                value = (string)m_configObject.SelectToken(path);
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return value;
        }

        /// <summary>
        /// Splits on every ':' with no escaping. For example, "networks:1:id" becomes ["networks",
        /// "1", "id"]. A null argument throws, since nothing here catches it.
        /// </summary>
        public List<string> GetListFromTokenString(string tokenString)
        {
            return new List<string>(tokenString.Split(':'));
        }

        /// <summary>
        /// Walks the tokens from the document root, using numeric tokens as array indices and all
        /// others as property names. A missing key gives a null token, so the next step throws and
        /// the inner catch returns null. A missing final key makes ToString throw in the outer try,
        /// which also leaves null. A string value comes back without quotes, while an object or
        /// array comes back as its JSON text.
        /// </summary>
        private string GetPropertyFromTokenList(List<string> tokens)
        {
            string value = null;

            try
            {
                int n = 0;
                JToken jsonToken = null;
                bool isFirstToken = true;

                foreach (var token in tokens)
                {
                    try
                    {
                        if(isFirstToken)
                        {
                            // The first token indexes the root JObject. A numeric first token
                            // would be passed as an int key, which JObject's indexer rejects, so
                            // paths must start with a property name.
                            jsonToken = m_configObject[int.TryParse(token, out n) ? n : (object)token];
                            isFirstToken = false;
                        }
                        else
                        {
                            // An index past the end of an array throws here as well, so an absent
                            // network card also reads as null rather than failing the caller.
                            jsonToken = jsonToken[int.TryParse(token, out n) ? n : (object)token];
                        }
                    }
                    catch(Exception e)
                    {
                        AzureLogger.debugLow("Value of {0} doesn't exist. One of it's parent's token is null/empty.", string.Join(":", tokens));
                        return null;
                    }
                }
                
                value = jsonToken.ToString();
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception for token {0} - {1}", string.Join(":", tokens), e.ToString());
            }

            return value;
        }

        /// <summary>
        /// This function returns VMsize from the VM configuration json.
        /// </summary>
        /// <returns>VMSize</returns>
        public string GetVMSize()
        {
            // The classic flag alone picks the path. A document in the other format yields null,
            // because the path simply does not match.
            if (m_IsAzureClassic)
                return GetProperty(CLASSIC_VM_SIZE);
            else
                return GetProperty(ARM_VM_SIZE);
        }

        /// <summary>
        /// This function returns type of OS (Windows/Linux) in the VM.
        /// </summary>
        /// <returns>OS type</returns>
        public string GetOSType()
        {
            if (m_IsAzureClassic)
                return GetProperty(CLASSIC_OS_TYPE);
            else
                return GetProperty(ARM_OS_TYPE);
        }

        /// <summary>
        /// This function returns the Caching option (Read Only, Read/Write) for the OS Disk
        /// </summary>
        /// <returns>OS Disk Caching</returns>
        public string GetOSDiskCaching()
        {
            if (m_IsAzureClassic)
                return GetProperty(CLASSIC_OS_DISK_CACHING);
            else
                return GetProperty(ARM_OS_DISK_CACHING);
        }

        /// <summary>
        /// This function returns the Caching option and LUN of the data disk attached to the VM.
        /// </summary>
        /// <param name="diskName">Data Disk Source URI</param>
        /// <param name="caching">Return value:Disk caching method</param>
        /// <param name="lun">Return value: LUN of the disk</param>
        public void GetDataDiskCachingAndLUN(string diskName, out string caching, out int lun)
        {
            caching = "";
            lun = 0;

            try
            {
                string tokenStr = "";
                if (m_IsAzureClassic)
                    tokenStr = CLASSIC_DATA_DISKS;
                else
                    tokenStr = ARM_DATA_DISKS;

                // If the path is missing or is not an array, dataDisks is null and reading Count
                // throws. That is caught below, so the default outputs are kept.
                JArray dataDisks = m_configObject.SelectToken(tokenStr) as JArray;
                for (int i = 0; i < dataDisks.Count; i++)
                {
                    if (m_IsAzureClassic)
                    {
                        if (String.Compare((string)dataDisks[i]["Name"], diskName) == 0)
                        {
                            // Caching is assigned before the LUN cast. If the LUN is missing or
                            // not numeric, the cast throws and the caller receives the caching
                            // value with a LUN of 0.
                            caching = GetProperty(string.Format(CLASSIC_DATA_DISK_CACHING, i));
                            lun = (int)m_configObject.SelectToken(string.Format(CLASSIC_DATA_DISK_LUN, i));
                            break;
                        }
                    }
                    else
                    {
                        if (String.Compare((string)dataDisks[i]["name"], diskName) == 0)
                        {
                            caching = GetProperty(string.Format(ARM_DATA_DISK_CACHING, i));
                            lun = (int)m_configObject.SelectToken(string.Format(ARM_DATA_DISK_LUN, i));
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("GetDataDiskCachingAndLUN Exception: {0}", e.ToString());
            }
        }
        
        /// <summary>
        /// This function returns the private IP of the VM.
        /// </summary>
        /// <returns>Private IP</returns>
        public string GetPrivateIP(int nicIdentifier)
        {
            // Always reads the older ARM path, whatever the classic flag. A card index past the
            // end of the array gives null.
            string tokenStr = string.Format(ARM_PRIVATE_IP, nicIdentifier);
            return GetProperty(tokenStr);
        }

        public string GetPrivateIPAllocType(int nicIdentifier)
        {
            string tokenStr = string.Format(ARM_PRIVATE_IP_ALLOC_TYPE, nicIdentifier);
            return GetProperty(tokenStr);
        }

        /// <summary>
        /// This function returns the endpoints configured for the VM.
        /// </summary>
        /// <returns>List of endpoints</returns>
        public List<EndPoint> GetEndPoints()
        {
            var endPoints = new List<EndPoint>();

            try
            {
                foreach (JObject configSetToken in m_configObject["ConfigurationSets"])
                {
                    if (((string)configSetToken["ConfigurationSetType"]) != "NetworkConfiguration")
                    {
                        continue;
                    }

                    foreach (JObject inputEndpointToken in configSetToken["InputEndpoints"])
                    {
                        EndPoint endPoint = new EndPoint
                        {
                            name = (string)inputEndpointToken["Name"],
                            privatePort = (int)inputEndpointToken["LocalPort"],
                            publicPort = (int)inputEndpointToken["Port"],
                            protocol = (string)inputEndpointToken["Protocol"]
                        };
                        endPoints.Add(endPoint);
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return endPoints;
        }

        /// <summary>
        /// This function returns the tags configured for the VM.
        /// </summary>
        /// <param name="tags">[out]: Tags dictionary</param>
        /// <returns>true on success, false on failure</returns>
        public bool GetVirtualMachineTags(ref Dictionary<string, string> tags)
        {
            try
            {
                if (m_configObject["tags"] != null)
                {
                    foreach (JProperty jProp in m_configObject["tags"])
                    {
                        tags[jProp.Name] = (string)jProp.Value;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

            return true;
        }

        public bool GetAvailabilityZones(ref List<string> avZones)
        {
            try
            {
                if (m_configObject["zones"] != null)
                {
                    avZones = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(m_configObject["zones"].ToString());
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("GetAvailabilityZones Exception- {0}", e.ToString());
                return false;
            }       

            return true;
        }

        /// <summary>
        /// This function returns the availability set configured for the VM.
        /// </summary>
        /// <returns>Availablity Set</returns>
        public string GetAvailabilitySetId()
        {
            string avSet = GetProperty(ARM_AVAILABILITY_SET_ID);

            return avSet;
        }

        public string GetVMLocation()
        {
            return GetProperty(VM_LOCATION);
        }

        /// <summary>
        /// The top-level "disks" value must be a JSON string that itself contains a serialized
        /// array, so it is parsed a second time. This returns null when that string is missing or
        /// empty, but returns the disks gathered so far when parsing or a later disk fails.
        /// </summary>
        public List<SDiskInfoLib> GetEncryptionSettings()
        {
            List<SDiskInfoLib> diskList = new List<SDiskInfoLib>();
            try
            {
                // Any disk whose strName equals this OS disk name is marked as the OS disk. If
                // both are null, string.Equals treats them as equal.
                string osDiskName = GetProperty("properties.storageProfile.osDisk.name");

                string disks = (string)m_configObject["disks"];
                if (String.IsNullOrEmpty(disks))
                    return null;
                JArray dataDisks = (JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(disks);
                if (dataDisks != null)
                {
                    foreach (JObject dataDisk in dataDisks)
                    {
                        if(dataDisk != null)
                        {
                            SDiskInfoLib diskInfo = new SDiskInfoLib();
                            diskInfo.strName = (string)dataDisk["strName"];

                            if (string.Equals(osDiskName, diskInfo.strName))
                                diskInfo.isOSDisk = true;
                            JToken encryptionSetting = dataDisk["encryptionSettings"];
                            if (encryptionSetting != null && encryptionSetting.HasValues)
                            {
                                // Compared case-insensitively, so "true" and "TRUE" also enable
                                // encryption. Any other value leaves encryptionSettings unset
                                // while the disk is still added.
                                if(String.Compare((string)encryptionSetting["bEnabled"], "True", true) == 0)
                                {
                                    SEncryptionSettings encryptionSettings = new SEncryptionSettings();
                                    encryptionSettings.bEnabled = true;
                                    encryptionSettings.diskEncryptionKey = new SKeySettings();
                                    // An enabled disk must carry diskEncryptionKey. Without it the
                                    // indexing below throws on null, and that disk and every later
                                    // one are left out of the result.
                                    JToken diskEncryptionKey = encryptionSetting["diskEncryptionKey"];
                                    encryptionSettings.diskEncryptionKey.strId = (string)diskEncryptionKey["strId"];
                                    encryptionSettings.diskEncryptionKey.strVaultId = (string)diskEncryptionKey["strVaultId"];

                                    JToken k_keyEncryptionKey = encryptionSetting["keyEncryptionKey"];
                                    // The key encryption key is optional and is set only when
                                    // present and non-empty.
                                    if (k_keyEncryptionKey != null && k_keyEncryptionKey.HasValues)
                                    {
                                        encryptionSettings.keyEncryptionKey = new SKeySettings();
                                        encryptionSettings.keyEncryptionKey.strId = (string)k_keyEncryptionKey["strId"];
                                        encryptionSettings.keyEncryptionKey.strVaultId = (string)k_keyEncryptionKey["strVaultId"];
                                    }

                                    diskInfo.encryptionSettings = encryptionSettings;
                                }
                            }
                            diskList.Add(diskInfo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return diskList;
        }
        /// <summary>
        /// This function returns the data disks configured for the VM.
        /// </summary>
        /// <returns>List of data disks</returns>
        public List<SDiskInfoLib> GetVMDiskConfiguration()
        {
            string sFunctionName = "GetVMDiskConfiguration";
            List<SDiskInfoLib> diskList = new List<SDiskInfoLib>();
            try 
            { 
                // This logs through the overload that takes the function name as its first
                // argument.
                if (m_configObject["diskDetails"] != null)
                {
                     foreach (JObject dataDisk in (JArray)m_configObject["diskDetails"])
                     {
                        SDiskInfoLib diskInfo = new SDiskInfoLib();
                        diskInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<SDiskInfoLib>(dataDisk.ToString());
                        diskList.Add(diskInfo);
                    }
                }
                else
                {
                    AzureLogger.Error(sFunctionName, "Unable to find data disks from the Source VM config file...");
                    return diskList;
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(sFunctionName, "Exception- {0}", e.ToString());
            }

            return diskList;
        }

        /// <summary>
        /// This function returns the network interfaces configured for the VM.
        /// </summary>
        /// <returns>List of network interfaces</returns>
        public List<SNetworkCardInfoLib> GetNetworkConfiguration()
        {
            List<SNetworkCardInfoLib> networkCardList = new List<SNetworkCardInfoLib>();
            try
            {
                if (m_configObject["networks"] != null)
                {
                    // Counting the children only assumes networks is a container. The per-card
                    // lookups below catch their own errors, so a malformed card yields nulls
                    // rather than stopping the loop.
                    int networkcardCount = m_configObject["networks"].Children().Count();
                    for (int i = 0; i < networkcardCount; i++)
                    {
                        string propertyPath = "";

                        SNetworkCardInfoLib networkCard = new SNetworkCardInfoLib();

                        // Parse according to the older format
                        if (GetPropertyFromTokenList(GetListFromTokenString(string.Format(ARM_PRIVATE_IP_V2, i))) == null)
                        {
                            propertyPath = string.Format(ARM_PRIVATE_IP, i);
                            networkCard.privateIPAddress = GetProperty(propertyPath);

                            propertyPath = string.Format(ARM_PRIVATE_IP_ALLOC_TYPE, i);
                            networkCard.privateIPAllocType = GetProperty(propertyPath);

                            propertyPath = string.Format(ARM_NETWORK_INTERFACE_ID, i);
                            networkCard.id = GetProperty(propertyPath);

                            propertyPath = string.Format(ARM_NETWORK_SUBNET_ID, i);
                            networkCard.subnet = GetProperty(propertyPath);

                            propertyPath = string.Format(ARM_NETWORK_SECURITY_GROUP, i);
                            networkCard.securityGroup = GetProperty(propertyPath);

                            propertyPath = string.Format(ARM_PUBLIC_IP, i);
                            networkCard.publicIPAddressId = GetProperty(propertyPath);
                        }
                        // Parse according to the new format
                        else
                        {
                            propertyPath = string.Format(ARM_PRIVATE_IP_V2, i);
                            networkCard.privateIPAddress = GetPropertyFromTokenList(GetListFromTokenString(propertyPath));

                            propertyPath = string.Format(ARM_PRIVATE_IP_ALLOC_TYPE_V2, i);
                            networkCard.privateIPAllocType = GetPropertyFromTokenList(GetListFromTokenString(propertyPath));

                            propertyPath = string.Format(ARM_NETWORK_INTERFACE_ID_V2, i);
                            networkCard.id = GetPropertyFromTokenList(GetListFromTokenString(propertyPath));

                            propertyPath = string.Format(ARM_NETWORK_SUBNET_ID_V2, i);
                            networkCard.subnet = GetPropertyFromTokenList(GetListFromTokenString(propertyPath));

                            propertyPath = string.Format(ARM_NETWORK_SECURITY_GROUP_V2, i);
                            networkCard.securityGroup = GetPropertyFromTokenList(GetListFromTokenString(propertyPath));

                            propertyPath = string.Format(ARM_PUBLIC_IP_V2, i);
                            networkCard.publicIPAddressId = GetPropertyFromTokenList(GetListFromTokenString(propertyPath));
                        }

                        propertyPath = string.Format(ARM_NETWORK_INTERFACE_LOCATION, i);
                        // GetProperty returns null when the older path is absent, which triggers
                        // the colon-path fallback. An exception inside GetProperty yields ""
                        // instead, and then the fallback is skipped.
                        networkCard.location = GetProperty(propertyPath) ?? GetPropertyFromTokenList(GetListFromTokenString(string.Format(ARM_NETWORK_INTERFACE_LOCATION_V2, i)));

                        // Append the PIP information
                        propertyPath = string.Format(ARM_PUBLIC_IP_ADDRESS, i);
                        // string.Format gets i but these paths have no placeholder, so each card
                        // copies the same top-level public IP, domain label, FQDN and allocation
                        // type values.
                        networkCard.publicIPaddress = GetProperty(propertyPath);
                        
                        propertyPath = string.Format(ARM_DOMAIN_NAME_LABEL, i);
                        networkCard.domainNameLabel = GetProperty(propertyPath);

                        propertyPath = string.Format(ARM_FQDN, i);
                        networkCard.fqdn = GetProperty(propertyPath);

                        propertyPath = string.Format(ARM_PUBLIC_IP_ADDRESS_ALLOCATION_TYPE, i);
                        networkCard.publicIpAllocationType = GetProperty(propertyPath);

                        networkCardList.Add(networkCard);
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return networkCardList;
        }

        /// <summary>
        /// This function returns the VM power schedules configured for the VM.
        /// </summary>
        /// <returns>List of VM power schedules</returns>
        public List<SVirtualMachinePowerSchedule> GetPowerScheduleConfiguration()
        {
            List<SVirtualMachinePowerSchedule> powerScheduleList = new List<SVirtualMachinePowerSchedule>();

            try
            {
                if(m_configObject["schedules"] != null)
                {
                    int schedulesCount = m_configObject["schedules"].Children().Count();
                    for(int i = 0; i < schedulesCount; ++i)
                    {
                        SVirtualMachinePowerSchedule powerSchedule = new SVirtualMachinePowerSchedule();

                        string propertyPath = string.Format(ARM_VM_SCHEDULE_STATUS, i);
                        powerSchedule.status = GetProperty(propertyPath);

                        propertyPath = string.Format(ARM_VM_SCHEDULE_TASK_TYPE, i);
                        powerSchedule.taskType = GetProperty(propertyPath);

                        propertyPath = string.Format(ARM_VM_SCHEDULE_DAILY_RECURRENCE_TIME, i);
                        powerSchedule.dailyRecurrence = new SVirtualMachinePowerScheduleDailyRecurrenceSettings(GetProperty(propertyPath));

                        propertyPath = string.Format(ARM_VM_SCHEDULE_TIME_ZONE_ID, i);
                        powerSchedule.timeZoneId = GetProperty(propertyPath);

                        powerSchedule.notificationSettings = new SVirtualMachinePowerScheduleNotificationSettings(
                            GetProperty(string.Format(ARM_VM_SCHEDULE_NOTIF_STATUS, i)),
                            GetProperty(string.Format(ARM_VM_SCHEDULE_NOTIF_TIME, i)),
                            GetProperty(string.Format(ARM_VM_SCHEDULE_NOTIF_WEBHOOKURL, i)));

                        propertyPath = string.Format(ARM_VM_SCHEDULE_TARGET_RES_ID, i);
                        powerSchedule.targetResourceId = GetProperty(propertyPath);

                        powerScheduleList.Add(powerSchedule);
                    }
                }

                return powerScheduleList;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception - [{0}].", e.ToString());
                return powerScheduleList;
            }
        }

        public SVMAvailabilitySetInfoLib GetAvailabilitySetConfiguration()
        {
            SVMAvailabilitySetInfoLib avSetInfo = new SVMAvailabilitySetInfoLib();

            try
            {
                if (m_configObject["availabilitySet"] != null)
                {
                    JObject avSet = (JObject)m_configObject["availabilitySet"];

                    avSetInfo.Location = (string)avSet[VM_LOCATION];

                    // These are plain indexer lookups, not SelectToken, so the object must contain
                    // keys literally named with the "properties." prefix. A missing key makes the
                    // int cast throw, and the method returns null.
                    avSetInfo.PlatformFaultDomainCount = (int)avSet["properties.platformFaultDomainCount"];

                    avSetInfo.PlatformUpdateDomainCount = (int)avSet["properties.platformUpdateDomainCount"];

                    if (avSet["tags"] != null)
                    {
                        // Tags are optional. When present, they must form a flat object of string
                        // values to deserialize into the dictionary.
                        avSetInfo.Tags = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(avSet["tags"].ToString());
                    }

                    return avSetInfo;
                }
                else
                {
                    AzureLogger.debug("No AvailabilitySet information present in Config file.");
                    return null;
                }
            }
            catch(Exception e)
            {
                AzureLogger.error("GetAvailabilitySetConfiguration Exception - [{0}].", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// This function returns the name of the plan in marketplace used to create the VM.
        /// </summary>
        /// <returns>Plan name in string</returns>
        public string GetPlanName()
        {
            return GetProperty(PLAN_NAME);
        }

        /// <summary>
        /// This function returns the product name of the plan used to create the VM.
        /// </summary>
        /// <returns>Plan product name in string</returns>
        public string GetPlanProduct()
        {
            return GetProperty(PLAN_PRODUCT);
        }

        /// <summary>
        /// This function returns the name of the plan publisher in marketplace.
        /// </summary>
        /// <returns>Plan publisher name in string</returns>
        public string GetPlanPublisher()
        {
            return GetProperty(PLAN_PUBLISHER);
        }

        /// <summary>
        /// This function returns the license type of this VM.
        /// </summary>
        /// <returns>License type for a windows VM</returns>
        public string GetLicenseType()
        {
            return GetProperty(LICENSE_TYPE);
        }

        /// <summary>
        /// This function returns the ADE extension in form of JObject
        /// </summary>
        /// <returns>The ADE extension as JObject</returns>
        public JObject GetADEExtension()
        {
            JObject retObj = null;

            try
            {
                if (m_configObject["resources"] != null)
                {
                    int count = m_configObject["resources"].Children().Count();

                    for (int i = 0; i < count; i++)
                    {
                        // A resource checked before the match that lacks a type or name string
                        // makes Contains throw on null, and the catch returns null for the whole
                        // search.
                        if (GetProperty(string.Format("resources[{0}].type", i)).Contains("extensions"))
                        {
                            if (GetProperty(string.Format(ADE_NAME, i)).Contains("AzureDiskEncryption"))
                            {
                                // Fields missing from the matched resource are stored as JSON null
                                // values rather than being left out of the object.
                                retObj = new JObject()
                                {
                                    { "encryptionOperation", GetProperty(string.Format(ADE_ENCRYPTION_OPERATION, i)) },
                                    { "name", GetProperty(string.Format(ADE_NAME, i)) },
                                    { "publisher", GetProperty(string.Format(ADE_PUBLISHER, i)) },
                                    { "forceUpdateTag", GetProperty(string.Format(ADE_FORCE_UPDATE_TAG, i)) },
                                    { "type", GetProperty(string.Format(ADE_EXTENSION_TYPE, i)) },
                                    { "typeHandlerVersion", GetProperty(string.Format(ADE_TYPE_HANDLER_VERSION, i)) },
                                    { "keyEncryptionAlgorithm", GetProperty(string.Format(ADE_KEY_ENCRYPTION_ALGORITHM, i)) },
                                    { "volumeType", GetProperty(string.Format(ADE_VOLUME_TYPE, i)) },
                                };
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("GetADEExtension: Exception - {0}", e.ToString());
                retObj = null;
            }

            return retObj;
        }

    }
}
