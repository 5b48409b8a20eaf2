using System;
using System.Linq;
using System.Threading;
using Microsoft.Rest;
using Microsoft.Rest.TransientFaultHandling;

namespace AzureSDKWrapper.AzureCommon
{
  /// <summary>
  /// Callback invoked when a RESTAPI invocation throws an exception.
  /// Callbacks of this type are only supported in the IAzureRESTHelper.InvokeRESTAPI overload
  /// that accepts a RESTAPIExceptionRetryDelegate. Callbacks of this type are *not* supported
  /// in asynchronous polling.
  /// 
  /// Check the exception and exception type and and modify responseInfo contents and return true
  /// if you want the operation to continue. Return false if you want IAzureRESTHelper to throw
  /// the original exception to the caller.
  /// </summary>
  public delegate bool RESTAPIExceptionRetryDelegate(Exception ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt, CancellationToken cancellationToken);

  /// <summary>
  /// Callback invoked during asynchronous polling before attempting to poll a status endpoint.
  /// Callbacks of this type are only supported with the IAzureRESTHelper.WaitForAsyncOperation 
  /// overload that takes this parameter.
  ///
  /// Use this callback if you need to change the contents of the status polling request before
  /// the polling is actually attempted. This allows you, for example, to set the Authorization
  /// header value if the AZURE_AUTH_TOKEN environment variable may change during the current operation.
  /// Although most REST status polling operations do not require the authorization header, a few
  /// do. Most notably, storage async polling operations that report Conflicts do require the use
  /// of the authorization header.
  /// </summary>
  public delegate bool AsyncPendingHandlerDelegate(RESTRequestInfo requestInfo, RESTResponseInfo responseInfo, int attempt, CancellationToken cancellationToken);

  /// <summary>
  /// Implement this interface and then implement a more functional interface within your code.
  /// </summary>
  public interface IAzureRESTHelper
  {
    /// <summary>
    /// Retry decision used by the InvokeRESTAPI overloads that take no delegate
    /// </summary>
    RESTAPIExceptionRetryDelegate ExceptionRetryDelegate { get; set; }

    /// <summary>
    /// Return true if we are in the process of quitting. Canceled operations attribute exceptions
    /// they may encounter to quitting first and won't throw if this has been set to true first.
    /// </summary>
    bool TimeToQuit { get; set; }

    /// <summary>
    /// Invokes a REST API and reports its response.
    /// </summary>
    /// <param name="requestInfo">A RESTRequestInfo object that holds details about the request.</param>
    /// <param name="responseInfo">output the response to the request.</param>
    /// <returns>Returns true if the operation succeeded, false if it did not. Inspect the responseInfo output
    /// to learn the details of the response. Check responseInfo.success.</returns>
    bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo);

    /// <summary>
    /// Invokes a REST API and reports its response.
    /// </summary>
    /// <param name="requestInfo">A RESTRequestInfo object that holds details about the request.</param>
    /// <param name="responseInfo">output the response to the request.</param>
    /// <param name="retryDelegate">if not null, a retry delegate to use in the event that a RESTAPI throws an exception.</param>
    /// <returns>Returns true if the operation succeeded, false if it did not. Inspect the responseInfo output
    /// to learn the details of the response. Check responseInfo.success.</returns>
    bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, RESTAPIExceptionRetryDelegate retryDelegate);

    /// <summary>
    /// Invokes a REST API and reports its response.
    /// </summary>
    /// <param name="requestInfo">A RESTRequestInfo object that holds details about the request.</param>
    /// <param name="responseInfo">output the response to the request.</param>
    /// <param name="cancellationToken">Pass in a CancellationToken object that we will cancel operations if canceled.</param>
    /// <returns>Returns true if the operation succeeded, false if it did not. Inspect the responseInfo output
    /// to learn the details of the response. Check responseInfo.success.</returns>
    bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, CancellationToken cancellationToken);

    /// <summary>
    /// Invokes a REST API and reports its response.
    /// </summary>
    /// <param name="requestInfo">A RESTRequestInfo object that holds details about the request.</param>
    /// <param name="responseInfo">output the response to the request.</param>
    /// <param name="retryDelegate">if not null, a retry delegate to use in the event that a RESTAPI throws an exception.</param>
    /// <param name="cancellationToken">Pass in a CancellationToken object that we will cancel operations if canceled.</param>
    /// <returns>Returns true if the operation succeeded, false if it did not. Inspect the responseInfo output
    /// to learn the details of the response. Check responseInfo.success.</returns>
    bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, RESTAPIExceptionRetryDelegate retryDelegate, CancellationToken cancellationToken);

    /// <summary>
    /// Waits for an asynchronous operation to complete.
    /// </summary>
    /// <param name="requestInfo">A RESTRequestInfo object that holds details about the request.</param>
    /// <param name="responseInfo">output the response to the request.</param>
    /// <param name="opSuccess">By ref boolean indicating the success state of the operation when the method completes.</param>
    /// <returns>Returns true if the waiting attempt was made. Returns false if some kind of error occurred
    /// in attempting the wait operation. In the latter case, check the LastErrorString and the output
    /// responseInfo.</returns>
    bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess);

    /// <summary>
    /// Waits for an asynchronous operation to complete.
    /// </summary>
    /// <param name="requestInfo">A RESTRequestInfo object that holds details about the request.</param>
    /// <param name="responseInfo">output the response to the request.</param>
    /// <param name="opSuccess">By ref boolean indicating the success state of the operation when the method completes.</param>
    /// <param name="asyncPendingHandler">An async handler to use before polling. Callback can modify the request info (i.e., supply or modify
    /// the authorization header)</param>
    /// <returns>Returns true if the waiting attempt was made. Returns false if some kind of error occurred
    /// in attempting the wait operation. In the latter case, check the LastErrorString and the output
    /// responseInfo.</returns>
    bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess, AsyncPendingHandlerDelegate asyncPendingHandler);

    /// <summary>
    /// The last error message, if any, resulting from an operation.
    /// </summary>
    string LastErrorString { get; }
  }
}
