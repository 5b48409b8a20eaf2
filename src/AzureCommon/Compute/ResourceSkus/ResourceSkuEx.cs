/*
 * Adds read-only, typed views over a SKU's Capabilities list of name/value strings. Each view
 * searches that list by capability name on every access and parses the first match. It returns 0,
 * false or an empty value when the entry is missing or unparsable, or when the list itself is
 * null. The views are marked JsonIgnore, so ToJSON and ToString emit only the base SKU fields,
 * with default values left out.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Globalization;

namespace AzureSDKWrapper.AzureCommon.Compute.ResourceSkus
{
    public class ResourceSkuEx : ResourceSku
    {
        /// <summary>
        /// Nothing is cached; every property read rescans Capabilities.
        /// </summary>
        [JsonIgnore] public int MemoryInMB => GetMemoryInMB(); 
        [JsonIgnore] public int NumberOfCores => GetNumberOfCores();
        [JsonIgnore] public int MaxDataDiskCount => GetMaxDataDiskCount();
        [JsonIgnore] public int MaxNetworkInterfaces => GetMaxNetworkInterfaces();
        [JsonIgnore] public bool PremiumIO => GetPremiumIO();
        [JsonIgnore] public bool Gen2Compatible => GetGen2Compatible();
        [JsonIgnore] public bool AcceleratedNetworkingCompatible => GetAccelerateNetworkingCompatible();
        [JsonIgnore] public string CpuArchitectureType => GetCPUArchitectureType();

        public static ResourceSkuEx FromJSON(string jsonString)
        {
            return JObject.Parse(jsonString)?.ToObject<ResourceSkuEx>() ?? null;
        }
        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

        private int GetMemoryInMB()
        {
            try
            {
                // MemoryGB may be fractional, so it is parsed as a float, scaled and truncated:
                // "3.5" gives 3.5 × 1024 = 3584, and "0.75" gives 768.
                return (int)((float.Parse(Capabilities.Where(cap => cap.Name == "MemoryGB").FirstOrDefault()?.Value ?? "0", CultureInfo.InvariantCulture)) * 1024);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private int GetNumberOfCores()
        {
            try
            {
                // A value that is not a whole number, such as "2.5", makes int.Parse throw, and
                // the result is 0.
                return int.Parse(Capabilities.Where(cap => cap.Name == "vCPUs").FirstOrDefault()?.Value ?? "0");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private int GetMaxDataDiskCount()
        {
            try
            {
                return int.Parse(Capabilities.Where(cap => cap.Name == "MaxDataDiskCount").FirstOrDefault()?.Value ?? "0");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private int GetMaxNetworkInterfaces()
        {
            try
            {
                return int.Parse(Capabilities.Where(cap => cap.Name == "MaxNetworkInterfaces").FirstOrDefault()?.Value ?? "0");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private bool GetPremiumIO()
        {
            try
            {
                // bool.Parse accepts only "true" or "false" in any letter case; any other text
                // throws and gives false.
                return bool.Parse(Capabilities.Where(cap => cap.Name == "PremiumIO").FirstOrDefault()?.Value ?? "false");
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool GetGen2Compatible()
        {
            try
            {
                // Matches any HyperVGenerations entry whose value contains "V2" in any case, so
                // "V1,V2" gives true and "V1" false; an entry with a null value throws and yields
                // false.
                return Capabilities.Where(cap => cap.Name == "HyperVGenerations" && cap.Value.ToUpper().Contains("V2")).FirstOrDefault() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool GetAccelerateNetworkingCompatible()
        {
            try
            {
                return bool.Parse(Capabilities.Where(cap => cap.Name == "AcceleratedNetworkingEnabled").FirstOrDefault()?.Value ?? "false");
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string GetCPUArchitectureType()
        {
            try
            {
                // Returns null when the capability is absent but an empty string when Capabilities
                // is null, so test the result with string.IsNullOrEmpty.
                return Capabilities.Where(cap => cap.Name == "CpuArchitectureType").FirstOrDefault()?.Value;
            }
            catch(Exception)
            {
                return "";
            }
        }
    }
}
