/*
 * Wraps the paged resource SKU REST calls for a region so callers get one complete list, one SKU
 * by name, or only the virtual machine SKUs. Each public method reports success as a bool and
 * returns its data through out parameters. GetAllResourceSkus drives the paging, and the other two
 * methods build on its result. Exceptions never escape: their message goes to LastErrorString,
 * which also passes it to the parent callback, and the full text is logged.
 */
using AzureSDKWrapper.AzureCommon.Compute.ResourceSkus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Implements the error callback so the REST layer it creates can report failures back into
    /// LastErrorString.
    /// </summary>
    public class ResourceSkuOps : ILastErrorInfoCallback
    {
        #region Private Instance Members
        private IAzureLogger _logger = null;
        #endregion

        #region Common Core Properties
        public ResourceSkuRESTOps ResourceSkuRESTOps { get; }
        /// <summary>
        /// Falls back to the shared logger singleton whenever no logger was assigned, so logging
        /// calls never see a null logger.
        /// </summary>
        private IAzureLogger AzureLogger { get { return _logger ?? AzureLoggerSingleton.Instance; } set { _logger = value; } }
        private IAzureConnection AzConnection { get; }
        public bool TimeToQuit { get; set; }
        private CancellationTokenSource CancellationTokenSource { get; set; }
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }
        /// <summary>
        /// Every assignment, including those from the REST layer through SetLastErrorString, is
        /// forwarded to the parent callback when one exists, so errors bubble upward.
        /// </summary>
        public string LastErrorString
        {
            get { return _lastErrorString; }
            set
            {
                _lastErrorString = value;
                if (ParentLastErrorInfoCallback != null)
                {
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }
        private string _lastErrorString = "";
        #endregion

        #region Constructors & Destructors
        public ResourceSkuOps(IAzureCompute azCompute)
        {
            // The REST layer receives this object as its error callback and shares the compute
            // object's connection, logger and cancellation source.
            ResourceSkuRESTOps = new ResourceSkuRESTOps(
                azCompute.AzureConnection,
                azCompute.AzureLogger,
                this,
                azCompute.CancellationTokenSource);

            AzureLogger = azCompute.AzureLogger;
            ParentLastErrorInfoCallback = azCompute.ComputeLastErrorInfoCallback;
            AzConnection = azCompute.AzureConnection;
            CancellationTokenSource = azCompute.CancellationTokenSource;
        }

        public ResourceSkuOps(IAzureConnection connection, IAzureLogger logger, ILastErrorInfoCallback lastErrorInfoCallback)
        {
            ResourceSkuRESTOps = new ResourceSkuRESTOps(connection, logger, this, null);
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;
            // This object creates its own cancellation source, while the REST layer is given none.
            CancellationTokenSource = new CancellationTokenSource();
        }

        public ResourceSkuOps(IAzureConnection connection, IAzureLogger logger, IAzureARMRESTOps armRESTOps, ILastErrorInfoCallback lastErrorInfoCallback, CancellationTokenSource cancellationTokenSource)
        {
            // The supplied ARM REST ops object is injected into the REST layer through the
            // initializer, so its calls go through that instance.
            ResourceSkuRESTOps = new ResourceSkuRESTOps(connection, logger, this, cancellationTokenSource)
            {
                ARMRESTOps = armRESTOps
            };
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;
            CancellationTokenSource = cancellationTokenSource;
        }
        #endregion

        #region ILastErrorInfoCallback
        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }
        #endregion

        /// <summary>
        /// Gathers every page of SKUs for the location into one list. It returns false if any page
        /// fails, and the list then keeps only the pages read before the failure. For example, if
        /// pages 1 and 2 succeed and page 3 fails, the list holds two pages and the method returns
        /// false. On an exception the list is null.
        /// </summary>
        public bool GetAllResourceSkus(string location, bool bExtendedInfo, out List<ResourceSkuEx> resourceSkus)
        {
            try
            {
                resourceSkus = new List<ResourceSkuEx>();

                string nextLink;
                // The first call returns the first page and a continuation link, and bExtendedInfo
                // applies only to this call.
                bool bSucceeded = ResourceSkuRESTOps.GetResourceSkus(location, bExtendedInfo, out List<ResourceSkuEx> pagedList, out nextLink);
                if (bSucceeded)
                {
                    resourceSkus.AddRange(pagedList);
                }

                // Follows continuation links until one is empty. GetNextResourceSkus updates
                // nextLink by ref, so each pass moves to the next page. The loop stops at the
                // first failed page.
                while (bSucceeded && !String.IsNullOrEmpty(nextLink))
                {
                    bSucceeded = ResourceSkuRESTOps.GetNextResourceSkus(ref nextLink, out pagedList);
                    if (bSucceeded)
                    {
                        resourceSkus.AddRange(pagedList);
                    }
                }

                if (!bSucceeded)
                {
                    AzureLogger.Error(ACMBaseClass.GetMethodName(), "Error retrieving full resource Sku list in location [{0}]", location);
                }

                return bSucceeded;

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Exception - [{0}]", e.ToString());
                resourceSkus = null;
            }
            return false;
        }

        /// <summary>
        /// A true result means the listing succeeded, not that the SKU exists; resourceSku stays
        /// null when no name matches or the region has no SKUs.
        /// </summary>
        public bool FindResourceSkuByName(string location, string resourceSkuName, out ResourceSkuEx resourceSku)
        {
            resourceSku = null;

            try
            {
                if (GetAllResourceSkus(location, false, out List<ResourceSkuEx> resourceSkus))
                {
                    if (resourceSkus == null || resourceSkus.Count == 0)
                    {
                        AzureLogger.Debug(ACMBaseClass.GetMethodName(), "No ResourceSkuEx found in location [{0}]", location);
                    }
                    else
                    {
                        // Matches names case-insensitively and keeps the first match if several
                        // SKUs share a name.
                        resourceSku = resourceSkus.Where(item => item.Name.Equals(resourceSkuName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                        if (String.IsNullOrEmpty(resourceSku?.Name))
                        {
                            AzureLogger.Debug(ACMBaseClass.GetMethodName(), "Resource Sku [{0}] not found in location [{1}]", resourceSkuName, location);
                        }
                        else
                        {
                            AzureLogger.Debug(ACMBaseClass.GetMethodName(), "Found resource Sku [{0}] in location [{1}]", resourceSkuName, location);
                        }
                    }
                    return true;
                }
                else
                {
                    AzureLogger.Debug(ACMBaseClass.GetMethodName(), "Error finding ResourceSkuEx in location [{0}]", location);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Exception - [{0}]", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever the full listing succeeds, even if the region has no SKUs. In that
        /// case the out list stays null instead of being empty.
        /// </summary>
        public bool GetVirtualMachineResourceSkus(string location, out List<ResourceSkuEx> virtualMachineResourceSkus)
        {
            virtualMachineResourceSkus = null;

            try
            {
                if (GetAllResourceSkus(location, false, out List<ResourceSkuEx> resourceSkus))
                {
                    if (resourceSkus == null || resourceSkus.Count == 0)
                    {
                        AzureLogger.Debug(ACMBaseClass.GetMethodName(), "No ResourceSkuEx found in location [{0}]", location);
                    }
                    else
                    {
                        // Keeps only SKUs whose resource type is virtualMachines, compared
                        // case-insensitively, so disk and other SKU types are dropped.
                        virtualMachineResourceSkus = resourceSkus.Where(item => item.ResourceType.Equals("virtualMachines", StringComparison.InvariantCultureIgnoreCase)).ToList();
                        AzureLogger.Debug(ACMBaseClass.GetMethodName(), "Found [{0}] virtual machine resource Skusin location [{1}]", virtualMachineResourceSkus.Count, location);
                    }
                    return true;
                }
                else
                {
                    AzureLogger.Debug(ACMBaseClass.GetMethodName(), "Error finding ResourceSkuEx in location [{0}]", location);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(ACMBaseClass.GetMethodName(), "Exception - [{0}]", e.ToString());
            }
            return false;
        }
    }
}
