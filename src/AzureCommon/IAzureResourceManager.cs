namespace AzureSDKWrapper.AzureCommon
{
  /// <summary>
  /// Resource Management provide functionality that cuts across the Microsoft.Compute and Microsoft.Network
  /// resources. If you use this interface, you'll need to take care in handling the last
  /// error and cancellation interfaces manually, and so on.
  /// </summary>
  public interface IAzureResourceManager
  {
    /// <summary>
    /// Given a snapshot name, get the resource group. This method looks across
    /// all subscriptions and all resource groups. It uses an Azure Docs suggested 
    /// restful API. https://docs.microsoft.com/en-us/azure/azure-resource-manager/resource-group-template-functions#listtenants
    /// </summary>
    /// <param name="snapshotName">The name of the snapshot.</param>
    /// <param name="resourceGroup">Output of the resource group on success.</param>
    /// <param name="maxAttempts">The maximum number of attempts to make before timing out. A value of 0 results in a single attempt.</param>
    /// <param name="retryDelayInSeconds">The dealy in seconds (1-second granularity). A value of 0 resultts in no delay.</param>
    /// <returns>True if the operation was a success and resourceGroup is valid. False otherwise.</returns>
    bool GetResourceGroupFromSnapshotName(string snapshotName, out string resourceGroup, int maxAttempts = 0, int retryDelayInSeconds = 10);
  }
}
