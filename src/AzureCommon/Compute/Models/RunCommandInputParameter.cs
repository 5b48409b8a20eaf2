/*
 * One name/value parameter of a run command request, under "name" and "value".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes the properties of a run command parameter.
    /// </summary>
    public class RunCommandInputParameter
    {
        /// <summary>
        /// Initializes a new instance of the RunCommandInputParameter class.
        /// </summary>
        public RunCommandInputParameter()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RunCommandInputParameter class.
        /// </summary>
        /// <param name="name">The run command parameter name.</param>
        /// <param name="value">The run command parameter value.</param>
        public RunCommandInputParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Gets or sets the run command parameter name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the run command parameter value.
        /// </summary>
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }
}
