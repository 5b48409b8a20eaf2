/*
 * Creates cloud virtual machines for restore and manages their lifecycle. InitNetworkProfile
 * builds the list of network interfaces for a new machine. It reuses preconfigured, unattached
 * interfaces where allowed and otherwise creates new ones, and for restores it may first locate or
 * recreate the source network security group. DeployVM validates the input, builds a create spec,
 * creates the machine, records its GUID in m_guidToVMCache, then applies additional tags, disk
 * encryption and a power schedule. When deployment fails it removes the template blob, the partly
 * created machine or the new interfaces. DeleteVM, StartVM and ShutdownVM find the machine by
 * resource group and name or by ID, call the REST operations and report errors through
 * m_lastErrorString.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

#region azure sdk old
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;

#endregion

namespace AzureSDKWrapper
{
    using static AzureConstants;

    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        #region Init

        /// <summary>
        /// Returns a profile holding one interface per usable card, or a single default interface
        /// when no card yields one. On any failure it sets the last error string and returns null,
        /// so callers must treat null as a failed deployment.
        /// </summary>
        private AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.NetworkProfile InitNetworkProfile(AzureVMConfiguration vmConfig, ref SVMInfoLib vmInfo, bool bCreatePublicIP, bool bReuseNICs, bool bEnableAcceleratedNetworking = false, bool bAzureRestoreNetworkConfig = false)
        {
            AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.NetworkProfile networkProfile = new AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.NetworkProfile();

            #region new_sdk_azure

            networkProfile.NetworkInterfaces = new List<AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface>();

            // The cards are adjusted before anything else reads them, so the loop below sees the
            // adjusted list that vmInfo now holds.
            AdjustNetworkCardConfigurations(ref vmInfo, bReuseNICs);
            // Only the first entry of nsgList is used, as the default security group for every
            // interface. With an empty list nsgId stays empty and is passed on unchanged.
            string nsgId = "";
            if (vmInfo.nsgList.Count > 0)
            {
                nsgId = vmInfo.nsgList[0].strID;
            }

            AzureLogger.Debug("InitNetworkProfile", "CreatePublicIP : [{0}], Security Group : [{1}]", bCreatePublicIP, nsgId);

            // This becomes true once any interface is added. If it stays false because there are
            // no cards, or every card lacks both network and subnet, one default interface is
            // created after the loop.
            bool networkInterfacesCreated = false;

            AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface nic;

            if (vmInfo.networkCards.Count > 0)
            {
                foreach (SNetworkCardInfoLib nicInfo in vmInfo.networkCards)
                {
                    // A card with neither a network name nor a subnet produces no interface at all
                    // and does not count toward networkInterfacesCreated.
                    if (string.IsNullOrEmpty(nicInfo.networkName) && string.IsNullOrEmpty(nicInfo.subnet))
                    {
                        continue;
                    }
                    AzureLogger.Debug("InitNetworkProfile",
                        "NIC Name [{0}] Network [{1}] Subnet [{2}]",
                        nicInfo.interfaceName, nicInfo.networkName, nicInfo.subnet);

                    nic = null;
                    bool bNicReused = false;
                    // Reuse path only. For restores of the source network configuration, nsgId may
                    // first be replaced by the group of the matching configured interface, and
                    // then the card's existing interface id is tried.
                    if (bReuseNICs)
                    {
                        // Azure restore, get the nsg from the configured network interface
                        if (bAzureRestoreNetworkConfig == true)
                        {
                            // Cards are matched to configured interfaces by exact, case-sensitive
                            // id, and the first match decides. Because nsgId lives outside the
                            // card loop, a group found for one card also applies to later cards
                            // that match no interface or whose interface has no group.
                            foreach (AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface nicConfig in vmConfig.NetworkInterfaces)
                            {
                                if (nicInfo.id == nicConfig.Id)
                                {
                                    // No NSG on configured interface, use nsgId assigned earlier
                                    if (nicConfig.Properties?.NetworkSecurityGroup?.Id == null)
                                    {
                                        break;
                                    }

                                    AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup nsg = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup();
                                    AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup nsgResult = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup();

                                    bool bFoundSpec = false;
                                    // If the referenced group exists, its Id is used as it is.
                                    // Otherwise its definition is looked up in
                                    // vmConfig.NetworkSecurityGroups and created from there.
                                    if (!NetworkSecurityGroupRESTOps.GetNetworkSecurityGroup(nicConfig.Properties?.NetworkSecurityGroup?.Id, false, out nsgResult))
                                    {
                                        // NSG not found in active subscription, create NSG using incoming configuration

                                        // Search for NSG with the same case insenstive ID, since it may not have the same resource group case
                                        foreach (AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup spec in vmConfig.NetworkSecurityGroups)
                                        {
                                            // The comparison ignores case (third argument true),
                                            // so an id differing only in resource group casing
                                            // still matches.
                                            if (string.Compare(spec.Id, nicConfig.Properties?.NetworkSecurityGroup?.Id, true) == 0)
                                            {
                                                nsg = spec;
                                                bFoundSpec = true;
                                                break;
                                            }
                                        }

                                        // Without a stored definition there is nothing to create
                                        // from, and the whole profile fails with null.
                                        if (!bFoundSpec)
                                        {
                                            string errorMsg = string.Format(" Network Security Group [{0}] not found in source config and could not be created", nicConfig.Properties?.NetworkSecurityGroup?.Id);
                                            SetLastErrorString(errorMsg);
                                            AzureLogger.Error("InitNetworkProfile", errorMsg);
                                            return null;
                                        }

                                        AzureLogger.Debug("InitNetworkProfile", "Creating NSG [{0}]", nsg.Name);

                                        // Stored definitions may carry no tags, so a dictionary is
                                        // created before the marker tag is written.
                                        if (nsg.Tags == null)
                                        {
                                            nsg.Tags = new Dictionary<string, string>();
                                        }

                                        // Mark the NSG as created by this application so that later it can be determined
                                        // and removed via the rule analyzer
                                        nsg.Tags["CreatedBy"] = "Pelvevel";

                                        // The group is created in the resource group and under the
                                        // name taken from the stored definition, not in the
                                        // machine's resource group. nsgResult then receives the
                                        // created group, and its Id becomes nsgId.
                                        if (!NetworkSecurityGroupRESTOps.CreateNetworkSecurityGroup(nsg.ResourceGroup, nsg.Name, nsg, out nsgResult))
                                        {
                                            string errorMsg = string.Format("Failed to create Network Security Group [{0}] from VM configuration.", nsg.Name);
                                            SetLastErrorString(errorMsg);
                                            AzureLogger.Error("InitNetworkProfile", errorMsg);
                                            return null;
                                        }
                                    }
                                    else
                                    {
                                        AzureLogger.Debug("InitNetworkProfile", "Found NSG [{0}]", nsgResult.Name);
                                    }

                                    // The resolved id feeds both the reuse check below and the
                                    // creation of new interfaces for this card.
                                    nsgId = nsgResult.Id;
                                    break;
                                }
                            }
                        }

                        // If NIC is preconfigured, try to fetch the NIC reference.
                        if (!string.IsNullOrEmpty(nicInfo.id))
                        {
                            AzureLogger.Debug("InitNetworkProfile", "Attempting to reuse existing NIC [{0}]", nicInfo.id);
                            // Reads the current state of the existing interface from the network
                            // layer. A null result means it is not reused.
                            SNetworkCardInfoLib nicInfoFromCV = m_network.GetNetworkInterfaceForId(nicInfo.id);
                            // Reuse requires three things: the interface exists, it is attached to
                            // no VM, and its location equals the target location ignoring case.
                            if ((nicInfoFromCV != null) &&
                                 (string.IsNullOrEmpty(nicInfoFromCV.connectedVM)) &&
                                 (string.Compare(nicInfoFromCV.location, vmInfo.strLocation, true) == 0))
                            {
                                // Reuse is also refused when the subnets differ, with a null
                                // subnet on the found interface counting as a mismatch. It is also
                                // refused when the card's securityGroup, with null read as empty,
                                // differs from nsgId. Example: found subnet "Sub1" and card subnet
                                // "sub1" pass, but a group in nsgId against a card without
                                // securityGroup fails, so a new interface is created.
                                if (!(nicInfoFromCV.subnet?.Equals(nicInfo.subnet, StringComparison.InvariantCultureIgnoreCase) ?? false) ||
                                    ((nsgId != null) && (nsgId.Equals(nicInfo.securityGroup ?? "", StringComparison.InvariantCultureIgnoreCase) == false)))
                                {
                                    AzureLogger.Debug("InitNetworkProfile", "NIC exists but is associated to a diffrent subnet or NSG than the source config. Not reusing exisiting NIC...");
                                }
                                else
                                {
                                    AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW, "Reusing nic [{0}].", nicInfo.id);
                                    bNicReused = true;
                                    // A reused interface is referenced only by Id and the card's
                                    // primary flag. Unlike a new interface, it carries no name or
                                    // location.
                                    nic = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface
                                    {
                                        Id = nicInfo.id,
                                        Properties = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfacePropertiesFormat
                                        {
                                            Primary = nicInfo.isPrimary,
                                        }
                                    };
                                }
                            }
                        }
                    }

                    // Reached when reuse is off, not allowed for this card, or refused by the
                    // checks above.
                    if (!bNicReused)
                    {
                        AzureLogger.Debug("InitNetworkProfile", "InitNetworkProfile Private IP address allocation type is {0}", nicInfo.privateIPAllocType);
                        if (!string.IsNullOrEmpty(nicInfo.privateIPAddress) && (nicInfo.privateIPAllocType != IP_ALLOCATION_METHOD_DYNAMIC))
                        {
                            nicInfo.privateIPAllocType = IP_ALLOCATION_METHOD_STATIC;
                            AzureLogger.Debug("InitNetworkProfile", "Trying to create network interface with static private IP address [{0}]", nicInfo.privateIPAddress);
                        }
                        else
                        {
                            nicInfo.privateIPAddress = "";
                            nicInfo.privateIPAllocType = IP_ALLOCATION_METHOD_DYNAMIC;
                        }

                        Dictionary<string, string> nicTags = null;
                        // The card's tags are copied into a dictionary. Dictionary.Add throws on a
                        // repeated tag name, and that exception leaves this method.
                        if (nicInfo?.tags?.Any() == true)
                        {
                            nicTags = new Dictionary<string, string>();
                            foreach (var tag in nicInfo.tags)
                            {
                                nicTags.Add(tag.strTagName, tag.strTagValue);
                            }
                        }

                        Dictionary<string, string> publicIPTags = null;
                        // Public IP tags come from the source interface with the same id (ignoring
                        // case), from its first IP configuration's public address. They are copied
                        // into a new dictionary, and stay null when any link in that chain is
                        // missing.
                        if (vmConfig?.NetworkInterfaces != null)
                        {
                            AzureLogger.DebugLow("InitNetworkProfile", "Searching for nic [{0}] in original nic config [{1}]", AzureUtils.ObjectToJson(nicInfo, false), AzureUtils.ObjectToJson(vmConfig.NetworkInterfaces, false));
                            IDictionary<string,string> nicPublicIPTags = vmConfig.NetworkInterfaces.Where(nicConfig => !string.IsNullOrEmpty(nicConfig.Id) && (nicConfig.Id.Equals(nicInfo.id, StringComparison.InvariantCultureIgnoreCase)))
                                                                                .FirstOrDefault()?.Properties?.IpConfigurations?.FirstOrDefault()?.Properties?.PublicIPAddress?.Tags;

                            publicIPTags = (nicPublicIPTags != null) ? new Dictionary<string,string>(nicPublicIPTags) : null;
                        }
                        
                        nic = null;
                        // The network layer creates the interface, and a public IP when
                        // bCreatePublicIP is set. It uses the machine's resource group, location
                        // and availability zones, plus the acceleration flag and the tags gathered
                        // above.
                        AzureSDKWrapper.AzureCommon.Compute.Models.NetworkInterfaceReference networkInterfaceReference = m_network.CreateNetworkInterface(vmInfo.strHostedService,
                                                  vmInfo.strLocation,
                                                  nicInfo,
                                                  nsgId,
                                                  bCreatePublicIP,
                                                  vmInfo.availabilityZones,
                                                  bEnableAcceleratedNetworking,
                                                  nicTags,
                                                  publicIPTags);

                        // A null reference means creation failed. nic then stays null, and the
                        // check below aborts the profile.
                        if (networkInterfaceReference != null)
                        {
                            // workaround for a Microsoft issue; the networkInterfaceReference.Location is set to "Not set",
                            //  because of that next attempt to deploy VM will fail. Hence we updated the returned 
                            // networkInterfaceReference.Location to input/correct value here. The original issue is opened.
                            nic = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface
                            {
                                Name = AzureUtils.GetResourceNameFromResourceId(networkInterfaceReference.Id),
                                Id = networkInterfaceReference.Id,
                                Location = vmInfo.strLocation.ToLower(),
                                Properties = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfacePropertiesFormat
                                {
                                    Primary = networkInterfaceReference.Properties?.Primary,
                                }
                            };
                        }
                    }

                    // The reuse and creation paths meet here. A null nic fails the whole profile
                    // with the network layer's error string, and later cards are not processed.
                    if (nic == null)
                    {
                        AzureLogger.error("Failed to create Network interface with the given parameters");
                        SetLastErrorString(m_network.GetLastErrorString());
                        foreach (AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface createdNic in networkProfile.NetworkInterfaces)
                        {
                            if (!string.IsNullOrEmpty(createdNic.Name))
                            {
                                m_network.DeleteNetworkInterface(createdNic.Id);
                            }
                        }
                        return null;
                    }

                    networkInterfacesCreated = true;
                    // Interfaces are added in the order of networkCards.
                    networkProfile.NetworkInterfaces.Add(nic);
                }
            }

            // The fallback interface is primary, uses dynamic addressing and is named after the
            // machine, for example "web01" with IP configuration "web01ipconfig". It uses nsgId,
            // no acceleration and no tags.
            if (!networkInterfacesCreated)
            {
                SNetworkCardInfoLib nicInfo = new SNetworkCardInfoLib
                {
                    interfaceName = vmInfo.strName,
                    privateIPAllocType = IP_ALLOCATION_METHOD_DYNAMIC,
                    ipconfigName = vmInfo.strName + "ipconfig",
                    networkName = "",
                    subnet = "",
                    isPrimary = true,
                };
                AzureSDKWrapper.AzureCommon.Compute.Models.NetworkInterfaceReference networkInterfaceReference = m_network.CreateNetworkInterface(
                                                        vmInfo.strHostedService, vmInfo.strLocation, nicInfo,
                                                        nsgId, bCreatePublicIP, vmInfo.availabilityZones, false, null, null);
                if (networkInterfaceReference == null)
                {
                    SetLastErrorString(m_network.GetLastErrorString());
                    return null;
                }

                networkProfile.NetworkInterfaces.Add(new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface
                {
                    Name = AzureUtils.GetResourceNameFromResourceId(networkInterfaceReference.Id),
                    Id = networkInterfaceReference.Id,
                    Properties = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfacePropertiesFormat
                    {
                        Primary = networkInterfaceReference.Properties?.Primary,
                    }
                });
            }

            return networkProfile;

            #endregion
        }

        /// <summary>
        /// Public entry for template deployments. It passes no source configuration and neither
        /// reuses the OS disk nor existing interfaces. The managed flag is taken from
        /// vmInfo.bManagedVM, staging cleanup is off and cleanup on failure is on.
        /// </summary>
        public bool DeployVM(ref SVMInfoLib vmInfo, string template, bool bCreatePublicIP)
        {
            bool bRestoreAsManagedVM = false;

            if (vmInfo.bManagedVM)
            {
                bRestoreAsManagedVM = true;
            }

            return DeployVM(null, ref vmInfo, template, false, bCreatePublicIP, false, bRestoreAsManagedVM, false, true);
        }

        /// <summary>
        /// Returns true only when the machine was created and any disk encryption install
        /// succeeded. Failures while caching the GUID, updating tags or creating the power schedule
        /// do not change the result.
        /// </summary>
        private bool DeployVM(AzureVMConfiguration vmConfig, ref SVMInfoLib vmInfo, string templateId, bool useExistingOSDisk, bool bCreatePublicIP, bool bReuseNICs, bool bRestoreAsManagedVM = false, bool bCleanupStagingBlobs = false, bool bCleanupOnFailure = true)
        {
            AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.NetworkProfile networkProfile = null;
            bool bRet = false;
            bool bAddDiskFailed = false;
            bool bDeploySuccessfullyCompleted = false;
            try
            {
                VirtualMachineCreateConfigurator vmCreateSpec;

                // The spec is built only after validation passes, because && short-circuits. If
                // either step fails, bRet stays false and the failure cleanup below runs.
                if (ValidateVMInfoForDeploy(ref vmInfo, templateId, useExistingOSDisk, bRestoreAsManagedVM) &&
                    InitDeploymentParams(vmConfig, ref vmInfo, templateId, useExistingOSDisk, bCreatePublicIP, bReuseNICs, bRestoreAsManagedVM, out vmCreateSpec))
                {
                    // Plan terms are accepted before the create call, and the result of that call
                    // is not checked here.
                    CheckAndAcceptPlanLegalTerms(vmCreateSpec.Plan);

                    #region new_sdk_azure
                    // The profile is captured before the create call so that the finally block can
                    // delete its interfaces if creation does not complete.
                    networkProfile = vmCreateSpec.NetworkProfile;
                    string vmName = vmInfo.strName;
                    string strHostedService = vmInfo.strHostedService;

                    AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine vm;
                    // This flag alone controls interface cleanup in finally. Once it is true, the
                    // interfaces are kept even if later steps such as encryption fail.
                    bDeploySuccessfullyCompleted = CreateOrUpdateVM(strHostedService, vmName, vmCreateSpec, out vm);


                    if (bDeploySuccessfullyCompleted == true && vm != null)
                    {
                        try
                        {
                            // The cache is keyed by the machine's GUID. Any exception while
                            // filling it is only logged and does not stop the deployment.
                            vmInfo.strID = vm.Properties.VmId;
                            m_guidToVMCache[vm.Properties.VmId] = vmInfo;
                            AzureLogger.DebugLow("DeployVM", "Added deployed VM [{0}], GUID[{1}] to cache", vmInfo.strName, vmInfo.strID);
                        }
                        catch (Exception ex)
                        {
                            AzureLogger.Error("DeployVM", "Exception in adding VM ID [{0}] to cache - {1}", vmInfo.strID, ex.Message);
                        }

                        // The result is ignored. Tag failures are turned into warnings inside
                        // UpdateVMAdditionalTags.
                        UpdateVMAdditionalTags(strHostedService, vmName, vmCreateSpec, ref vm);

                        // Only the first extension whose type contains "AzureDiskEncryption" is
                        // attempted. Both success and failure end the loop, so later matching
                        // extensions are never tried.
                        if (IsKeyVaultEncryptionWithoutAAD(vmInfo))
                        {
                            foreach (AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions.VirtualMachineExtension extensionInfo in vmInfo.extensions)
                            {
                                if (extensionInfo.Properties?.Type?.Contains("AzureDiskEncryption") == true)
                                {
                                    // VM extension install for Azure encryption typically fails
                                    // if we install right after the VM is provisioned.
                                    // Temporary workaround until Azure fixes the issue is to wait for
                                    // the VM guest agent to be ready before installing the extension.
                                    // Waiting till it transitions to ready state
                                    int waitForAgentReadySeconds = 1200;
                                    // The registry value nAzureWaitForAgentReadySeconds overrides
                                    // the 1200-second default wait before the extension is
                                    // installed.
                                    PIWrapper.getRegistryValue("nAzureWaitForAgentReadySeconds", ref waitForAgentReadySeconds, int.MinValue, int.MaxValue);
                                    VMOps.WaitForVMAgentReady(vmInfo.strHostedService, vm.Name, waitForAgentReadySeconds, 60);

                                    // Add disk encryption setting as a vm extension
                                    if (InstallAzureDiskEncryptionExtension(vmInfo.strHostedService, vm.Name, extensionInfo))
                                    {
                                        // break if we successfully installed the extension.
                                        break;
                                    }
                                    else
                                    {
                                        AzureLogger.Error("DeployVM", "Provisioning of AzureDiskEncryption extension has timed out - [{0}]]", m_lastErrorString);
                                        m_lastErrorString = "Provisioning of AzureDiskEncryption extension has timed out.";
                                        m_lastErrorCode = WrapperErrorCode.ERR_ADE_EXTENSION_INSTALL_FAILED;
                                        // bRet still becomes true below, so staging cleanup and
                                        // the power schedule still run. The final return is
                                        // nevertheless false because of this flag, and the created
                                        // machine and its interfaces are kept.
                                        bAddDiskFailed = true;
                                        break;
                                    }
                                }
                            }
                        }

                        bRet = true;

                        // Staging blobs are removed only for managed restores that requested it,
                        // and only after the machine was created.
                        if (bRestoreAsManagedVM && bCleanupStagingBlobs)
                        {
                            CleanupStagingBlobs(ref vmInfo, vmInfo.diskList, false);
                        }

                        #region new_sdk_azure

                        // OK, VM is deployed successfully, until other tasks, now shall we setup policies?
                        vmInfo.resourceId = vm.Id;

                        vmInfo.strID = vm.Properties.VmId;

                        // The schedule returned by the create call replaces vmInfo.powerSchedule,
                        // and whether that call succeeded is not checked.
                        if (vmInfo.powerSchedule != null)
                        {
                            AzureSDKWrapper.AzureCommon.DevTestLab.Schedules.Schedule powerSchedule;
                            VMOps.CreateVirtualMachinePowerSchedule(vm.Id, vmInfo.powerSchedule, out powerSchedule);
                            vmInfo.powerSchedule = powerSchedule;
                        }

                        #endregion
                    }

                    #endregion
                }

                // For unmanaged restores only, the template blob in the vhds container is deleted
                // whenever bRet is false, including when validation or spec building failed.
                if ((!bRet) && (!bRestoreAsManagedVM) && (bCleanupOnFailure == true))
                {
                    // delete the disks which have been added earlier
                    AzureLogger.Debug("DeployVM", "Deleting Blob [{0}] in [{1}][{2}]", templateId, vmInfo.strStorageAccount, vhdsContainerName);
                    m_storage.DeleteBlob(vmInfo.strStorageAccount, vhdsContainerName, templateId);
                }

                // Example: machine created (bRet true) but the encryption install timed out
                // (bAddDiskFailed true) gives false.
                return bRet && (!bAddDiskFailed);
            }
            catch (Exception ex)
            {
                // Any exception records its message and then tries to delete a machine with this
                // name in case it was partly created. The result of that delete is only logged.
                AzureLogger.Error("DeployVM", "Exception deploying VM {0} - {1}", vmInfo.strName, ex.ToString());
                m_lastErrorString = ex.Message;
                AzureLogger.Debug("DeployVM", "Trying to delete VM [{0}] if it's already deployed in failed state", vmInfo.strName);
                if (VMOps.VMRESTOps.DeleteVirtualMachine(vmInfo.strHostedService, vmInfo.strName, false) == false)
                {
                    AzureLogger.Error("DeployVM", "Error deleting VM. Probably VM was not deployed.");
                    //no further log reqd. GetLastErrorString() already returned by Is operation.
                }

                return false;
            }
            finally
            {
                // Runs on every exit path, including exceptions. Each newly created interface in the
                // spec's profile is deleted by id whenever the create call did not report success.
                if (!bDeploySuccessfullyCompleted)
                {
                    if (networkProfile?.NetworkInterfaces?.Count > 0)
                    {
                        foreach (AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface nic in networkProfile.NetworkInterfaces)
                        {
                            if (bReuseNICs && string.IsNullOrEmpty(nic.Name))
                            {
                                continue;
                            }
                            AzureLogger.Debug("DeployVM", "Deleting NIC [{0}]", nic.Id);
                            m_network.DeleteNetworkInterface(nic.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when additional tags exist and the update succeeds. It returns false
        /// both when there are no additional tags and on failure, so false alone does not mean an
        /// error.
        /// </summary>
        private bool UpdateVMAdditionalTags(string resourceGroup, string vmName, VirtualMachineCreateConfigurator vmCreateSpec, ref AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine vm)
        {
            //From azure compute api, we can not create and add additional tags in single call.
            //To workaround that, we detected additional tags in previous step (during create spec fomation),
            //and now we overwrite them here with actual tags provided by user.
            bool bRet = false;
            try
            {
                // A null AdditionalTags collection counts as zero tags.
                if ((vmCreateSpec.AdditionalTags?.Count ?? 0) > 0)
                {
                    bRet = UpdateVMTags(resourceGroup, vmName, vmCreateSpec, ref vm);
                    if (!bRet)
                    {
                        AzureLogger.Debug("UpdateVMAdditionalTags", "Failed to update tags for VM [{0}].", vmName);
                        this.AddWarning(string.Format("Failed to update tags for VM.  Error [{0}]", this.LastErrorString));
                        //we have successfully installed VM. Failure to update tags is non-fatal error,
                        //we can ignore error here - restore/backup shall be success.
                    }
                }
                else
                {
                    AzureLogger.DebugLow("UpdateVMAdditionalTags", "No additional tags specified for VM [{0}].  Skipping VM tags update", vmName);
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("UpdateVMAdditionalTags", "Exception - [{0}]", ex.ToString());
                bRet = false;
            }
            return bRet;
        }

        #endregion

        #region Compute APIs

        /// <summary>
        /// Finds the machine by name when a resource group is given, or by vmID when it is not.
        /// After the machine is deleted, interface and disk deletions run concurrently and are
        /// awaited before returning.
        /// </summary>
        public async Task<bool> DeleteVM(string vmName, string vmID, string strResourceGroup, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            try
            {
                SVMInfoLib vmInfo = null;
                WrapperErrorCode ex;

                if (string.IsNullOrEmpty(strResourceGroup))
                {
                    vmInfo = GetVMInfoForVMByID(vmID, 48ul, 0, out ex);
                }
                else
                {
                    vmInfo = GetVMInfoForVMByName(strResourceGroup, vmName, 48ul, 0, out ex);
                }

                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.Debug("DeleteVM", "Could not find VM [{0}][{1}] in resource group [{2}] to delete", vmName, vmID, strResourceGroup);

                    // A machine that cannot be found is treated as already deleted, so the call
                    // succeeds.
                    return true;
                }

                bool bManagedVM = vmInfo.bManagedVM;
                // The resource group is replaced with the machine's own, which matters when the
                // machine was found by id.
                strResourceGroup = vmInfo.strHostedService;

                // Interfaces and disks are touched only after the machine delete call returns
                // true. Otherwise the method logs and returns false.
                if (VMOps.VMRESTOps.DeleteVirtualMachine(vmInfo.strHostedService, vmInfo.strName, false))
                {
                    // The bag is needed because the Parallel.ForEach bodies add tasks from several
                    // threads at once.
                    ConcurrentBag<Task> taskBag = new ConcurrentBag<Task>();

                    if (bDeleteNetworkResource == true)
                    {
                        Parallel.ForEach(vmInfo.networkCards, nic =>
                        {
                            AzureLogger.Debug("DeleteVM", "Deleting NIC [{0}]", nic.id);
                            // Each delete runs in its own task. The bool results are discarded, so
                            // a delete that reports failure does not change the return value.
                            taskBag.Add(Task.Run(() => m_network.DeleteNetworkInterface(nic.id)));
                        });
                    }

                    if (deleteFromStorage == true)
                    {
                        Parallel.ForEach(vmInfo.diskList, disk =>
                        {
                            // Managed disks are deleted by resource group and name, while
                            // unmanaged disks are deleted as blobs in the vhds container of each
                            // disk's storage account.
                            if (bManagedVM)
                            {
                                AzureLogger.Debug("DeleteVM", "Deleting managed disk [{0}] in resource group [{1}]",
                                    disk.strName, disk.strResourceGroup);
                                taskBag.Add(Task.Run(() => DeleteManagedDiskAsync(disk.strResourceGroup, disk.strName, true)));
                            }
                            else
                            {
                                AzureLogger.Debug("DeleteVM", "Deleting blob [{0}] in [{1}][{2}]",
                                    disk.strName, disk.strStorageAccount, vhdsContainerName);
                                taskBag.Add(Task.Run(() => m_storage.DeleteBlob(disk.strStorageAccount, vhdsContainerName, disk.strName)));
                            }
                        });
                    }

                    // An exception thrown by any task resurfaces here and is caught below, which
                    // makes the method return false.
                    await Task.WhenAll(taskBag);

                    return true;
                }
                else
                {
                    AzureLogger.error("Failed to delete VM");
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("DeleteVM", "Exception deleting VM {0} - [{1}]", vmName, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// When both name and resource group are given, the machine is started directly with no
        /// lookup. Otherwise it is found by vmID. The REST call's result is returned unchanged.
        /// </summary>
        public bool StartVM(string resourceGroup, string vmName, string vmID)
        {
            try
            {
                if (!string.IsNullOrEmpty(vmName) && !string.IsNullOrEmpty(resourceGroup))
                {
                    AzureLogger.debug("Starting VM with resourceGroup [{0}][{1}]", resourceGroup, vmName);

                    return VMOps.VMRESTOps.StartVirtualMachine(resourceGroup, vmName);
                }

                WrapperErrorCode ex;
                // A missing machine sets "VM was not found" and returns false, without any REST
                // call.
                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmID, 0, 0, out ex);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Start", vmName, vmID);
                    m_lastErrorString = "VM was not found";
                    return false;
                }
                return VMOps.VMRESTOps.StartVirtualMachine(vmInfo.strHostedService, vmInfo.strName);
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception starting VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The machine is always looked up by vmID, and vmName is used only in log messages.
        /// deallocate chooses DeallocateVirtualMachine over PowerOffVirtualMachine.
        /// </summary>
        public bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
            try
            {
                WrapperErrorCode ex;

                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmID, 0, 0, out ex);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Shutdown", vmName, vmID);
                    m_lastErrorString = "VM was not found";
                    return false;
                }

                bool bRet = false;
                
                if (deallocate)
                {
                    bRet = VMOps.VMRESTOps.DeallocateVirtualMachine(vmInfo.strHostedService, vmInfo.strName);
                }
                else
                {
                    bRet = VMOps.VMRESTOps.PowerOffVirtualMachine(vmInfo.strHostedService, vmInfo.strName);
                }

                return bRet;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception shutting down VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
        }

        #endregion
    }
}
