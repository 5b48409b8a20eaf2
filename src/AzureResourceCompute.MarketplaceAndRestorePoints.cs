/*
 * Manages marketplace plan agreements, VM creation and tag updates, managed-disk details and VM
 * restore points, using REST and query helpers on the shared connection. Plan checks run in the
 * order list, get, accept: CheckAndAcceptPlanLegalTerms looks at the subscription's existing
 * agreements, then fetches the plan's current terms, then writes them back with Accepted set. A
 * restore-point backup runs from CreateVMRestorePoint to collection creation, then restore point
 * creation, then PrepareRestorePoint. PrepareRestorePoint builds disk info for each disk restore
 * point; if any disk fails, it revokes the SAS access already granted and deletes the restore
 * point. Methods report success as a bool and log failures. Many of them also keep the exception
 * message in the shared last-error field, which cleanup preserves.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Threading.Tasks;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureResourceManager;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute
    {
        /// <summary>
        /// Sets Accepted on the caller's terms object to bAccept and writes the whole object back
        /// to the plan's current agreement, so passing false records a declined agreement. The flag
        /// is changed on the passed object before the request is sent, so it stays changed even
        /// when the request fails. When the terms or their plan name are missing, it returns false
        /// without sending any request.
        /// </summary>
        internal bool AcceptLegalTermsForPlan(
            AgreementTerms agreementTerms,
            bool bAccept = true )
        {
            if ( string.IsNullOrEmpty(agreementTerms?.Properties?.Plan) )
            {
                AzureLogger.Error( nameof(AcceptLegalTermsForPlan), "Invalid or empty agreement terms" );
                return false;
            }

            try
            {
                ARMRESTOps restOps = new ARMRESTOps( m_connection, AzureLogger, this );

                agreementTerms.Properties.Accepted = bAccept;
                string propertiesJson = agreementTerms.ToJSON();

                // The offer-type segment is fixed to virtualmachine. Product fills the offer
                // segment and Plan fills the plan segment, which matches the URL that
                // GetAgreementTermsForPlan reads from.
                string uri = AzureUtils.GetAzureEndpointURI( EAzureEndpointType.Management,
                    m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM );

                //https://management.azure.com/subscriptions/{subscription-id}/providers/Microsoft.MarketplaceOrdering/offertypes/{offer-type}/publishers/{publisher}/offers/{offer}/plans/{plan}/agreements/current?api-version={api-version}
                string url = $"{uri}subscriptions/{m_connection.GetSubscriptionId()}/providers/Microsoft.MarketplaceOrdering/offertypes/virtualmachine/publishers/" +
                    $"{agreementTerms.Properties.Publisher}/offers/{agreementTerms.Properties.Product}/plans/{agreementTerms.Properties.Plan}/agreements/current?api-version={MarketplaceOrderingRESTAPIVersion}";

                string response;
                AzureRESTAPIErrorResponse error;
                
                // CreateResource sends the serialized terms as the request body. Only its boolean
                // outcome is used; the response text and error detail are never read.
                if ( !restOps.CreateResource( url, propertiesJson, out response, out error ) )
                {
                    AzureLogger.Error( nameof( AcceptLegalTermsForPlan ),
                        "Could not update agreement for Publisher [{0}], Product [{1}], Plan [{2}]",
                        agreementTerms.Properties.Publisher, agreementTerms.Properties.Product, agreementTerms.Properties.Plan );
                    return false;
                }

                return true;
            }
            catch ( Exception e )
            {
                LastErrorString = e.Message;
                AzureLogger.Error( nameof( AcceptLegalTermsForPlan ), "Exception - [{0}]", e.ToString() );
                return false;
            }
        }

        /// <summary>
        /// Lists every marketplace agreement of the subscription. It returns true with a null list
        /// when the response deserializes to null or carries no agreements, so callers must treat
        /// null as an empty result. agreements is null whenever false is returned.
        /// </summary>
        public bool ListMarketplaceAgreements( out List<OldAgreementTerms> agreements )
        {
            agreements = null;
            try
            {
                ARMRESTOps restOps = new ARMRESTOps( m_connection, AzureLogger, this );

                string uri = AzureUtils.GetAzureEndpointURI( EAzureEndpointType.Management,
                    m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM );

                string url =
                    $"{uri}subscriptions/{m_connection.GetSubscriptionId()}/providers/Microsoft.MarketplaceOrdering/agreements?api-version={MarketplaceOrderingRESTAPIVersion}";

                string response;
                AzureRESTAPIErrorResponse error;

                if ( !restOps.ListResources( url, out response, out error ) )
                {
                    AzureLogger.Error( nameof( ListMarketplaceAgreements ),
                        "Could not get list of marketplace agreements for subscription.  [{0}]", LastErrorString );
                    return false;
                }

                MarketplaceAgreementsListResponse agreementsList = AzureUtils.JsonToObject<MarketplaceAgreementsListResponse>(response);

                agreements = agreementsList?.Agreements;
                return true;
            }
            catch ( Exception e )
            {
                LastErrorString = e.Message;
                AzureLogger.Error( nameof( ListMarketplaceAgreements ), "Exception - [{0}]", e.ToString() );
                return false;
            }
        }

        /// <summary>
        /// Reads the current terms for a plan. Publisher, product and name are all required; if any
        /// is empty, false is returned before any request is sent. On success agreementTerms holds
        /// the deserialized response, which CheckAndAcceptPlanLegalTerms passes unchanged to
        /// AcceptLegalTermsForPlan as the body to write back.
        /// </summary>
        internal bool GetAgreementTermsForPlan(
            Plan plan,
            out AgreementTerms agreementTerms )
        {
            agreementTerms = null;

            if ( string.IsNullOrEmpty(plan?.Publisher) || string.IsNullOrEmpty(plan?.Product) ||
                 string.IsNullOrEmpty(plan?.Name) )
            {
                AzureLogger.Error( nameof( GetAgreementTermsForPlan ), "Invalid or empty plan details" );
                return false;
            }

            try
            {
                ARMRESTOps restOps = new ARMRESTOps( m_connection, AzureLogger, this );

                string uri = AzureUtils.GetAzureEndpointURI( EAzureEndpointType.Management,
                    m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM );

                //https://management.azure.com/subscriptions/{subscription-id}/providers/Microsoft.MarketplaceOrdering/offertypes/{offer-type}/publishers/{publisher}/offers/{offer}/plans/{plan}/agreements/current?api-version={api-version}
                string url =
                    $"{uri}subscriptions/{m_connection.GetSubscriptionId()}/providers/Microsoft.MarketplaceOrdering/offertypes/virtualmachine/publishers/" +
                    $"{plan.Publisher}/offers/{plan.Product}/plans/{plan.Name}/agreements/current?api-version={MarketplaceOrderingRESTAPIVersion}";

                string response;
                AzureRESTAPIErrorResponse error;

                if ( !restOps.GetResource( url, out response, out error ) )
                {
                    AzureLogger.Error( nameof( GetAgreementTermsForPlan ),
                        "Could not get agreement for Publisher [{0}], Product [{1}], Plan [{2}]",
                        plan.Publisher, plan.Product, plan.Name );
                    return false;
                }

                agreementTerms = AzureSDKWrapper.AzureCommon.AgreementTerms.FromJSON(response);

                return true;
            }
            catch ( Exception e )
            {
                LastErrorString = e.Message;
                AzureLogger.Error( nameof( GetAgreementTermsForPlan ), "Exception - [{0}]", e.ToString() );
                return false;
            }
        }

        /// <summary>
        /// Looks the plan up among the subscription's existing agreements. True means the list was
        /// read, not that a match was found: with no match, or a null list, existingAgreementTerms
        /// stays null. False comes only from a failed listing or an exception.
        /// </summary>
        internal bool FindExistingAgreementTermsForPlan(
            Plan plan,
            out OldAgreementTerms existingAgreementTerms )
        {
            existingAgreementTerms = null;

            try
            {
                if ( !ListMarketplaceAgreements( out List<OldAgreementTerms> agreements ) )
                {
                    AzureLogger.Error( "FindAgreementTermsForPlan",
                        "Failed to list marketplace agreements for subscription", plan.Name );
                    return false;
                }

                // Matching ignores case and compares plan Name, Product and Publisher against the
                // agreement's Name, Offer and Publisher. The first agreement that matches all
                // three is taken. An entry with a null name, offer or publisher throws inside the
                // search, and the catch then makes the method return false.
                existingAgreementTerms = agreements?.Find( item =>
                    item.Name.Equals( plan.Name, StringComparison.InvariantCultureIgnoreCase ) &&
                    item.Properties.Offer.Equals( plan.Product, StringComparison.InvariantCultureIgnoreCase ) &&
                    item.Properties.Publisher.Equals( plan.Publisher, StringComparison.InvariantCultureIgnoreCase ) );

                return true;
            }
            catch ( Exception e )
            {
                AzureLogger.Error( "FindAgreementTermsForPlan", "Exception - [{0}]", e.ToString() );
                return false;
            }
        }

        /// <summary>
        /// Makes sure the subscription has accepted the plan's marketplace terms. It returns
        /// quietly when no complete plan is given, and it reports every failure only through the
        /// log. Further requests are skipped only when an existing agreement is found in the Active
        /// state. A missing, unreadable or inactive agreement falls through to fetching the current
        /// terms, which are accepted if not yet accepted.
        /// </summary>
        internal void CheckAndAcceptPlanLegalTerms( Plan plan )
        {
            if ( string.IsNullOrEmpty(plan?.Publisher) || string.IsNullOrEmpty(plan?.Product) ||
                 string.IsNullOrEmpty(plan?.Name) )
            {
                AzureLogger.DebugLow( nameof( CheckAndAcceptPlanLegalTerms ), "No plan provided.  Skipping check" );
                return;
            }

            AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                "Checking legal terms for plan Publisher [{0}], Product [{1}], Name [{2}]", plan.Publisher, plan.Product, plan.Name );

            // first check if the plan has already been accepted for this subscription
            if ( FindExistingAgreementTermsForPlan( plan, out OldAgreementTerms currentPlanTerms ) )
            {
                // When FindExistingAgreementTermsForPlan returns true but found no match,
                // currentPlanTerms is null and this branch is taken, the same as for an agreement
                // that has no state.
                if ( string.IsNullOrEmpty( currentPlanTerms?.Properties?.State ) )
                {
                    AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                        "No prior existing agreement state details found for plan [{0}]. Will attempt to lookup current plan details", plan.Name );
                }
                else
                {
                    AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                                       "Found agreement for plan [{0}], sign date [{1}], plan state [{2}]",
                                       plan.Name, currentPlanTerms.Properties.signDate, currentPlanTerms.Properties.State );

                    if ( currentPlanTerms.Properties.State == OldAgreementTermsPropertiesState.Active )
                    {
                        // nothing to do, so just return, plan is already active
                        return;
                    }
                    else
                    {
                        AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                            "Prior agreement for plan [{0}] is not active. Will attempt to lookup current plan details", plan.Name );
                    }
                }
            }
            else
            {
                AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                    $"Cannot retrieve existing agreement details. Will attempt to lookup current plan details" );
            }

            // get the latest details of the plan itself and check if it needs to be accepted
            if ( GetAgreementTermsForPlan( plan, out AgreementTerms terms ) )
            {
                // When Accepted is already true nothing is written. Only false triggers the accept
                // request, which reuses the fetched terms object as its body.
                if ( terms.Properties.Accepted == false )
                {
                    AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                        "Legal terms for the plan [{0}] are not accepted for this subscription.", plan.Name );

                    // attempt to accept the terms
                    if ( AcceptLegalTermsForPlan( terms ) )
                    {
                        AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                            "Successfully accepted legal terms for plan [{0}]", plan.Name );
                    }

                    else
                    {
                        AzureLogger.Error( nameof( CheckAndAcceptPlanLegalTerms ),
                            "Failed to accepted legal terms for plan [{0}]", plan.Name );
                    }
                }
                else
                {
                    AzureLogger.Debug( nameof( CheckAndAcceptPlanLegalTerms ),
                        "Legal terms for plan [{0}] have already been accepted", plan.Name );
                }
            }
            else
            {
                AzureLogger.Error( nameof( CheckAndAcceptPlanLegalTerms ), "Could not get details for plan [{0}]", plan.Name );
            }
        }

        /// <summary>
        /// Builds the VM request body from the configurator and passes it, with the resource group
        /// and name, to the VM REST helper; that helper's result and VM are returned directly. If
        /// building the body or the call throws, newVM stays null and false is returned.
        /// </summary>
        protected bool CreateOrUpdateVM( string resourceGroup,
                                         string vmName,
                                         VirtualMachineCreateConfigurator vmCreateConfigurator,
                                         out AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine newVM )
        {
            newVM = null;
            try
            {
                string postData = vmCreateConfigurator.GetVMCreateBody();
                bool logVMCreate = true;
                // The log flag defaults to true, so the request is logged unless the registry
                // value read here turns it off. Passwords in the JSON are obscured before logging.
                PIWrapper.getRegistryValue( AZURE_LOG_VM_DEPLOYMENT_XML, ref logVMCreate );
                if ( logVMCreate )
                {
                    AzureLogger.debug( "VM deployment request: [{0}]", AzureUtils.ObscurePasswordsInJSON( postData ) );
                }
                return VMOps.VMRESTOps.CreateVirtualMachine( resourceGroup, vmName, postData, out newVM );

            }
            catch ( Exception e )
            {
                AzureLogger.Error( nameof( CreateOrUpdateVM ), "Exception [{0}]", e.ToString() );
            }

            return false;
        }

        /// <summary>
        /// Sends the configurator's tag update body for an existing VM. An empty body means there
        /// is nothing to do: true is returned and vm is left untouched. vm is replaced only when
        /// the update succeeds and returns a VM, so a success with no VM in the response keeps the
        /// caller's object.
        /// </summary>
        protected bool UpdateVMTags( string resourceGroup,
                                         string vmName,
                                         VirtualMachineCreateConfigurator vmCreateConfigurator,
                                         ref AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine vm )
        {
            try
            {
                string updateData = vmCreateConfigurator.GetTagsUpdateBody();
                if ( string.IsNullOrEmpty( updateData ) )
                {
                    AzureLogger.DebugLow( nameof( UpdateVMTags ), "Update body is empty.  Skipping VM tags update" );
                    return true;
                }

                bool success = VMOps.VMRESTOps.UpdateVirtualMachine( resourceGroup, vmName, updateData, out AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine newVm );
                if ( success && newVm != null )
                {
                    // update the tags in the response VM, so it can be populated later to the caller
                    vm = newVm;
                }
                return success;
            }
            catch ( Exception e )
            {
                AzureLogger.Error( nameof( UpdateVMTags ), "Exception [{0}]", e.ToString() );
            }

            return false;
        }

        #region Managed Disks

        /// <summary>
        /// Fills diskInfoLib from a managed disk read by resource group and name. When the disk
        /// cannot be read or comes back null, it returns false and leaves diskInfoLib and the last
        /// error unchanged.
        /// </summary>
        public bool GetManagedDiskInfo ( string resourceGroup, string diskName, ref SDiskInfoLib diskInfoLib )
        {
            try
            {
                ManagedDisk disk;
                if ( ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk( resourceGroup, diskName, out disk) && disk != null )
                {
                    // wrap with management model to remove dependencies from compute sdk
                    DiskEncryptionSets.UpdateEncryptionSettings( disk.Properties?.Encryption, ref diskInfoLib );
                    // Missing properties give a size of 0, a null architecture and SKU name, and
                    // isEncrypted false, so a disk record with only some fields still counts as a
                    // success.
                    diskInfoLib.diskSizeInGB = disk.Properties?.DiskSizeGB ?? 0;
                    diskInfoLib.strArchitecture = disk.Properties?.SupportedCapabilities?.Architecture;
                    diskInfoLib.strStorageAccountType = disk.Sku?.Name;
                    // The tag list is always replaced with a new list, which drops any tags left
                    // in this diskInfoLib from an earlier call. A disk without tags ends with an
                    // empty list rather than null.
                    diskInfoLib.diskTagList = new List<STagInfoLib>();
                    if ( ( disk.Tags?.Count ?? 0 ) > 0 )
                    {
                        foreach ( KeyValuePair<string, string> tag in disk.Tags )
                        {
                            diskInfoLib.diskTagList.Add( new STagInfoLib()
                            {
                                strTagName = tag.Key,
                                strTagValue = tag.Value
                            } );
                        }
                    }
                    diskInfoLib.isEncrypted = disk.Properties?.EncryptionSettingsCollection?.IsEnabled ?? false;

                    return true;
                }
            }
            catch ( Exception e )
            {
                AzureLogger.Error ( nameof(GetManagedDiskInfo), "Exception - {0}", e.ToString () );
                m_lastErrorString = e.Message;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Creates a new helper on each call, bound to this object's connection, logger and
        /// cancellation token, and returns the helper's result and list unchanged.
        /// </summary>
        public bool GetDiskEncryptionSets( out List<SDiskEncryptionSetLib> diskEncryptionSets )
        {
            DiskEncryptionSets diskEncryptionSetHelper = new DiskEncryptionSets( this, m_connection, AzureLogger, CancellationTokenSource.Token );
            return diskEncryptionSetHelper.GetDiskEncryptionSets( out diskEncryptionSets );
        }

        /// <summary>
        /// Sets caching on the resource graph client only when the request agrees with the registry
        /// value named by nameKey. The registry read goes into a variable seeded with the requested
        /// value, and the toggle goes ahead only when the value after the read still equals the
        /// request. For example, a request to enable while the registry holds false is logged and
        /// ignored, and caching stays as it was.
        /// </summary>
        public void ToggleResourceGraphCaching( bool enable )
        {
            const string nameKey = "bEnableAzureResourceGraphCaching";
            const string methodName = nameof( ToggleResourceGraphCaching );

            bool registryOverride = enable;
            CVVSWrapperLibManaged.TalleVik piWrapper = new CVVSWrapperLibManaged.TalleVik();
            piWrapper.getRegistryValue( nameKey, ref registryOverride );

            // registry key can override the requested value sent to the method
            if ( registryOverride != enable )
            {
                AzureLogger.Debug( methodName, "Skipping toggling of resource graph cache due to registry override, Request [{0}] Registry [{1}]", enable, registryOverride );
                return;
            }

            AzureLogger.Debug( methodName, "Resource Graph cache enabled : [{0}]", enable );
            GetResourceGraphClient().EnableCaching = enable;

            return;
        }

        /// <summary>
        /// Creates a restore point for a VM and readies its disks for backup, in three steps.
        /// First, the collection named from location, VM name and subclient id is created or
        /// updated in resourceGroup for the VM in vmResourceGroup. Next, a restore point named from
        /// jobId and bIsSnapBackup is created in that collection, leaving out the listed disks.
        /// Last, its disks are prepared. SAS generation is skipped when either bSkipSASGeneration
        /// or bIsSnapBackup is set. restorePointDiskList is null after an early failure and empty
        /// after a preparation failure.
        /// </summary>
        public bool CreateVMRestorePoint( List<string> excludeDiskIdList, string location, string resourceGroup, string vmResourceGroup,
                                          string vmName, IDictionary<string, string> tagList, uint subclientId, long jobId, bool bUseAppConsistent, 
                                          bool bIsSnapBackup, bool bSkipSASGeneration, out string restorePointId, out List<SDiskInfoLib> restorePointDiskList ) 
        {

            restorePointDiskList = null;
            restorePointId = "";

            try
            {
                // create the RPC for the restore point
                string restorePointCollectionName = RestorePointUtils.GenerateRestorePointCollectionName ( location, vmName, subclientId );
                AzureLogger.Debug( nameof(CreateVMRestorePoint), "Creating or updating collection [{0}] in resource group [{1}] for VM [{2}] in resource group [{3}]",
                                       restorePointCollectionName, resourceGroup, vmName, vmResourceGroup );

                RestorePointCollection restorePointCollection;
                if ( !CreateRestorePointCollectionForVM ( location, resourceGroup, restorePointCollectionName, vmResourceGroup,
                                                            vmName, tagList, out restorePointCollection ) )
                {
                    AzureLogger.Error ( nameof ( CreateVMRestorePoint ), "Failed to create Restore Point Collection [{0}]", restorePointCollectionName );
                    return false;
                }

                // create restore point with excluded disks
                string restorePointName = RestorePointUtils.GenerateRestorePointName ( jobId, bIsSnapBackup );

                RestorePoint restorePoint;
                if ( !CreateRestorePoint ( resourceGroup, restorePointCollectionName, restorePointName, excludeDiskIdList,
                                            bUseAppConsistent, out restorePoint ) )
                {
                    AzureLogger.Error ( nameof ( CreateVMRestorePoint ), "Failed to create restore point for collection [{0}]", restorePointCollectionName );
                    return false;
                }

                // set the restore point id to be returned now since we've completed the Azure restore point
                restorePointId = restorePoint.Id;

                // prepare restore point for backup
                return PrepareRestorePoint( restorePoint, bSkipSASGeneration || bIsSnapBackup, out restorePointDiskList );
            }
            catch ( Exception e )
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error( nameof(CreateVMRestorePoint), "Exception - [{0}]", e.ToString() );
                return false;
            }
        }

        /// <summary>
        /// Builds one SDiskInfoLib for each disk restore point, the OS disk first and then the data
        /// disks in order. Data disks are tried only if the OS disk succeeded, and the loop stops
        /// at the first data disk that fails. Any failure revokes SAS access on every disk restore
        /// point already prepared, deletes the whole restore point and empties the list. For
        /// example, if the OS disk and the first data disk succeed and the second data disk fails,
        /// two ids are revoked, the third data disk is never tried, and false is returned with an
        /// empty list.
        /// </summary>
        private bool PrepareRestorePoint( RestorePoint restorePoint, bool bSkipSASGeneration, out List <SDiskInfoLib> restorePointDiskList )
        {
            int failureCount = 0;

            // Ids are recorded even when SAS generation was skipped, so cleanup still sends
            // revocations for them.
            var drpSASCleanupList = new List<string>();
            restorePointDiskList = new List<SDiskInfoLib> ();

            // An OS disk without a disk restore point id is skipped and does not count as a
            // failure. A restore point with neither an OS disk nor data disks returns true with an
            // empty list.
            if ( !string.IsNullOrEmpty( restorePoint?.Properties?.SourceMetadata?.StorageProfile?.OsDisk?.DiskRestorePoint?.Id ) )
            {
                RestorePointSourceVMOSDisk osDisk = restorePoint?.Properties?.SourceMetadata?.StorageProfile?.OsDisk;
                string drpId = osDisk.DiskRestorePoint.Id;
                string sourceDiskId = osDisk.ManagedDisk.Id;

                SDiskInfoLib diskInfo;
                if ( !PrepareDiskRestorePoint ( drpId, sourceDiskId, bSkipSASGeneration, out diskInfo ) )
                {
                    failureCount++;
                }
                else
                {
                    drpSASCleanupList.Add ( drpId );
                    restorePointDiskList.Add( diskInfo );
                }
            }

            var dataDisks = restorePoint?.Properties?.SourceMetadata?.StorageProfile?.DataDisks;

            if ( failureCount == 0 && dataDisks != null && dataDisks.Count > 0 )
            {
                foreach ( var dataDisk in dataDisks )
                {
                    string drpId = dataDisk.DiskRestorePoint.Id;
                    string sourceDiskId = dataDisk.ManagedDisk.Id;

                    SDiskInfoLib diskInfo;
                    if ( !PrepareDiskRestorePoint ( drpId, sourceDiskId, bSkipSASGeneration, out diskInfo ) )
                    {
                        failureCount++;
                        break;
                    }
                    else
                    {
                        drpSASCleanupList.Add ( drpId );
                        restorePointDiskList.Add ( diskInfo );
                    }
                }
            }

            if ( failureCount > 0 )
            {
                CleanupVMRestorePoint ( restorePoint.Id, drpSASCleanupList );

                // clear out any disks that did get created
                restorePointDiskList.Clear();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Revokes SAS access for each listed disk restore point, then deletes the restore point.
        /// The results of both are ignored, and false is always returned. The last error saved on
        /// entry is put back afterwards when it was non-empty, so errors raised by the cleanup
        /// calls do not replace the cause of the original failure.
        /// </summary>
        private bool CleanupVMRestorePoint ( string restorePointId, List<string> drpSASCleanupList )
        {
            string lastErrrorMsg = m_lastErrorString;

            // Cleanup previously created restore point
            AzureLogger.error( "Restore point creation failed for at least one disk for RestorePoint ID [{0}]. Cleaning up restore created on other disk(s)", restorePointId );

            foreach ( var drpId in drpSASCleanupList )
            {
                RevokeDiskRestorePointSASToken ( drpId );
            }

            DeleteRestorePoint ( restorePointId );

            // preserve last error, if it was set
            if ( !string.IsNullOrEmpty ( lastErrrorMsg ) )
            {
                m_lastErrorString = lastErrrorMsg;
            }

            return false;
        }

        /// <summary>
        /// Maps a disk restore point to the disk info used for backup. strManagedDiskID holds the
        /// disk restore point id and snapshotId its parent id from RestorePointUtils. strGuid holds
        /// the source disk id, strSourceDiskName that id's resource name, and strName is a copy of
        /// strSourceDiskName. strMediaLink holds the SAS URI, from which ParseMediaLink fills the
        /// storage account and container; the other two parsed parts are thrown away.
        /// </summary>
        internal static SDiskInfoLib DiskRestorePointInfoToSDiskInfo( string diskRestorePointId, string sourceDiskId, string drpSASURI )
        {
            var diskInfo = new SDiskInfoLib
            {
                strManagedDiskID = diskRestorePointId,
                snapshotId = RestorePointUtils.GetParentIdFromDiskRestorePointId( diskRestorePointId ),
                strMediaLink = drpSASURI,
                strGuid = sourceDiskId,  // Original source disk Id
                strSourceDiskName = AzureUtils.GetResourceNameFromResourceId( sourceDiskId )
            };

            diskInfo.strName = diskInfo.strSourceDiskName;

            // now populate other disk information using the SAS URI
            AzureUtils.ParseMediaLink( diskInfo.strMediaLink,
                                       out diskInfo.strStorageAccount,
                                       out diskInfo.strContainer,
                                       out string unused1, out string unused2 );

            return diskInfo;
        }

        /// <summary>
        /// Produces disk info for one disk restore point. Unless skipping, it first requests a read
        /// SAS URI valid for the duration from AzureUtils.GetSASTokenAccessDuration. When skipping,
        /// the URI stays empty and the info is built with an empty media link. It returns false
        /// with null info when the SAS request fails or anything throws; in the exception case the
        /// message is kept as the last error.
        /// </summary>
        private bool PrepareDiskRestorePoint( string diskRestorePointId, string sourceDiskId, bool bSkipSASGeneration,
            out SDiskInfoLib diskRestorePointDiskInfo )
        {
            diskRestorePointDiskInfo = null;
            bool retVal = false;
            try
            {
                string drpSASURI = "";
                if ( !bSkipSASGeneration )
                {
                    retVal = GetReadAccessSASTokenURIById( diskRestorePointId, AzureUtils.GetSASTokenAccessDuration(), ref drpSASURI );
                }
                else
                {
                    retVal = true;
                }

                if ( retVal )
                {
                    diskRestorePointDiskInfo = DiskRestorePointInfoToSDiskInfo( diskRestorePointId, sourceDiskId, drpSASURI );
                }
            }
            catch ( Exception e )
            {
                AzureLogger.Error( nameof(PrepareDiskRestorePoint), "Exception - {0}", e.ToString() );
                m_lastErrorString = e.Message;
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Deletes restore points of a VM that are in a failed state or older than nExpiryInHours.
        /// Only collections whose names start with GX_BACKUP_RPC_, and only points whose names
        /// start with GX_BACKUP_RPT_, are examined. It returns true when no matching collection is
        /// found, including when the collection lookup itself fails. The age test is strictly
        /// greater than the limit: with 24 hours, a point created 30 hours ago is deleted and one
        /// created exactly 24 hours ago is kept.
        /// </summary>
        public bool DeleteExpiredRestorePoints( string vmResourceGroup, string vmName, int nExpiryInHours, List <string> restorePointIdsToSkip)
        {
            bool bSuccess = true;
            List<RestorePointCollection> collections;
            GetVMRestorePointCollections( vmResourceGroup, vmName, out collections );

            // build filtered collection list
            collections = collections?.FindAll( collection => collection.Name.StartsWith( "GX_BACKUP_RPC_" ) );
            if ( ( collections?.Count ?? 0 ) < 1 )
            {
                AzureLogger.DebugLow( nameof( DeleteExpiredRestorePoints ), "No Restore Point Collections found for VM [{0}] in resource group [{1}]", vmName, vmResourceGroup );
                return true;
            }

            AzureLogger.Debug( nameof( DeleteExpiredRestorePoints ), "Deleting Expired Restore Points for VM [{0}], Expiry Time in Hours [{1}].", vmName, nExpiryInHours ) ;
            if ( ( restorePointIdsToSkip?.Count ?? 0 ) > 0 )
            {
                AzureLogger.DebugLow( nameof(DeleteExpiredRestorePoints), "Ignoring Restore Points with the following IDs: [{0}]", string.Join( ", ", restorePointIdsToSkip ) );
            }

            // utcNow is taken once, so every point in every collection is measured against the
            // same instant.
            DateTime utcNow = DateTime.UtcNow;
            List<string> restorePointIdListToDelete = new List<string> ();

            foreach ( var collection in collections )
            {
                List<RestorePoint> existingRestorePoints;
                GetRestorePoints( collection.ResourceGroup, collection.Name, out existingRestorePoints );

                existingRestorePoints = existingRestorePoints?.FindAll( x => x.Name.StartsWith( "GX_BACKUP_RPT_" ) );

                // A collection whose listing fails or has no points with the expected prefix is
                // skipped.
                if ( existingRestorePoints == null || existingRestorePoints.Count == 0 )
                {
                    AzureLogger.debugLow ( "No restore points found for collection [{0}]", collection.Name );
                    continue;
                }

                foreach ( var restorePoint in existingRestorePoints )
                {
                    // if restore point isn't to be skipped
                    if ( restorePointIdsToSkip?.Contains( restorePoint.Id ) == true )
                    {
                        AzureLogger.debugLow( "Skipping restore point [{0}] on the skip list", restorePoint.Name );
                        continue;
                    }

                    // restore point is in failed state, so mark it for delete
                    if ( string.Compare( restorePoint.Properties?.ProvisioningState, "Failed", ignoreCase: true ) == 0 )
                    {
                        AzureLogger.debugLow( "Adding failed restore point [{0}] to the expire list", restorePoint.Name );
                        restorePointIdListToDelete.Add( restorePoint.Id );
                        continue;
                    }

                    // if restore point is of interest ( is in the right state and time has expired), then add mark it for deletion
                    DateTime restorePointCreationTime = restorePoint.Properties.TimeCreated.Value.ToUniversalTime();

                    if ( (utcNow - restorePointCreationTime).TotalHours > nExpiryInHours )
                    {
                        AzureLogger.debugLow( "Adding restore point [{0}] to the expire list", restorePoint.Name );
                        restorePointIdListToDelete.Add( restorePoint.Id );
                    }
                }

                // Deletion runs per collection, up to four at a time. A failed delete sets the
                // result to false but does not stop the others. The list is cleared before the
                // next collection, so no id is deleted twice.
                Parallel.ForEach( restorePointIdListToDelete, new ParallelOptions {
                                                                    MaxDegreeOfParallelism = 4 } , restorePointId =>
                {
                    if ( !DeleteRestorePoint( restorePointId ) )
                    {
                        bSuccess = false;
                    }
                } );

                restorePointIdListToDelete.Clear();
            }

            return bSuccess;
        }

        /// <summary>
        /// Counts restore points across all of the VM's collections, taking names that start with
        /// GX_SNAP_RPT_ when bSnapBackup is set and GX_BACKUP_RPT_ otherwise. A collection that
        /// cannot be reread adds nothing. For example, two collections holding three and two
        /// matching points give 5. The return value is that of the collection lookup, so the count
        /// can be 0 with true.
        /// </summary>
        public bool GetVMRestorePointCount ( string vmResourceGroup, string vmName, bool bSnapBackup, out int restorePointCount )
        {
            restorePointCount = 0;
            bool bSuccess = false;

            try
            {
                List<RestorePointCollection> collections;
                bSuccess = GetVMRestorePointCollections ( vmResourceGroup, vmName, out collections );
                if ( collections?.Count > 0 )
                {
                    foreach ( var collection in collections )
                    {
                        RestorePointCollection restorePointCollection;
                        // Each listed collection is reread by its id with the flag set to true,
                        // and the restore points counted come from that reread, not from the list
                        // entry.
                        if ( GetRestorePointCollection ( collection.Id, true, out restorePointCollection ) && restorePointCollection != null )
                        {
                            if ( restorePointCollection.Properties?.RestorePoints?.Count > 0 )
                            {
                                // only count restore points that have been created for the given backup type
                                var nameKey = bSnapBackup ? "GX_SNAP_RPT_" : "GX_BACKUP_RPT_";
                                restorePointCount += restorePointCollection.Properties.RestorePoints
                                                       .Where( rp => rp.Name.StartsWith( nameKey ) )
                                                       .Count();
                            }
                        }
                    }
                }
            }
            catch ( Exception e )
            {
                AzureLogger.Error( nameof(GetVMRestorePointCount), "Exception - {0}", e.ToString () );
                m_lastErrorString = e.Message;
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Lists the restore point collections whose source is the VM, whose id is built from its
        /// resource group and name. It uses the resource graph client when m_UseResourceGraphClient
        /// is set and RPCOps otherwise. It returns false only for empty arguments or an exception.
        /// When the RPCOps call reports failure, the error is logged and true is still returned
        /// with whatever collections holds.
        /// </summary>
        public bool GetVMRestorePointCollections (string vmResourceGroup, string vmName, out List<RestorePointCollection> collections )
        {
            collections = null;

            if ( string.IsNullOrEmpty( vmResourceGroup ) || string.IsNullOrEmpty( vmName ) )
            {
                AzureLogger.Error( nameof(GetVMRestorePointCollections), "resource group and vm name must be specified" );
                return false;
            }

            try
            {
                var sourceVMId = GetResourceIdFromResourceGroupAndName( vmResourceGroup, vmName, EResourceType.VirtualMachine );
                if ( m_UseResourceGraphClient )
                {
                    collections = GetResourceGraphClient().RestorePointCollections.ListForVm( sourceVMId );
                }
                else
                {
                    var response = RPCOps.GetRestorePointCollectionsForVM( sourceVMId, out collections );
                    if ( !response )
                    {
                        AzureLogger.Error( nameof (GetVMRestorePointCollections), "Error getting restore point collection list for VM [{0}] in resourceGroup [{1}] - Error [{2}]", vmName, vmResourceGroup, LastErrorString );
                    }
                }
            }
            catch ( Exception e )
            {
                AzureLogger.Error( nameof(GetVMRestorePointCollections), "Exception [{0}]", e.ToString () );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether the subscription's collection cleanup is due, based on the last cleanup
        /// time stored in the registry section under subscriptionId. The stored value is parsed
        /// with the invariant culture and treated as UTC when it carries no zone. When it parses,
        /// nextCleanupTime is set to that time plus frequencyInDays, and false is returned if that
        /// moment is still ahead. For example, a last cleanup 3 days ago with frequencyInDays 7
        /// sets nextCleanupTime 4 days ahead and returns false. A missing or unparsable value
        /// returns true and leaves nextCleanupTime as passed. This method never writes the
        /// timestamp.
        /// </summary>
        public static bool IsTimeToCleanupRestorePointCollection( string subscriptionId, int frequencyInDays, ref DateTime nextCleanupTime )
        {
            CVVSWrapperLibManaged.ITalleVik piWrapperHelper = TalleVikSingleton.Instance;
            string lastCleanupTimeString = piWrapperHelper.getRegistryValueFromSection( piWrapperHelper.MakeVirtualServerSubSection( "LastRPCCleanupTimestamps" ), subscriptionId );
            DateTime lastCleanupTime;

            if ( !string.IsNullOrEmpty( lastCleanupTimeString ) &&
                 DateTime.TryParse( lastCleanupTimeString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out lastCleanupTime ) )
            {
                nextCleanupTime = lastCleanupTime.ToUniversalTime() + new TimeSpan( frequencyInDays, 0, 0, 0 );
                if( DateTime.UtcNow < nextCleanupTime )
                {
                    return false;
                }
            }

            return true;
        }
    }
}
