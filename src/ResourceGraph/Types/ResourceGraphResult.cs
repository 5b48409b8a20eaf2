/*
 * Immutable outcome of a graph query: the readonly fields are set once in the constructor and
 * cannot change afterwards. Success tells whether Resources is meaningful. Resources holds exactly
 * the list that was passed in, possibly null on failure.
 */
using System.Collections.Generic;

namespace AzureSDKWrapper.ResourceGraph.Types
{
    public class ResourceGraphResult<T>
    {
        /// <summary>
        /// Whether the resource graph query succeeded
        /// </summary>
        public readonly bool Success;

        /// <summary>
        /// Any error message sent back if graph query failed
        /// </summary>
        public readonly string Error;
        
        /// <summary>
        /// List of resources returned by succcessful graph query
        /// </summary>
        public readonly List<T> Resources;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="success">Whether query call succeeded</param>
        /// <param name="resources">List of resources returned if query succeeded</param>
        /// <param name="error">Error message if query failed</param>
        public ResourceGraphResult(bool success, List<T> resources, string error = "")
        {
            Success = success;
            Resources = resources;
            // Error defaults to an empty string, so a successful result never needs an error
            // argument.
            Error = error;
        }
    }

    
}
