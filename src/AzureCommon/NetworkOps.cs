/*
 * Collects complete lists of security groups, application security groups, public addresses,
 * address prefixes, subnets and virtual networks by following page links. It also builds
 * tag-update and prefix-creation requests and hands them to per-resource REST operation objects.
 * Each REST ops object is built lazily on first use from the shared connection, logger,
 * cancellation source and current API version, and it receives this object as its
 * ILastErrorInfoCallback. Error text moves upward: LastErrorString stores it and forwards it to
 * the parent callback when there is one. Every public operation returns a success flag and logs
 * failures. An exception becomes a false result, with LastErrorString set to the exception
 * message.
 */
using AzureSDKWrapper.AzureCommon.Network.ApplicationSecurityGroups;
using AzureSDKWrapper.AzureCommon.Network.Models;
using AzureSDKWrapper.AzureCommon.Network.NetworkInterfaces;
using AzureSDKWrapper.AzureCommon.Network.NetworkSecurityGroups;
using AzureSDKWrapper.AzureCommon.Network.PublicIPAddresses;
using AzureSDKWrapper.AzureCommon.Network.PublicIPPrefixes;
using AzureSDKWrapper.AzureCommon.Network.Subnets;
using AzureSDKWrapper.AzureCommon.Network.VirtualNetworks;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// NetworkOps - class for accessing Azure network
    /// </summary>
    public class NetworkOps : ILastErrorInfoCallback
    {
        /// <summary>
        /// Object for cancelling long running network operations on shutdown
        /// </summary>
        internal readonly CancellationTokenSource m_cancellationTokenSource = null!;
        /// <summary>
        /// Backing field for LastErrorString. It starts empty, so reading it before any failure
        /// gives an empty string and not null.
        /// </summary>
        private string _lastErrorString = "";
        /// <summary>
        /// Cached REST ops objects, each null until its property getter first runs or a caller
        /// assigns one. The null-forgiving initialisers only silence nullable warnings; the real
        /// null check happens in each getter.
        /// </summary>
        private ApplicationSecurityGroupRESTOps _asgRESTOps = null!;
        private NetworkInterfaceRESTOps _niRESTOps = null!;
        private NetworkSecurityGroupRESTOps _nsgRESTOps = null!;
        private PublicIPAddressRESTOps _publicIPAddrRESTOps = null!;
        private PublicIPPrefixRESTOps _publicIPPrefixRESTOps = null!;
        private SubnetRESTOps _subnetRESTOps = null!;
        private VirtualNetworkRESTOps _virtualNetworkRESTOps = null!;

        /// <summary>
        /// The azure network connection object this object uses to perform network operations
        /// </summary>
        public IAzureNetwork AzNetwork { get; }

        /// <summary>
        /// Azure logger object
        /// </summary>
        internal IAzureLogger AzureLogger { get; }

        /// <summary>
        /// The Azure REST API version to use for network operations
        /// </summary>
        public string NetworkRESTAPIVersion { get; set; } = "2022-01-01";

        /// <summary>
        /// Flag to allow interrupted operations to end early
        /// </summary>
        public bool TimeToQuit { get; set; } = false;

        /// <summary>
        /// This class' parent ILastErrorInfoCallback object (e.g. AzureNetwork object that owns this NetworkOps object) 
        /// </summary>
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }

        /// <summary>
        /// The last error string, also passed on to the parent ILastErrorInfoCallback object
        /// </summary>
        public string LastErrorString 
        {
            get
            {
                // Returns only the local copy. The parent's value is written to but never read
                // back here.
                return _lastErrorString;
            }
            set
            {
                // The field is stored before it is forwarded, so the local value and the value
                // passed to the parent are always the same string.
                _lastErrorString = value;
                // Only the single-argument constructor assigns the parent. An object built with
                // the four-argument constructor keeps error text in this object alone.
                if (ParentLastErrorInfoCallback != null)
                {
                    // Every assignment is passed on, including the exception messages set in the
                    // catch blocks below. The owner therefore always sees the most recent error
                    // from any operation.
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }

        /// <summary>
        /// Object for performing ARM REST Application Security Group operations
        /// </summary>
        public ApplicationSecurityGroupRESTOps ASGRESTOps
        {
            get
            {
                // Built once on first access and then reused. This code sets RESTAPIVersion only
                // at creation, so a later change to NetworkRESTAPIVersion does not reach an ops
                // object that already exists.
                if (_asgRESTOps == null)
                {
                    // The object is wired to AzNetwork's connection, the shared logger and the
                    // shared cancellation source. Passing this object as the callback lets the ops
                    // object report errors through SetLastErrorString.
                    _asgRESTOps = new ApplicationSecurityGroupRESTOps(
                        AzNetwork.AzureConnection,
                        AzureLogger,
                        this,
                        m_cancellationTokenSource)
                    {
                        RESTAPIVersion = NetworkRESTAPIVersion,
                    };
                }
                return _asgRESTOps;
            }
            // An assigned instance replaces the cached one and keeps whatever RESTAPIVersion it
            // already had. Assigning null makes the next get build a fresh instance with the
            // current version.
            set { _asgRESTOps = value; }
        }

        /// <summary>
        /// Object for performing ARM REST Network Interface operations
        /// </summary>
        public NetworkInterfaceRESTOps NetworkInterfaceRESTOps
        {
            get
            {
                // Same lazy pattern as ASGRESTOps. Its first use comes from
                // UpdateNetworkInterfaceTags.
                if (_niRESTOps == null)
                {
                    _niRESTOps = new NetworkInterfaceRESTOps(
                        AzNetwork.AzureConnection,
                        AzureLogger,
                        this,
                        m_cancellationTokenSource)
                    {
                        RESTAPIVersion = NetworkRESTAPIVersion,
                    };
                }
                return _niRESTOps;
            }
            // Assigning null here causes the next get to rebuild the object from
            // AzNetwork.AzureConnection.
            set { _niRESTOps = value; }
        }

        /// <summary>
        /// Object for performing ARM REST Network Security Group operations
        /// </summary>
        public NetworkSecurityGroupRESTOps NSGRESTOps
        {
            get
            {
                // Created on first use by GetAllNetworkSecurityGroups, with the API version in
                // effect at that moment.
                if (_nsgRESTOps == null)
                {
                    _nsgRESTOps = new NetworkSecurityGroupRESTOps(
                        AzNetwork.AzureConnection,
                        AzureLogger,
                        this,
                        m_cancellationTokenSource)
                    {
                        RESTAPIVersion = NetworkRESTAPIVersion,
                    };
                }
                return _nsgRESTOps;
            }
            // A replacement is used as is and is not given NetworkRESTAPIVersion.
            set { _nsgRESTOps = value; }
        }

        /// <summary>
        /// Object for performing ARM REST Public IP Address operations
        /// </summary>
        public PublicIPAddressRESTOps PublicIPAddressRESTOps
        {
            get
            {
                // Shared by GetAllPublicIPAddresses and UpdatePublicIPAddressTags, so both use the
                // API version that was current when either first ran.
                if (_publicIPAddrRESTOps == null)
                {
                    _publicIPAddrRESTOps = new PublicIPAddressRESTOps(
                        AzNetwork.AzureConnection,
                        AzureLogger,
                        this,
                        m_cancellationTokenSource)
                    {
                        RESTAPIVersion = NetworkRESTAPIVersion,
                    };
                }
                return _publicIPAddrRESTOps;
            }
            // An injected instance bypasses the lazy construction completely.
            set { _publicIPAddrRESTOps = value; }
        }

        /// <summary>
        /// Object for performing ARM REST Public IP Prefix operations
        /// </summary>
        public PublicIPPrefixRESTOps PublicIPPrefixRESTOps
        {
            get
            {
                // Created once and shared by the prefix list, create and tag-update methods.
                if (_publicIPPrefixRESTOps == null)
                {
                    _publicIPPrefixRESTOps = new PublicIPPrefixRESTOps(
                        AzNetwork.AzureConnection,
                        AzureLogger,
                        this,
                        m_cancellationTokenSource)
                    {
                        RESTAPIVersion = NetworkRESTAPIVersion,
                    };
                }
                return _publicIPPrefixRESTOps;
            }
            // Setting null here forces the next get to rebuild the object.
            set { _publicIPPrefixRESTOps = value; }
        }

        /// <summary>
        /// Object for performing ARM REST Subnet operations
        /// </summary>
        public SubnetRESTOps SubnetRESTOps
        {
            get
            {
                // Same lazy pattern. The getter needs AzNetwork to be non-null, because it reads
                // AzureConnection from it.
                if (_subnetRESTOps == null)
                {
                    _subnetRESTOps = new SubnetRESTOps(
                        AzNetwork.AzureConnection,
                        AzureLogger,
                        this,
                        m_cancellationTokenSource)
                    {
                        RESTAPIVersion = NetworkRESTAPIVersion,
                    };
                }
                return _subnetRESTOps;
            }
            // A replacement keeps its own RESTAPIVersion.
            set { _subnetRESTOps = value; }
        }

        /// <summary>
        /// Object for performing ARM REST Virtual Network operations
        /// </summary>
        public VirtualNetworkRESTOps VirtualNetworkRESTOps
        {
            get
            {
                // Created on first use by GetAllVirtualNetworks.
                if (_virtualNetworkRESTOps == null)
                {
                    _virtualNetworkRESTOps = new VirtualNetworkRESTOps(
                        AzNetwork.AzureConnection,
                        AzureLogger,
                        this,
                        m_cancellationTokenSource)
                    {
                        RESTAPIVersion = NetworkRESTAPIVersion,
                    };
                }
                return _virtualNetworkRESTOps;
            }
            // Assigning null here leads to a fresh instance built with the current
            // NetworkRESTAPIVersion.
            set { _virtualNetworkRESTOps = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="azNetwork">The azure network connection object this object uses to perform network operations</param>
        public NetworkOps(IAzureNetwork azNetwork)
        {
            // Every member is read from azNetwork, so azNetwork must not be null; dereferencing it
            // throws before any field is set.
            AzureLogger = azNetwork.AzureLogger;
            AzNetwork = azNetwork;
            m_cancellationTokenSource = azNetwork.CancellationTokenSource;
            // Linking the parent here is what makes changes to LastErrorString reach the owning
            // network object.
            ParentLastErrorInfoCallback = azNetwork.NetworkLastErrorInfoCallback;
        }

        /// <summary>
        /// Constructor to create a NetworkOps object from an existing network connection, logger and cancellation token source
        /// </summary>
        /// <param name="azNetwork">The azure network connection object this object uses to perform network operations</param>
        /// <param name="connection">The source AzureConnection</param>
        /// <param name="logger">AzureLogger instance to use for logging</param>
        /// <param name="cancellationTokenSource">Object for cancelling long running network operations</param>
        public NetworkOps(IAzureNetwork azNetwork, IAzureConnection connection, IAzureLogger logger, CancellationTokenSource cancellationTokenSource)
        {
            // This overload leaves ParentLastErrorInfoCallback null, so error text stays on this
            // object. The REST ops getters still read their connection from
            // AzNetwork.AzureConnection.
            AzNetwork = azNetwork;
            AzureLogger = logger;
            m_cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Sets the LastErrorString
        /// </summary>
        /// <param name="errorString">The string to set the LastErrorString property to</param>
        public void SetLastErrorString(string errorString)
        {
            // Lets this object serve as the ILastErrorInfoCallback for its REST ops objects. Going
            // through the property, not the field, also forwards the text to the parent.
            LastErrorString = errorString;
        }

        #region Application Security Groups

        /// <summary>
        /// Gets all ASGs in the resource group
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group to get ASGs from</param>
        /// <param name="asgs">The returned list of network ASGs</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool GetAllApplicationSecurityGroups(string resourceGroup, out List<ApplicationSecurityGroup> asgs)
        {
            try
            {
                // The list is created before any REST call. A failure part-way through still
                // returns the pages gathered so far, and only an exception replaces the list with
                // null.
                asgs = new List<AzureSDKWrapper.AzureCommon.Network.Models.ApplicationSecurityGroup>();
                // The first call returns one page plus a link to the next page. A null or empty
                // link means this page was the last.
                bool success = ASGRESTOps.GetApplicationSecurityGroups(
                    resourceGroup, 
                    out List<ApplicationSecurityGroup> ASGPage, 
                    out string nextPageLink);
                if (success)
                {
                    // List.AddRange throws ArgumentNullException on a null page, and the catch
                    // below turns that into a false result with asgs set to null.
                    asgs.AddRange(ASGPage!);
                }
                // With pages of 100, 100 and 37 items, the first call adds 100 and returns a link.
                // The loop then adds 100 with a new link, then 37 with an empty link. The result
                // is 237 items and true.
                while (success && !string.IsNullOrEmpty(nextPageLink))
                {
                    // nextPageLink is passed by ref so the callee can replace it with the
                    // following page's link. The loop ends only when the callee empties that link
                    // or reports failure.
                    success = ASGRESTOps.GetNextApplicationSecurityGroups(
                        resourceGroup,
                        ref nextPageLink!,
                        out ASGPage);
                    if (success)
                    {
                        asgs.AddRange(ASGPage!);
                    }
                }
                // success is false here only when the first page or a later page failed. The log
                // names the resource group but not the page that failed.
                if (!success)
                {
                    AzureLogger.Error(
                        "GetAllApplicationSecurityGroups",
                        "Error retrieving full application security group list in resource group [{0}]",
                        resourceGroup);
                }
                return success;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllApplicationSecurityGroups", "Exception - [{0}]", ex.ToString());
                // On an exception the out list is null, unlike the plain failure path above.
                // Callers must check the return value before using the list.
                asgs = null!;
            }
            return false;
        }

        #endregion Application Security Groups

        #region Network Security Groups

        /// <summary>
        /// Gets all NSGs in the resource group
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group to get NSGs from</param>
        /// <param name="nsgs">The returned list of network NSGs</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool GetAllNetworkSecurityGroups(string resourceGroup, out List<NetworkSecurityGroup> nsgs)
        {
            try
            {
                // Same paging scheme as GetAllApplicationSecurityGroups. This list collects
                // partial results when a later page fails.
                nsgs = new List<AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup>();
                bool success = NSGRESTOps.GetNetworkSecurityGroups(
                    resourceGroup,
                    out List<NetworkSecurityGroup> nsgPage,
                    out string nextPageLink);
                if (success)
                {
                    nsgs.AddRange(nsgPage!);
                }
                // Each pass fetches the page named by nextPageLink and advances it. A false result
                // from any page stops the loop and keeps the pages already added.
                while (success && !string.IsNullOrEmpty(nextPageLink))
                {
                    success = NSGRESTOps.GetNextNetworkSecurityGroups(
                        resourceGroup,
                        ref nextPageLink!,
                        out nsgPage);
                    if (success)
                    {
                        nsgs.AddRange(nsgPage!);
                    }
                }
                if (!success)
                {
                    AzureLogger.Error(
                        "GetAllNetworkSecurityGroups",
                        "Error retrieving full network security group list in resource group [{0}]",
                        resourceGroup);
                }
                return success;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllNetworkSecurityGroups", "Exception - [{0}]", ex.ToString());
                // The null out value on exception separates a thrown failure from a reported one,
                // where the partial list survives.
                nsgs = null!;
            }
            return false;
        }

        #endregion Network Security Groups

        #region Network Interfaces

        /// <summary>
        /// Updates the tags property on a network interface
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group containing the network interface</param>
        /// <param name="niName">The network interface name</param>
        /// <param name="tags">A Dictionary containing the tags to set on the network interface</param>
        /// <param name="updatedNetworkInterface">The updated network interface returned</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool UpdateNetworkInterfaceTags(string resourceGroup, string niName, Dictionary<string, string> tags, out NetworkInterface updatedNetworkInterface)
        {
            // Assigned before the try so the out parameter has a value on every path, including an
            // exception thrown before the REST call.
            updatedNetworkInterface = null!;
            try
            {
                // The dictionary is wrapped in an ARMUpdateTags body and serialised with ToJSON.
                // The REST call receives JSON text, not the dictionary.
                ARMUpdateTags armUpdateTags = new ARMUpdateTags() { Tags = tags };
                if (NetworkInterfaceRESTOps.UpdateNetworkInterface(resourceGroup, niName, armUpdateTags.ToJSON(), out updatedNetworkInterface!))
                {
                    AzureLogger.Debug("UpdateNetworkInterfaceTags", "Updated tags for network interface [{0}] in resource group [{1}]", niName, resourceGroup);
                    return true;
                }
                else
                {
                    // LastErrorString here holds whatever was recorded before this line, because
                    // this method sets it only in the catch. The ops object holds this object as
                    // its error callback.
                    AzureLogger.Error("UpdateNetworkInterfaceTags", "Error updating tags for network interface [{0}] in resource group [{1}].  Error [{2}]", niName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // The exception message replaces any earlier error text, and the parent is
                // informed through the property setter.
                LastErrorString = ex.Message;
                AzureLogger.Error("UpdateNetworkInterfaceTags", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        #endregion Network Interfaces

        #region Public IP Address

        /// <summary>
        /// Gets all public ip addresses in the resource group
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group to get the public ip addresses from</param>
        /// <param name="publicIPAddresses">The returned public IP address list</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool GetAllPublicIPAddresses(string resourceGroup, out List<PublicIPAddress> publicIPAddresses)
        {
            try
            {
                // Same paging scheme as the security group methods. An empty resource group still
                // returns true with an empty list when the first page has no items and no link.
                publicIPAddresses = new List<AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress>();
                bool success = PublicIPAddressRESTOps.GetPublicIPAddresses(
                    resourceGroup, 
                    out List<PublicIPAddress> publicIPAddressPage, 
                    out string nextPageLink);
                if (success)
                {
                    publicIPAddresses.AddRange(publicIPAddressPage!);
                }
                // The loop runs zero times when everything fits in one page, so a single REST call
                // is then enough.
                while (success && !string.IsNullOrEmpty(nextPageLink))
                {
                    // The callee receives the resource group again together with the link it
                    // updates by ref for the next pass.
                    success = PublicIPAddressRESTOps.GetNextPublicIPAddresses(
                        resourceGroup,
                        ref nextPageLink!,
                        out publicIPAddressPage);
                    if (success)
                    {
                        publicIPAddresses.AddRange(publicIPAddressPage!);
                    }
                }
                if (!success)
                {
                    AzureLogger.Error(
                        "GetAllPublicIPAddresses",
                        "Error retrieving full public ip address list in resource group [{0}]",
                        resourceGroup);
                }
                return success;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllPublicIPAddresses", "Exception - [{0}]", ex.ToString());
                // Set to null only on exception. A failed page instead leaves the items gathered
                // before it.
                publicIPAddresses = null!;
            }
            return false;
        }

        /// <summary>
        /// Updates the tags property on a public ip address
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group containing the public ip address</param>
        /// <param name="publicIPAddressName">The name of the public ip address</param>
        /// <param name="tags">A Dictionary containing the tags to set on the public ip address</param>
        /// <param name="updatedPublicIPAddress">The updated public ip address returned by the REST api</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool UpdatePublicIPAddressTags(string resourceGroup, string publicIPAddressName, Dictionary<string, string> tags, out PublicIPAddress updatedPublicIPAddress)
        {
            // Gives the out value null up front, so an exception before the REST call returns
            // false and null.
            updatedPublicIPAddress = null!;
            try
            {
                // Tags are sent as a tag-only JSON body, the same shape that
                // UpdateNetworkInterfaceTags sends.
                ARMUpdateTags armUpdateTags = new ARMUpdateTags() { Tags = tags };
                if (PublicIPAddressRESTOps.UpdatePublicIPAddress(resourceGroup, publicIPAddressName, armUpdateTags.ToJSON(), out updatedPublicIPAddress))
                {
                    AzureLogger.Debug("UpdatePublicIPAddressTags", "Updated tags for public IP address [{0}] in resource group [{1}]", publicIPAddressName, resourceGroup);
                    return true;
                }
                else
                {
                    // Logs the current LastErrorString, which holds the most recent error set
                    // through this object or its parent chain.
                    AzureLogger.Error("UpdatePublicIPAddressTags", "Error updating tags for public IP address [{0}] in resource group [{1}].  Error [{2}]", publicIPAddressName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("UpdatePublicIPAddressTags", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        #endregion Public IP Address

        #region Public IP Prefix

        /// <summary>
        /// Gets all public ip prefixes in the resource group
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group to get the public ip prefixes from</param>
        /// <param name="publicIPPrefixes">The returned public IP prefix list</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool GetAllPublicIPPrefixes(string resourceGroup, out List<PublicIPPrefix> publicIPPrefixes)
        {
            try
            {
                // Same paging scheme as GetAllPublicIPAddresses, but routed through
                // PublicIPPrefixRESTOps.
                publicIPPrefixes = new List<AzureSDKWrapper.AzureCommon.Network.Models.PublicIPPrefix>();
                bool success = PublicIPPrefixRESTOps.GetPublicIPPrefixes(
                    resourceGroup,
                    out List<PublicIPPrefix> publicIPPrefixPage,
                    out string nextPageLink);
                if (success)
                {
                    publicIPPrefixes.AddRange(publicIPPrefixPage!);
                }
                // Stops on the first failed page. Prefixes from earlier pages stay in
                // publicIPPrefixes, and the method returns false.
                while (success && !string.IsNullOrEmpty(nextPageLink))
                {
                    success = PublicIPPrefixRESTOps.GetNextPublicIPPrefixes(
                        resourceGroup,
                        ref nextPageLink!,
                        out publicIPPrefixPage);
                    if (success)
                    {
                        publicIPPrefixes.AddRange(publicIPPrefixPage!);
                    }
                }
                if (!success)
                {
                    AzureLogger.Error(
                        "GetAllPublicIPPrefixes",
                        "Error retrieving full public ip prefix list in resource group [{0}]",
                        resourceGroup);
                }
                return success;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllPublicIPPrefixes", "Exception - [{0}]", ex.ToString());
                // Null only on exception, so callers can tell a thrown error from a partial
                // listing only through this value.
                publicIPPrefixes = null!;
            }
            return false;
        }

        /// <summary>
        /// Creates a new public ip prefix
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group to create the public ip prefix in</param>
        /// <param name="publicIPPrefixName">The public ip prefix name</param>
        /// <param name="location">The Azure datacenter to create the public ip prefix in</param>
        /// <param name="prefixLength">The prefix length for the public ip prefix address, (e.g. allows multiple new public ip addresses to be added to the prefix)</param>
        /// <param name="bIsIPv4">A Boolean indicating whether the new public ip prefix is an IPv4 (true) or IPv6 (false) address</param>
        /// <param name="tags">The tags to set on the public ip prefix</param>
        /// <param name="publicIPPrefix">The public ip prefix return</param>
        /// <returns>A Boolean indicating success or failure</returns>
        public bool CreatePublicIPPrefix(
            string resourceGroup,
            string publicIPPrefixName,
            string location,
            int prefixLength,
            bool bIsIPv4,
            Dictionary<string, string>? tags,
            out PublicIPPrefix publicIPPrefix)
        {
            // Set before the try, so the out parameter is null if building the request throws.
            publicIPPrefix = null!;
            try
            {
                // The SKU is always built with the fixed values Standard and Regional, and callers
                // cannot choose another.
                PublicIPPrefixSku publicIPPrefixSku = new PublicIPPrefixSku("Standard", "Regional");
                // bIsIPv4 selects the version string: true sends IPv4 and false sends IPv6.
                // prefixLength is passed through with no range check here, so 28 with true gives
                // an IPv4 request with prefix length 28.
                PublicIPPrefixPropertiesFormat publicIPPrefixProperties = new PublicIPPrefixPropertiesFormat(
                    publicIPAddressVersion: bIsIPv4 ? "IPv4" : "IPv6",
                    prefixLength: prefixLength);
                // tags may be null. The null-forgiving operator only silences the warning and
                // passes null on to the request.
                PublicIPPrefix publicIPPrefixRequest = new PublicIPPrefix(
                    location: location,
                    tags: tags!,
                    sku: publicIPPrefixSku,
                    properties: publicIPPrefixProperties);
                // The whole request object goes to the ops object, which returns the created
                // prefix through publicIPPrefix.
                if (PublicIPPrefixRESTOps.CreatePublicIPPrefix(
                    resourceGroup,
                    publicIPPrefixName,
                    publicIPPrefixRequest,
                    out publicIPPrefix))
                {
                    AzureLogger.Debug("CreatePublicIPPrefix", "Updated tags for public IP address [{0}] in resource group [{1}]", publicIPPrefixName, resourceGroup);
                    return true;
                }
                else
                {
                    AzureLogger.Error("CreatePublicIPPrefix", "Error updating tags for public IP address [{0}] in resource group [{1}].  Error [{2}]", publicIPPrefixName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while building the request or during the call ends up here
                // as a false result.
                LastErrorString = ex.Message;
                AzureLogger.Error("CreatePublicIPPrefix", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Updates the tags property on a public ip prefix
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group containing the public ip prefix</param>
        /// <param name="publicIPPrefixName">The name of the public ip prefix</param>
        /// <param name="tags">A Dictionary containing the tags to set on the public ip prefix</param>
        /// <param name="updatedPublicIPPrefix">The updated public ip prefix returned by the REST api</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool UpdatePublicIPPrefixTags(string resourceGroup, string publicIPPrefixName, Dictionary<string, string> tags, out PublicIPPrefix updatedPublicIPPrefix)
        {
            // Initialised before the try so the out parameter is assigned even when an exception
            // skips the REST call.
            updatedPublicIPPrefix = null!;
            try
            {
                // The tag dictionary is serialised into the request body. The REST call gets JSON
                // text, not the dictionary.
                ARMUpdateTags armUpdateTags = new ARMUpdateTags() { Tags = tags };
                if (PublicIPPrefixRESTOps.UpdatePublicIPPrefix(resourceGroup, publicIPPrefixName, armUpdateTags.ToJSON(), out updatedPublicIPPrefix))
                {
                    AzureLogger.Debug("UpdatePublicIPPrefixTags", "Updated tags for public IP prefix [{0}] in resource group [{1}]", publicIPPrefixName, resourceGroup);
                    return true;
                }
                else
                {
                    // LastErrorString is not set by this method on this path, so the log shows
                    // whatever error text was recorded before.
                    AzureLogger.Error("UpdatePublicIPPrefixTags", "Error updating tags for public IP prefix [{0}] in resource group [{1}].  Error [{2}]", publicIPPrefixName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("UpdatePublicIPPrefixTags", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        #endregion Public IP Prefix

        #region Subnet

        /// <summary>
        /// Gets all subnets in the resource group
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group containing the virtual network containing the subnets</param>
        /// <param name="vnetName">The virtual network name containing the subnets</param>
        /// <param name="subnets">The returned subnet list</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool GetAllSubnets(string resourceGroup, string vnetName, out List<Subnet> subnets)
        {
            try
            {
                // Subnets are listed per virtual network rather than for the whole resource group,
                // so both names narrow the query.
                subnets = new List<AzureSDKWrapper.AzureCommon.Network.Models.Subnet>();
                // vnetName is passed on the first call and on every follow-up call, so each page
                // stays scoped to the same virtual network.
                bool success = SubnetRESTOps.GetSubnets(
                    resourceGroup,
                    vnetName,
                    out List<Subnet> subnetPage,
                    out string nextPageLink);
                if (success)
                {
                    subnets.AddRange(subnetPage!);
                }
                while (success && !string.IsNullOrEmpty(nextPageLink))
                {
                    // The ref link is advanced by the callee. A failure here keeps the subnets
                    // already gathered and ends the loop.
                    success = SubnetRESTOps.GetNextSubnets(
                        resourceGroup,
                        vnetName,
                        ref nextPageLink!,
                        out subnetPage);
                    if (success)
                    {
                        subnets.AddRange(subnetPage!);
                    }
                }
                if (!success)
                {
                    AzureLogger.Error(
                        "GetAllSubnets",
                        "Error retrieving full subnet list for vnet [{0}] in resource group [{1}]",
                        vnetName, 
                        resourceGroup);
                }
                return success;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllSubnets", "Exception - [{0}]", ex.ToString());
                // Null only when an exception was caught. A page failure leaves a partial list
                // with a false result.
                subnets = null!;
            }
            return false;
        }

        #endregion Subnets

        #region Virtual Network

        /// <summary>
        /// Gets all virtual networks in the resource group
        /// </summary>
        /// <param name="resourceGroup">The name of the resource group to get virtual networks from</param>
        /// <param name="vnets">The returned virtual network list</param>
        /// <returns>Boolean indicating success or failure</returns>
        public bool GetAllVirtualNetworks(string resourceGroup, out List<VirtualNetwork> vnets)
        {
            try
            {
                // Same paging scheme as the other list methods. The list is created first so
                // partial results survive a failed page.
                vnets = new List<AzureSDKWrapper.AzureCommon.Network.Models.VirtualNetwork>();
                bool success = VirtualNetworkRESTOps.GetVirtualNetworks(
                    resourceGroup,
                    out List<VirtualNetwork> vnetPage,
                    out string nextPageLink);
                if (success)
                {
                    vnets.AddRange(vnetPage!);
                }
                // For a group whose virtual networks fit in one page, the link comes back empty
                // and this loop is skipped.
                while (success && !string.IsNullOrEmpty(nextPageLink))
                {
                    success = VirtualNetworkRESTOps.GetNextVirtualNetworks(
                        resourceGroup,
                        ref nextPageLink!,
                        out vnetPage);
                    if (success)
                    {
                        vnets.AddRange(vnetPage!);
                    }
                }
                if (!success)
                {
                    AzureLogger.Error(
                        "GetAllVirtualNetworks",
                        "Error retrieving full virtual network list in resource group [{0}]",
                        resourceGroup);
                }
                return success;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllVirtualNetworks", "Exception - [{0}]", ex.ToString());
                // Null on exception, so a caller that ignores the return value can hit a null
                // list.
                vnets = null!;
            }
            return false;
        }

        #endregion Virtual Network

        /// <summary>
        /// Sets a flag to indicate that the network operations object should shutdown
        /// </summary>
        /// <param name="cancelOperations">Indicates that currently running network operations should be cancelled</param>
        public void SignalTimeToQuit(bool cancelOperations)
        {
            // Logs receipt of the signal before the flag changes.
            AzureLogger.debug("NetworkRESTOps SignalTimeToQuit: Received time to quit signal");
            // Raises the flag and, when cancelOperations is true, also cancels the shared
            // m_cancellationTokenSource. Nothing in this class sets TimeToQuit back to false.
            TimeToQuit = true;
            if (cancelOperations)
            {
                m_cancellationTokenSource?.Cancel();
            }
        }
    }
}
