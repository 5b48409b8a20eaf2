/*
 * Builds the disk and network-card descriptions for restoring a virtual machine into a resource
 * group, and makes sure its virtual network exists. The OS disk, data disks (unmanaged blobs,
 * managed disks or an image template) and NIC names are filled in from vmInfo, and several helpers
 * write normalised values back into the shared disk and card objects. InitDataDisks delegates each
 * disk to InitDataDiskForUnmanagedVM, and InitDataDisksForManagedVM delegates each disk to
 * InitDataDiskForManagedVM, which may provision the disk first. InitVirtualNetwork works from
 * vmConfig alone: it creates missing NSGs, then creates or extends the vnet, retrying the vnet
 * call up to five times.
 */
using System.Collections.Generic;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.Models;


namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute, AzureCommon.ILastErrorInfoCallback
    {
        /// <summary>
        /// Builds the attach-style OS disk from whichever entry in vmInfo.diskList is flagged as
        /// the OS disk; if several are flagged the last one wins, and if none is flagged an OsDisk
        /// with no fields set is returned.
        /// </summary>
        OsDisk InitOSDiskForManagedVM(AzureVMConfiguration vmConfig, ref SVMInfoLib vmInfo)
        {
            OsDisk osDisk = new OsDisk();
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                if (disk.isOSDisk)
                {
                    string strOsType = vmInfo.strGuestOSName;
                    AzureLogger.debugLow(string.Format("Adding Managed OS disk : [{0}]", disk.strManagedDiskID));
                    // nameof yields the enum member name ("StandardLRS"), compared
                    // case-insensitively, so "standardlrs" becomes "Standard_LRS"; any other value
                    // is left unchanged. The rewrite lands on the shared disk object in
                    // vmInfo.diskList, because assigning a field of a foreach variable only
                    // compiles for a reference type.
                    if (string.Compare(disk.strStorageAccountType, nameof(StorageAccountType.StandardLRS), true) == 0)
                    {
                        disk.strStorageAccountType = "Standard_LRS";
                    }
                    else if (string.Compare(disk.strStorageAccountType, nameof(StorageAccountType.PremiumLRS), true) == 0)
                    {
                        disk.strStorageAccountType = "Premium_LRS";
                    }
                    osDisk.CreateOption = "Attach";
                    // Only an exact, case-sensitive "Windows" gives a Windows OS type; null,
                    // "windows" or any other name becomes Linux.
                    osDisk.OsType = (strOsType == "Windows") ? "Windows" : "Linux";
                    // The security profile comes from the configured OS disk; the null-conditional
                    // chain leaves it null when vmConfig or any step down to ManagedDisk is
                    // missing.
                    osDisk.ManagedDisk = new ManagedDiskParameters
                    {
                        Id = disk.strManagedDiskID,
                        StorageAccountType = disk.strStorageAccountType,
                        SecurityProfile = vmConfig?.VirtualMachine?.Properties?.StorageProfile?.OsDisk?.ManagedDisk?.SecurityProfile
                    };
                }
            }
            return osDisk;
        }

        /// <summary>
        /// Builds unmanaged data disks for every non-OS disk, but only after confirming that the
        /// VM's storage account can be found. If the account is not found, it records the error in
        /// m_lastErrorString and returns an empty list, not null.
        /// </summary>
        List<DataDisk> InitDataDisks(ref SVMInfoLib vmInfo)
        {
            List<DataDisk> dataDisks = new List<DataDisk>();
            string FUNC_NAME = "InitDataDisks";
            SStorageAccountInfoLib storageAccInfo = null;
            // The storage account lookup goes through the resource graph client or through
            // m_storage, depending on m_UseResourceGraphClient.
            if (m_UseResourceGraphClient)
            {
                storageAccInfo = GetResourceGraphClient().StorageAccounts.Get(vmInfo.strStorageAccount);
            }
            else
            {
                // Find if storage account exists with no exception.
                storageAccInfo = m_storage.GetStorageAccountInfo(vmInfo.strStorageAccount);
            }
            // A returned object whose strName is empty is treated the same as a missing account.
            if (storageAccInfo == null || string.IsNullOrEmpty(storageAccInfo.strName))
            {
                m_lastErrorString = $"Storage account [{vmInfo.strStorageAccount}] is not present in resource group [{vmInfo.strHostedService}]";
                AzureLogger.error(m_lastErrorString);
                return dataDisks;
            }
            string strStorAccAccountType = storageAccInfo.strAccountType;
            AzureLogger.DebugLow(FUNC_NAME, $"Detected storage account type as [{strStorAccAccountType}] for storage account [{storageAccInfo.strName}]");
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                // InitDataDiskForUnmanagedVM returns null for the OS disk, so the null check below
                // is what leaves the OS disk out of the list.
                DataDisk dataDisk = InitDataDiskForUnmanagedVM(vmInfo, disk);
                if (dataDisk != null)
                {
                    // Unmanaged disks take the type of the storage account that holds them, so a
                    // differing source type is only logged; the disk's own type string is not
                    // changed.
                    if (!string.IsNullOrEmpty(disk.strStorageAccountType) &&
                        !disk.strStorageAccountType.Equals(strStorAccAccountType, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        AzureLogger.Debug(FUNC_NAME,  $"For unmanaged disk [{disk.strName}], source storage type [{disk.strStorageAccountType}] is not honoured as storage account used [{vmInfo.strStorageAccount}] has type [{strStorAccAccountType}]");
                    }
                    dataDisks.Add(dataDisk);
                }
            }
            return dataDisks;
        }

        /// <summary>
        /// Describes one unmanaged data disk as a VHD blob. Returns null for the OS disk, a new
        /// empty disk when the disk has no name, and an attach of the existing blob otherwise. It
        /// fills in a missing account and name on the disk object itself, so later readers of
        /// vmInfo.diskList see them.
        /// </summary>
        DataDisk InitDataDiskForUnmanagedVM(SVMInfoLib vmInfo, SDiskInfoLib disk)
        {
            string strBlobCoreURL = GetBlobCoreURL();
            DataDisk retDisk = null;
            if (disk.isOSDisk)
            {
                return retDisk;
            }
            // Disks with no account of their own default to the VM's storage account, which the
            // blob URI below depends on.
            if (string.IsNullOrEmpty(disk.strStorageAccount))
            {
                disk.strStorageAccount = vmInfo.strStorageAccount;
            }
            // An unnamed disk is treated as new. Its name is built from the hosted service, unit
            // number, VM name and local date, e.g. service "rg1", unit 2, VM "vm1" gives
            // "rg1-2-vm1-<yyyy-MM-dd>.vhd".
            if (string.IsNullOrEmpty(disk.strName))
            {
                var _time = System.DateTime.Now;
                disk.strName = vmInfo.strHostedService + "-" + disk.nUnitNumber.ToString() + "-" + vmInfo.strName + "-" + _time.ToString("yyyy-MM-dd") + ".vhd";
                // The cast to int drops any fractional size. The unit number doubles as the LUN.
                retDisk = new DataDisk
                {
                    Caching = disk.caching,
                    DiskSizeGB = (int)disk.diskSizeInGB,
                    CreateOption = "Empty",
                        Name = disk.strName,
                        Lun = disk.nUnitNumber,
                        Vhd = new VirtualHardDisk
                        {
                            Uri = "https://" + disk.strStorageAccount + "." + strBlobCoreURL + "/" + disk.strContainer + "/" + disk.strName
                        }
                };
            }
            else
            {
                // A named disk attaches the existing blob at the same URI; no size is sent,
                // because the blob already has one.
                retDisk = new DataDisk
                {
                    Caching = disk.caching,
                    CreateOption = "Attach",
                    Name = disk.strName,
                    Lun = disk.nUnitNumber,
                    Vhd = new VirtualHardDisk
                    {
                        Uri = "https://" + disk.strStorageAccount + "." + strBlobCoreURL + "/" + disk.strContainer + "/" + disk.strName
                    }
                };
            }
            return retDisk;
        }
        /// <summary>
        /// Builds managed data disks for every non-OS disk. Disks created from an image are never
        /// provisioned, whatever bProvisionDisks says. A disk that fails to provision comes back as
        /// null and is left out of the list without any other signal to the caller.
        /// </summary>
        List<DataDisk> InitDataDisksForManagedVM(ref SVMInfoLib vmInfo, bool bProvisionDisks)
        {
            List<DataDisk> dataDisks = new List<DataDisk>();
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                bool bProvisionDisk = disk.createFromImage ? false : bProvisionDisks;
                DataDisk dataDisk = InitDataDiskForManagedVM(ref vmInfo, disk, bProvisionDisk);
                if (dataDisk != null)
                {
                    dataDisks.Add(dataDisk);
                }
            }
            return dataDisks;
        }

        /// <summary>
        /// Returns a managed DataDisk for a non-OS disk, creating an empty managed disk first when
        /// bProvisionDisk is set. Returns null for the OS disk or when provisioning fails.
        /// </summary>
        DataDisk InitDataDiskForManagedVM(ref SVMInfoLib vmInfo, SDiskInfoLib disk, bool bProvisionDisk)
        {
            DataDisk retDisk = null;
            if (disk.isOSDisk)
            {
                return retDisk;
            }

            if (bProvisionDisk)
            {
                // Provision the disk
                string strDiskLabel = disk.strDiskLabel;
                // Provisioning goes ahead even if the disk already has a managed disk ID; the ref
                // argument below overwrites that ID with the new disk's.
                if (!string.IsNullOrEmpty(disk.strManagedDiskID))
                {
                    AzureLogger.Debug("InitDataDiskForManagedVM", $"Warning: Provisioning new disk [{strDiskLabel}] with existing resource id [{disk.strManagedDiskID}]");
                }
                AzureLogger.DebugLow("InitDataDiskForManagedVM", $"Provisioning new disk using vmInfo = [{vmInfo.ToString()}]");
                // The size is passed in bytes, and the L suffixes make the product 64-bit, so 128
                // GB gives 137,438,953,472 rather than overflowing int. On success,
                // strManagedDiskID on the shared disk object receives the new disk's ID, which the
                // attach below uses.
                if (!this.CreateManagedDisk(
                    vmInfo.strHostedService,
                    strDiskLabel, disk.diskSizeInGB * 1024L * 1024L * 1024L, vmInfo.strLocation,
                    false, null, null, null, null, null,
                    "Empty",
                    null, false,
                    ref disk.strManagedDiskID, ref strDiskLabel))
                {
                    AzureLogger.Error("InitDataDiskForManagedVM", $"Error provisioning new disk [{disk.strDiskLabel}]");
                    return null;
                }
            }
            // Attach the disk
            AzureLogger.DebugLow("InitDataDiskForManagedVM",
                $"Adding Managed Data disk [{(bProvisionDisk ? disk.strManagedDiskID : disk.strDiskLabel)}], provisionDisk = [{bProvisionDisk}], createFromImage = [{disk.createFromImage}]");
            // Normalises the storage type the same way as the OS disk path, e.g. "premiumlrs"
            // becomes "Premium_LRS", and writes it back to the disk object.
            if (string.Compare(disk.strStorageAccountType, nameof(StorageAccountType.StandardLRS), true) == 0)
            {
                disk.strStorageAccountType = "Standard_LRS";
            }
            else if (string.Compare(disk.strStorageAccountType, nameof(StorageAccountType.PremiumLRS), true) == 0)
            {
                disk.strStorageAccountType = "Premium_LRS";
            }
            // An image-based disk is matched by name (its label) and has no ID. Every other disk
            // is attached by managed disk ID and has no name.
            retDisk = new DataDisk
            {
                Caching = disk.caching,
                CreateOption = disk.createFromImage ? "FromImage" : "Attach",
                Name = disk.createFromImage ? disk.strDiskLabel : null,
                Lun = disk.nUnitNumber,
                ManagedDisk = new ManagedDiskParameters
                {
                    Id = disk.createFromImage ? null : disk.strManagedDiskID,
                    StorageAccountType = disk.strStorageAccountType
                }
            };
            return retDisk;
        }

        /// <summary>
        /// Lists the data disks for a VM built from a private image. It first copies each data disk
        /// of the image at its own LUN, then appends one empty disk per entry in vmInfo.diskList at
        /// the LUNs that follow. Returns null only when the template ID cannot be split into a name
        /// and a resource group.
        /// </summary>
        List<DataDisk> InitDataDisksFromPrivateImageTemplate(SVMInfoLib vmInfo, string strTemplateID)
        {
            List<DataDisk> dataDisks = new List<DataDisk>();
            if (string.IsNullOrEmpty(strTemplateID))
            {
                AzureLogger.error("Invalid Template ID passed. Can't fetch the data disk information");
            }
            string strImageName;
            string strImageGroup;
            // The resource name and group parsed from the template ID are what GetImage needs to
            // fetch the image.
            if (!GetResourceNameAndGroupFromID(strTemplateID, out strImageGroup, out strImageName))
            {
                AzureLogger.error("Failed to extract disk name from the template ID [{0}]", strTemplateID);
                return null;
            }

            int nDiskCount = 0;
            var imageRestOps = new AzureCommon.Compute.Images.ImageRESTOps(this);
            Image imageModel;
            // If the image cannot be fetched, imageModel stays null and only the empty disks from
            // vmInfo are returned.
            imageRestOps.GetImage(strImageGroup, strImageName, out imageModel);
            if (imageModel != null)
            {
                if (imageModel.Properties?.StorageProfile?.DataDisks != null)
                {
                    foreach (ImageDataDisk srcDataDisk in imageModel.Properties.StorageProfile.DataDisks)
                    {
                        int nLun = srcDataDisk.Lun;
                        nDiskCount = System.Math.Max(nDiskCount, nLun + 1);
                        // Names count from 1 while LUNs count from 0, so LUN 0 on VM "vm1" becomes
                        // "vm1_DataDisk_1".
                        string strName = string.Format("{0}_DataDisk_{1}", vmInfo.strName, nLun + 1);
                        DataDisk destDataDisk = new DataDisk
                        {
                            Name = strName,
                            Lun = nLun,
                            CreateOption = "FromImage"
                        };
                        AzureLogger.debug("Adding data disk [{0}] from template", strName);
                        dataDisks.Add(destDataDisk);
                    }
                }
            }

            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                // The appended disks continue after the highest image disk LUN. With image disks at
                // LUNs 0 and 1, nDiskCount is 2, so the first disk from vmInfo gets LUN 2 and the
                // name "<vm>_DataDisk_3".
                int lun = nDiskCount;
                nDiskCount++;
                string strName = string.Format("{0}_DataDisk_{1}", vmInfo.strName, lun+1);
                DataDisk destDataDisk = new DataDisk
                {
                    Name = strName,
                    Lun = lun,
                    CreateOption = "Empty",
                    DiskSizeGB = (int)disk.diskSizeInGB
                };
                AzureLogger.debug("Adding empty data disk [{0}] of size [{1}]GB", strName, disk.diskSizeInGB);
                dataDisks.Add(destDataDisk);
            }
            return dataDisks;
        }


        /// <summary>
        /// Normalises network and subnet names and sets the interface name, the ipconfig name and
        /// the primary flag on each card in vmInfo.networkCards. Cards with neither a network nor a
        /// subnet are skipped and do not count towards the primary choice.
        /// </summary>
        void AdjustNetworkCardConfigurations(ref SVMInfoLib vmInfo, bool bReuseNICs)
        {
            int nNICCount = 0;
            foreach (SNetworkCardInfoLib net in vmInfo.networkCards)
            {
                if (!string.IsNullOrEmpty(net.networkName) ||
                    !string.IsNullOrEmpty(net.subnet))
                {
                    // Spaces are removed and the names are lowercased, so "My Net" becomes
                    // "mynet". Writing to net changes the card object in the list, since the
                    // foreach variable is a reference type.
                    net.networkName = net.networkName?.Replace(" ", "").ToLower();
                    net.subnet = net.subnet?.Replace(" ", "").ToLower();

                    // A NIC is reused only when it has a resource ID and reuse was requested. Its
                    // interface name is then the resource name parsed from that ID, and its
                    // ipconfig name is not touched.
                    if (!string.IsNullOrEmpty(net.id) &
                        bReuseNICs)
                    {
                        SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(net.id);
                        net.interfaceName = resourceInfo.resourcename;
                    }
                    else
                    {
                        // Without reuse, the interface takes the VM name and the ipconfig is the
                        // VM name followed by "ipconfig".
                        net.interfaceName = vmInfo.strName;
                        net.ipconfigName = vmInfo.strName + "ipconfig";
                    }
                    // The first card that has network details becomes primary; every later card
                    // keeps whatever isPrimary value it already had.
                    if (nNICCount == 0)
                    {
                        net.isPrimary = true;
                    }
                    nNICCount++;
                }
            }
        }

        /// <summary>
        /// Makes sure the configured vnet exists with every subnet used by the VM's NICs. If the
        /// vnet is missing, it creates all configured NSGs and then the vnet with just the needed
        /// subnets. If the vnet exists, it creates only the NSGs of missing subnets and writes the
        /// extended vnet back. Returns true when there is no vnet in the config or the work
        /// succeeds; on failure it sets the last error and returns false.
        /// </summary>
        private bool InitVirtualNetwork(AzureVMConfiguration vmConfig)
        {
            // Each vnet write gets up to 5 attempts with 10 seconds between them, so at most 4
            // sleeps, or 40 seconds of waiting.
            int nMaxAttempts = 5;
            int nSleepBetweenAttemptsInSecs = 10;
            int nAttemptNumber = 1;
            string FUNC_NAME = "InitVirtualNetwork";

            if (vmConfig.VirtualNetwork == null)
            {
                AzureLogger.Debug(FUNC_NAME, $"No protected vnet configuration found in VM config file");
                return true;
            }

            var vNetCfgModel = vmConfig.VirtualNetwork;

            // Create a dictionary of NSG id to NSG model.
            var nsgIdModelDict = new Dictionary<string, AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup>();
            if (vmConfig.NetworkSecurityGroups != null)
            {
                foreach (var nsgModel in vmConfig.NetworkSecurityGroups)
                {
                    // Dictionary.Add throws ArgumentException if two NSGs in the config share an
                    // ID.
                    nsgIdModelDict.Add(nsgModel.Id, nsgModel);
                }
            }
            // cvVnetModel starts as the same object as the config's vnet model, so the subnet and
            // tag changes in the create path also change vmConfig.
            var cvVnetModel = vNetCfgModel;
            AzureSDKWrapper.AzureCommon.Network.Models.VirtualNetwork vNetModelCloud = null;
            int nChangesMade = 0;

            // following code just creates a list of Subnets required in the model.
            var neededSubnets = new List<AzureSDKWrapper.AzureCommon.Network.Models.Subnet>();
            // Each NIC needs the vnet subnet whose ID matches, case-insensitively, the subnet of
            // the NIC's first IP configuration. A NIC that matches no subnet adds nothing. The
            // loop expects every NIC to have at least one IP configuration with a subnet.
            foreach (var nicModel in vmConfig.NetworkInterfaces)
            {
                foreach (var vnetSubnetModel in vNetCfgModel.Properties.Subnets)
                {
                    if (string.Compare(vnetSubnetModel.Id, nicModel.Properties.IpConfigurations[0].Properties.Subnet.Id, true) == 0)
                    {
                        if (!neededSubnets.Contains(vnetSubnetModel))
                        {
                            neededSubnets.Add(vnetSubnetModel);
                        }
                        break;
                    }
                }
            }
            // Fetch the Vnet and create if it does not exist.
            if (!this.VNetOps.GetVirtualNetwork(vNetCfgModel.Id, false, out vNetModelCloud))
            {
                AzureLogger.Debug(FUNC_NAME, $"Creating Vnet [{vNetCfgModel.Name}]");
                // Every NSG in the config is checked and created if absent, before the vnet is
                // created.
                foreach (var nsgModel in nsgIdModelDict.Values)
                {
                    AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup nsgModelOut = null;
                    if (!this.NetworkSecurityGroupRESTOps.GetNetworkSecurityGroup(nsgModel.Id, false, out nsgModelOut))
                    {
                        AzureLogger.Debug(FUNC_NAME, $"Creating NSG [{nsgModel.Name}]");
                        if (nsgModel.Tags == null)
                        {
                            nsgModel.Tags = new Dictionary<string, string>();
                        }
                        nsgModel.Tags["CreatedBy"] = "Pelvevel";

                        // A failed NSG creation is logged and stored as the last error, but the
                        // vnet is still created.
                        if (!this.NetworkSecurityGroupRESTOps.CreateNetworkSecurityGroup(nsgModel.ResourceGroup, nsgModel.Name, nsgModel, out nsgModelOut))
                        {
                            string strErrorString = $"Failed to create NSG [{nsgModel.Name}] from Vnet configuration.";
                            AzureLogger.Error(FUNC_NAME, strErrorString);
                            this.SetLastErrorString(strErrorString);
                        }
                    }
                }
                // The vnet is created with only the subnets the NICs use, not every subnet in the
                // configuration.
                cvVnetModel.Properties.Subnets = neededSubnets;
                if (cvVnetModel.Tags == null)
                {
                    cvVnetModel.Tags = new Dictionary<string, string>();
                }
                cvVnetModel.Tags["CreatedBy"] = "Pelvevel";

                while (nAttemptNumber <= nMaxAttempts)
                {
                    // Creation failures are retried up to the attempt limit; only the final
                    // failure sets the last error and returns false.
                    if (!this.VNetOps.CreateVirtualNetwork(vNetCfgModel.ResourceGroup, vNetCfgModel.Name, cvVnetModel, out vNetModelCloud))
                    {
                        string strErrorString = $"VNET [{vNetCfgModel.Name}] failed to create with [{neededSubnets.Count}] subnets";
                        AzureLogger.Error(FUNC_NAME, strErrorString);
                        if (nAttemptNumber < nMaxAttempts)
                        {
                            nAttemptNumber++;
                            AzureLogger.Debug(FUNC_NAME, $"Sleeping {nSleepBetweenAttemptsInSecs} seconds before attempt {nAttemptNumber}");
                            System.Threading.Thread.Sleep(nSleepBetweenAttemptsInSecs * 1000); // Wait for 10 seconds
                            continue;
                        }
                        else
                        {
                            this.SetLastErrorString(strErrorString);
                            return false;
                        }
                    }
                    AzureLogger.debug("VNET [{0}] created with [{1}] subnets", vNetModelCloud.Name, vNetModelCloud.Properties.Subnets.Count);
                    break;
                }
            }
            else
            {
                AzureLogger.Debug("InitVirtualNetwork", $"VNET found [{vNetModelCloud.Name}]");
                // From here on, cvVnetModel refers to the vnet as it exists in the cloud. Subnets
                // added below go into that object, and the whole vnet is written back.
                cvVnetModel = vNetModelCloud;

                bool bNewSubnetRequired = false;
                foreach (var neededSubnet in neededSubnets)
                {
                    bool bSubnetExists = false;
                    foreach (var subnet in vNetModelCloud.Properties.Subnets)
                    {
                        // Subnets are matched by name, ignoring case, not by ID.
                        if (string.Compare(subnet.Name, neededSubnet.Name, true) == 0)
                        {
                            bSubnetExists = true;
                            AzureLogger.Debug(FUNC_NAME, $"Subnet found [{subnet.Name}]");
                            break;
                        }
                    }
                    if (!bSubnetExists)
                    {
                        bNewSubnetRequired = true;
                        // Check NSG
                        AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup nsgModelOut = null;
                        AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup nsgModelOrig = null;
                        // A missing subnet's NSG must exist already or be in the config's NSG
                        // list. Otherwise, or if creating it fails, the method stops with an error
                        // before the vnet is changed.
                        string nsgId = neededSubnet.Properties.NetworkSecurityGroup?.Id;
                        if (!string.IsNullOrEmpty(nsgId))
                        {
                            // NSG is required. Check if it exists
                            if (!this.NetworkSecurityGroupRESTOps.GetNetworkSecurityGroup(nsgId, false, out nsgModelOut))
                            {
                                // NSG does not exist. Let's see if it's available in Vnet configuration.
                                if (!nsgIdModelDict.TryGetValue(nsgId, out nsgModelOrig))
                                {
                                    string strErrorString = $"NSG [{nsgId}] was not found in Vnet configuration";
                                    AzureLogger.Error(FUNC_NAME, strErrorString);
                                    this.SetLastErrorString(strErrorString);
                                    return false;
                                }
                                else
                                {
                                    AzureLogger.Debug(FUNC_NAME, $"Creating NSG [{nsgModelOrig.Name}]");
                                    if (nsgModelOrig.Tags == null)
                                    {
                                        nsgModelOrig.Tags = new Dictionary<string, string>();
                                    }
                                    nsgModelOrig.Tags["CreatedBy"] = "Pelvevel";
                                    if (!this.NetworkSecurityGroupRESTOps.CreateNetworkSecurityGroup(nsgModelOrig.ResourceGroup, nsgModelOrig.Name, nsgModelOrig, out nsgModelOut))
                                    {
                                        string strErrorString = $"Failed to create NSG [{nsgModelOrig.Name}] from Vnet configuration.";
                                        AzureLogger.Error(FUNC_NAME, strErrorString);
                                        this.SetLastErrorString(strErrorString);
                                        return false;
                                    }
                                }
                            }
                        }
                        // Because cvVnetModel and vNetModelCloud are the same object at this
                        // point, this adds the subnet to the model that is written back;
                        // nChangesMade counts the subnets added.
                        vNetModelCloud.Properties.Subnets.Add(neededSubnet);
                        nChangesMade++;
                        AzureLogger.Debug(FUNC_NAME, $"Creating subnet [{neededSubnet.Name}]");
                    }
                }
                if (bNewSubnetRequired)
                {
                    // The counter is reset before the update loop. The write reuses
                    // CreateVirtualNetwork with the same group and name, sending the existing vnet
                    // together with the added subnets.
                    nAttemptNumber = 1;
                    while (nAttemptNumber <= nMaxAttempts)
                    {
                        // The out argument replaces vNetModelCloud but not cvVnetModel, so each
                        // retry sends the same extended model.
                        if (!this.VNetOps.CreateVirtualNetwork(vNetCfgModel.ResourceGroup, vNetCfgModel.Name, cvVnetModel, out vNetModelCloud))
                        {
                            string strErrorString = $"Failed to create subnets in VNET [{cvVnetModel.Name}]";
                            AzureLogger.Error(FUNC_NAME, strErrorString);
                            if (nAttemptNumber < nMaxAttempts)
                            {
                                nAttemptNumber++;
                                AzureLogger.Debug(FUNC_NAME, $"Sleeping {nSleepBetweenAttemptsInSecs} seconds before attempt {nAttemptNumber}");
                                System.Threading.Thread.Sleep(nSleepBetweenAttemptsInSecs * 1000); // Wait for 10 seconds
                                continue;
                            }
                            else
                            {
                                this.SetLastErrorString(strErrorString);
                                return false;
                            }
                        }
                        AzureLogger.Debug(FUNC_NAME, $"[{nChangesMade}] subnets created in VNet [{vNetModelCloud.Name}]");
                        break;
                    }
                }
            }
            // Reached when the vnet already had every needed subnet, or when the create or update
            // succeeded.
            return true;
        }
    }
}
