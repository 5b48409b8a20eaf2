/*
 * Stand-in for the classic service-management SDK's StorageManagementClient (namespaces
 * Microsoft.WindowsAzure.Management.Storage and .Models; not served by any registry, and the
 * service behind it is retired): listing and reading storage accounts and reading their access
 * keys, answered from the in-process store of ClassicStore.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AzureSDKStubs;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Storage.Models;

namespace Microsoft.WindowsAzure.Management.Storage
{
    public class StorageManagementClient
    {
        /// <summary>
        /// The credentials and base URI are ignored in this stub, and every call is answered from
        /// ClassicStore; the real client uses them to authenticate and address its calls to the
        /// service.
        /// </summary>
        public StorageManagementClient(SubscriptionCloudCredentials credentials, Uri baseUri = null)
        {
        }

        public StorageAccountOperations StorageAccounts { get; } = new StorageAccountOperations();
    }

    public class StorageAccountOperations
    {
        public StorageAccountListResponse List()
        {
            return ClassicStore.Instance.Run(s => new StorageAccountListResponse
            {
                StorageAccounts = s.StorageAccounts.Select(a => ClassicStore.Copy<StorageAccount>(a)).ToList()
            });
        }

        public StorageAccountGetResponse Get(string accountName)
        {
            return ClassicStore.Instance.Run(s => new StorageAccountGetResponse { StorageAccount = ClassicStore.Copy<StorageAccount>(s.StorageAccount(accountName)) });
        }

        public StorageAccountGetKeysResponse GetKeys(string accountName)
        {
            return ClassicStore.Instance.Run(s => ClassicStore.Copy<StorageAccountGetKeysResponse>(s.StorageAccount(accountName)));
        }
    }
}

namespace Microsoft.WindowsAzure.Management.Storage.Models
{
    public class StorageAccount
    {
        public string Name { get; set; }
        public Uri Uri { get; set; }
        public StorageAccountProperties Properties { get; set; } = new StorageAccountProperties();
    }

    public class StorageAccountProperties
    {
        public string AccountType { get; set; }
        public string AffinityGroup { get; set; }
        public string Location { get; set; }
        public IList<Uri> Endpoints { get; set; } = new List<Uri>();
    }

    public class StorageAccountListResponse
    {
        public IList<StorageAccount> StorageAccounts { get; set; } = new List<StorageAccount>();
    }

    public class StorageAccountGetResponse
    {
        public StorageAccount StorageAccount { get; set; }
    }

    public class StorageAccountGetKeysResponse
    {
        public string PrimaryKey { get; set; }
        public string SecondaryKey { get; set; }
    }
}
