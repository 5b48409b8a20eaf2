/*
 * Stand-in for the Hyak-generation types in namespace Microsoft.Azure (package
 * Microsoft.Azure.Common, not served by any registry): subscription credentials, the base
 * response and operation-status response of Hyak clients, and ResourceIdentity, which names a
 * resource by provider namespace, type, name and API version.
 */
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Azure
{
    public abstract class SubscriptionCloudCredentials
    {
        public abstract string SubscriptionId { get; }
    }

    /// <summary>Credentials of a subscription whose management certificate signs in.</summary>
    public class CertificateCloudCredentials : SubscriptionCloudCredentials
    {
        public CertificateCloudCredentials(string subscriptionId, X509Certificate2 managementCertificate)
        {
            SubscriptionId = subscriptionId;
            ManagementCertificate = managementCertificate;
        }

        public override string SubscriptionId { get; }

        public X509Certificate2 ManagementCertificate { get; }
    }

    public class AzureOperationResponse
    {
        public string RequestId { get; set; }
    }

    public enum OperationStatus
    {
        InProgress,
        Succeeded,
        Failed
    }

    /// <summary>State of an asynchronous Hyak operation, read by its request id.</summary>
    public class OperationStatusResponse : AzureOperationResponse
    {
        public OperationStatus Status { get; set; }

        public ErrorDetails Error { get; set; }

        public class ErrorDetails
        {
            public string Message { get; set; }
        }
    }

    public class ResourceIdentity
    {
        public ResourceIdentity()
        {
        }

        public ResourceIdentity(string resourceName, string resourceType, string resourceProviderApiVersion)
        {
            ResourceName = resourceName;
            ResourceType = resourceType;
            ResourceProviderApiVersion = resourceProviderApiVersion;
        }

        public string ResourceName { get; set; }

        public string ResourceType { get; set; }

        public string ResourceProviderNamespace { get; set; }

        public string ResourceProviderApiVersion { get; set; }

        /// <summary>"Microsoft.Sql/servers" gives "Microsoft.Sql"; a type without a slash gives null.</summary>
        public static string GetProviderFromResourceType(string resourceType)
        {
            int slash = resourceType?.IndexOf('/') ?? -1;
            return slash < 0 ? null : resourceType.Substring(0, slash);
        }

        /// <summary>"Microsoft.Sql/servers" gives "servers"; a type without a slash comes back as it is.</summary>
        public static string GetTypeFromResourceType(string resourceType)
        {
            int slash = resourceType?.IndexOf('/') ?? -1;
            return slash < 0 ? resourceType : resourceType.Substring(slash + 1);
        }
    }
}
