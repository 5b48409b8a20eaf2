using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Microsoft.Azure;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Storage.Models;

using RenviBex;

using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.AzureCommon
{
	/// <summary>
	///  Azure SDK helper. Common file accross multiple projects.
	/// </summary>
	public class AzureSASCommon
	{
		public IAzureCompute AzCompute {get;}

		public IAzureConnection AzConnection {get;set;}

		/// <summary>
		/// AzureLogger
		/// </summary>
		public IAzureLogger AzureLogger {get;set;}

		public IAzureStorage AzStorage {get;}

		public IAzureRESTHelper RestAPIHelper {get;}

		public IAzureResource AzResource {get;}

		private	string _lastErrorString = "";

		public string LastErrorString 
		{
			get {return _lastErrorString;}
			set { _lastErrorString = value; this.AzCompute.LastErrorString = _lastErrorString;}
		}

		public int InProgressInitialPollDelaySeconds {get;set;}

		public string SASRestAPIVersion {get;set;} = "2019-07-01";

		/// <summary>
		/// Cache of SAS URIs already generated for snapshots.
		/// </summary>
		private SASUriCache _uriCache = new SASUriCache();

		/// <summary>
		/// Initializes a new instance of the <see cref="AzureSDKWrapper.AzureCommon.AzureSASCommon"/> class.
		/// </summary>
		/// <param name="compute">Compute.</param>
		/// <param name="connection">Connection.</param>
		/// <param name="storage">Storage.</param>
		/// <param name="resource">Resource.</param>
		/// <param name="logger">Logger.</param>
		public AzureSASCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureResource resource, IAzureLogger logger)
		{
			this.AzCompute = compute;
			this.AzConnection = connection;
			this.AzStorage = storage;
			this.AzResource = resource;
			this.AzureLogger = logger;
			this.RestAPIHelper = new AzureSDKRESTHelper(this.AzConnection, this.AzureLogger);
			this.RestAPIHelper.ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new AzureRESTExceptionDelegate().CommonExceptionRetryDelegate);
			this._uriCache.AzureLogger = logger;
		}

		/// <summary>
		///  REST Helper Override to mock
		/// </summary>
		/// <param name="compute"></param>
		/// <param name="connection"></param>
		/// <param name="storage"></param>
		/// <param name="resource"></param>
		/// <param name="logger"></param>
		/// <param name="restHelper"></param>
		public AzureSASCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureResource resource, IAzureLogger logger,
							IAzureRESTHelper restHelper)
		{
			this.AzCompute = compute;
			this.AzConnection = connection;
			this.AzStorage = storage;
			this.AzResource = resource;
			this.AzureLogger = logger;
			this.RestAPIHelper = restHelper;
			this._uriCache.AzureLogger = logger;
		}

		/// <summary>
		/// Revoke snapshot access.
		/// </summary>
		/// <param name="strResourceGroup">String resource group.</param>
		/// <param name="strSnapshotName">String snapshot name.</param>
		/// <returns><c>true</c> if access was revoked or no active SAS exists; otherwise, <c>false</c>.</returns>
		public bool RevokeSASToken(string strResourceGroup, string strSnapshotName)
		{
			this.AzureLogger.DebugLow("RevokeSASToken Common", "Called with Resource Group [{0}], Snapshot Name [{1}]", strResourceGroup,strSnapshotName);
			try
			{
				if (string.IsNullOrEmpty(strResourceGroup)) 
				{
					// get resource group name
					this.AzResource.GetResourceGroupFromSnapshotName(strSnapshotName, out strResourceGroup, progressAlertWaitAttempt:0);
				}
				if (string.IsNullOrEmpty(strResourceGroup)) 
				{
					this.AzureLogger.error("Failed to Revoke SAS URL for Snapshot [{0}]. Resource group name is empty", strSnapshotName);
					this.LastErrorString = "Failed to Revoke SAS URL for Snapshot";
					return false;
				}
	
				this.AzureLogger.debug("Revoking access for snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);

				this._uriCache.Remove(strResourceGroup, strSnapshotName);

				// check to see if we have active SAS
				// if no SAS,return success
				if (!this.HasActiveSAS(strResourceGroup, strSnapshotName))
				{
					this.AzureLogger.debug("No active SAS URL found on snapshot [{0}] in resource group [{1}]", 
					                      strSnapshotName, strResourceGroup);
					return true;
				}

				// Call Revoke access asynchronously
				string resourceRelatveURI = string.Format(
					"resourceGroups/{0}/providers/Microsoft.Compute/snapshots/{1}/endGetAccess", strResourceGroup, strSnapshotName);

				string strURI = $"{this.AzConnection.GetManagementEndPoint()}subscriptions/" +
								$"{this.AzConnection.GetSubscriptionId()}/{resourceRelatveURI}?api-version={this.SASRestAPIVersion}";
				
				this.AzureLogger.debug("Revoking SAS Token URI for url [{0}]", strURI);

				RESTRequestInfo requestInfo = new RESTRequestInfo{
						Uri = strURI, 
						Method = "POST", 
						LogOutput = true
				};
				RESTResponseInfo responseInfo = null;

				// the Revoke call returns 200 on success / 202 for in-progress
				if (this.RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo) &&
					responseInfo.StatusCode == HttpStatusCode.Accepted)
				{
					this.AzureLogger.DebugLow("RevokeSASToken Common", "starting poll for success");
					RESTRequestInfo asyncRequestInfo = RESTRequestInfo.GetAsyncRequestInfo(responseInfo);
					bool opSuccess = false;
					this.RestAPIHelper.WaitForAsyncOperation(asyncRequestInfo, out responseInfo, ref opSuccess);
				}

				// To have positive ID on the result, response code should be 200
				if ((responseInfo != null) && (responseInfo.IsStatusValid == true &&
				      responseInfo.StatusCode== HttpStatusCode.OK))
				{
					this.AzureLogger.DebugLow("RevokeSASToken Common", "Revoke access successful for snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);
					return true;
				}

				// Log Error 
				this.AzureLogger.Error("RevokeSASToken Common",
					"Failed for snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);
			}
			catch(Exception exc)
			{
				this.LastErrorString = exc.Message;
				this.AzureLogger.error("Failed to revoke SAS token. Possibly the SAS token has expired");
				this.AzureLogger.DebugLow("RevokeSASToken Common",
					"Exception when revoking SAS URL for [{0}],  [{1}]", strSnapshotName,exc.ToString());
			}

			// default to failed case
			return false;
		}

		/// <summary>
		/// Gets a read access SAS URI for a snapshot.
		/// </summary>
		/// <returns><c>true</c> if a SAS URI was obtained; otherwise, <c>false</c>.</returns>
		/// <param name="strSnapshotName">String snapshot name.</param>
		/// <param name="strResourceGroup">String resource group.</param>
		/// <param name="strSASTokenURI">String SASURI.</param>
		/// <param name="accessDuration">Access duration</param>
		public bool GetSASTokenURI(string strResourceGroup, string strSnapshotName, int accessDuration, out string strSASTokenURI)
		{
			strSASTokenURI = "";

			this.AzureLogger.DebugLow("GetSASTokenURI Common", "Called with Resource Group [{0}], Snapshot Name [{1}], Duration [{2}]", strResourceGroup, strSnapshotName, accessDuration);
			try
			{
				if (string.IsNullOrEmpty(strResourceGroup))
				{
					// get resource group name
					this.AzResource.GetResourceGroupFromSnapshotName(strSnapshotName, out strResourceGroup, progressAlertWaitAttempt:0);
				}

				if (string.IsNullOrEmpty(strResourceGroup))
				{
					this.AzureLogger.error("Failed to generate SAS URL for Snapshot [{0}]. Resource group name is empty", strSnapshotName);
					this.LastErrorString = "Failed to generate SAS URL for Snapshot";
					return false;
				}

				this.AzureLogger.debugLow("Fetching SAS Token URI for Snapshot [{0}] in Resource Group [{1}] for [{2}] seconds", strSnapshotName, strResourceGroup, accessDuration);

				if (this._uriCache.TryGetValue(strResourceGroup, strSnapshotName, out strSASTokenURI) &&
				    !string.IsNullOrEmpty(strSASTokenURI))
				{
					if (this._uriCache.IsValid(strResourceGroup, strSnapshotName, accessDuration))
					{
						return true;
					}
					this._uriCache.Remove(strResourceGroup, strSnapshotName);
				}
				strSASTokenURI = "";

				string resourceRelatveURI = string.Format(
					"resourceGroups/{0}/providers/Microsoft.Compute/snapshots/{1}/beginGetAccess", strResourceGroup, strSnapshotName);
				
				string strURI = $"{this.AzConnection.GetManagementEndPoint()}subscriptions/" + 
					            $"{this.AzConnection.GetSubscriptionId()}/{resourceRelatveURI}?api-version={this.SASRestAPIVersion}";
				this.AzureLogger.debug("Fetching SAS Token URI for url [{0}]", strURI);

				DateTime requestTime = DateTime.UtcNow;
				bool invokeSucceeded = false;
				RESTResponseInfo responseInfo = null;
				try
				{
					JObject bodyJSonObj = new JObject();
					bodyJSonObj["access"] = "Read";
					bodyJSonObj["durationInSeconds"] = System.Convert.ToString(accessDuration);

					RESTRequestInfo requestInfo = new RESTRequestInfo{
							Uri = strURI, 
							Body = bodyJSonObj.ToString(), 
							Method = "POST",
							LogOutput = true
						};

					invokeSucceeded = this.RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo);
				}
				catch(Exception exc)
				{
					this.AzureLogger.Error("GetSASTokenURI Common",
					                       "Exception [{0}], Uri [{1}]", exc.ToString(), strURI);
				}

				if (invokeSucceeded)
				{
					if (responseInfo.IsStatusValid && responseInfo.StatusCode == HttpStatusCode.Accepted)
					{
						if (this.InProgressInitialPollDelaySeconds > 0)
						{
							this.AzureLogger.debug("GetSASTokenURI accepted.  Waiting {0} seconds before starting to poll for success", this.InProgressInitialPollDelaySeconds);
							Thread.Sleep(this.InProgressInitialPollDelaySeconds * 1000);
						}
						this.AzureLogger.debugLow("GetSASTokenURI staring poll for success");
						RESTRequestInfo asyncRequestInfo = RESTRequestInfo.GetAsyncRequestInfo(responseInfo);
						asyncRequestInfo.AsyncWaitTimeInSecs = 10;
						bool opSuccess = false;
						this.RestAPIHelper.WaitForAsyncOperation(asyncRequestInfo, out responseInfo, ref opSuccess);
					}

					// To have positive ID on the result, response code should be 200 and  
					// the result should have the access SAS
					// Hence the below condition check  
					if (responseInfo.IsStatusValid && 
					    responseInfo.StatusCode == HttpStatusCode.OK && 
					    !string.IsNullOrEmpty(responseInfo.ContentString))
					{
						JObject jsonResponse = JObject.Parse(responseInfo.ContentString);
						if ((jsonResponse != null) && 
						    (jsonResponse["properties"] != null) &&
						    (jsonResponse["properties"]["output"] != null))
						{
							JToken properties = jsonResponse["properties"]["output"];
							if (properties["accessSAS"] != null)
							{
								strSASTokenURI = (string) properties["accessSAS"];
								this._uriCache.Add(strResourceGroup, strSnapshotName, strSASTokenURI);
								this._uriCache.SetExpiry(strResourceGroup, strSnapshotName, accessDuration, requestTime);
								this.AzureLogger.Debug("GetSASTokenURI Common", "Generated SAS Token");
							}
						}
					}
				}

				if (string.IsNullOrEmpty(strSASTokenURI) || !invokeSucceeded)
				{
					this.AzureLogger.error("Failed to fetch a Valid SAS Token for Snapshot [{0}] Resource Group [{1}]", strSnapshotName, strResourceGroup); 
					this.LastErrorString = "Failed to fetch a Valid SAS Token";
					return false;
				}
				return true;
			}
			catch(Exception exc)
			{
				this.LastErrorString = exc.Message;
				this.AzureLogger.Error("GetSASTokenURI Common",
				                       "Exception [{0}]", exc.ToString());
				return false;
			}
		}

		/// <summary>
		/// Determines whether this instance has active SAS the specified resourceGroup snapshotName.
		/// </summary>
		/// <returns><c>true</c> if this instance has active SAS the specified resourceGroup snapshotName; otherwise, <c>false</c>.</returns>
		/// <param name="resourceGroup">Resource group.</param>
		/// <param name="snapshotName">Snapshot name.</param>
		protected bool HasActiveSAS(string resourceGroup, string snapshotName)
		{
			string diskState = this.AzCompute.GetSnapshotDiskState(resourceGroup, snapshotName);
			if (string.IsNullOrEmpty(diskState))
			{
				// unable to determine disk state YET return true
				this.AzureLogger.debug("Could not determine SAS Token status on snapshot [{0}]", snapshotName);
				return true;
			}

			// check for an active SAS token
			if (diskState.Equals("ActiveSAS", StringComparison.InvariantCultureIgnoreCase) || 
			    diskState.Equals("ActiveUpload", StringComparison.InvariantCultureIgnoreCase))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Thread safe cache of SAS URIs keyed by resource group and snapshot name.
		/// </summary>
		private class SASUriCache
		{
			/// <summary>
			/// Lock object guarding the dictionary.
			/// </summary>
			private object _lock = new object();

			/// <summary>
			/// SAS URIs keyed by resource group and snapshot name.
			/// </summary>
			private Dictionary<Tuple<string,string>, string> _uriDict {get;} = new Dictionary<Tuple<string,string>, string>();

			/// <summary>
			/// Access duration and expiry time of each cached SAS URI.
			/// </summary>
			private Dictionary<Tuple<string,string>, Tuple<int,DateTime>> _expiryDict = new Dictionary<Tuple<string,string>, Tuple<int,DateTime>>();

			/// <summary>
			/// Records the access duration and expiry time of a cached SAS URI.
			/// </summary>
			public void SetExpiry(string resourceGroupName, string snapshotName, int accessDuration, DateTime requestTime)
			{
				lock (this._lock)
				{
					this._expiryDict[new Tuple<string,string>(resourceGroupName, snapshotName)] =
						new Tuple<int,DateTime>(accessDuration, requestTime.AddSeconds(accessDuration));
				}
			}

			/// <summary>
			/// Returns true if the cached SAS URI has the given duration and has not expired.
			/// </summary>
			public bool IsValid(string resourceGroupName, string snapshotName, int accessDuration)
			{
				lock (this._lock)
				{
					Tuple<int,DateTime> info;
					return this._expiryDict.TryGetValue(new Tuple<string,string>(resourceGroupName, snapshotName), out info) &&
					       info.Item1 == accessDuration && DateTime.UtcNow < info.Item2;
				}
			}

			/// <summary>
			/// Logger, may be null.
			/// </summary>
			public IAzureLogger AzureLogger {get;set;}

			/// <summary>
			/// Looks up the SAS URI for a snapshot.
			/// </summary>
			/// <returns><c>true</c> if found; otherwise, <c>false</c>.</returns>
			/// <param name="resourceGroupName">Resource group name.</param>
			/// <param name="snapshotName">Snapshot name.</param>
			/// <param name="SASURI">SAS URI.</param>
			public bool TryGetValue(string resourceGroupName, string snapshotName, out string SASURI)
			{
				SASURI = null;
				lock (this._lock)
				{
					Tuple<string,string> key = new Tuple<string,string>(resourceGroupName, snapshotName);
					bool found = this._uriDict.TryGetValue(key, out SASURI);
					if (found)
					{
						this.AzureLogger?.debug("Found snapshot [{0}] from resource group [{1}] in SAS URI cache", snapshotName, resourceGroupName);
					}
					return found;
				}
			}

			/// <summary>
			/// Adds the SAS URI for a snapshot if not already present.
			/// </summary>
			/// <returns><c>true</c> if added; otherwise, <c>false</c>.</returns>
			/// <param name="resourceGroupName">Resource group name.</param>
			/// <param name="snapshotName">Snapshot name.</param>
			/// <param name="SASURI">SAS URI.</param>
			public bool Add(string resourceGroupName, string snapshotName, string SASURI)
			{
				lock (this._lock)
				{
					Tuple<string,string> key = new Tuple<string,string>(resourceGroupName, snapshotName);
					if (!this._uriDict.ContainsKey(key))
					{
						this._uriDict.Add(key, SASURI);
						this.AzureLogger?.debug("Adding snapshot [{0}] from resource group [{1}] to SAS URI cache", snapshotName, resourceGroupName);
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Removes the SAS URI for a snapshot.
			/// </summary>
			/// <returns><c>true</c> if removed; otherwise, <c>false</c>.</returns>
			/// <param name="resourceGroupName">Resource group name.</param>
			/// <param name="snapshotName">Snapshot name.</param>
			public bool Remove(string resourceGroupName, string snapshotName)
			{
				lock (this._lock)
				{
					Tuple<string,string> key = new Tuple<string,string>(resourceGroupName, snapshotName);
					this._expiryDict.Remove(key);
					if (this._uriDict.ContainsKey(key))
					{
						this.AzureLogger?.debug("Removing snapshot [{0}] from resource group [{1}] from SAS URI cache.", snapshotName, resourceGroupName);
						this._uriDict.Remove(key);
						return true;
					}
				}
				return false;
			}
		}
	}
}
