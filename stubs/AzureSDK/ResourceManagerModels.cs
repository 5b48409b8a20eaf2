/*
 * Stand-in for GenericResourceExpanded, the one model of Microsoft.Azure.Management.ResourceManager
 * that the code uses and the served package (3.0.0-preview) lacks: a resource as a resource
 * listing returns it. The served listing operations return GenericResource pages; a listing item
 * is carried over by its id, name, type and location.
 */
namespace Microsoft.Azure.Management.ResourceManager.Models
{
    public class GenericResourceExpanded : GenericResource
    {
        public GenericResourceExpanded(string id = default(string), string name = default(string), string type = default(string), string location = default(string))
            : base(id, name, type, location)
        {
        }
    }
}
