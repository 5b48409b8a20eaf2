/*
 * Generic ARM REST operations on a caller-built URL: get, list, create, update, post an action and
 * delete. Each returns a bool and an AzureRESTAPIErrorResponse through an out parameter. Bodies
 * are raw JSON strings, so the caller serializes typed models and parses responses, and the
 * api-version is part of the URL. Asynchronous operations are polled up to AsyncWaitMaxAttempts
 * times; for example, 30 attempts at N seconds each can wait 30N seconds. Unlike the other
 * interfaces, CancellationTokenSource here has a setter, so a fresh source can be assigned after
 * one has been cancelled.
 */
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon
{
  /// <summary>
  /// Use this interface to invoke Azure ARM operations using a combination of signaling
  /// your request as to whether you want to use certain classes (serializers/de-serializers) and
  /// providing JSON strings. Using the JSON string approach retains the extensible nature of Azure ARM's REST APIs.
  /// You can send whatever that JSON is when it first appears, and thereby use newer features without waiting for
  /// us to re-type or harness those new features.
  /// Every REST API operation described at https://docs.microsoft.com/en-us/rest/api/resources/#zzz
  /// should have a corresponding operation here. In contrast to the Compute/Network interfaces, these
  /// are specifically Rest API's per the Azure page. These APIs do not directly rely on Azure libraries,
  /// but rather construct the necessary REST calls and process responses. Therefore,
  /// the string based APIs may enable you to use newer or experimental features and before such features are picked
  /// into the other Azure library based interfaces.
  /// </summary>
  public interface IAzureARMRESTOps
  {
    /// <summary>
    /// LastErrorString gets set in conditions where certain methods
    /// return false, but which do not signal an exception. In general, you can
    /// consider the string local to the class instance on which this is called.
    /// </summary>
    string LastErrorString { get; set; }

    /// <summary>
    /// If an async request is in progress, determines how many attempts we'll make. Each attempt waits
    /// N seconds. So the total wait in seconds is AsyncWaitMaxAttempts * N.
    /// </summary>
    int AsyncWaitMaxAttempts { get; set; }

    /// <summary>
    /// Most operations in the Azure .NET SDK take a cancellationToken variable for the purpose
    /// of early termination of the request.
    /// Use this if needed CancellationTokenSource. token also has a .CancellationToken.
    /// </summary>
    CancellationTokenSource CancellationTokenSource { get; set; }

    /// <summary>
    /// GetResource
    /// </summary>
    /// <param name="resourceJSON">JSON text describing the requested resource, if the operation succeeded.</param>
    /// <returns>true if the RESTAPI returned, false if an exception occurred.</returns>
    bool GetResource(string getURL, out string resourceJSON, out AzureRESTAPIErrorResponse errorResponse);

    /// <summary>
    /// List Compute Resources within some scope.
    /// This capability requires providing your own ARM/REST URI. These can
    /// be constructed via the AzureCommon API IResourceNamer interface. See ManagedDiskNamer.cs and ManagedDiskHelper.cs
    /// for examples of how to use these URIs. In brief, it should be things like:
    /// 
    /// https://management.azure.com/subscriptions/{SubscriptionID}/resourceGroups/test-rg/providers/Microsoft.Compute/disks?api-version=2019-03-01 - list all managed disks in the named resource group
    /// https://management.azure.com/subscriptions/{SubscriptionID}/providers/Microsoft.Compute/disks?api-version=2019-03-01 - list all managed disks in the subscription in all resource groups.
    /// 
    /// Track additional nextLink URIs with this Compute Storage API Resource Provider.
    /// </summary>
    /// <param name="listURL">The URL scope to use when issuing the List request.</param>
    /// <param name="resourceJSONList">A JSON list returned on success.</param>
    /// <returns></returns>
    bool ListResources(string listURL, out string resourceJSONList, out AzureRESTAPIErrorResponse errorResponse);

    /// <summary>
    /// Create a compute managed disk object. Currently only ManageDisks are supported.
    /// Use the resource namer interface to determine how to create the createURL. Example:
    /// IResourceNamer managedDiskNamer = AzureComputeManagedDiskHelpers.CreateManagedDiskRESTNamer(acquiredContext, this.subscriptionId, resourceGroupName);
    /// createURL = managedDiskNamer.GetResourceURI(managedDiskName);
    /// </summary>
    /// <param name="createURL">https://management.azure.com/subscriptions/{SubscriptionID}/resourceGroups/test-rg/providers/Microsoft.Compute/disks/test-disk?api-version=2019-03-01</param>
    /// <param name="requestBody">An Azure Typed content body to create an object of the specified type</param>
    /// <param name="responseBody">A string containing the artifact of the create operation, a Typed ARM resource response.</param>
    /// <returns></returns>
    bool CreateResource(string createURL, string requestBody, out string responseBody, out AzureRESTAPIErrorResponse errorResponse);

    /// <summary>
    /// Update a managed disk.
    /// Use the same URI as in CreateManagedDisk to construct the patchURL.
    /// See https://docs.microsoft.com/en-us/rest/api/compute/managed-disks/update
    /// </summary>
    /// <param name="patchURL">https://management.azure.com/subscriptions/{SubscriptionID}/resourceGroups/test-rg/providers/Microsoft.Compute/disks/test-disk?api-version=2019-03-01</param>
    /// <param name="requestBody">A well formated managed disk with update
    /// values. See https://docs.microsoft.com/en-us/rest/api/compute/disks/update for examples.
    /// You may want to start with an instance of ManagedDisk (that represents the patch portion),
    /// serialize that object to JSON, and then augment the create JSON with any patching operations
    /// as appropriate for your requirements.</param>
    /// <param name="responseBody">The JSON that was returned by the update operation.</param>
    /// <returns></returns>
    bool UpdateResource(string patchURL, string requestBody, out string responseBody, out AzureRESTAPIErrorResponse errorResponse);

    /// <summary>
    /// Post an action to a Resource. This technique is used for stateful commands, such as List VMs.
    /// The URI you provide should represent the name of the action (refreshiampermissions, iothubkeys,
    /// virtualmachines/moveVhds), etc.
    /// 
    /// https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Sql/servers/{serverName}/databases/{databaseName}/refreshiampermissions?api-version=2016-09-01-preview
    /// https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Devices/IotHubs/{iotHubName}/iothubkeys?api-version=2016-02-03
    /// https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Devices/ProvisioningServices/{provisioningServiceName}/keys?api-version=2017-11-15
    /// https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Compute/virtualMachines/{serverName}?api-version=2016-03-30
    /// 
    /// </summary>
    /// <param name="postURL">A formatted URI.</param>
    /// <param name="requestBody">A string body supplied to the API. Chances are it's just a JSON object for
    /// the request. For example, ListVM for a particular VM scope requires the VM's ID be supplied: {'vmId' : 'vm_id'}
    /// </param>
    /// <returns></returns>
    bool PostResourceOp(string postURL, string requestBody, out AzureRESTAPIErrorResponse errorResponse);

    /// <summary>
    /// Delete a resource.
    /// </summary>
    /// <param name="deleteURL">The URI of the resource to delete.</param>
    /// <returns></returns>
    bool DeleteResource(string deleteURL, out AzureRESTAPIErrorResponse errorResponse);

    /// <summary>
    /// Delete a resource, with an option to skip Async operation polling.
    /// </summary>
    /// <param name="deleteURL">The URI of the resource to delete.</param>
    /// <param name="bSkipAsyncPoll">Skip polling for operation</param>
    /// <returns></returns>
    bool DeleteResource(string deleteURL, bool bSkipAsyncPoll, out AzureRESTAPIErrorResponse errorResponse);

    /// <summary>
    /// The bool lets a caller ask to quit with or without cancelling operations already running.
    /// The method returns nothing and has no error output, so it cannot report failure.
    /// </summary>
    void SignalTimeToQuit(bool cancelOperations);
  }
}
