/*
 * Typed managed-disk operations that return success as a bool and pass JSON text or ManagedDisk
 * models out. A disk is identified either by its full resource id or by resource group and name.
 * Listing is paged: GetManagedDisks returns the first page and a nextLink, which is then passed by
 * ref to GetNextManagedDisks for each later page.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.ManagedDisks
{
  /// <summary>
  /// Implement Managed Disks operations using Typed with Marshalling.
  /// </summary>
  public interface IManagedDiskRESTOps
  {
    bool GetManagedDiskJSON(string managedDiskId, out string managedDiskJSON);
    bool GetManagedDiskJSON(string resourceGroup, string diskName, out string managedDiskJSON);
    bool GetManagedDisk(string resourceGroup, string diskName, out ManagedDisk managedDisk);
    bool GetManagedDisks(string resourceGroup, out List<ManagedDisk> managedDisks, out string nextLink);
    /// <summary>
    /// Because nextLink is passed by ref, each call can replace it with the link to the following
    /// page.
    /// </summary>
    bool GetNextManagedDisks(string resourceGroup, ref string nextLink, out List<ManagedDisk> managedDisks);

    // When using string versions of the API, be sure to base the string off the
    // version of the ManagedDisk definition. If there's a mismatch, the JSON and request
    // won't match up and behavior is unpredictable. For example, some .NET SDKs will
    // throw a .NET exception when attempting to cast the type.
    bool CreateManagedDisk(string resourceGroup, string managedDiskName, ManagedDisk createSpec, out ManagedDisk newManagedDisk);
    bool CreateManagedDisk(string resourceGroup, string managedDiskName, string managedDiskCreateSpec, out ManagedDisk newManagedDisk);

    // Provide an Azure typed ManagedDisk as the updateSpec (ManagedDiskUpdate would be converted to ManagedDisk for this operation;
    // but you can deserialize this string_as ManagedDisk if you want patch behavior) and get back the updated disk information.
    bool UpdateManagedDisk(string resourceGroup, string managedDiskName, string managedDiskUpdateSpec, out ManagedDisk updatedManagedDisk);

    /// <summary>
    /// Unlike the ARM operations, this returns no error response, so the bool is the only failure
    /// signal.
    /// </summary>
    bool DeleteManagedDisk(string resourceGroup, string managedDiskName);
    void SignalTimeToQuit(bool cancelOperations);
  }
}
