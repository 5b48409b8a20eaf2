/*
 * Wraps List<T> enumerators for the wrapper's info types in small per-type classes, and supplies
 * static methods that return new empty lists of those types. Each enumerator class is built by its
 * static GetEnumerator, which stores the list's struct enumerator in a field. Callers then
 * alternate MoveNext and Current on that one instance, so the iteration position lives in the
 * field. The factory methods share no state, and each call returns a separate list. The enumerator
 * classes in the region all follow one pattern and differ only in element type.
 */
using System.Collections.Generic;
using System.Dynamic;
using AzureSDKWrapper;
using RALVIBEXWrapperLib;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.WindowsAzure.Management;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Network.Models;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.IdentityModel.Clients;
using System.Xml.Serialization;
using Microsoft.Rest.Azure;
using Microsoft.Azure.Common;
using Microsoft.Rest;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.WindowsAzure.Storage.File;
using Microsoft.WindowsAzure.Storage.Queue;
using Newtonsoft.Json;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Rest.Azure.OData;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.Management.KeyVault.Models;
using System.Security.Cryptography.X509Certificates;

namespace AzureSDKWrapper
{
    #region Collection classes
    /// <summary>
    /// Steps through a List&lt;string&gt; with explicit MoveNext and Current calls instead of
    /// foreach; every other enumerator class below repeats this shape for its own element type.
    /// </summary>
    public class StringEnumerator
    {
        /// <summary>
        /// List&lt;T&gt;.Enumerator is a mutable struct, so it is kept in a non-readonly field and
        /// MoveNext advances the stored value itself. If it were copied into a local, or the field
        /// were made readonly, each MoveNext would act on a fresh copy and the position would never
        /// move past the start.
        /// </summary>
        List<string>.Enumerator enumerator;
        /// <summary>
        /// The new instance is positioned before the first element, so MoveNext must be called once
        /// before the first Current. Adding or removing items in lst afterwards makes the next
        /// MoveNext throw InvalidOperationException.
        /// </summary>
        static StringEnumerator GetEnumerator(List<string> lst)
        {
            return new StringEnumerator { enumerator = lst.GetEnumerator() };
        }

        /// <summary>
        /// Returns false once the last element has been passed, and on the very first call for an
        /// empty list; after a false result Current must not be relied on.
        /// </summary>
        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Reads the element at the current position without advancing; call it only after MoveNext
        /// has returned true.
        /// </summary>
        string Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SHostInfoLib&gt;. Current hands back the element reference itself, so
    /// changing a field of the returned host changes the object held in the list.
    /// </summary>
    public class SHostInfoLibListEnumerator
    {
        List<SHostInfoLib>.Enumerator enumerator;
        static SHostInfoLibListEnumerator GetEnumerator(List<SHostInfoLib> lst)
        {
            return new SHostInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SHostInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SVMInfoLib&gt;; as with the other class-typed elements, the returned object
    /// is the one stored in the list, not a copy.
    /// </summary>
    public class SVMInfoLibListEnumerator
    {
        List<SVMInfoLib>.Enumerator enumerator;
        static SVMInfoLibListEnumerator GetEnumerator(List<SVMInfoLib> lst)
        {
            return new SVMInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SInventoryInfoLib&gt; at its top level only; children of each node are not
    /// visited by this enumerator.
    /// </summary>
    public class SInventoryInfoLibListEnumerator
    {
        List<SInventoryInfoLib>.Enumerator enumerator;
        static SInventoryInfoLibListEnumerator GetEnumerator(List<SInventoryInfoLib> lst)
        {
            return new SInventoryInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SInventoryInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SStorageAccountInfoLib&gt; with the same MoveNext-then-Current order.
    /// </summary>
    public class SStorageAccountInfoLibListEnumerator
    {
        List<SStorageAccountInfoLib>.Enumerator enumerator;
        static SStorageAccountInfoLibListEnumerator GetEnumerator(List<SStorageAccountInfoLib> lst)
        {
            return new SStorageAccountInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SStorageAccountInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SNetworkInfoLib&gt;; subnets inside each network are not enumerated here.
    /// </summary>
    public class SNetworkInfoLibListEnumerator
    {
        List<SNetworkInfoLib>.Enumerator enumerator;
        static SNetworkInfoLibListEnumerator GetEnumerator(List<SNetworkInfoLib> lst)
        {
            return new SNetworkInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SNetworkInfoLib Current()
        {
            return enumerator.Current;
        }
    }
    /// <summary>
    /// Walks a List&lt;SNetworkSecurityGroupInfoLib&gt; with the shared pattern.
    /// </summary>
    public class SNetworkSecurityGroupInfoLibListEnumerator
    {
        List<SNetworkSecurityGroupInfoLib>.Enumerator enumerator;
        static SNetworkSecurityGroupInfoLibListEnumerator GetEnumerator(List<SNetworkSecurityGroupInfoLib> lst)
        {
            return new SNetworkSecurityGroupInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SNetworkSecurityGroupInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SNetworkCardInfoLib&gt; with the shared pattern.
    /// </summary>
    public class SNetworkCardInfoLibListEnumerator
    {
        List<SNetworkCardInfoLib>.Enumerator enumerator;
        static SNetworkCardInfoLibListEnumerator GetEnumerator(List<SNetworkCardInfoLib> lst)
        {
            return new SNetworkCardInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SNetworkCardInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDiskInfoLib&gt;; each Current is the disk object from the list.
    /// </summary>
    public class SDiskInfoLibListEnumerator
    {
        List<SDiskInfoLib>.Enumerator enumerator;
        static SDiskInfoLibListEnumerator GetEnumerator(List<SDiskInfoLib> lst)
        {
            return new SDiskInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDiskInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SSubnetInfoLib&gt; with the shared pattern.
    /// </summary>
    public class SSubnetInfoLibListEnumerator
    {
        List<SSubnetInfoLib>.Enumerator enumerator;
        static SSubnetInfoLibListEnumerator GetEnumerator(List<SSubnetInfoLib> lst)
        {
            return new SSubnetInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SSubnetInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SBlobInfoLib&gt; with the shared pattern.
    /// </summary>
    public class SBlobInfoLibListEnumerator
    {
        List<SBlobInfoLib>.Enumerator enumerator;
        static SBlobInfoLibListEnumerator GetEnumerator(List<SBlobInfoLib> lst)
        {
            return new SBlobInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SBlobInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SVMSizeInfoLib&gt; with the shared pattern.
    /// </summary>
    public class SVMSizeInfoLibListEnumerator
    {
        List<SVMSizeInfoLib>.Enumerator enumerator;
        static SVMSizeInfoLibListEnumerator GetEnumerator(List<SVMSizeInfoLib> lst)
        {
            return new SVMSizeInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMSizeInfoLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SBlobPageRangeLib&gt; in list order; it does not sort or merge ranges.
    /// </summary>
    public class SBlobPageRangeLibListEnumerator
    {
        List<SBlobPageRangeLib>.Enumerator enumerator;
        static SBlobPageRangeLibListEnumerator GetEnumerator(List<SBlobPageRangeLib> lst)
        {
            return new SBlobPageRangeLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SBlobPageRangeLib Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;byte&gt;. Because byte is a value type, Current returns a copy, so changing
    /// the returned value does not alter the list.
    /// </summary>
    public class ByteLibListEnumerator
    {
        List<byte>.Enumerator enumerator;
        static ByteLibListEnumerator GetEnumerator(List<byte> lst)
        {
            return new ByteLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        byte Current()
        {
            return enumerator.Current;
        }
    }

    /// <summary>
    /// Walks a List&lt;SDBInstanceInfoLib&gt; with the shared pattern.
    /// </summary>
    public class SDBInstanceInfoLibListEnumerator
    {
        List<SDBInstanceInfoLib>.Enumerator enumerator;
        static SDBInstanceInfoLibListEnumerator GetEnumerator(List<SDBInstanceInfoLib> lst)
        {
            return new SDBInstanceInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SDBInstanceInfoLib Current()
        {
            return enumerator.Current;
        }
    }
    /// <summary>
    /// Iterates a List&lt;SVMInfoLib&gt; and yields SVMInfoLib items through the same
    /// MoveNext/Current pattern.
    /// </summary>
    public class SVMOwnerInfoLibListEnumerator
    {
        List<SVMInfoLib>.Enumerator enumerator;
        static SVMOwnerInfoLibListEnumerator GetEnumerator(List<SVMInfoLib> lst)
        {
            return new SVMOwnerInfoLibListEnumerator { enumerator = lst.GetEnumerator() };
        }

        bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        SVMInfoLib Current()
        {
            return enumerator.Current;
        }
    }
    #endregion

    /// <summary>
    /// Holds static creators for empty typed lists. Each call allocates a new List with default
    /// capacity, so two callers never receive the same list object.
    /// </summary>
    public class CAzureWrapperFactory
    {
        /// <summary>
        /// Returns an empty List&lt;string&gt;, the list type that StringEnumerator walks.
        /// </summary>
        static List<string> CreateSStringInfoLibList()
        {
            return new List<string>();
        }
        /// <summary>
        /// Returns an empty List&lt;byte&gt;; ByteLibListEnumerator walks lists of this type.
        /// </summary>
        static List<byte> CreateByteLibList()
        {
            return new List<byte>();
        }
        static List<SHostInfoLib> CreateSHostInfoLibList()
        {
            return new List<SHostInfoLib>();
        }
        static List<SVMInfoLib> CreateSVMInfoLibList()
        {
            return new List<SVMInfoLib>();
        }
        static List<SInventoryInfoLib> CreateSInventoryInfoLibList()
        {
            return new List<SInventoryInfoLib>();
        }

        /// <summary>
        /// Returns an empty disk list. It is distinct from the diskList that each SVMInfoLib
        /// already creates for itself.
        /// </summary>
        static List<SDiskInfoLib> CreateSDiskInfoLibList()
        {
            return new List<SDiskInfoLib>();
        }

        static List<SBlobPageRangeLib> CreateSBlobPageRangeLibList()
        {
            return new List<SBlobPageRangeLib>();
        }

        static List<SVMSizeInfoLib> CreateSVMSizeInfoLibList()
        {
            return new List<SVMSizeInfoLib>();
        }

        static List<SNetworkCardInfoLib> CreateSNetworkCardInfoLibList()
        {
            return new List<SNetworkCardInfoLib>();
        }

        /// <summary>
        /// Returns an empty security-group list of the same type SVMInfoLib, SDCInfoLib and
        /// SHostInfoLib use for nsgList.
        /// </summary>
        static List<SNetworkSecurityGroupInfoLib> CreateSNetworkSecurityGroupInfoLibList()
        {
            return new List<SNetworkSecurityGroupInfoLib>();
        }
    }
}
