/*
 * Contract for network operations with the same connection, logger, cancellation and last-error
 * members as IAzureCompute, plus its own error callback property.
 */
using System.Linq;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon
{
  /// <summary>
  /// Implemented interface for networking services and associated functionality.
  /// </summary>
  public interface IAzureNetwork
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
    /// If not null, this callback is invoked when error strings are being set by Azure library methods.
    /// If you don't set it, you can still get an error string back from the LastErrorString property.
    /// </summary>
    ILastErrorInfoCallback NetworkLastErrorInfoCallback { get; }

    /// <summary>
    /// This is the same IAzureConnection type the compute interface uses, so one connection object
    /// can serve both.
    /// </summary>
    IAzureConnection AzureConnection { get; }

    /// <summary>
    /// Shares the logger type with compute, so one implementation can serve both.
    /// </summary>
    IAzureLogger AzureLogger { get; }
  }
}
