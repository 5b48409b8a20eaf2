/*
 * Contract for storage queries: blob sizes, blob metadata and storage account details. Failures
 * are reported through LastErrorString, and a shared source provides cancellation. A blob can be
 * named either by its full URI or by account, container and blob name.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon
{
  /// <summary>
  /// Provides storage API access.
  /// </summary>
  public interface IAzureStorage
  {
    /// <summary>
    /// LastErrorString gets set in conditions where certain methods
    /// return false, but which do not signal an exception. In general, you can
    /// consider the string local to the class instance on which this is called.
    /// </summary>
    string LastErrorString { get; set; }

    /// <summary>
    /// Most operations in the Azure .NET SDK take a cancellationToken variable for the purpose
    /// of early termination of the request.
    /// Use this if needed CancellationTokenSource. token also has a .CancellationToken.
    /// </summary>
    CancellationTokenSource CancellationTokenSource { get; }
    /// <summary>
    /// This overload takes a whole URI, while GetBlobSize takes the same location split into
    /// account, container and blob name. Both return a long, so sizes above the Int32 range fit.
    /// </summary>
    long GetBlobSizeInBytes(string strURI);
    long GetBlobSize(string strStorageAccount, string strContainer, string strBlobName);

    /// <summary>
    /// Get blob meta data with a fully qualified URI.
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="tags"></param>
    /// <param name="bSkipMicrosoftMetadata">Attempts to skip generated or auto metadata. Makes for easier view of tags on blobs when enumerating storage.</param>
    /// <returns></returns>
    bool GetBlobMetadataForURI(string uri, out List<SInventoryInfoLib> tags, bool bSkipMicrosoftMetadata);

    /// <summary>
    /// Gets a storage account descriptor.
    /// </summary>
    /// <returns>A storage account descriptor.</returns>
    SStorageAccountInfoLib GetStorageAccountInfo(string storageAccountName, UInt64 nBasicPropFlags, int nExPropFlags);
  }
}
