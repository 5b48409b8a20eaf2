/*
 * Issues and revokes shared access signature URIs for resources in a resource group. Each method
 * returns success as a bool, and the issuing methods hand the URI back through an out string.
 */
namespace AzureSDKWrapper.AzureCommon
{
  /// <summary>
  /// Interface that can do SAS tasks for resources in Azure ARM.
  /// </summary>
  public interface IAzureSASCommon
  {
    bool GetReadAccessSASTokenURIForResource(string resourceGroup, string qualifiedResource, int accessDuration, out string strSASTokenURI);
    bool GetSASTokenURIForResource(string resourceGroup, string qualifiedResource, int accessDuration, string accessLevel, out string strSASTokenURI);
    bool RevokeSASTokenForResource(string resourceGroup, string qualifiedResource);
  }
}
