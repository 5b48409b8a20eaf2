/*
 * Prepares a virtual machine restore and serves image and region browsing.
 * InitEncryptionSettingsForKey chooses a destination key vault. It takes an explicitly given vault
 * in the restore region if there is one; otherwise it searches by derived names, and if none is
 * found it creates a vault. It then makes sure the disk secret or key-encryption key exists there,
 * restoring it from backup if needed, and points the caller's encryption settings at it. The
 * Adjust methods copy NIC and boot-diagnostics settings from the saved VM configuration onto the
 * restore request. BrowseImages and BrowseRegions walk an inventory path, following the first
 * child at each level, to decide which list to return. Failures are logged and stored in
 * m_lastErrorString, and the method returns false or an empty list instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AzureSDKWrapper
{
    using AzureSDKWrapper.AzureCommon;
    using AzureSDKWrapper.AzureCommon.Compute.Models;
    using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
    using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
    using Microsoft.Rest;
    using System.Collections.Concurrent;
    using Microsoft.Rest.Azure;
    using Microsoft.Azure.KeyVault;
    using Newtonsoft.Json.Linq;
    using AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets;
    using System.IO;

    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        /// <summary>
        /// Called once for the disk encryption key and once for the key encryption key, depending
        /// on bisDiskEncrKey. It rewrites the first element of encryptionSettingsCollection in
        /// place so that the restored VM references a secret or key in a vault in restoreLocation.
        /// createdKV receives that vault's URI and id whether the vault was found or created. It
        /// returns false only when vault creation, key restore or an exception fails, and the
        /// reason is then in m_lastErrorString.
        /// </summary>
        private bool InitEncryptionSettingsForKey(string resourcegroup,
                                                string restoreLocation,
                                                string targetKeyVaultId,
                                                bool bisDiskEncrKey,
                                                ref Microsoft.Azure.Management.KeyVault.Models.Vault createdKV, 
                                                string keyBackup,
                                                ref EncryptionSettingsCollection encryptionSettingsCollection)
        {
            string FUNCTION_NAME = "InitEncryptionSettingsForKey";
            string keyDestURL = "";
            string destkeyVaultId = "";
            string destVaultURL = "";
            // A null collection is treated the same as a disabled one: nothing is changed and the
            // call counts as a success.
            if (!(encryptionSettingsCollection?.IsEnabled ?? false))
            {
                // Disk encryption settings disabled on restore as specified by input
                return true;
            }
            // Only the first encryption settings element is ever examined or rewritten. If
            // EncryptionSettings is null, the method leaves everything unchanged and returns true.
            var encryptionSettings = encryptionSettingsCollection?.EncryptionSettings?[0];
            if (encryptionSettings == null)
            {
                return true;
            }
            try
            {
                // This becomes true only when the given target vault exists and is in the restore
                // region. Otherwise the code falls through to the name-based search and create
                // path below, even though a target id was supplied.
                bool bTargetKeyVaultSpecified = false;
                if (!string.IsNullOrEmpty(targetKeyVaultId))
                {
                    AzureLogger.Debug(FUNCTION_NAME, "Target Key Vault set as [{0}]", targetKeyVaultId);
                    // Check target key vault resource for access using ARM 
                    SKeyVaultInfoLib keyVaultInstance =
                        GetResourceGraphClient().KeyVaults.GetById(targetKeyVaultId);

                    if (keyVaultInstance != null)
                    {
                        // Check regions on target Key Vault and VM restore location
                        if (keyVaultInstance.location?.ToLower() != restoreLocation.ToLower())
                        {
                            AzureLogger.Error(FUNCTION_NAME, "Existing KeyVault [{0}] region [{1}] is different than restore region [{2}]",
                                                            keyVaultInstance.name, keyVaultInstance.location, restoreLocation);
                            // fall back and determine vault to use through old method
                        }
                        else
                        {
                            bTargetKeyVaultSpecified = true;
                            destkeyVaultId = targetKeyVaultId;
                            destVaultURL = keyVaultInstance.uri;

                            // Check if there is a corresponding key/secret for disk encryption {key|secret}
                            Microsoft.Azure.KeyVault.Models.SecretBundle secret;
                            Microsoft.Azure.KeyVault.Models.KeyBundle kekBundle;
                            // IsKeyPresent looks up the key name and version taken from the
                            // original URL, but in the target vault. A hit means no restore from
                            // backup is needed.
                            if (!IsKeyPresent(encryptionSettings, destVaultURL, bisDiskEncrKey, out secret, out kekBundle))
                            {
                                AzureLogger.Debug(FUNCTION_NAME, "{0} encryption key is not found in Key Vault. Restoring from backup...",
                                                                    bisDiskEncrKey ? "Disk" : "Key");
                            }
                            else
                            {
                                AzureLogger.Debug(FUNCTION_NAME, "{0} encryption key is found in Key Vault",
                                                                   bisDiskEncrKey ? "Disk" : "Key");
                                // Setting keyDestURL here makes the restore-from-backup block
                                // below skip. For a DEK the secret's full id is used; for a KEK
                                // the key identifier is used.
                                keyDestURL = bisDiskEncrKey ? secret.Id : kekBundle.KeyIdentifier.Identifier;
                            }
                        }
                    }
                    else
                    {
                        AzureLogger.Error(FUNCTION_NAME, "KeyVault [{0}] is not available. Switching back to old workflow...", targetKeyVaultId);
                    }
                }
                if (!bTargetKeyVaultSpecified)
                { 
                    // Get the Key Vault configuration for disk disk/key encryption.
                    SResourceInfoLib keyVaultInfo = AzureResourceManagement.parseResourceID(encryptionSettings.DiskEncryptionKey.SourceVault.Id);

                    // Check whether this Key Vault exist in the destination region
                    AzureLogger.debug("Checking for keyvault [{0}] in location [{1}]", keyVaultInfo.resourcename, restoreLocation);

                    // Three names are searched in order: the source vault's own name, then
                    // {source}{location}, then {source}-{location}-{subscription name in lower
                    // case}. The last two are normalized by GetValidKeyVaultName. A lookup that
                    // throws counts as not found, because GetKeyVaultInLocation returns null.
                    Microsoft.Azure.Management.ResourceManager.Models.GenericResource keyVaultInRestoreRegion = GetKeyVaultInLocation(restoreLocation, keyVaultInfo.resourcename);
                    // keyVaultName is overwritten by the third search step. As a result, a vault
                    // that has to be created always gets the subscription-qualified name, because
                    // creation happens only after all three lookups fail.
                    string keyVaultName = string.Format("{0}{1}", keyVaultInfo.resourcename, restoreLocation);
                    // Correcting the name of a key vault if the name violates validation rules
                    keyVaultName = GetValidKeyVaultName(keyVaultName);

                    if (keyVaultInRestoreRegion == null)
                    {
                        AzureLogger.debug("Checking for keyvault [{0}] in location [{1}]", keyVaultName, restoreLocation);
                        // 1. Trying to search for vault with the following name: {source vault}{restore location}
                        keyVaultInRestoreRegion = GetKeyVaultInLocation(restoreLocation, keyVaultName);
                    }
                    if (keyVaultInRestoreRegion == null)
                    {
                        // 2. Trying to search for vault with the following name: {source vault}-{restore location}-{restore subscription}
                        keyVaultName = string.Format("{0}-{1}-{2}", keyVaultInfo.resourcename, restoreLocation, m_connection.GetSubscriptionName().ToLower());
                        // Correcting the name of a key vault if the name violates validation rules
                        keyVaultName = GetValidKeyVaultName(keyVaultName);
                        AzureLogger.debug("Checking for keyvault [{0}] in location [{1}]", keyVaultName, restoreLocation);
                        keyVaultInRestoreRegion = GetKeyVaultInLocation(restoreLocation, keyVaultName);
                    }

                    if (keyVaultInRestoreRegion != null)
                    {
                        AzureLogger.Debug(FUNCTION_NAME, "Found keyvault in destination region, vault ID [{0}]", keyVaultInRestoreRegion.Id);
                        destkeyVaultId = keyVaultInRestoreRegion.Id;
                        // A generic resource carries no typed vault URI, so vaultUri is read from
                        // its Properties JSON.
                        destVaultURL = (string)(JObject.Parse(keyVaultInRestoreRegion.Properties.ToString())["vaultUri"]);
                        // Check for keys/secrets on restored keyvault
                        Microsoft.Azure.KeyVault.Models.SecretBundle secret;
                        Microsoft.Azure.KeyVault.Models.KeyBundle kekBundle;
                        if (!IsKeyPresent(encryptionSettings, destVaultURL, bisDiskEncrKey, out secret, out kekBundle))
                        {
                            AzureLogger.Debug(FUNCTION_NAME, "{0} encryption key is not found in keyvault. Restoring from backup",
                                                                bisDiskEncrKey ? "Disk" : "Key");
                        }
                        else
                        {
                            AzureLogger.Debug(FUNCTION_NAME, "{0} encryption key is found in keyvault.",
                                                                bisDiskEncrKey ? "Disk" : "Key");
                            keyDestURL = bisDiskEncrKey ? secret.Id : kekBundle.KeyIdentifier.Identifier;
                        }
                    }
                    else
                    {
                        AzureLogger.Debug(FUNCTION_NAME, "Key vault is not found in destination region. " +
                                               "Creating a keyvault with name [{0}]", keyVaultName);
                        // The vault is created in the resource group passed in, in the restore
                        // location, under the last name that was searched for.
                        Microsoft.Azure.Management.KeyVault.Models.Vault newKeyVault =
                            m_resourceManagement.CreateOrUpdateKeyVault(resourcegroup, keyVaultName, restoreLocation);

                        if (newKeyVault == null)
                        {
                            // The error text from the resource management layer is copied over so
                            // that callers of this class can read it through m_lastErrorString.
                            m_lastErrorString = m_resourceManagement.GetLastErrorString();
                            AzureLogger.Error(FUNCTION_NAME, "Failed to create key vault in region [{0}].", restoreLocation);
                            return false;
                        }
                        AzureLogger.Debug(FUNCTION_NAME, "Successfully created key vault [{0}]", newKeyVault.Id);
                        destkeyVaultId = newKeyVault.Id;
                        destVaultURL = newKeyVault.Properties.VaultUri;
                    }
                }
                // Restore key if not present
                if (string.IsNullOrEmpty(keyDestURL))
                {
                    // The URL is chosen from the original settings, so it still points at the
                    // source vault at this point. A DEK uses the secret URL; a KEK uses the key
                    // URL.
                    string keyUrl = bisDiskEncrKey? encryptionSettings.DiskEncryptionKey.SecretUrl : encryptionSettings.KeyEncryptionKey.KeyUrl;
                    bool isDestVaultChanged = false;
                    // This is a case-insensitive prefix test. When the original URL already lies
                    // under the destination vault URI, it is passed on unchanged and
                    // isDestVaultChanged stays false.
                    if (!keyUrl.StartsWith(destVaultURL, StringComparison.InvariantCultureIgnoreCase))
                    {
                        AzureLogger.Debug(FUNCTION_NAME, "Destination keyvault has changed.  Generating new key URL from destination keyvault URL [{0}]", destVaultURL);
                        // Construct new key/secret URL from the destination keyvault url and original key url
                        if (keyUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                        {
                            int keyIndex = keyUrl.Substring(8).IndexOf('/') + 8 + 1;
                            string keyPath = keyUrl.Substring(keyIndex);
                            string separator = destVaultURL.EndsWith("/") ? "" : "/";
                            keyUrl = string.Format("{0}{1}{2}", destVaultURL, separator, keyPath);
                            AzureLogger.Debug(FUNCTION_NAME, "Generated new restore key URL [{0}]", keyUrl);
                            isDestVaultChanged = true;
                        }
                    }
                    // Restore the key or secret from its backup
                    string restoredKeyName = null;
                    // The backup blob is restored into destVaultURL. The name reported back
                    // becomes the new URL that the encryption settings will reference.
                    if (!m_resourceManagement.RestoreKeyOrSecretRestAPI(destVaultURL, keyUrl, keyBackup, bisDiskEncrKey, 
                                                                        isDestVaultChanged, out restoredKeyName))
                    {
                        m_lastErrorString = m_resourceManagement.GetLastErrorString();
                        AzureLogger.Error(FUNCTION_NAME, "Failed to restore {0} to key vault [{1}].", bisDiskEncrKey? "DEK" : "KEK", destkeyVaultId);
                        return false;
                    }
                    AzureLogger.Debug(FUNCTION_NAME, "Successfully restored backup of {0} as [{1}]", bisDiskEncrKey ? "DEK" : "KEK", restoredKeyName);
                    keyDestURL = restoredKeyName;
                }
                // These writes change the object held in the caller's collection, which is how the
                // restored VM request picks up the new vault.
                if (bisDiskEncrKey)
                {
                    encryptionSettings.DiskEncryptionKey.SecretUrl = keyDestURL;
                    encryptionSettings.DiskEncryptionKey.SourceVault.Id = destkeyVaultId;
                }
                else
                {
                    // If no destination vault id was determined, the KEK entry is removed instead
                    // of being left pointing at the source vault.
                    if (string.IsNullOrEmpty(destkeyVaultId))
                    {
                        encryptionSettings.KeyEncryptionKey = null;
                    }
                    else
                    {
                        encryptionSettings.KeyEncryptionKey.KeyUrl = keyDestURL;
                        encryptionSettings.KeyEncryptionKey.SourceVault.Id = destkeyVaultId;
                    }
                }

                // The Vault object is built only from the destination URI and id. It is not a full
                // vault description, and it is returned even when an existing vault was reused.
                createdKV = new Microsoft.Azure.Management.KeyVault.Models.Vault(
                    new Microsoft.Azure.Management.KeyVault.Models.VaultProperties()
                    {
                        VaultUri = destVaultURL
                    }, destkeyVaultId);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed parse of the source vault id or vault
                // properties, ends the call with false and the message stored.
                m_lastErrorString = ex.Message;
                AzureLogger.Error(FUNCTION_NAME, "Exception - [{0}].", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Truncates the input to its first 24 characters, keeps only letters, digits and hyphens,
        /// and collapses hyphen runs. For example, "my_vault--eastus" becomes "myvault-eastus", and
        /// "backupvault-southeastasia-prod" becomes "backupvault-southeastasi".
        /// </summary>
        private string GetValidKeyVaultName(string keyvaultName)
        {
            string sNewKeyVaultName = "";

            char prevLetter = '_';
            // The 24-character limit counts input characters, not kept ones, so dropped characters
            // still use up the budget.
            for (int i = 0; i < keyvaultName.Length && i < 24; i++)
            {
                char currentLetter = keyvaultName[i];
                // The skip leaves prevLetter at '-', so a run such as "---" reduces to a single
                // hyphen.
                if (prevLetter == '-' && currentLetter == '-')
                {
                    continue;
                }
                if (char.IsLetterOrDigit(currentLetter) || currentLetter == '-')
                {
                    sNewKeyVaultName += currentLetter.ToString();
                }
                prevLetter = currentLetter;
            }

            // Trailing hyphens are trimmed so that the name ends with a letter or digit, for
            // example "vault-east-" becomes "vault-east".
            while (!char.IsLetterOrDigit(sNewKeyVaultName.Last()))
            {
                sNewKeyVaultName = sNewKeyVaultName.Substring(0, sNewKeyVaultName.Length - 1);
            }

            return sNewKeyVaultName;
        }

        /// <summary>
        /// Wraps the resource lookup so that any exception is logged and reported as "not found"
        /// (null). Callers can then simply try the next candidate name.
        /// </summary>
        private Microsoft.Azure.Management.ResourceManager.Models.GenericResource GetKeyVaultInLocation(string location, string vaultName)
        {
            string FUNCTION_NAME = "AzureResourceCompute.GetKeyVaultInLocation";
            try
            {
                return m_resourceManagement.GetResourceInLocation(location, "vaults", vaultName, "Microsoft.KeyVault");
            }
            catch (Exception ex)
            {
                AzureLogger.Error(FUNCTION_NAME, "Exception - [{0}].", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Parses the original secret or key URL to get its name and version, ignoring the host,
        /// and queries the vault at keyvaultURL for that name and version. It returns true only
        /// when the lookup returns a bundle. Only the out value that matches bIsDiskEncrKey can be
        /// non-null; exceptions give false.
        /// </summary>
        private bool IsKeyPresent(EncryptionSettingsElement encryptionSettings,
                                 string keyvaultURL, bool bIsDiskEncrKey,
                                 out Microsoft.Azure.KeyVault.Models.SecretBundle secret,
                                 out Microsoft.Azure.KeyVault.Models.KeyBundle kekBundle)
        {
            secret = null;
            kekBundle = null;
            string keyvaulturl = bIsDiskEncrKey ? encryptionSettings.DiskEncryptionKey.SecretUrl : encryptionSettings.KeyEncryptionKey.KeyUrl;
            try
            {
                string hostUrlDummy = "";
                string keyname = "";
                string keyVer = "";
                string keytype = "";
                // hostUrlDummy and keytype are filled but not used, because the lookup targets the
                // vault given by keyvaultURL, not the original host.
                AzureResourceManagement.ParseKeyURL(keyvaulturl, ref hostUrlDummy, ref keytype, ref keyname, ref keyVer);
                if (bIsDiskEncrKey)
                {
                    secret = m_resourceManagement.GetKeyVaultSecret(keyvaultURL, keyname, keyVer);
                    if (secret == null) return false;
                    return true;
                }
                else
                {
                    kekBundle = m_resourceManagement.GetKeyVaultKEK(keyvaultURL, keyname, keyVer);
                    if (kekBundle == null) return false;
                    return true;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception - [{0}].", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// A key counts as usable when both its id and its vault id are non-empty; the Enabled flag
        /// is deliberately left out of the check.
        /// </summary>
        private bool IsValidKey(SKeySettings key)
        {
            //no check for key.Enabled , because if we ask user to select a key,
            //that key will not have Enabled as true on destination vault.
            return (!(key.strId == null || key.strId == "" || key.strVaultId == null || key.strVaultId == ""));
        }

        /// <summary>
        /// Looks up the availability set by the name taken from availabilitySetId, but in the given
        /// resource group. When a set is found, its location is always copied into
        /// destAvailabilitySetInfo. Its id is copied and true is returned only if that location
        /// matches strLocation, ignoring case. Exceptions are logged and give false.
        /// </summary>
        internal bool IsAvailabilitySetPresent(string availabilitySetId, string resourceGroup, string strLocation, ref SAvailabilitySetInfoLib destAvailabilitySetInfo)
        {
            try
            {
                SResourceInfoLib asInfo = AzureResourceManagement.parseResourceID(availabilitySetId);

                // Check whether AS exist in the destination region
                AzureLogger.debug("Checking for Availability Set [{0}] in Resource group [{1}] Location [{2}]",
                                    asInfo.resourcename, resourceGroup, strLocation);
                AvailabilitySet asInstance = null;
                // The local variable hides the AvailabilitySetOps type name. It is a new helper
                // built around this compute wrapper on each call.
                AvailabilitySetOps AvailabilitySetOps = new AvailabilitySetOps(this);
                AvailabilitySetOps.FindAvailabilitySetByName(resourceGroup, asInfo.resourcename, out asInstance);

                // return true if AS exist and located in same region
                if (asInstance != null)
                {
                    destAvailabilitySetInfo.Location = asInstance.Location;
                    if (asInstance.Location.ToLower() == strLocation.ToLower())
                    {
                        destAvailabilitySetInfo.Id = asInstance.Id;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("IsAvailabilitySetPresent Exception- {0}", e.Message.ToString());
            }

            return false;
        }

        /// <summary>
        /// Merges the original VM's NIC configuration into the restore request. If the request has
        /// no NICs, it adds the original NICs from the same region. Otherwise it pairs request NICs
        /// with configuration NICs by position. Some fields are always copied, and others only
        /// where the request left them empty.
        /// </summary>
        private void AdjustNetworkInterfaceConfiguration(AzureVMConfiguration vmConfig, ref SVMInfoLib vm)
        {
            // A null configuration list means there is nothing to merge, and the request NICs stay
            // exactly as given.
            List<SNetworkCardInfoLib> networkCardConfig = AzureVMConfigUtils.GetNetworkConfiguration(vmConfig);
            if (networkCardConfig == null)
            {
                return;
            }

            //
            // For cross-region or cross-AAD restores, PS sets up the NIC info
            // in the vminfo XML, so we need to add to that list.
            //
            if (vm.networkCards.Count == 0)
            {
                foreach (SNetworkCardInfoLib nic in networkCardConfig)
                {
                    // Only original NICs whose location equals the restore VM location, ignoring
                    // case, are added. A NIC from another region would be invalid on the restored
                    // VM.
                    if (string.Compare(nic.location, vm.strLocation, true) == 0)
                    {
                        AzureLogger.DebugDetailed("AdjustNetworkInterfaceConfiguration",
                            "Adding original nic info [{0}] to restore list",
                            AzureUtils.ObjectToJson<SNetworkCardInfoLib>(nic, true));

                        vm.networkCards.Add(nic);
                    }
                }
            }
            else
            {
                // NICs are matched by index. With 2 request NICs and 1 configured NIC, only the
                // first is updated and the second is just logged; extra configured NICs are
                // ignored.
                int i = 0;
                foreach (SNetworkCardInfoLib nic in vm.networkCards)
                {
                    if (i < networkCardConfig.Count)
                    {
                        // These fields are always overwritten from the original configuration,
                        // even if the restore request set them.
                        nic.securityGroup = networkCardConfig[i].securityGroup;
                        nic.fqdn = networkCardConfig[i].fqdn;
                        nic.ipconfigName = networkCardConfig[i].ipconfigName;
                        nic.domainNameLabel = networkCardConfig[i].domainNameLabel;
                        nic.id = networkCardConfig[i].id;
                        //backlisting Application Security Group ids for Cross Subscription Restore
                        if (!m_isCrossSubscriptionRestore)
                        {
                            // Application security group ids are copied only for restores within
                            // the same subscription.
                            nic.applicationSecurityGroups = networkCardConfig[i].applicationSecurityGroups;
                        }

                        // The subnet is taken from the original only when the request did not
                        // choose one.
                        if (string.IsNullOrEmpty(nic.subnet))
                        {
                            nic.subnet = networkCardConfig[i].subnet;
                        }

                        //
                        // Private IP properites
                        // For newly created NICs, restore just uses the azure platform configured
                        // settings (unless user overrode settings via restore PS), by setting
                        // privateIPAllocType and privateIPAddress to null.
                        //
                        if (string.IsNullOrEmpty(nic.privateIPAddress))
                        {
                            // The allocation type and address are taken as a pair. The input level
                            // records that they came from the VM configuration and not from the
                            // user.
                            nic.privateIPAllocType = networkCardConfig[i].privateIPAllocType;
                            nic.privateIPAddress = networkCardConfig[i].privateIPAddress;
                            nic.privateIPAddressInputLevel = SPropertyInputLevel.FROM_VM_CONFIG;
                        }
                        else if (string.IsNullOrEmpty(nic.privateIPAllocType))
                        {
                            // Static is the default
                            nic.privateIPAllocType = IP_ALLOCATION_METHOD_STATIC;
                        }


                        //
                        // Public IP address properties
                        //
                        if (string.IsNullOrEmpty(nic.publicIPAddressId))
                        {
                            // No public IP address override set in restore.  Use original configuration
                            // for either existing or new Public IP address
                            nic.publicIPAddressId = networkCardConfig[i].publicIPAddressId;
                            // Public IP id, allocation type, address and prefix are taken from the
                            // original together, but only when the request named no public IP.
                            nic.publicIpAllocationType = networkCardConfig[i].publicIpAllocationType;
                            nic.publicIPaddress = networkCardConfig[i].publicIPaddress;
                            nic.publicIPAddressInputLevel = SPropertyInputLevel.FROM_VM_CONFIG;
                            nic.publicIPPrefixId = networkCardConfig[i].publicIPPrefixId;
                        }
                        else if (string.IsNullOrEmpty(nic.publicIpAllocationType))
                        {
                            // Static is the default
                            nic.publicIpAllocationType = IP_ALLOCATION_METHOD_STATIC;
                        }

                        // The tags are always replaced by the original NIC's tags, even when those
                        // are null.
                        nic.tags = networkCardConfig?[i]?.tags;
                    }
                    // The index advances for every request NIC, including those beyond the
                    // configuration count, so the pairing stays positional.
                    i++;
                    AzureLogger.DebugDetailed("AdjustNetworkInterfaceConfiguration",
                        "Adding updated nic info [{0}] to restore list",
                        AzureUtils.ObjectToJson<SNetworkCardInfoLib>(nic, true));
                }
            }
        }

        //
        // Handles the following corner cases for restore boot diagnostics:
        //  - If the original VM had boot diagnostics disabled, we set the restore VM to disable it, even if
        //    the original storage account is in the restore destination.
        //  - If the original VM had boot diagnostics enabled with a single storage account, but we are restoring
        //    to a different subscription, or a different region, we disable it for the restore result.
        //  - In the above two cases, we disable restore for boot diagnostics, because the original storage account
        //    will not be accessible.
        //  - If we're restoring a managed VM as an unmanaged VM and the original VM used managed boot diagnostics,
        //    we need to disable boot diagnostics in the restore request, because unmanaged VM restore requires
        //    the storage account name.
        //
        private void AdjustRestoreVMBootDiagnostics(AzureVMConfiguration vmConfig, ref SVMInfoLib vmInfo)
        {
            // Any missing level of the original profile chain yields null, which is handled the
            // same way as disabled.
            var bootDiag = vmConfig.VirtualMachine?.Properties?.DiagnosticsProfile?.BootDiagnostics;
            if (!(bootDiag?.Enabled ?? false))
            {
                AzureLogger.Debug("AdjustBootDiagnostics",
                    "Original vm boot diagnostics are disabled or not specified, disabling boot diagnostics for restore");
                vmInfo.bEnableBootDiagnostics = false;
                vmInfo.bootDiagnosticsStorageAccount = null;
                return;
            }
           
            var origVm = vmConfig.VirtualMachine;
            // Equals is called on vmInfo.strLocation, so the restore location must be set. origVm
            // is non-null here because bootDiag was found through it.
            bool regionChanged = !vmInfo.strLocation.Equals(origVm.Location, StringComparison.InvariantCultureIgnoreCase);
            // If no subscription id can be parsed from the original VM id, the null result makes
            // the comparison fail, so the subscription counts as changed.
            bool subscriptionChanged = AzureUtils.GetSubscriptionIdFromResourceId(origVm.Id)?.Equals(
                m_connection.GetSubscriptionId(), StringComparison.InvariantCultureIgnoreCase) != true;

            if (regionChanged || subscriptionChanged)
            {
                AzureLogger.Debug("AdjustBootDiagnostics",
                   "Restore Location or subscription has changed from the original VM, disabling boot diagnostics for restore");
                vmInfo.bEnableBootDiagnostics = false;
                vmInfo.bootDiagnosticsStorageAccount = null;
                return;
            }


            //
            // Unmanaged VMs cannot be restored using 'Managed' boot Diagnostics.  Make sure
            // they specify a storage account to use.
            //
            // Determine whether the original VM is managed, validate user request accordingly
            bool bIsVmManaged = !string.IsNullOrEmpty(origVm.Properties.StorageProfile.OsDisk.ManagedDisk?.Id);
            // The only case caught here is an original managed VM being restored as unmanaged with
            // managed boot diagnostics, which is shown by an empty StorageUri.
            // Unmanaged-to-managed restores pass through.
            if (bIsVmManaged && bIsVmManaged != vmInfo.bManagedVM && 
                string.IsNullOrEmpty(bootDiag.StorageUri))
            {
                AzureLogger.Debug("AdjustBootDiagnostics",
                    "Cannot restore an unmanaged VM with managed boot diagnostics, disabling boot diagnostics for restore");
                vmInfo.bEnableBootDiagnostics = false;
                vmInfo.bootDiagnosticsStorageAccount = null;
                return;
            }

            // The storage account is checked only when the original used one. Managed boot
            // diagnostics, which have no URI, go straight to the enable step.
            if (!string.IsNullOrEmpty(bootDiag.StorageUri))
            {
                SStorageAccountInfoLib storageAccount = null;
                try
                {
                    //
                    // If we cannot parse the diagnostic storage URI or do not have access to the storage account, we will
                    // disable boot diagnostics for the operation; we cannot rely on aysnc restore tasks to allow retries
                    // for this storage account in the request.
                    //
                    AzureUtils.ParseMediaLink(bootDiag.StorageUri, out string storageAccountName, out _, out _, out _);
                    AzureLogger.Debug("AdjustBootDiagnostics",
                        "Checking access for storage account [{0}]", storageAccountName);
                    // The account name from the media link is looked up. A parse failure or lookup
                    // exception leaves storageAccount null, which the check below treats as no
                    // access.
                    storageAccount = m_storage.GetStorageAccountInfo(storageAccountName);
                }
                catch (Exception ex)
                {
                    AzureLogger.Error("AdjustBootDiagnostics",
                        "Exception getting storage account info for storage account [{0}], Exception - [{1}]", bootDiag.StorageUri, ex.ToString());
                }

                // Both a null result and an account with an empty name disable boot diagnostics.
                // There is no retry.
                if (string.IsNullOrEmpty(storageAccount?.strName))
                {
                    AzureLogger.Error("AdjustBootDiagnostics",
                        "Cannot access boot diagnostics storage account URI [{0}], disabling boot diagnostics for restore", bootDiag.StorageUri);
                    vmInfo.bEnableBootDiagnostics = false;
                    vmInfo.bootDiagnosticsStorageAccount = null;
                    return;
                }
            }

            //
            // All good, enable boot diagnostics on restore to the original (managed | un-manged) storage URI.
            //
            AzureLogger.Debug("AdjustBootDiagnostics",
                "Setting boot diagnostics to enabled = [{0}], storage URI [{1}] for VM [{2}],",
                bootDiag.Enabled, bootDiag.StorageUri ?? "", vmInfo.strDisplayName);
            // When StorageUri is empty, boot diagnostics are enabled with a null storage account,
            // which means managed boot diagnostics on a managed restore.
            vmInfo.bEnableBootDiagnostics = true;
            vmInfo.bootDiagnosticsStorageAccount = bootDiag.StorageUri;
        }
        #region async

        // Delete Managed Disk
        public Task DeleteManagedDiskAsync(string resourceGroup, string diskName, CancellationToken cancellationToken)
        {
            // The token only affects scheduling. It cancels the task if it is signalled before the
            // delete starts, not while the delete is running.
            return Task.Run(() => ManagedDiskOps.DeleteManagedDisk(resourceGroup, diskName), cancellationToken);
        }

        #endregion

        #region synchronous_code

        /// <summary>
        /// Runs after a failed restore. It does work only when the source or the restore target is
        /// a managed VM; otherwise it just returns true. It returns false only if cleanup throws,
        /// with the message in m_lastErrorString.
        /// </summary>
        public bool CleanupRestoreVM(ref SVMInfoLib vm, List<SDiskInfoLib> diskList, bool bRestoreAsManagedVM, bool bSnapRestore)
        {
            try
            {
                AzureLogger.debug("CleanupRestoreVM() - Performing cleanup of Restored VM [{0}] on failure...", vm.strName);

                // The VM config stored after the restore will always refer to a Managed VM (restore-target).
                if (vm.bManagedVM || bRestoreAsManagedVM)
                {
                    if (bSnapRestore)
                    {
                        // For snapshot-based restores, the disks in diskList are cleaned up
                        // directly.
                        ManagedDiskOps.CleanupSnapRestoreDiskList(diskList);
                    }
                    else
                    {
                        // Here delete only VHD blobs which were not yet encapsulated
                        // into Managed disks.So pass bDeleteCopiedDisks true to
                        // delete only blobs created in previous step.
                        bool bDeleteCopiedDisks = true;
                        // bDeleteCopiedDisks is true so that only blobs copied in the staging step
                        // are removed, not disks that are already managed.
                        CleanupStagingBlobs(ref vm, diskList, bDeleteCopiedDisks);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("CleanupRestoreVM Exception - {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// The depth of the parent path chooses the result. No location gives all locations; a
        /// location alone gives the "Public" and "Private" entries; "Public" then gives publishers,
        /// then offers, then images. Any other template type gives the private images in the
        /// location. Only the first two cases use the children list.
        /// </summary>
        public List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            string templateType = string.Empty;
            string location = string.Empty;
            string publisher = string.Empty;
            string offer = string.Empty;

            List<SInventoryInfoLib> children = new List<SInventoryInfoLib>();
            // Missing path levels leave the matching strings empty, and those empty values drive
            // the branch chosen below.
            parseInventoryToImageParams(parent, ref location, ref templateType, ref publisher, ref offer);

            AzureLogger.debug("Location [{0}], Template Type [{1}], publisher [{2}], Offer [{3}]",
                                location, templateType, publisher, offer);

            // Location entries use the location name as both the display name and the Id.
            if (string.IsNullOrEmpty(location))
            {
                //Return a list of all locations
                IList<string> locationList = m_resourceManagement.GetAvailableLocations();
                foreach (string locationname in locationList)
                {
                    children.Add(new SInventoryInfoLib()
                    {
                        name = locationname,
                        Id = locationname
                    });
                }
            }
            else if (string.IsNullOrEmpty(templateType))
            {
                // Add Public images
                children.Add(new SInventoryInfoLib { name = "Public", Id = "Public" });

                // Add private images
                children.Add(new SInventoryInfoLib { name = "Private", Id = "Private" });
            }
            else if (templateType == "Public")
            {
                // The template type test is case-sensitive, so "public" falls through to the
                // private-images branch.
                if (string.IsNullOrEmpty(publisher))
                {
                    return GetImagePublishers(location);
                }
                else if (string.IsNullOrEmpty(offer))
                {
                    return GetImageOffers(location, publisher);
                }
                return GetPublicImages(location, publisher, offer);
            }
            else
            {
                return GetPrivateImages(location); // Template Type = Private (Not Public)
            }
            return children;
        }

        /// <summary>
        /// Reads the path along first children: the root's name is the location, then the template
        /// type, the publisher and the offer. For example, eastus → Public → pub1 gives location
        /// "eastus", template type "Public", publisher "pub1" and an empty offer. It stops at the
        /// first missing level.
        /// </summary>
        private void parseInventoryToImageParams(SInventoryInfoLib parent,
                                                ref string location,
                                                ref string templateType,
                                                ref string publisher,
                                                ref string offer)
        {
            if (parent == null)
            {
                return;
            }

            SInventoryInfoLib currentInput = parent;
            AzureLogger.debugLow("Parent path for Images inventory [{0}]", parent.name);
            location = parent.name;

            currentInput = GetNextChildInput(currentInput);
            if (currentInput == null)
            {
                return;
            }

            templateType = currentInput.name;
            currentInput = GetNextChildInput(currentInput);
            if (currentInput == null)
            {
                return;
            }

            publisher = currentInput.name;
            currentInput = GetNextChildInput(currentInput);
            if (currentInput == null)
            {
                return;
            }

            offer = currentInput.name;
        }

        /// <summary>
        /// Follows only the first child, so any sibling nodes in the path are ignored. It returns
        /// null for a null parent or a parent with no children.
        /// </summary>
        private SInventoryInfoLib GetNextChildInput(SInventoryInfoLib parent)
        {
            if (parent == null || parent.children == null || parent.children.Count == 0)
            {
                return null;
            }

            return parent.children[0];
        }

        /// <summary>
        /// Maps each publisher to an inventory entry with its Id and Name. On an exception,
        /// whatever was collected before it is returned, and the message is kept in
        /// m_lastErrorString.
        /// </summary>
        private List<SInventoryInfoLib> GetImagePublishers(string location)
        {
            var retPublishers = new List<SInventoryInfoLib>();
            try
            {
                List<VirtualMachineImageResource> lstPublishers;
                VMOps.GetVirtualMachineImagePublishers(location, out lstPublishers);
                if (lstPublishers != null)
                {
                    foreach (var publisher in lstPublishers)
                    {
                        retPublishers.Add(new SInventoryInfoLib { Id = publisher.Id, name = publisher.Name});
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return retPublishers;
        }

        /// <summary>
        /// Works like GetImagePublishers, but lists the offers for one publisher in the location.
        /// </summary>
        private List<SInventoryInfoLib> GetImageOffers(string location, string publisher)
        {
            var retOffers = new List<SInventoryInfoLib>();
            try
            {
                List<VirtualMachineImageResource> lstOffers;
                VMOps.GetVirtualMachineImageOffers(location, publisher, out lstOffers);
                if (lstOffers != null)
                {
                    foreach (var offer in lstOffers)
                    {
                        retOffers.Add(new SInventoryInfoLib { Id = offer.Id, name = offer.Name });
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return retOffers;
        }

        /// <summary>
        /// For each SKU it lists the versions and fetches each version's image details, running up
        /// to 6 SKUs at once. Results go into a ConcurrentBag because the parallel bodies add to it
        /// concurrently.
        /// </summary>
        private List<SInventoryInfoLib> GetPublicImages(string location,
                                                        string publisher,
                                                        string offer)
        {
            List<SInventoryInfoLib> images = new List<SInventoryInfoLib> { };
            ConcurrentBag<SInventoryInfoLib> imageBag = new ConcurrentBag<SInventoryInfoLib>();
            try
            {
                List<VirtualMachineImageResource> lstImageSkus;
                VMOps.GetVirtualMachineImageSkus(location, publisher, offer, out lstImageSkus);
                if (lstImageSkus != null)
                {
                    // Parallel.ForEach collects exceptions from the loop bodies and throws them
                    // together. Because the sorted list is built only afterwards, one failing SKU
                    // makes the whole result empty.
                    Parallel.ForEach(lstImageSkus, new ParallelOptions { MaxDegreeOfParallelism = 6 }, imageSkus =>
                    {
                        List<VirtualMachineImageResource> lstImageVersions;
                        VMOps.GetVirtualMachineImageVersions(location, publisher, offer, imageSkus.Name, out lstImageVersions);
                        if (lstImageVersions?.Count > 0)
                        {
                            foreach (var imageVer in lstImageVersions)
                            {
                                AzureCommon.Compute.VirtualMachineImages.VirtualMachineImage imageInfo = null;
                                VMOps.VMImageRESTOps.GetVirtualMachineImage(location, publisher, offer, imageSkus.Name, imageVer.Name, 
                                    out imageInfo);
                                if (imageInfo != null)
                                {
                                    SInventoryInfoLib vmImage = new SInventoryInfoLib();
                                    string osType = "";
                                    if (imageInfo.Properties?.OsDiskImage != null)
                                    {
                                        // osType stays empty when the image has no OS disk image.
                                        // The Id then ends with ":".
                                        osType = imageInfo.Properties.OsDiskImage.OperatingSystem.ToString();
                                    }
                                    // Gives, for example, "pub1:offer1:sku1:1.0.0:Linux" as the Id
                                    // and "pub1 offer1 sku1 1.0.0" as the display name.
                                    vmImage.Id = string.Format("{0}:{1}:{2}:{3}:{4}", publisher, offer, imageSkus.Name, imageVer.Name, osType);
                                    vmImage.guestOSName = osType;
                                    vmImage.name = string.Format("{0} {1} {2} {3}", publisher, offer, imageSkus.Name, imageVer.Name);
                                    vmImage.type = EInventoryTypeLib.VM;
                                    imageBag.Add(vmImage);
                                }
                            }
                        }
                    });
                }

                if (imageBag?.Any() == true)
                {
                    // The bag's order depends on thread timing, so the entries are sorted by Id to
                    // give a stable order.
                    images = imageBag.OrderBy(item => item.Id).ToList();
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return images;
        }

        /// <summary>
        /// Fetches every image visible to this connection, then keeps those whose location matches,
        /// ignoring case. The OS type is taken from each image's OS disk. Errors leave the list
        /// with whatever was added before the failure.
        /// </summary>
        internal List<SInventoryInfoLib> GetPrivateImages(string location)
        {
            AzureLogger.debug("Fetching private images for location [{0}]", location);
            List<SInventoryInfoLib> imageList = new List<SInventoryInfoLib> { };

            try
            {
                List<AzureCommon.Compute.Models.Image> images = null;
                ImageOps imageOps = new ImageOps(this);
                imageOps.GetAllImages(out images);

                if (images != null)
                {
                    foreach (AzureCommon.Compute.Models.Image image in images)
                    {
                        if (image.Location.ToLower() == location.ToLower())
                        {
                            AzureLogger.debugLow("Adding Image [{0}]", image.Name);
                            imageList.Add(new SInventoryInfoLib
                            {
                                Id = image.Id,
                                name = image.Name,
                                guestOSName = image.Properties.StorageProfile.OsDisk.OsType.ToString(),
                                type = EInventoryTypeLib.VM
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("GetPrivateImages Exception - {0}", ex.ToString());

            }

            return imageList;
        }

        /// <summary>
        /// When no region is selected, it returns every location with its name as the Id, its
        /// display name as the name, and the Datacenter type. Otherwise it returns the VM inventory
        /// for the selected location.
        /// </summary>
        public List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            string location = "";

            List<SInventoryInfoLib> lstLocations = new List<SInventoryInfoLib>();
            _ParseInventoryToRegionParams(parent, ref location);

            AzureLogger.debugLow("Location : [{0}]", location);

            if (string.IsNullOrEmpty(location))
            {
                // Return a list of all locations
                Dictionary<string, string> locationsIdToName = new Dictionary<string, string>();
                // The return value is ignored, so a failed location query gives an empty list
                // instead of an error.
                _GetAllLocations(ref locationsIdToName);
                foreach (var location1 in locationsIdToName)
                {
                    lstLocations.Add(new SInventoryInfoLib
                    {
                        name = location1.Value,
                        Id = location1.Key,
                        type = EInventoryTypeLib.Datacenter
                    });
                }
            }
            else
            {
                // Get the VMs list for the location
                return _GetVMInventoryListForLocation(location);
            }

            return lstLocations;
        }

        /// <summary>
        /// Unlike image browsing, the location comes from the first child's Id, not from the
        /// parent's name. With no child, strLocation stays empty.
        /// </summary>
        private void _ParseInventoryToRegionParams(SInventoryInfoLib parent, ref string strLocation)
        {
            if (parent == null)
            {
                return;
            }

            SInventoryInfoLib curInput = parent;
            AzureLogger.debugLow("Parent Path for Region Inventory : [{0}]", parent.name);

            // Need to flatten regions under root to one
            curInput = GetNextChildInput(curInput);      // get the single region
            if (curInput == null)
            {
                return;
            }

            AzureLogger.debugLow("Location, ID : [{0}], Name : [{1}]", curInput.Id, curInput.name);
            strLocation = curInput.Id;
        }

        /// <summary>
        /// Calls the REST endpoint "locations" and fills locationsMap with name → displayName from
        /// the "value" array. A repeated name overwrites the earlier entry. Empty content returns
        /// true with nothing added; a failed call or parse returns false.
        /// </summary>
        private bool _GetAllLocations(ref Dictionary<string, string> locationsMap)
        {
            string location = "locations";
            string content = "";
            try
            {
                if (!InvokeRESTAPI(location, "2016-06-01", ref content))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(content))
                {
                    JObject jcontent = JObject.Parse(content);
                    if (jcontent != null && jcontent["value"] != null)
                    {
                        foreach (JToken locationVal in jcontent["value"])
                        {
                            string locationName = (string)locationVal["name"];
                            string locationDisplayName = (string)locationVal["displayName"];
                            locationsMap[locationName] = locationDisplayName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
                return false;
            }
            return true;
        }

        #endregion
    }
}
