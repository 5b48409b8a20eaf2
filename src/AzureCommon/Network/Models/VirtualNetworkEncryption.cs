/*
 * Holds a virtual network's encryption switch and an enforcement string. Enabled is a plain bool,
 * so an instance from the parameterless constructor reports false, and Validate has an empty body,
 * so calling it never throws.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Indicates if encryption is enabled on virtual network and if VM without
  /// encryption is allowed in encrypted VNet
  /// </summary>
  public class VirtualNetworkEncryption
  {
    /// <summary>
    /// Initializes a new instance of the VirtualNetworkEncryption class.
    /// </summary>
    public VirtualNetworkEncryption() { }

    /// <summary>
    /// Initializes a new instance of the VirtualNetworkEncryption class.
    /// </summary>
    /// <param name="enabled">Indicates if encryption is enabled on the virtual
    /// network</param>
    public VirtualNetworkEncryption(bool enabled, string enforcement = null)
    {
      // Because false is the default of bool, serializer settings that ignore default values, such
      // as those in VirtualNetwork.ToJSON, leave enabled out of the JSON when it is false.
      this.Enabled = enabled;
      // Enforcement is a free string, stored without checking it against any set of values.
      this.Enforcement = enforcement;
    }

    /// <summary>
    /// Gets or sets indicates if encryption is enabled on virtual network
    /// </summary>
    [JsonProperty(PropertyName = "enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets if the encrypted VNet allows VM that does not
    /// support encryption ('AllowUnencrypted') or if the encrypted VNet
    /// DropsUnencrypted traffic
    /// </summary>
    [JsonProperty(PropertyName = "enforcement")]
    public string Enforcement { get; set; }

    /// <summary>
    /// Validate the object.
    /// </summary>
    /// <exception cref="ValidationException">
    /// Thrown if validation fails
    /// </exception>
    public virtual void Validate()
    {
    }
  }
}
