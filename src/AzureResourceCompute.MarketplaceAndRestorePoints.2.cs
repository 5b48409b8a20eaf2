/*
 * Automates acceptance of Azure Marketplace plan legal terms and deploys virtual machines.
 * CheckAndAcceptPlanLegalTerms reads the image publisher, offer and sku from the VM parameters and
 * asks GetSkuLegalTermsStatusForImage whether the terms are accepted. If they are not and
 * agreement JSON came back, AcceptSkuLegalTermsForImage sets its accepted flag and PUTs it to the
 * MarketplaceOrdering agreements endpoint. CreateOrUpdateVM deploys through the compute client and
 * raises an out flag when Azure rejects the request over unaccepted terms, which a caller can use
 * to run acceptance first. Failures are recorded in m_lastErrorString, and a static, lock-guarded
 * cache of resource group snapshot objects is declared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute
    {
        /// <summary>
        /// Takes the agreement JSON for a plan and returns true only when the PUT of that JSON,
        /// with accepted set to true, succeeds.
        /// </summary>
        private bool AcceptSkuLegalTermsForImage(string imageInfoJson)
        {
            string error = "";
            if (string.IsNullOrEmpty(imageInfoJson))
            {
                error = "Failed to accept legal terms for subscription. Invalid input";
                AzureLogger.error(error);
                m_lastErrorString = error;
                return false;
            }

            try
            {
                // parse image sku json and extract sku details
                JObject json = JObject.Parse(imageInfoJson);
                // If any required field is missing, the method falls through to return false
                // without logging or setting m_lastErrorString.
                if (json != null && json["id"] != null && json["name"] != null 
                                && json["properties"] != null && json["properties"]["publisher"] != null 
                                && json["properties"]["product"] != null && json["properties"]["plan"] != null)
                {
                
                    // construct request URI for accepting the sku of the given image for the current subscription
                    string url = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
                    // The properties.product value fills the offers segment of the path, so
                    // publisher "p", product "o" and plan "s" give
                    // .../publishers/p/offers/o/plans/s/agreements/current.
                    string uri = string.Format("{0}subscriptions/{1}/providers/Microsoft.MarketplaceOrdering/offertypes/virtualmachine/publishers/{2}/offers/{3}/plans/{4}/agreements/current?api-version={5}",
                                                url, m_connection.GetSubscriptionId(), json["properties"]["publisher"], json["properties"]["product"], json["properties"]["plan"], REST_API_VERSION_2015);

                    // replace accepted flag to true in image sku json
                    json.SelectToken("properties.accepted").Replace(true);

                    // serialize JSON object into a string
                    string body = Newtonsoft.Json.JsonConvert.SerializeObject(json);

                    AzureCommon.RESTResponseInfo outResponse = null;
                    AzureCommon.AzureSDKRESTHelper restHelper = new AzureCommon.AzureSDKRESTHelper(m_connection, AzureLogger);
                    AzureCommon.RESTRequestInfo request2 = new AzureCommon.RESTRequestInfo
                    {
                        Uri = uri,
                        Method = "PUT",
                        NeedsAuth = true,
                        Body = body 
                    };
                
                    // Success needs both a true result and a non-null response; either failing is
                    // reported as a failure for the plan.
                    if (restHelper.InvokeRESTAPI(request2, out outResponse) && outResponse != null)
                    {
                        AzureLogger.debug("Accepted legal terms of image sku for subscription [{0}]", m_connection.GetSubscriptionId());
                        return true;
                    }
                    else
                    {
                        error = string.Format("Failed to accept legal terms for image sku[{0}]", json["properties"]["plan"]);
                        AzureLogger.error(error);
                        m_lastErrorString = error;
                        return false;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                // Parse errors and request failures that throw end here with the exception message
                // as the last error.
                m_lastErrorString = e.Message;
                AzureLogger.error("AcceptSkuLegalTermsForImage Exception - {0} ]", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the terms were unaccepted and are now accepted; already accepted
        /// terms, a missing image reference and failed acceptance all return false.
        /// </summary>
        private bool CheckAndAcceptPlanLegalTerms(Microsoft.Azure.Management.Compute.Models.VirtualMachine vmParameters)
        {
            // Round-trips the model through JSON so the image reference fields can be read by key,
            // giving null casts instead of exceptions when values are missing.
            JObject json = JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(vmParameters));
            if (json != null && json["StorageProfile"] != null && json["StorageProfile"]["ImageReference"] != null)
            {
                // Extract the image sku details from VM parameters
                Microsoft.Azure.Management.Compute.Models.ImageReference skuRef = new Microsoft.Azure.Management.Compute.Models.ImageReference();
                skuRef.Publisher = (string)json["StorageProfile"]["ImageReference"]["Publisher"];
                skuRef.Offer = (string)json["StorageProfile"]["ImageReference"]["Offer"];
                skuRef.Sku = (string)json["StorageProfile"]["ImageReference"]["Sku"];

                string imageInfoJson = "";
                // imageInfoJson is filled through the ref parameter and is passed on only when
                // non-empty.
                if (!GetSkuLegalTermsStatusForImage(skuRef, ref imageInfoJson))
                {
                    AzureLogger.debug("Legal terms for the plan [{0}] are not accepted for this subscription.", (string)json["StorageProfile"]["ImageReference"]["Sku"]);

                    // Accept the legal terms of the particular image sku for the subscription
                    if (!string.IsNullOrEmpty(imageInfoJson) && AcceptSkuLegalTermsForImage(imageInfoJson))
                    {
                        // successful acceptance of image sku for a particular subscription
                        AzureLogger.debug("Accepted legal terms for plan [{0}]", (string)json["StorageProfile"]["ImageReference"]["Sku"]);
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// hostedService is passed as the resource group. Returns true with vm set on success,
        /// false after any CloudException, and rethrows all other exceptions.
        /// </summary>
        protected bool CreateOrUpdateVM(string hostedService, string vmName, Microsoft.Azure.Management.Compute.Models.VirtualMachine vmParameters, out bool needsLegalTermsAcceptance, ref Microsoft.Azure.Management.Compute.Models.VirtualMachine vm)
        {
            // Outputs are reset first so every failure path leaves vm null and the flag false
            // unless set below.
            vm = null;
            needsLegalTermsAcceptance = false;
            try
            {
                AzureLogger.debug("VM deployment request: [{0}]", Newtonsoft.Json.JsonConvert.SerializeObject(vmParameters));
                vm = GetComputeClient().VirtualMachines.CreateOrUpdate(hostedService, vmName, vmParameters);
                return true;
            }
            catch (Exception ex)
            {
                if (ex is Microsoft.Rest.Azure.CloudException)
                {
                    Microsoft.Rest.Azure.CloudException e = ex as Microsoft.Rest.Azure.CloudException;
                    // The legal terms case is detected only by this text in the error message.
                    if (e.Body.Message.Contains("You have not accepted the legal terms on this subscription"))
                    {
                        needsLegalTermsAcceptance = true;
                    }
                    m_lastErrorString = e.Body.Message;
                    AzureLogger.error("Exception deploying VM {0} - {1}", vmName, e.ToString());
                }
                else
                {
                    m_lastErrorString = ex.Message;
                    // Non-cloud exceptions propagate, but their message is still stored as the
                    // last error.
                    throw ex;
                }
            }
            return false;
        }

        /// <summary>
        /// Public static settings in minutes, shared by every instance in the process.
        /// </summary>
        public static int c_ResGroupSnapCacheExpiryMinutes = 30;
        public static int c_SnapCacheObjWaitTimeoutMinutes = 30;

        /// <summary>
        /// Keys compare case-insensitively, so resource group names differing only in case share
        /// one entry; access goes through c_ResGroupSnapCacheLock.
        /// </summary>
        private static Dictionary<string, ResourceGroupSnapshotObj> c_ResGroupSnapCache = new Dictionary<string, ResourceGroupSnapshotObj>(StringComparer.OrdinalIgnoreCase);
        private static object c_ResGroupSnapCacheLock = new object();
    }
}
