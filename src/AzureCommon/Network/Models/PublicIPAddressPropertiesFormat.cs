/*
 * Holds the properties block of a public IP address: how it is allocated, its version, DNS and
 * DDoS settings, IP tags, the address itself, the prefix it is taken from, the idle timeout and
 * delete option, and links to a NAT gateway and to related public addresses. The IP configuration
 * that uses the address, the resource GUID and the provisioning state are reported by the
 * service and have private setters.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class PublicIPAddressPropertiesFormat
  {
    public PublicIPAddressPropertiesFormat() { }
    /// <summary>
    /// All sixteen arguments are optional and default to null, in the REST field order; callers
    /// either pass only the allocation method or pass them all by position.
    /// </summary>
    public PublicIPAddressPropertiesFormat(string publicIPAllocationMethod = null, string publicIPAddressVersion = null, IPConfiguration ipConfiguration = null, PublicIPAddressDnsSettings dnsSettings = null, DdosSettings ddosSettings = null, IList<IpTag> ipTags = null, string ipAddress = null, SubResource publicIPPrefix = null, int? idleTimeoutInMinutes = null, string resourceGuid = null, string provisioningState = null, PublicIPAddress servicePublicIPAddress = null, SubResource natGateway = null, string migrationPhase = null, PublicIPAddress linkedPublicIPAddress = null, string deleteOption = null)
    {
      this.PublicIPAllocationMethod = publicIPAllocationMethod;
      this.PublicIPAddressVersion = publicIPAddressVersion;
      this.IpConfiguration = ipConfiguration;
      this.DnsSettings = dnsSettings;
      this.DdosSettings = ddosSettings;
      this.IpTags = ipTags;
      this.IpAddress = ipAddress;
      this.PublicIPPrefix = publicIPPrefix;
      this.IdleTimeoutInMinutes = idleTimeoutInMinutes;
      this.ResourceGuid = resourceGuid;
      this.ProvisioningState = provisioningState;
      this.ServicePublicIPAddress = servicePublicIPAddress;
      this.NatGateway = natGateway;
      this.MigrationPhase = migrationPhase;
      this.LinkedPublicIPAddress = linkedPublicIPAddress;
      this.DeleteOption = deleteOption;
    }

    /// <summary>
    /// Gets or sets the public IP address allocation method, 'Static' or 'Dynamic'.
    /// </summary>
    [JsonProperty(PropertyName = "publicIPAllocationMethod")]
    public string PublicIPAllocationMethod { get; set; }

    /// <summary>
    /// Gets or sets the public IP address version, 'IPv4' or 'IPv6'.
    /// </summary>
    [JsonProperty(PropertyName = "publicIPAddressVersion")]
    public string PublicIPAddressVersion { get; set; }

    /// <summary>
    /// Gets the IP configuration associated with the public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "ipConfiguration")]
    public IPConfiguration IpConfiguration { get; private set; }

    /// <summary>
    /// Gets or sets the FQDN of the DNS record associated with the public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "dnsSettings")]
    public PublicIPAddressDnsSettings DnsSettings { get; set; }

    /// <summary>
    /// Gets or sets the DDoS protection custom policy associated with the public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "ddosSettings")]
    public DdosSettings DdosSettings { get; set; }

    /// <summary>
    /// Gets or sets the list of tags associated with the public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "ipTags")]
    public IList<IpTag> IpTags { get; set; }

    /// <summary>
    /// Gets or sets the IP address associated with the public IP address resource.
    /// </summary>
    [JsonProperty(PropertyName = "ipAddress")]
    public string IpAddress { get; set; }

    /// <summary>
    /// Gets or sets the Public IP Prefix this Public IP Address should be allocated from.
    /// </summary>
    [JsonProperty(PropertyName = "publicIPPrefix")]
    public SubResource PublicIPPrefix { get; set; }

    /// <summary>
    /// Gets or sets the idle timeout of the public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "idleTimeoutInMinutes")]
    public int? IdleTimeoutInMinutes { get; set; }

    /// <summary>
    /// Gets the resource GUID property of the public IP address resource.
    /// </summary>
    [JsonProperty(PropertyName = "resourceGuid")]
    public string ResourceGuid { get; private set; }

    /// <summary>
    /// Gets the provisioning state of the public IP address resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Gets or sets the service public IP address of the public IP address resource.
    /// </summary>
    [JsonProperty(PropertyName = "servicePublicIPAddress")]
    public PublicIPAddress ServicePublicIPAddress { get; set; }

    /// <summary>
    /// Gets or sets the NatGateway for the Public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "natGateway")]
    public SubResource NatGateway { get; set; }

    /// <summary>
    /// Gets or sets migration phase of Public IP Address.
    /// </summary>
    [JsonProperty(PropertyName = "migrationPhase")]
    public string MigrationPhase { get; set; }

    /// <summary>
    /// Gets or sets the linked public IP address of the public IP address resource.
    /// </summary>
    [JsonProperty(PropertyName = "linkedPublicIPAddress")]
    public PublicIPAddress LinkedPublicIPAddress { get; set; }

    /// <summary>
    /// Gets or sets what happens to the public IP address when the VM using it is deleted,
    /// 'Delete' or 'Detach'.
    /// </summary>
    [JsonProperty(PropertyName = "deleteOption")]
    public string DeleteOption { get; set; }
  }
}
