/*
 * Wraps the classic service-management client to answer questions about the subscription's
 * locations, affinity groups and VM role sizes. The constructor builds one ManagementClient from
 * the connection's credentials and, when one is set, its endpoint, and every method reuses that
 * client. Each method catches any exception, logs it through the shared logger and returns an
 * empty or default result instead of throwing. Callers therefore see failure as "", an empty list,
 * a blank size record or a disk count of -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.WindowsAzure.Management;
using Microsoft.WindowsAzure.Management.Models;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Microsoft.WindowsAzure.Management.Storage;
using Hyak.Common;
using Microsoft.WindowsAzure;
using AzureSDKWrapper;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Network.Models;

namespace AzureSDKWrapper
{
    internal class AzureManagement
    {
        public AzureManagement(AzureConnection connection)
        {
            // An empty or null endpoint leaves the client on its default address; otherwise the
            // endpoint string must parse as a Uri, or the Uri constructor throws here.
            if (string.IsNullOrEmpty(connection.GetEndPoint()))
                m_managementClient = new ManagementClient(connection.GetCredentials());
            else
                m_managementClient = new ManagementClient(connection.GetCredentials(), new Uri(connection.GetEndPoint()));
        }

        private AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;

        private ManagementClient m_managementClient = null;

        private string m_lastErrorString = "";

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        public string GetLocationForAffinityGroup(string affinityGroup)
        {
            try
            {
                return m_managementClient.AffinityGroups.Get(affinityGroup).Location;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception getting affinity group [{0}] - {1}", affinityGroup, e.ToString());
                // An empty string is the failure signal here, including for an unknown affinity
                // group.
                return "";
            }
        }
        public List<string> GetLocations()
        {
            List<string> out_Locations = new List<string>();
            // If the exception occurs during the loop, any names added before it stay in the
            // returned list.
            try
            {
                LocationsListResponse loc = m_managementClient.Locations.List();
                foreach (LocationsListResponse.Location location in loc.Locations)
                {
                    out_Locations.Add(location.Name);
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception in getting locations, {0}", e.ToString());
            }
            return out_Locations;
        }
        public List<SVMSizeInfoLib> GetAvailableVMSizesInLocation()
        {
            List<SVMSizeInfoLib> out_sizes = new List<SVMSizeInfoLib>();
            try
            {
                RoleSizeListResponse vmSizes = m_managementClient.RoleSizes.List();
                if (vmSizes != null)
                {
                    // Sorted by cores, then memory, then name. numOfDisks is one more than the
                    // maximum data-disk count, so a size allowing 4 data disks reports 5. The list
                    // is assigned only after ToList succeeds, so a failure leaves it empty.
                    out_sizes = vmSizes.RoleSizes.OrderBy(r => r.Cores)
                                         .ThenBy(r => r.MemoryInMb)
                                         .ThenBy(r => r.Name)
                                         .Select(rolesize => new SVMSizeInfoLib
                                         {
                                             Name = rolesize.Label,
                                             Id = rolesize.Name,
                                             numOfDisks = rolesize.MaxDataDiskCount + 1,
                                             memoryInMB = rolesize.MemoryInMb,
                                             numOfCpu = rolesize.Cores,
                                             numOfNICs = AzureUtils.GetNumNICsForVMSize(rolesize.Name)
                                         }).ToList();
                }
            }
            catch(Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return out_sizes;
        }

        public SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName)
        {
            // Every lookup fetches and sorts the whole size list again, so each call makes a fresh
            // service request.
            List<SVMSizeInfoLib> availableSizes = GetAvailableVMSizesInLocation();
            SVMSizeInfoLib sizeToReturn = new SVMSizeInfoLib();
            bool bFound = false;
            foreach (SVMSizeInfoLib si in availableSizes)
            {
                if (si.Id == sizeName)
                {
                    sizeToReturn = si;
                    bFound = true;
                    break;
                }
            }
            // An unknown name and a failed fetch both end here and return the blank,
            // default-constructed record.
            if (!bFound)
            {
                AzureLogger.debug("Could not find details of size {0}.", sizeName);
            }
            return sizeToReturn;
        }

        public string GetSize(string vmSize)
        {
            try
            {
                RoleSizeListResponse vmSizes = m_managementClient.RoleSizes.List();
                foreach (RoleSizeListResponse.RoleSize size in vmSizes)
                {
                    if (size.Name == vmSize)
                    {
                        // Memory above 1024 MB is shown in GB using floating-point division, so
                        // 3584 MB prints as "3.5 GB", while exactly 1024 MB prints as "1024 MB".
                        // An unmatched name, or an exception, returns the input unchanged.
                        if (size.MemoryInMb > 1024)
                        {
                            vmSize = String.Format("{0} [{1} core(s) : {2} GB : {3} Data Disk(s)]", size.Name, size.Cores, size.MemoryInMb / 1024.0, size.MaxDataDiskCount);
                        }
                        else
                        {
                            vmSize = String.Format("{0} [{1} core(s) : {2} MB : {3} Data Disk(s)]", size.Name, size.Cores, size.MemoryInMb, size.MaxDataDiskCount);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception in getting sizes, {0}", e.ToString());
            }
            return vmSize;
        }

        public void GetSizeDetails(string vmSizeName, out int memorySizeInMB, out int noOfCPUs, out int noOfDisks)
        {
            memorySizeInMB = noOfCPUs = 0;
            // Defaults of 0, 0 and -1 remain when no size matches or the call fails. The -1 disk
            // count marks that case, since 0 data disks can be a real value.
            noOfDisks = -1;
            try
            {
                RoleSizeListResponse vmSizes = m_managementClient.RoleSizes.List();
                foreach (RoleSizeListResponse.RoleSize size in vmSizes)
                {
                    if (size.Name == vmSizeName)
                    {
                        memorySizeInMB = size.MemoryInMb;
                        noOfCPUs = size.Cores;
                        noOfDisks = size.MaxDataDiskCount;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception in getting sizes, {0}", e.ToString());
            }
        }
    }



}
