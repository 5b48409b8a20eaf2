/*
 * Extension methods that read details back out of a parsed VM configuration snapshot. One turns
 * each network interface into an SNetworkCardInfoLib record, taking addresses, subnet, application
 * security groups, public IP, DNS settings and tags from the interface's first IP configuration.
 * The other finds the disk encryption extension among the VM's resources and returns either the
 * stored instance or a copy. Both log exceptions through the logger singleton instead of throwing.
 */
using System;
using System.Collections.Generic;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;

namespace AzureSDKWrapper {
    public static class AzureVMConfigUtils {
        /// <summary>
        /// Get the network configuration for the vm configuration object
        /// </summary>
        /// <param name="vmConfig">Azure VM configuration object</param>
        /// <returns>List of network configuration of the vm</returns>
        public static List<SNetworkCardInfoLib> GetNetworkConfiguration(this AzureVMConfiguration vmConfig) {
            List<SNetworkCardInfoLib> nicInfoList = new List<SNetworkCardInfoLib>();

            try {
                if (vmConfig?.NetworkInterfaces?.Count > 0) {
                    foreach (var ni in vmConfig.NetworkInterfaces) {
                        var nic = new SNetworkCardInfoLib();
                        nic.id = ni.Id;
                        nic.location = ni.Location;
                        // Reads the resource GUID from the embedded security group properties, so
                        // it stays null when the interface holds only a reference id.
                        nic.securityGroup = ni.Properties?.NetworkSecurityGroup?.Properties?.ResourceGuid;
                        // Only the first IP configuration is mapped; any others are ignored.
                        var ipc = ni.Properties?.IpConfigurations?[0];
                        if (ipc?.Properties != null) {
                            nic.ipconfigName = ipc.Name;
                            nic.privateIPAddress = ipc.Properties.PrivateIPAddress;
                            nic.privateIPAllocType = ipc.Properties.PrivateIPAllocationMethod;
                            nic.subnet = ipc.Properties.Subnet?.Id;
                            if (ipc.Properties.ApplicationSecurityGroups?.Count > 0) {
                                foreach (var applicationSecurityGroupSummary in ipc.Properties.ApplicationSecurityGroups) {
                                    var aag = new SApplicationSecurityGroupInfoLib {
                                        id = applicationSecurityGroupSummary.Id,
                                    };
                                    nic.applicationSecurityGroups.Add(aag);
                                }
                            }

                            var pip = ipc.Properties.PublicIPAddress;
                            // Public IP fields are filled only when the full address object is
                            // present, as in snapshots where the builder replaced the reference; a
                            // bare id reference leaves them unset.
                            if (pip?.Properties != null) {
                                nic.publicIPAddressId = pip.Id;
                                nic.publicIPaddress = pip.Properties.IpAddress;
                                nic.publicIpAllocationType = pip.Properties.PublicIPAllocationMethod;
                                nic.domainNameLabel = pip.Properties.DnsSettings?.DomainNameLabel;
                                nic.fqdn = pip.Properties.DnsSettings?.Fqdn;
                            }
                        }

                        // Every tag on the interface is copied as a name and value pair.
                        if (ni.Tags?.Count > 0) {
                            foreach (var kvp in ni.Tags) {
                                STagInfoLib tag = new STagInfoLib {
                                    strTagName = kvp.Key,
                                    strTagValue = kvp.Value
                                };
                                nic.tags.Add(tag);
                            }
                        }

                        nicInfoList.Add(nic);
                    }
                }
            } catch (Exception e) {
                AzureLoggerSingleton.Instance.Error(nameof(GetNetworkConfiguration), "Exception - {0}", e.ToString());
            }

            return nicInfoList;
        }
        
        /// <summary>
        /// Get Azure Disk Encryption Extension configuration from VM configuration object
        /// </summary>
        /// <param name="vmConfig">Virtual machine configuration object</param>
        /// <param name="bCopy">To get a copy of the object or original object</param>
        /// <returns>AzureVMExt - Azure disk encryption extension</returns>
        public static VirtualMachineExtension GetADEExtension(this AzureVMConfiguration vmConfig, bool bCopy) {
            try {
                if ((vmConfig?.VirtualMachine?.Resources?.Count ?? 0) < 1) {
                    return null;
                }
                // Takes the first resource whose Name contains the text, compared
                // case-sensitively, so names with a prefix or suffix still match.
                var ext = vmConfig.VirtualMachine.Resources.Find((VirtualMachineExtension e) => { return e.Name.Contains("AzureDiskEncryption"); }); ;
                // Without a copy, the caller gets the instance held by vmConfig, and changes to it
                // alter the configuration object.
                if (!bCopy) {
                    return ext;
                }
                // The copy comes from AzureUtils.DeepCopyObject instead of being the stored
                // instance.
                return AzureUtils.DeepCopyObject(ext);
            } catch (Exception e) {
                AzureLoggerSingleton.Instance.Error(nameof(GetADEExtension), "Exception - [{0}]", e.ToString());
            }
            return null;
        }
    }
}
