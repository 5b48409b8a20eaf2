/*
 * Converts between the caller's network structures (SNetworkInfoLib, SNetworkCardInfoLib and
 * similar) and the Azure network models. Every cloud call goes through one lazily built NetworkOps
 * object, and failure text is left in LastErrorString, which is read back after failed NetworkOps
 * calls. The listing methods fetch every resource in the subscription and then filter by region in
 * memory. CreateNetworkInterface is the main path. It resolves a subnet, picks a free NIC name and
 * creates the NIC. It then re-sends the whole NIC object once for the security group, once for the
 * public IP and once for each application security group, and each step starts from the NIC
 * returned by the step before. Most failures after the NIC exists are soft: they are logged or
 * added as warnings, and a reference to the NIC is still returned.
 */
#pragma warning disable 1591
namespace AzureSDKWrapper
{
	using AzureCommon;
	using AzureCommon.Compute.Models;
	using AzureCommon.Network.Models;
	using CVVSWrapperLibManaged;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	/// <summary>
	/// Serves the rest of the program through IAzureNetwork and also acts as
	/// ILastErrorInfoCallback. That callback is the object NetworkOps is constructed with, so error
	/// text reported through it lands in the same string this class logs and returns.
	/// </summary>
	internal class AzureResourceNetwork : AzureResourceBase, AzureCommon.IAzureNetwork, ILastErrorInfoCallback
	{
		/// <summary>
		/// Holds the text of the most recent failure. In this file it is only ever assigned failure
		/// text, so after a successful call it still holds whatever the last failure left, and it
		/// should be read only right after a call reports failure.
		/// </summary>
		private string m_lastErrorString = "";
		private NetworkOps _networkOps;
		/// <summary>
		/// Returns this instance itself, so whoever reports an error through the callback writes
		/// into m_lastErrorString.
		/// </summary>
		public ILastErrorInfoCallback NetworkLastErrorInfoCallback
		{
			get { return this; }
		}

		public IAzureConnection AzureConnection
		{
			get { return m_connection; }
		}

		public string LastErrorString
		{
			get { return m_lastErrorString; }
			set { m_lastErrorString = value; }
		}

		/// <summary>
		/// When true, CreateNetworkInterface puts the NIC tags into the create request. When false,
		/// it applies them afterwards with a separate UpdateNicTags call. The tags are never sent
		/// both ways.
		/// </summary>
		public bool IncludeTagsInCreateRequests { get; set; }
		/// <summary>
		/// Created on first access with this instance as its error callback, then reused for every
		/// later network call made by this object.
		/// </summary>
		internal NetworkOps NetworkOps
		{
			get
			{
				if (_networkOps == null)
				{
					_networkOps = new NetworkOps(this);
				}
				return _networkOps;
			}
		}

		public AzureResourceNetwork(AzureResourceConnection connection, AzureResourceManagement resource)
			: base(connection)
		{
		}
		#region ILastErrorInfo

		/// <summary>
		/// Sets the last error string.
		/// </summary>
		public void SetLastErrorString(string errorString)
		{
			this.LastErrorString = errorString;
		}

		/// <summary>
		/// GetLastErrorString
		/// </summary>
		/// <returns></returns>
		public string GetLastErrorString()
		{
			return m_lastErrorString;
		}
		#endregion
		#region Public
		/// <summary>
		/// Never returns null. An empty location, or an exception from any call, yields an empty
		/// list or the networks gathered so far, so callers can rely on Count. Each returned
		/// network carries its subnets, apart from GatewaySubnet.
		/// </summary>
		public List<SNetworkInfoLib> GetNetworkInfoList(string location, ulong nBasicPropFlags, int nExPropFlags)
		{
			var vNetInfoList = new List<SNetworkInfoLib>();
			
			if (string.IsNullOrEmpty(location))
			{
				AzureLogger.error("Failed to get list of virtual networks. Location cannot be empty");
				return vNetInfoList;
            }
					
			try
            {
				// Lists every virtual network in the subscription, then keeps only those whose
				// location equals the argument, ignoring case.
				List<VirtualNetwork> vNetList = this.GetAllVirtualNetworks(location);
				if ((vNetList != null) && vNetList.Any())
				{
					foreach (VirtualNetwork vNet in vNetList)
					{
						SNetworkInfoLib vNetInfo = new SNetworkInfoLib();
						vNetInfo.strNetworkUuid = vNet.Id;
						vNetInfo.strNetworkName = vNet.Name;
						vNetInfo.location = vNet.Location;
						vNetInfo.resourceGroup = vNet.ResourceGroup;

                        
                        // fetch subnets within this network
                        AzureLogger.debugLow("Fetching subnet list for Network [{0}] in Resource Group [{1}]", vNetInfo.strNetworkName, vNetInfo.resourceGroup);
                        List<Subnet> subnetList;
                        // This is one extra call per network, and its success flag is not read. A
                        // null or empty subnet list still keeps the network in the result, with no
                        // subnets.
                        NetworkOps.GetAllSubnets(vNetInfo.resourceGroup, vNetInfo.strNetworkName, out subnetList);
                        if (subnetList != null && subnetList.Any())
						{
							foreach (Subnet subnet in subnetList)
							{                                
								// gateway subnets are reserved by Azure for gateway devices
								// and do not contain any nic, do not show it in the list
								if (subnet.Name != "GatewaySubnet")
								{
									var subnetInfo = new SSubnetInfoLib();

									subnetInfo.id = subnet.Id;
									subnetInfo.strName = subnet.Name;
                                    subnetInfo.resourceGroup = vNetInfo.resourceGroup;

									// Come up with label, (name and address space)
									subnetInfo.strLabel = string.Format("{0} ({1})", subnet.Name, subnet.Properties?.AddressPrefix);

									vNetInfo.subnets.Add(subnetInfo);

									AzureLogger.debugLow("Adding subnet [{0}] for Network [{1}]", subnetInfo.strName, vNetInfo.strNetworkName);
								}
							}
						}
						vNetInfoList.Add(vNetInfo);
					}
				}
			}
			catch (Exception e)
			{
				// An exception part way through the loop keeps the networks already added, so the
				// caller can receive a partial list with no sign other than the error string.
				this.m_lastErrorString = e.Message;
				AzureLogger.error("Failed to get list of virtual networks, Error [{0}]", e.Message);
			}

			return vNetInfoList;
		}

		public List<SNetworkSecurityGroupInfoLib> GetNetworkSecurityGroupInfoList(string location, ulong nBasicPropFlags,  int nExPropFlags)
		{
			
			var nsgInfoList = new List<SNetworkSecurityGroupInfoLib>();
			if (string.IsNullOrEmpty(location))
			{
				AzureLogger.error("Failed to get list of Network Security Groups. Location cannot be empty");
				return nsgInfoList;
			}

			// ignoring other flags for now..

			// Get all NSGs, don't filter on resource group
			List<NetworkSecurityGroup> networkSecurityGroupList;
			// A null resource group asks for NSGs across the whole subscription. The location
			// filter below is applied in memory with a case-insensitive compare.
			bool bSuccess = NetworkOps.GetAllNetworkSecurityGroups(null, out networkSecurityGroupList);

			if (bSuccess)
			{
				if (networkSecurityGroupList != null)
				{
					foreach (NetworkSecurityGroup NSG in networkSecurityGroupList.Where(s=> string.Compare(s.Location,location,true) == 0))
					{
							var nsgInfo = new SNetworkSecurityGroupInfoLib();

							nsgInfo.strName = NSG.Name;
							nsgInfo.strID = NSG.Id;
							nsgInfo.strLocation = NSG.Location;
							nsgInfoList.Add(nsgInfo);
					}
				}
			}
			else
			{
				// Only a failed call is reported here. A successful call that finds no NSG in the
				// region simply returns an empty list without logging.
				AzureLogger.error("Failed to get list of Network Security Groups for location [{0}], Error [{1}]", location, this.LastErrorString);
			}

			return nsgInfoList;
		}

		public List<SApplicationSecurityGroupInfoLib> GetApplicationSecurityGroupInfoList(string location)
		{
			string methodName = "GetApplicationSecurityGroupInfoList";
			List<SApplicationSecurityGroupInfoLib> asgInfoList = new List<SApplicationSecurityGroupInfoLib>();

			if (string.IsNullOrEmpty(location))
			{
				AzureLogger.error(methodName, "Failed to get list of Application Security Groups. Location cannot be empty");
				return asgInfoList;
			}
			try
			{
				//Application Security Group does not support filtering on any property as of 2019-07-18: 
				//https://docs.microsoft.com/en-us/rest/api/virtualnetwork/applicationsecuritygroups/listall#codesamples
				//So getting all ASGs from the region on sdk
				asgInfoList= GetResourceGraphClient().ApplicationSecurityGroups.ListByLocationWithVnetId(location);
				AzureLogger.Debug(methodName, "Found [{0}] Application Security Groups in region [{1}]", asgInfoList.Count, location);

			}
			catch (Exception e)
			{
				m_lastErrorString = e.Message;
				AzureLogger.error(methodName, "Failed to get list of Application Security Groups for location [{0}], Error [{1}]", location, e.Message);
			}

			return asgInfoList;
		}
		
		#region Virtual Network Interface
		// Helpers

		/// <param name="dnsSettings">
		///		If not null, specifies the DNS settings of to-be-created IP object
		/// </param>
		private PublicIPAddress CreatePublicIPAddress(string resourceGroup, string strResourceName, string location, PublicIPAddressDnsSettings dnsSettings, string inputAllocationType,
			List<string> availabilityZones, string publicIPPrefixId, Dictionary<string, string> publicIPAddressTags = null)
		{
			// Returns the created address, possibly updated with DNS settings. Returns null when
			// every attempt failed, came back in the Failed provisioning state, or threw. Failure
			// text is left in m_lastErrorString.
			PublicIPAddress publicIP = null;
			string methodName = "CreatePublicIPAddress";
			try
			{
				string sAllocationType = "";
				string sSKU = "";

				// NOTE: availability zones and public IP prefixes are supported only on Standard SKU
				bool bUsePublicIPPrefix = !string.IsNullOrEmpty(publicIPPrefixId);
				// A prefix or any zone forces Standard SKU with Static allocation and ignores
				// inputAllocationType. Otherwise the SKU is Basic and the caller's type is used,
				// defaulting to Dynamic. Example: no prefix and zones ["1"] give Static/Standard.
				// No prefix, null zones and an empty type give Dynamic/Basic.
				if (bUsePublicIPPrefix || (availabilityZones?.Any() == true))
				{
					// Availability Zones work only with "Static" type
					sAllocationType = "Static";
					sSKU = "Standard";
				}
				else
				{
					sAllocationType = string.IsNullOrEmpty(inputAllocationType)? "Dynamic" : inputAllocationType;
					sSKU = "Basic";
				}

				AzureLogger.Debug(methodName, "Allocation Type [{0}], Sku Name [{1}]", sAllocationType, sSKU);

				// The Dynamic retry below reuses this same request object and changes only its
				// allocation method, so the SKU, zones and tags it sends stay as chosen here.
				PublicIPAddress publicIPRequest = new PublicIPAddress()
				{
					Location = location,
					Properties = new PublicIPAddressPropertiesFormat(sAllocationType),
					Sku = new PublicIPAddressSku { Name = sSKU },
					Zones = availabilityZones,
					Tags = publicIPAddressTags
				};

				if (bUsePublicIPPrefix)
				{
					publicIPRequest.Properties.PublicIPPrefix = new AzureCommon.Network.Models.SubResource(publicIPPrefixId);
					AzureLogger.Debug(methodName, "Using Public IP Prefix [{0}] for public IP address [{1}]", publicIPPrefixId, strResourceName);
				}


				// First try the allocation type selected by the user or the one selected by this code
				if (NetworkOps.PublicIPAddressRESTOps.CreatePublicIPAddress(resourceGroup, strResourceName, publicIPRequest, out publicIP))
				{
					if(publicIP?.Properties?.ProvisioningState == "Failed")
					{
						publicIP = null;
					}
				}
				else
				{
					AzureLogger.Error(methodName, "Failed to create public IP address, Error message: {0} ", LastErrorString);
				}


				// if needed, retry once  with "dynamic" as the allocation type
				if (publicIP == null && !bUsePublicIPPrefix && string.Compare(sAllocationType, "Dynamic", ignoreCase: true) != 0)
				{
					publicIPRequest.Properties.PublicIPAllocationMethod = "Dynamic";
					if (NetworkOps.PublicIPAddressRESTOps.CreatePublicIPAddress(resourceGroup, strResourceName, publicIPRequest, out publicIP))
					{
						if (publicIP?.Properties?.ProvisioningState == "Failed")
						{
							publicIP = null;
						}
					}
					else
					{
						AzureLogger.Error(methodName, "Failed to create public IP address using [Dynamic] allocation, Error message: {0} ", LastErrorString);
					}
				}

				if (publicIP != null)
				{
					AzureLogger.Debug(methodName, "Public IP with Name [{0}] created successfully", strResourceName);

					// If dnsSettings is set, it means we need to attempt one more time to set the dns setting post creation because
					// initial creation does not always take care of the dns setting.

					//Only updates publicIP with dnsSettigns if dnsSettings contains DomainNameLabel data
					if (!string.IsNullOrEmpty(dnsSettings?.DomainNameLabel))
					{
						// Update this public dns entry to include the dns settings
						PublicIPAddress newPublicIP = publicIP;
						// newPublicIP refers to the same object as publicIP. Its DnsSettings are
						// therefore set on the returned object even when the update call fails.
						newPublicIP.Properties.DnsSettings = dnsSettings;

						AzureLogger.Debug(methodName, "Attempting update of Public IP [{0}] with DNS settings of source VM", strResourceName);
						PublicIPAddress newPublicIPResponse;
						if (NetworkOps.PublicIPAddressRESTOps.CreatePublicIPAddress(resourceGroup, strResourceName, newPublicIP, out newPublicIPResponse) && newPublicIPResponse.Properties.ProvisioningState != "Failed")
						{
							AzureLogger.Debug(methodName, "Successfully Updated Public IP [{0}] with DNS settings of source VM", strResourceName);
							publicIP = newPublicIPResponse;
						}
						else
						{
							AzureLogger.Debug(methodName, "Failed to update Public IP [{0}] with DNS settings of source VM", strResourceName);
						}
					}

				}
			}
			catch (Exception e)
			{
				this.m_lastErrorString = e.Message;
				AzureLogger.Error(methodName, "Error: {0}", e.Message);
			}

			return publicIP;
		}

		/// <summary>
		/// Deletes by resource group and name. A failure is only logged, together with the last
		/// error text, and reported through the return value.
		/// </summary>
		private bool RemovePublicIPAddress(string resourceGroup, string publicIPName)
		{
			bool bSuccess = NetworkOps.PublicIPAddressRESTOps.DeletePublicIPAddress(resourceGroup, publicIPName, false);
			if (!bSuccess)
			{
				AzureLogger.error("Failed to remove public ip address [{0}], {1}", publicIPName, this.LastErrorString);
			}
			return bSuccess;

		}

		/// <summary>
		/// Returns null when the lookup fails, and callers must check for that.
		/// CreateNetworkInterface stops with null when no subnet object comes back.
		/// </summary>
		private Subnet GetSubnet(string resourceGroup, string networkName, string subnetName)
		{
			Subnet subnet;
			if (!NetworkOps.SubnetRESTOps.GetSubnet(resourceGroup, networkName, subnetName, out subnet))
			{
				AzureLogger.error("Subnet [{0}] is not found in virtual network [{1}]", subnetName, this.LastErrorString);
			}
			return subnet;
		}
		/// <summary>
		/// A null result also counts as "name is free" in CreateVirtualNetwork. Any lookup failure
		/// therefore lets creation proceed.
		/// </summary>
		private VirtualNetwork GetVirtualNetwork(string resourceGroup, string networkName)
		{
			VirtualNetwork vNet;
			if (!NetworkOps.VirtualNetworkRESTOps.GetVirtualNetwork(resourceGroup, networkName, false, out vNet))
			{
				AzureLogger.error("Virtual network [{0}] is not found in resource group [{1}], {2}", networkName, resourceGroup, this.LastErrorString);
			}
			return vNet;
		}

		/// <summary>
		/// Fails when a network with the same name already exists in the resource group, when the
		/// network or a subnet does not reach the Succeeded state, or when a call throws. network is passed by
		/// ref, and each subnet that is created successfully gets
		/// its new Azure id written back into network.subnets.
		/// </summary>
		public bool CreateVirtualNetwork(ref SNetworkInfoLib network)
		{
			// check if a virtual network in the given resource group with the same name exists 
			if(GetVirtualNetwork(network.resourceGroup, network.strNetworkName) != null)
            {
				this.m_lastErrorString = m_lastErrorString = $"Another Virtual network with the same name [{network.strNetworkName}] exists in resource group [{network.resourceGroup}]";
				AzureLogger.error("Failed to CreateVirtualNetwork. Error: [{0}]", m_lastErrorString);
				return false;
			}


			// create
			VirtualNetwork azureVNet = new VirtualNetwork(name: network.strNetworkName);

			azureVNet.Location = network.location;
			azureVNet.Properties = new VirtualNetworkPropertiesFormat()
			{
				AddressSpace = new AddressSpace(new List<string>())
			};

			foreach(var subnet in network.subnets)
            {
				// add all subnet prefixes to string list
				azureVNet.Properties.AddressSpace.AddressPrefixes.Add(subnet.addressSpace);   
            }
		

			try
			{
				
				// The success flag is not read, and the output overwrites the request variable.
				// Success is judged only from the returned ProvisioningState being Succeeded, and
				// subnets are created only in that case.
				NetworkOps.VirtualNetworkRESTOps.CreateVirtualNetwork(network.resourceGroup, network.strNetworkName, azureVNet,out azureVNet);
				if (azureVNet?.Properties!=null && azureVNet.Properties.ProvisioningState == "Succeeded")
                {
					// success!
					AzureLogger.debug("Virtual network [{0}] created successfully", network.strNetworkName);

					// create subnets now
					foreach(var subnet in network.subnets)
                    {
						var azureSubnet = new Subnet(properties: new SubnetPropertiesFormat(addressPrefix: subnet.addressSpace));

						
						Subnet newSubnet;
						// Each subnet is created in its own call after the network exists. A
						// subnet that does not reach Succeeded fails the method.
						NetworkOps.SubnetRESTOps.CreateSubnet(network.resourceGroup, network.strNetworkName, subnet.strName, azureSubnet, out newSubnet);

						if (newSubnet?.Properties != null && newSubnet.Properties.ProvisioningState == "Succeeded")
						{
							// success!
							AzureLogger.debug("Subnet [{0}] created successfully", newSubnet.Name);

							// add the returned id in cache
							subnet.id = newSubnet.Id;
                        }
						else
						{
							this.m_lastErrorString = string.Format("Subnet [{0}] was not created in Virtual network [{1}]", subnet.strName, network.strNetworkName);
							AzureLogger.error("Failed to CreateVirtualNetwork. Error: [{0}]", m_lastErrorString);
							return false;
						}
                    }
                }
				else
				{
					this.m_lastErrorString = string.Format("Virtual network [{0}] was not created in resource group [{1}]", network.strNetworkName, network.resourceGroup);
					AzureLogger.error("Failed to CreateVirtualNetwork. Error: [{0}]", m_lastErrorString);
					return false;
				}
			}
			catch(Exception e)
            {
				AzureLogger.error("Failed to create Virtual network [{0}].Error: [{1}]", network.strNetworkName, e.Message);
				this.m_lastErrorString = e.Message;
				return false;
            }
		
			return true;
		}

		/// <summary>
		/// Delete a virtual network
		/// </summary>
		/// <param name="network"></param>
		/// <returns></returns>
		public bool DeleteVirtualNetwork(ref SNetworkInfoLib network)
		{
			// Deletes by resource group and network name. No other field of network is read or
			// changed.
			bool bSuccess = NetworkOps.VirtualNetworkRESTOps.DeleteVirtualNetwork(network.resourceGroup, network.strNetworkName, false);
		
			if (!bSuccess)
            {
				AzureLogger.error("Failed to delete Virtual network [{0}].Error: [{1}]", network.strNetworkName, this.LastErrorString);
			}

			return bSuccess;
		}
		#endregion
		#region Network Interface
		/// <summary>
		/// Chooses the network and subnet for a NIC among all networks in the location. An empty
		/// nic.subnet means the first subnet of the first qualifying network. The value default, in
		/// any case, matches a subnet named default. Any other value must equal a subnet id,
		/// ignoring case. Returns false with both outputs null when nothing matches.
		/// </summary>
		private bool GetSubnetInfoInNetwork(string location, SNetworkCardInfoLib nic, out SNetworkInfoLib networkInfo, out SSubnetInfoLib subnetInfo)
		{
			networkInfo = null;
			subnetInfo = null;

			try
			{
				// list all virtual networks in this location (aka region)
				var virtualNetworks = this.GetNetworkInfoList(location, 0, 0);
				
				// retrieve the appropriate network and subnet that matches the incoming NIC settings
				if (virtualNetworks.Count == 0)
				{
					m_lastErrorString = "Virtual network is not available in selected resource group's location.";
					AzureLogger.error("Virtual network is not available in selected resource group's location. Please configure atleast one virtual network in location");
					return false;
				}

				else
				{
					// Standard Subnet scheme has subnets have resource ids like	
					// "subnet":{"id":"/subscriptions/<subid>/resourceGroups/<resource-group-name>/providers/Microsoft.Network/virtualNetworks/<network-name>/subnets/<subnet-id>"}
					// Where as some special subnets like the 'default' one has
					// "subnet":{"id":"default/default"}

					bool isDefaultSubnet = string.Equals(nic.subnet.ToLower(), "default");
					string strResourceGroup = "";

					if (!string.IsNullOrEmpty(nic.subnet) && isDefaultSubnet == false)
					{

						// For a full subnet id, the resource group is parsed from it and limits
						// which networks are searched. For an empty id or default, every resource
						// group is searched.
						strResourceGroup = AzureResourceManagement.GetResourceGroupFromID(nic.subnet);
					}


					// explore all networks and subnets in this location - and find the exact match for network name and subnet name and resource group needed for the NIC
					foreach (SNetworkInfoLib vNet in virtualNetworks.Where(vNet=> (string.IsNullOrEmpty(strResourceGroup) || string.Equals(strResourceGroup.ToLower(), vNet.resourceGroup.ToLower()))  && 
						(string.IsNullOrEmpty(nic.networkName) || string.Equals(nic.networkName.ToLower(), vNet.strNetworkName.ToLower()))))
					{
						if (vNet.subnets != null && vNet.subnets.Count != 0)
						{
							if (string.IsNullOrEmpty(nic.subnet))
							{
								networkInfo = vNet;
								// no network given explicitly, default to first one available
								subnetInfo = vNet.subnets[0];
							}

							else
							{
								foreach (var subnet in vNet.subnets)
								{
									// The first matching subnet wins. The check after this loop
									// then returns at once, so networks later in the list are
									// never examined.
									if ((isDefaultSubnet && string.Equals(subnet.strName.ToLower(), "default")) || string.Equals(subnet.id.ToLower(), nic.subnet.ToLower()))
									{
										networkInfo = vNet;
										subnetInfo = subnet;
										break;
									}
								}
							}

                            if(subnetInfo != null)
                            {
								return true;
                            }
						}
					}

					// If we reached here, we didn't find the network we are looking for!
					if (subnetInfo == null && !string.IsNullOrEmpty(nic.subnet))
					{
						m_lastErrorString = string.Format("Subnet [{0}] is not available in resource group [{1}]", nic.subnet, strResourceGroup);
						AzureLogger.error("Failed to get virtual network and subnet info: {0}", m_lastErrorString);
						return false;
					}
				}
			}
			catch (Exception e)
			{
				// The exception is logged in full, but m_lastErrorString keeps whatever it held
				// before.
				AzureLogger.error("Exception- {0}", e.ToString());
				return false;
			}

			return false;
		}

		/// <summary>
		/// Creates a NIC from the source NIC settings and returns a reference to it. Returns null
		/// when no subnet can be found, when the subnet object cannot be fetched, or when the NIC
		/// itself cannot be created. The tag, security group, public IP and application security
		/// group steps that follow are best effort. If something throws after this method created a
		/// public IP, that address is deleted and retval keeps whatever was set before the throw.
		/// </summary>
		public NetworkInterfaceReference CreateNetworkInterface(
			string resourceGroup, 
			string location, 
			SNetworkCardInfoLib nic, 
			string strSelectedNsgID, 
			bool bCreatePublicIP, 
			List<string> listAvailabilityZones,
			bool bEnableAcceleratedNetworking = false,
			Dictionary<string, string> nicTags = null, 
			Dictionary<string, string> publicIPAddressTags = null)
		{
			string methodName = "CreateNetworkInterface";
			// so this object is going to hold the actual properties of the nic, as received, with some modifications here and there
			NetworkInterfaceReference retval = null;

			SNetworkInfoLib networkInfo = null;
			SSubnetInfoLib subnetInfo = null;
			AzureLogger.Debug(methodName, "Checking subnets in Location [{0}] ...", location);
			// If the requested subnet cannot be resolved, a second search with a blank NIC
			// description takes the first subnet of the first network found in the location. Both
			// searches failing is the only reason this step returns null.
			if (!GetSubnetInfoInNetwork(location, nic, out networkInfo, out subnetInfo))
			{
				AzureLogger.debug("Falling back to the first available network in the destination location.");
				//Use a default instance of SNetworkCardInfoLib here to get first available subnet
				//in case no subnet is given to vminput source
				if (!GetSubnetInfoInNetwork(location, new SNetworkCardInfoLib(), out networkInfo, out subnetInfo))
				{
					AzureLogger.error("Failed to get any network in the location [{0}].", location);
					return null;
				}
			}

			// check if there are any other network interfaces with the same name within the given resource group- if so, modify the name until it does not collide
			string interfaceName = nic.interfaceName;
			// Appends _1, _2 and so on until no NIC of that name is found in the resource group.
			// The suffix is always added to the original name. Example: if web-nic and web-nic_1
			// exist, the new NIC is web-nic_2. A lookup that fails for another reason also ends
			// the loop, because it returns null too.
			int iNewNICNumericPostfix = 1;
			while (this.GetNetworkInterfaceForName(resourceGroup, interfaceName) != null)
			{
				interfaceName = string.Format("{0}_{1}", nic.interfaceName, iNewNICNumericPostfix);
				iNewNICNumericPostfix++;
			}

			// get the subnet resource for networkInfo to be provided for the create call on network interface
			Subnet subnet = this.GetSubnet(networkInfo.resourceGroup, networkInfo.strNetworkName, subnetInfo.strName);
			if (subnet == null)
			{
				this.m_lastErrorString = string.Format("Subnet is not available in virtual network [{0}]", networkInfo.strNetworkName);
				AzureLogger.error(this.m_lastErrorString);
				return null;
			}
			PublicIPAddress publicIP = null;

			try
			{
				// Include NIC tags in the create request (if feature flag is on)
				Dictionary<string, string> tagsInCreate = null;
				if (this.IncludeTagsInCreateRequests)
				{
					tagsInCreate = nicTags;
					AzureLogger.Debug(methodName, "Adding nic tags [{0}] to create request", AzureUtils.ObjectToJson(tagsInCreate));
				}

				var ipConfig = new NetworkInterfaceIPConfiguration()
				{
					Name = nic.ipconfigName,
					Properties = new NetworkInterfaceIPConfigurationPropertiesFormat()
					{
						Subnet = subnet,
						PrivateIPAllocationMethod = nic.privateIPAllocType,
						PrivateIPAddress = nic.privateIPAddress
					}
				};
				var networkInterface = new NetworkInterface(name: interfaceName)
				{
					Location = networkInfo.location,
					Properties = new NetworkInterfacePropertiesFormat(primary: nic.isPrimary)
					{
						EnableAcceleratedNetworking = bEnableAcceleratedNetworking,
						IpConfigurations = new List<NetworkInterfaceIPConfiguration>()
						{
							ipConfig
						}
					},
					Tags = tagsInCreate
				};

				AzureLogger.Debug(methodName, "Trying to create NIC [{0}] in Resource group [{1}] with Private IP Allocation type [{2}]", interfaceName, resourceGroup, nic.privateIPAllocType);

				// The first create carries no public IP. ProvisionNetworkInterface writes the null
				// passed here into the IP configuration before sending.
				NetworkInterface provisionedNIC = this.ProvisionNetworkInterface(resourceGroup, interfaceName, networkInterface, null);
				// On success, the reference id is read back through a lookup by name, while the
				// primary flag comes from the provisioned NIC.
				if (provisionedNIC?.Properties?.ProvisioningState == "Succeeded")
				{
					SNetworkCardInfoLib nicInfo = this.GetNetworkInterfaceForName(resourceGroup, provisionedNIC.Name);
					retval = new NetworkInterfaceReference()
					{
						Id = nicInfo.id,
						Properties = new NetworkInterfaceReferenceProperties(provisionedNIC.Properties.Primary)
					};

				}
				// in case static is not supported, attempt with dynamic if this supported by underlying network
				else if(nic.privateIPAllocType.ToLower() == "static")
                {
					AzureLogger.Debug(methodName, "Trying to create NIC [{0}] in Resource group [{1}] with Private IP Allocation type [Dynamic]", interfaceName, resourceGroup);
					networkInterface.Properties.IpConfigurations[0].Properties.PrivateIPAllocationMethod = "Dynamic";
					provisionedNIC = this.ProvisionNetworkInterface(resourceGroup, interfaceName, networkInterface, null);
					if (provisionedNIC?.Properties?.ProvisioningState == "Succeeded")
					{
						SNetworkCardInfoLib nicInfo = this.GetNetworkInterfaceForName(resourceGroup, provisionedNIC.Name);
						retval = new NetworkInterfaceReference()
						{
							Id = nicInfo.id,
							Properties = new NetworkInterfaceReferenceProperties(provisionedNIC.Properties.Primary)
						};
						// The warning is added only when the caller marked the requested private
						// address as SPropertyInputLevel.Unavailable. It quotes the address the NIC
						// actually received.
						if (nic.privateIPAddressInputLevel == SPropertyInputLevel.Unavailable)
						{
							string strMessage = string.Format("Error assigning given private IP address [{0}] to NIC [{1}]. NIC has been auto assigned dynamic private IP : [{2}].", 
								nic.privateIPAddress, interfaceName, provisionedNIC.Properties.IpConfigurations[0].Properties.PrivateIPAddress);
							
							AzureLogger.Debug(methodName, "{0}", strMessage);
							this.AddWarning(strMessage);
						}
					}
					else
                    {
						this.m_lastErrorString = string.Format("Failed to create NIC with name [{0}] in Resource group [{1}] even with Dynamic private IP", interfaceName, resourceGroup);
						AzureLogger.error(this.m_lastErrorString);
						return null;
					}
                }
				else
                {
					this.m_lastErrorString = string.Format("Failed to create NIC with name [{0}] in Resource group [{1}]", interfaceName, resourceGroup);
					AzureLogger.error(this.m_lastErrorString);
					return null;
				}

				AzureLogger.Debug(methodName, "Created NIC with name [{0}] in Resource Group [{1}]", provisionedNIC.Name, resourceGroup);


				// Update the NIC tags (if feature is off). Otherwise, it is already done in the create request.
				if (!this.IncludeTagsInCreateRequests)
				{
					// Tags must be updated via separate requests- unlike many other properties in a NIC (to which tags belong), 
					// there does not seem to be a way to update mutliple properties in a NIC by passing in the entire NIC object to the server.
					if (nicTags != null && nicTags.Count > 0)
					{
						UpdateNicTags(resourceGroup, interfaceName, nicTags);
					}
				}

				// Apply Security Group. 
				// If a selected security group ID was provided seperately, use that
				string curNsgID = "";

				// An NSG id from the caller takes priority. Otherwise the source NIC's NSG is
				// used, but only if GetNetworkSecurityGroup finds it and it is in the chosen
				// network's location.
				if (!string.IsNullOrEmpty(strSelectedNsgID))
				{
					curNsgID = strSelectedNsgID;
				}
				else
				{
					// else attempt to use the NSG from the Source VM
					NetworkSecurityGroup nsg = GetNetworkSecurityGroup(nic.securityGroup, networkInfo.location);
					if (nsg != null)
					{
						curNsgID = nsg.Id;
					}
				}

				if (!string.IsNullOrEmpty(curNsgID))
				{
					AzureLogger.Debug(methodName, "Adding Security Group [{0}] to NIC [{1}]", curNsgID, provisionedNIC.Name);

					// Check if the NSG exists in this resource group, if it exists add it to the NIC
					provisionedNIC.Properties.NetworkSecurityGroup = new NetworkSecurityGroup(curNsgID);

					NetworkInterface provisionedNICWithSecurityGroup = null;

					provisionedNICWithSecurityGroup = this.ProvisionNetworkInterface(resourceGroup, interfaceName, provisionedNIC, null);
					// update the created resource object to embed the addition of security groups
					if (provisionedNICWithSecurityGroup?.Properties?.ProvisioningState == "Succeeded")
					{
						provisionedNIC = provisionedNICWithSecurityGroup;
						SNetworkCardInfoLib nicInfo = this.GetNetworkInterfaceForName(resourceGroup, provisionedNIC.Name);

						// Make sure to update the network card object whose contents are embedded in retval!
						// These two are sort of one and the same.
						retval = new NetworkInterfaceReference()
						{
							Id = nicInfo.id,
							Properties = new NetworkInterfaceReferenceProperties(nic.isPrimary)
						};
					}
					else
					{
						// this is a soft failure, we continue by treating the NIC as bestEffort
						AzureLogger.debug("Failed to attach Security Group [{0}] to NIC [{1}]. Treating this as soft failure and proceeding...", curNsgID, provisionedNIC.Name);
						// This failure does not end the method. The error string is set even
						// though the method may still return a reference.
						this.m_lastErrorString = string.Format("Failed to attach Security Group [{0}] to NIC [{1}]", curNsgID, provisionedNIC.Name);
					}
				}

				// Create public IP if selected to do so
				// NOTE: Only create IP resources for the primary interface
				bool bToCreatePublicIP = bCreatePublicIP;

				// check registry to see if the user has selected "do not assign public ip to the recovery vm"
				TalleVik oCVRegistry = new TalleVik();
				int iSkipAssigningPublicIP = 0;
				// iSkipAssigningPublicIP starts at 0. Public IP creation therefore stays as the
				// caller asked unless the registry read stores a value greater than zero, which
				// turns it off.
				oCVRegistry.getRegistryValue("nSkipPublicIPconfig", ref iSkipAssigningPublicIP, int.MinValue, int.MaxValue);
				if(iSkipAssigningPublicIP > 0)
                {
					bToCreatePublicIP = false;
                }

				if (!bToCreatePublicIP)
				{
					AzureLogger.Debug(methodName, "Skipping public IP creation for NIC [{0}] as it is disabled via user option or the Registy key [nSkipPublicIPconfig]", provisionedNIC.Name);
				}
				else if (!nic.isPrimary)
				{
					AzureLogger.Debug(methodName, "Skipping public IP creation for NIC [{0}] as it is NOT the primary interface", provisionedNIC.Name);
				}
				else
				{
					AzureLogger.Debug(methodName, "Creating public IP for NIC [{0}]...", provisionedNIC.Name);
					
					// Try again with a dynamic ip if the first attempt to reuse an existing public IP fails 
					bool retry = true;
					try
					{
						// Use an existing Public IP resource if found
						if (!string.IsNullOrEmpty(nic.publicIPAddressId))
						{
							AzureLogger.Debug(methodName, "Trying reuse of existing public IP resource [{0}]", nic.publicIPAddressId);
							NetworkInterface provisionedNICWithDynamicPublicIP = null;
							// Only the id of the existing public IP is sent. A returned NIC in any
							// provisioning state counts as attached, because only a null result is
							// checked.
							provisionedNICWithDynamicPublicIP = this.ProvisionNetworkInterface(resourceGroup, interfaceName, provisionedNIC,
								new PublicIPAddress
								{
									Id = nic.publicIPAddressId
								});
							if (provisionedNICWithDynamicPublicIP == null)
							{
								retry = false;
							}
							else
							{
								provisionedNIC = provisionedNICWithDynamicPublicIP;
							}
						}
						else
						{
							retry = false;
						}
					}
					catch (Exception e)
					{
						AzureLogger.Error(methodName, $"Failed to create virtual network interface. Error: {e.Message}");
						AzureLogger.Debug(methodName, "Retrying by trying to retain DNS settings if any...");
						retry = false;
					}

					if (!retry) //Execution reaches here either if IP resource already not found, OR when ProvisionNetworkInterface() fails with an exception
					{
						AzureLogger.Debug(methodName, "Unable to reuse existing public IP. Attempting to create a new one...");

						// Example: the NIC web-nic_2 gets a public IP resource named
						// web-nic_2_publicip in the same resource group.
						string publicIPResourceName = interfaceName + "_publicip";
						AzureLogger.Debug(methodName, "Public IP Resource to be created is [{0}]", publicIPResourceName);

						// The DNS label and FQDN come from the source NIC. CreatePublicIPAddress
						// applies them only when the label is not empty.
						PublicIPAddressDnsSettings config = new PublicIPAddressDnsSettings { DomainNameLabel = nic.domainNameLabel, Fqdn = nic.fqdn };
						publicIP = this.CreatePublicIPAddress(resourceGroup: resourceGroup,
																strResourceName: publicIPResourceName,
																location: networkInfo.location,
																dnsSettings: config,
																inputAllocationType: nic.publicIpAllocationType,
																availabilityZones: listAvailabilityZones,
																publicIPPrefixId: nic.publicIPPrefixId,
																publicIPAddressTags: publicIPAddressTags);

						if (publicIP != null)
						{
							AzureLogger.Debug(methodName, "Successfully created a new public IP resource. Updating network interface [{0}] with this public IP resource...", provisionedNIC.Name);
							NetworkInterface nicWithPublicIP = null;
							// If attaching the new address returns null, provisionedNIC stays as
							// it was. The created address is not deleted on this path.
							nicWithPublicIP = this.ProvisionNetworkInterface(resourceGroup, interfaceName, provisionedNIC, publicIP);
							// update the created resource object to embed the addition of this public IP resource
							if (nicWithPublicIP != null)
							{
								provisionedNIC = nicWithPublicIP;
							}

							// The warning is raised only when the source had a public IP id and
							// the caller marked that address Unavailable, meaning the new address
							// replaces a requested one.
							if ((nic.publicIPAddressInputLevel == SPropertyInputLevel.Unavailable) && !string.IsNullOrEmpty(nic.publicIPAddressId))
							{
								string strMessage = string.Format("Error assigning given public IP address [{0}] to NIC [{1}]. NIC has been auto assigned a dynamic public IP.", nic.publicIPaddress, provisionedNIC.Name);
								AzureLogger.Debug(methodName, "{0}", strMessage);
								this.AddWarning(strMessage);
							}
						}
						else
						{
							// this is a soft failure, we continue by treating the NIC as bestEffort
							AzureLogger.Debug(methodName, "Failed to create and associate public IP [{0}] with NIC [{1}]. Treating this as a soft failure and proceeding...", publicIPResourceName, provisionedNIC.Name);
						}
					}
				}

				// Attach Application Security Group (ASG) if the ASGs are selected
				AzureLogger.Debug(methodName, "[{0}] Application Security Groups were found from source config for NIC [{1}].", nic.applicationSecurityGroups.Count, interfaceName);
				// ASG ids that cannot be read are logged and skipped, so selectedASGs can be
				// shorter than the source list. nic.applicationSecurityGroups must not be null,
				// because its Count is read just above and the helper iterates it.
				List<ApplicationSecurityGroup> selectedASGs = this.GetApplicationSecurityGroups(nic.applicationSecurityGroups);

				if (selectedASGs.Count == 0) // No ASGs selected
				{
					AzureLogger.Debug(methodName, "No Application Security Groups were selected.");
				}
				else
				{
					// A new list replaces any ASGs already on the first IP configuration. Each
					// group is added and sent on its own, so one refused group does not stop the
					// others from being attached.
					provisionedNIC.Properties.IpConfigurations[0].Properties.ApplicationSecurityGroups = new List<ApplicationSecurityGroup>();
					foreach (ApplicationSecurityGroup asg in selectedASGs)
					{
						provisionedNIC.Properties.IpConfigurations[0].Properties.ApplicationSecurityGroups.Add(asg);
						//We are sending full nic object in Put call for associating the ASG which would give below error if nic properties
						//are not updated
						//CannotModifyApplicationSecurityGroup,"Application Security Group referenced by Network Interface cannot be modified"
						NetworkInterface provisionedNICWithASGs = null;
						// The NIC's current public IP is passed back so that this send keeps the
						// public address on provisionedNIC.
						provisionedNICWithASGs = this.ProvisionNetworkInterface(resourceGroup, interfaceName, provisionedNIC, provisionedNIC.Properties.IpConfigurations[0].Properties.PublicIPAddress);

						if (provisionedNICWithASGs?.Properties?.ProvisioningState == "Succeeded")
						{
							provisionedNIC = provisionedNICWithASGs;
						}
						else
						{
							// Removing the last entry undoes the local add, so the next send does
							// not carry the refused group again.
							provisionedNIC.Properties.IpConfigurations[0].Properties.ApplicationSecurityGroups.RemoveAt(provisionedNIC.Properties.IpConfigurations[0].Properties.ApplicationSecurityGroups.Count-1);
                            // this is a soft failure, we continue by treating the NIC as bestEffort
                            // throwing the result into Warnings to lessen the effect on the test cases.
                            // In any case, ASG failure will lead to very broken comms on the  target but 
                            // we cannot really revert everything now
                            string strMessage = string.Format("Failed to attach Application Security Group [{0}] to NIC [{1}]. Treating this as soft failure and proceeding...", asg.Name, provisionedNIC.Name);
                            AzureLogger.Error(methodName, "{0}", strMessage);
							this.AddWarning(strMessage);
						}
					}
				}

				// The final reference is built from the last NIC that was provisioned. If its
				// state is not Succeeded, the earlier retval is kept.
				if (provisionedNIC?.Properties?.ProvisioningState == "Succeeded")
				{
					SNetworkCardInfoLib nicInfo = this.GetNetworkInterfaceForName(resourceGroup, provisionedNIC.Name);

					// Make sure to update the network card object whose contents are embedded in retval!
					// These two are sort of one and the same.
					retval = new NetworkInterfaceReference()
					{
						Id = nicInfo.id,
						Properties = new NetworkInterfaceReferenceProperties(nic.isPrimary)
					};
				}
			}
			catch (Exception e)
			{
				// Uses the inner exception's message when there is one, otherwise the exception's
				// own message. The same text is logged and stored as the last error.
				string errorMessage = (e.InnerException ?? e).Message;
				AzureLogger.Error(methodName, $"Failed to create virtual network interface: {errorMessage}");
				this.m_lastErrorString = errorMessage;
				// Only the public IP created by this method is removed. The NIC, and any reused
				// existing address, are left in place.
				if (publicIP != null)
				{
					this.RemovePublicIPAddress(resourceGroup: resourceGroup, publicIPName: publicIP.Name);
				}
			}
			return retval;
		}
		#region Application Security Group
		/// <summary>
		/// Get selected ASGs (Application Security Groups)
		/// </summary>
		/// <param name="asgInfoList">Passed from selection given in UI to attach target NIC with</param>
		/// <returns></returns>
		private List<ApplicationSecurityGroup> GetApplicationSecurityGroups(List<SApplicationSecurityGroupInfoLib> asgInfoList)
		{
			// Looks up each selected ASG by its full id and keeps the input order. A failed lookup
			// is logged and skipped, and a successful lookup with a null response is skipped
			// silently.
			string methodName = "GetApplicationSecurityGroups";
			var appSecurityGropupList = new List<ApplicationSecurityGroup>();
			foreach (var asgInfo in asgInfoList)
			{
				ApplicationSecurityGroup response;
				if (NetworkOps.ASGRESTOps.GetApplicationSecurityGroup(asgInfo.id, out response))
				{
					if (response != null)
					{
						appSecurityGropupList.Add(response);
						AzureLogger.Debug(methodName, "Application Security Group [{0}], RG[{1}], location[{2}] selected", response.Name, response.ResourceGroup, response.Location);
					}
				}
				else
				{
					AzureLogger.error("Error getting Application Security Group ID [{0}], {1}", asgInfo.id, this.LastErrorString);
				}
			}

			return appSecurityGropupList;
		}
		#endregion

		/// <summary>
		/// Sends the whole NIC object as a create request. Repeated calls with the same name update
		/// that NIC. The first IP configuration's public IP is always overwritten with publicIp, on
		/// the caller's own object, so passing null clears any address held there. Returns the
		/// service's NIC even when its state is not Succeeded, and null only when the call itself
		/// reports failure.
		/// </summary>
		private NetworkInterface ProvisionNetworkInterface(string resourceGroup, string networkInterfaceName, NetworkInterface networkInterface, PublicIPAddress publicIp)
		{
			string methodName = "ProvisionNetworkInterface";
			// if we have been asked to include public IP resource into the create call for NIC. 
			networkInterface.Properties.IpConfigurations[0].Properties.PublicIPAddress = publicIp;

			NetworkInterface createdNetworkInterface;
			if (NetworkOps.NetworkInterfaceRESTOps.CreateNetworkInterface(resourceGroup, networkInterfaceName, networkInterface, out createdNetworkInterface))
			{
				if(createdNetworkInterface.Properties?.ProvisioningState == "Succeeded")
                {
					AzureLogger.Debug(methodName, "NIC provisioning succeeded: is Primary [{0}]",
						((createdNetworkInterface.Properties.Primary.HasValue)&&(createdNetworkInterface.Properties.Primary.Value)) ?
						"True" : "False");
				}

				return createdNetworkInterface;
			}
			else
			{
				AzureLogger.Error(methodName, "Error provisioning NIC [{0}] in resource group [{1}]", networkInterfaceName, resourceGroup, this.LastErrorString);
				return null;
			}
		}

		/// <summary>
		/// Returns the NSG only when both inputs are set, the lookup produced an object, and its
		/// location equals location ignoring case. The lookup's success flag is not read.
		/// </summary>
		private NetworkSecurityGroup GetNetworkSecurityGroup(string securityGroupId, string location)
		{
			if (string.IsNullOrEmpty(securityGroupId) || string.IsNullOrEmpty(location))
			{
				return null;
			}

			NetworkSecurityGroup nsg;
			NetworkOps.NSGRESTOps.GetNetworkSecurityGroup(securityGroupId, false, out nsg);
			if (nsg != null && string.Compare(nsg.Location, location, true) == 0)
			{
				return nsg;
			}
			return null;
		}

		/// <summary>
		/// Builds a flat description of a NIC from one NIC lookup, plus one public IP lookup for
		/// each configuration that has an address. With several IP configurations, the private
		/// address, allocation type and subnet come from the last configuration. The public IP
		/// fields come from the last configuration that has one. Returns null when the NIC lookup
		/// fails.
		/// </summary>
		public SNetworkCardInfoLib GetNetworkInterfaceForName(string resourceGroup, string interfaceName)
		{
			SNetworkCardInfoLib NicInformation = new SNetworkCardInfoLib();

			NetworkInterface networkInterface;
			if (this.NetworkOps.NetworkInterfaceRESTOps.GetNetworkInterface(resourceGroup, interfaceName, false, out networkInterface))
			{				
				NicInformation.id = networkInterface.Id;
				NicInformation.interfaceName = interfaceName;
				if (networkInterface.Properties?.IpConfigurations != null)
				{
					foreach (NetworkInterfaceIPConfiguration configIter in networkInterface.Properties.IpConfigurations)
					{
						if (configIter.Properties?.PublicIPAddress != null)
						{
							PublicIPAddress publicIP;
							NetworkOps.PublicIPAddressRESTOps.GetPublicIPAddress(configIter.Properties.PublicIPAddress.Id, false, out publicIP);
							// If the public IP lookup fails, the address text is null but the id
							// is still recorded from the configuration.
							NicInformation.publicIPaddress = publicIP?.Properties?.IpAddress;
							NicInformation.publicIPAddressId = configIter.Properties.PublicIPAddress.Id;
						}
						NicInformation.privateIPAddress = configIter.Properties.PrivateIPAddress;
						NicInformation.privateIPAllocType = configIter.Properties.PrivateIPAllocationMethod;
						// A configuration without a subnet yields an empty string rather than
						// null.
						NicInformation.subnet = configIter.Properties.Subnet?.Id?? "";
					}
				}
				NicInformation.location = networkInterface.Location;
				NicInformation.connectedVM = networkInterface.Properties?.VirtualMachine == null ? null : networkInterface.Properties.VirtualMachine.Id;
				// A missing Primary value counts as not primary.
				NicInformation.isPrimary = networkInterface.Properties?.Primary.HasValue ==true? networkInterface.Properties.Primary.Value : false;
				NicInformation.securityGroup = (networkInterface.Properties?.NetworkSecurityGroup != null ? networkInterface.Properties.NetworkSecurityGroup.Id : null);
				return NicInformation;
			}
			else
			{
				AzureLogger.Error("GetNetworkInterfaceForName", "Network interface [{0}] is not found in resource group, {1}", interfaceName, this.LastErrorString);
				return null;
			}
		}

		/// <summary>
		/// Parses the id into a resource group and name, then looks the NIC up by name. Empty
		/// input, an id without a name, a parse exception or a failed lookup all give null.
		/// </summary>
		public SNetworkCardInfoLib GetNetworkInterfaceForId(string nicReferenceId)
		{
			SNetworkCardInfoLib retVal = null;
			try
			{
				if (string.IsNullOrEmpty(nicReferenceId))
				{
					return retVal;
				}
				SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(nicReferenceId);
				if (!string.IsNullOrEmpty(resInfo.resourcename))
				{
					retVal = this.GetNetworkInterfaceForName(resInfo.resourceGroup, resInfo.resourcename);
				}
			}
			catch (Exception e)
			{
				AzureLogger.error("Failed to get network interface details, Error message: {0}", e.Message);
				m_lastErrorString = "Failed to get virtual network details";
			}
			return retVal;
		}

		/// <summary>
		/// Only the code NicReservedForAnotherVm, ignoring case, counts as retriable, with a fixed
		/// 190-second wait. A null response or any other code gives false and a wait of zero.
		/// </summary>
		internal bool IsRetriableNICDeleteError(AzureRESTAPIErrorResponse errorResponse, out int waitTimeSeconds)
        {
            
			if(errorResponse?.Code.Equals("NicReservedForAnotherVm", StringComparison.InvariantCultureIgnoreCase) == true)
            {
				// Wait for 190 seconds before proceeding
				waitTimeSeconds = 190; 
				return true;
            }

			waitTimeSeconds = 0;
			return false;
        }

		/// <summary>
		/// Sends one delete. Only when it fails with the retriable code does the method wait and
		/// send a second delete, whose result is returned as it comes.
		/// </summary>
		public bool DeleteNetworkInterfaceWithRetry(string nicRefId)
		{			
			// newer regions, clean up is asynchronous. We send delete request one time and see if succeeds in the first go
			// if it succeeds, we don't have to retry
			bool bSuccess = NetworkOps.NetworkInterfaceRESTOps.DeleteNetworkInterface(nicRefId, out AzureRESTAPIErrorResponse errorResponse, false);

            if (!bSuccess && IsRetriableNICDeleteError(errorResponse, out int waitTimeSeconds))
            {
				// Try again after a while
				AzureLogger.Debug("DeleteNetworkInterfaceWithRetry", "[{0}] is a retriable error code. Waiting [{1}] seconds before retrying delete of NIC [{2}]", errorResponse?.Code ?? "unknown code", waitTimeSeconds, nicRefId);

				// Waiting on the token's handle lets a cancellation end the wait early instead of
				// sleeping the full time. For example, 190 seconds becomes 190000 milliseconds.
				// The second delete is sent either way.
				CancellationToken ct = CancellationTokenSource.Token;
				ct.WaitHandle.WaitOne(waitTimeSeconds * 1000);

				bSuccess = NetworkOps.NetworkInterfaceRESTOps.DeleteNetworkInterface(nicRefId, out _, false); // retry one more time, ignore the results this time- let the main code handle it
            }
   
			return bSuccess;			
		}

		/// <summary>
		/// An empty id counts as success. The NIC is read before deletion so that its public IP ids
		/// are still known afterwards. The delete results are not checked, so true means the NIC
		/// was found.
		/// </summary>
		public bool DeleteNetworkInterface(string nicRefId)
		{
			// find out the public IP used by this NIC and delete it as well
			if (string.IsNullOrEmpty(nicRefId))
			{
				return true;
			}

			NetworkInterface networkInterface;
			if (NetworkOps.NetworkInterfaceRESTOps.GetNetworkInterface(nicRefId, false, out networkInterface))
			{
				// delete the network interface
				DeleteNetworkInterfaceWithRetry(nicRefId);

				// optionally delete the Public IP that was attached to it 
				foreach (NetworkInterfaceIPConfiguration configIter in networkInterface.Properties.IpConfigurations)
				{
					if (configIter.Properties.PublicIPAddress != null)
					{
						// Deletes every public IP attached to any IP configuration, including an
						// existing address that was reused rather than created by
						// CreateNetworkInterface.
						NetworkOps.PublicIPAddressRESTOps.DeletePublicIPAddress(configIter.Properties.PublicIPAddress.Id, false);
					}
				}
			}
			else
			{
				AzureLogger.error("Failed to delete network interface and associated IP address, {0}", this.LastErrorString);
				return false;
			}

			return true;
		}

		public List<VirtualNetwork> GetAllVirtualNetworks(string location)
		{
			List<VirtualNetwork> vNetList;
			// A null resource group lists the whole subscription, and the success flag is not
			// read. The result may be null, and it is returned as is.
			NetworkOps.GetAllVirtualNetworks(null, out vNetList);

			//location is ignored in API used if resourceGroup is null, filter it out here
			if (!string.IsNullOrEmpty(location) && vNetList != null && vNetList.Any())
			{
				// Keeps networks whose location equals the argument, ignoring case. An empty
				// location returns every network in the subscription.
				vNetList = vNetList.Where(vNet => vNet.Location.Equals(location, StringComparison.InvariantCultureIgnoreCase)).ToList();
			}

			return vNetList;
		}

		private List<PublicIPAddress> GetAllPublicIPsForLocation(string location)
		{
			string methodName = "GetAllPublicIPsForLocation";
			List<PublicIPAddress> publicIpList;
			//Get all IPs in subscription irrespective of location/resourcegroup (null resourcegroup)
			NetworkOps.GetAllPublicIPAddresses(null, out publicIpList);

			if (publicIpList != null && publicIpList.Any())
			{
				if (!string.IsNullOrEmpty(location))
				{
					// Case-insensitive location filter. An empty location keeps every address in
					// the subscription.
					publicIpList = publicIpList.Where(item => String.Compare(item.Location, location, true) == 0).ToList();
				}
				AzureLogger.DebugLvl(AzureLoggerLevel.LOG_DETAILS, methodName, "Number of IP resources in location [{0}] : [{1}]", location, publicIpList.Count);
			}

			return publicIpList;

        }

		public List<SPublicIPInfoLib> GetPublicIPInfoList(string strRegion, bool bStaticIP, bool bUnused)
		{
			string methodName = "GetPublicIPInfoList";
			var publicIPInfoList = new List<SPublicIPInfoLib>();
			if (string.IsNullOrEmpty(strRegion))
			{
				AzureLogger.Error(methodName, "Failed to get list of public IP resources. Region cannot be empty");
				return publicIPInfoList;
			}

			// ignoring other flags for now..

			// Get all IPs, don't filter on resource group
			List<PublicIPAddress> publicIpList = this.GetAllPublicIPsForLocation(strRegion);

			// Null publicIpList is a valid scenario. Empty as well.
			if (publicIpList != null && publicIpList.Any())
			{
				foreach (PublicIPAddress iP in publicIpList)
				{
					// When bStaticIP is true, only Static addresses are kept. Example: a Dynamic
					// address passes only when bStaticIP is false.
					if (bStaticIP == false || iP.Properties.PublicIPAllocationMethod.Equals("Static", StringComparison.InvariantCultureIgnoreCase))
					{
						// When bUnused is true, only addresses with no IpConfiguration, or one
						// with an empty id, are kept. An address attached to a NIC is dropped.
						if (bUnused == false || iP.Properties.IpConfiguration == null || iP.Properties.IpConfiguration.Id.Length == 0)
						{
							var publicIPInfo = new SPublicIPInfoLib();

							publicIPInfo.strName = iP.Name;
							publicIPInfo.strID = iP.Id;
							publicIPInfo.strRegion = iP.Location;
							publicIPInfo.strResourceGroup = AzureResourceManagement.GetResourceGroupFromID(iP.Id);
							publicIPInfo.strAddress = iP.Properties.IpAddress;
							publicIPInfo.strVersion = iP.Properties?.PublicIPAddressVersion;
							publicIPInfo.strAllocationMethod = iP.Properties?.PublicIPAllocationMethod;
							publicIPInfo.strSKU = iP.Sku.Name;
							publicIPInfoList.Add(publicIPInfo);
						}
					}
				}
			}
			else
			{
				// An empty list is logged here in the same way as a failed call. The error string
				// may therefore be from an earlier failure.
				AzureLogger.Error(methodName, "Failed to get list of public IPs for region [{0}], Error [{1}]", strRegion, this.LastErrorString);
			}

			AzureLogger.Debug(methodName, "Discovered [{0}] public static IP resources in region [{1}]. Flags : Static IP [{2}], Unused IP [{3}]", publicIPInfoList.Count, strRegion, bStaticIP, bUnused);
			return publicIPInfoList;
		}

		/// <summary>
		/// Sends only the tags to the named NIC. Null tags or an empty name is rejected before any
		/// call, but an empty dictionary is still sent. A failure is logged and also added as a
		/// warning.
		/// </summary>
		public bool UpdateNicTags(string resourceGroup, string networkInterfaceName, Dictionary<string, string> nicTags)
		{
			string methodName = "UpdateNicTags";

			if (string.IsNullOrEmpty(resourceGroup)
				|| string.IsNullOrEmpty(networkInterfaceName)
				|| nicTags == null)
			{
				AzureLogger.Error(methodName, "Invalid input parameters");
				return false;
			}

			AzureLogger.Debug(methodName, "Updating tags for Network Interface [{0}]", networkInterfaceName);
			NetworkInterface onlyTagsInNic;
			if (!NetworkOps.UpdateNetworkInterfaceTags(resourceGroup, networkInterfaceName, nicTags, out onlyTagsInNic))
			{
				AzureLogger.Error(methodName, "Failed to update Nic tags [{0}], Error [{1}]", networkInterfaceName, this.LastErrorString);
				AddWarning($"Failed to update tags on Network Interface [{networkInterfaceName}]. Error [{this.LastErrorString}]");				
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Returns null when the listing call fails. Otherwise it returns the prefixes in location,
		/// ignoring case, or all of them when location is empty, in which case the log shows All
		/// Locations.
		/// </summary>
		internal List<PublicIPPrefix> GetAllPublicIPPrefixesForLocation(string location)
		{
			string methodName = "GetAllPublicIPPrefixesForLocation";
			string strLocationString = string.IsNullOrEmpty(location) ? "All Locations" : location;

            if (!NetworkOps.GetAllPublicIPPrefixes(null, out List<PublicIPPrefix> publicIpPrefixList))
            {
				AzureLogger.Error(methodName, "Error getting public IP addresses for location [{0}]", strLocationString);
				return null;            
            }

			if (publicIpPrefixList != null && publicIpPrefixList.Any())
			{
				if (!string.IsNullOrEmpty(location))
				{
					publicIpPrefixList = publicIpPrefixList.Where(item => item.Location.Equals(location, StringComparison.InvariantCultureIgnoreCase)).ToList();
				}
				AzureLogger.DebugLvl(AzureLoggerLevel.LOG_DETAILS, methodName, "Number of public IP prefixes location [{0}] : [{1}]", strLocationString, publicIpPrefixList.Count);
			}

			return publicIpPrefixList;
		}
		#endregion Network Interface
		#endregion
	}
}
#pragma warning restore 1591
