/*
 * Asks the storage service for the page ranges of a page-blob snapshot and hands back the raw XML
 * reply. It can return either every set range or only the ranges changed since an earlier
 * snapshot. Both calls build a GET on the snapshot URL with comp=pagelist appended and add the
 * version, range and accept headers. They send it through a lazily built REST helper, passing the
 * token of one cancellation source shared by the whole instance. On failure the helper's error
 * text goes into LastErrorString, which passes it on to an optional parent callback.
 * SignalTimeToQuit sets a flag and can cancel the shared token.
 */
using CVVSWrapperLibManaged;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.WindowsAzure.Storage;

namespace AzureSDKWrapper.AzureCommon.StorageRESTOps.Blob
{
    internal class PageBlobStorageRESTOps : IPageBlobStorageRESTOps, ITimeToQuitCallback
    {
        // private vars
        private IAzureLogger _logger = null;
        /// <summary>
        /// Backing field for LastErrorString. Every write in this class goes through the property
        /// so that the parent callback is kept in step.
        /// </summary>
        private string _lastErrorString = "";
        private IAzureRESTHelper _restAPIHelper = null;

        // public overrides
        public IAzureConnection AzConnection { get; set; }
        /// <summary>
        /// Falls back to the process-wide logger singleton whenever no logger was given or the
        /// logger was set to null. Logging calls in this class therefore need no null check.
        /// </summary>
        public IAzureLogger AzureLogger { get { return _logger ?? AzureLoggerSingleton.Instance; } set { _logger = value; } }
        /// <summary>
        /// Get-only, so the parent callback is fixed by the constructor for the life of the
        /// instance.
        /// </summary>
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }
        public string LastErrorString
        {
            get => _lastErrorString;
            // Every assignment is also pushed to the parent callback when one exists, so an error
            // recorded here shows up at the owner as well.
            set
            {
                _lastErrorString = value;
                if (ParentLastErrorInfoCallback != null)
                {
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }
        public IAzureRESTHelper RestAPIHelper
        {
            get
            {
                // The helper is built once on first read, from the AzConnection current at that
                // moment, and then reused. Its retry delegate comes from
                // PageBlobCommonExceptionDelegate. A helper assigned through the setter replaces
                // it, and assigning null makes the next read build a fresh one.
                if (_restAPIHelper == null)
                {
                    _restAPIHelper = new AzureSDKRESTHelper(AzConnection, null, null)
                    {
                        ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new PageBlobCommonExceptionDelegate().PageBlobCommonExceptionRetryDelegate)
                    };
                }
                return _restAPIHelper;
            }
            set => _restAPIHelper = value;
        }

        // public properties
        public string StorageRESTAPIVersion { get; set; } = "2019-07-07";
        public int InProgressInitialPollDelaySeconds { get; set; }
        public bool TimeToQuit { get; set; } = false;
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public ITalleVik TalleVik { get { return TalleVikSingleton.Instance; } }

        //public constructors
        public PageBlobStorageRESTOps(IAzureConnection connection, IAzureLogger logger = null, ILastErrorInfoCallback lastErrorInfoCallback = null, CancellationTokenSource cancellationTokenSource = null)
        {
            AzConnection = connection;
            _logger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            // A caller-supplied source lets several objects be cancelled together. Otherwise a
            // private source is created, so the request methods can read
            // CancellationTokenSource.Token without a null check.
            if (cancellationTokenSource == null)
            {
                CancellationTokenSource = new CancellationTokenSource();
            }
            else
            {
                CancellationTokenSource = cancellationTokenSource;
            }
        }

        /// <summary>
        /// Returns true with the XML list of page ranges that differ between the current snapshot
        /// and the one at strPrevSnapshotURL. On false, xmlResponse is null and errorResponse
        /// carries the service error when the helper returned one. Exceptions are caught and
        /// reported as false, with LastErrorString set to the exception message.
        /// </summary>
        public bool GetPageRangesDiffXML(string strCurrentSnapshotURL, string strPrevSnapshotURL, long rangeStart, long rangeLength, out string xmlResponse, out AzureRESTAPIErrorResponse errorResponse)
        {
            errorResponse = null;
            xmlResponse = null;
            try
            {
                // comp=pagelist is joined with '&', so strCurrentSnapshotURL must already contain
                // a query string, such as its snapshot parameter.
                string strGetChangeExtentsURL = string.Format("{0}&comp=pagelist", strCurrentSnapshotURL);
                Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();
                additionalHeaders["x-ms-version"] = StorageRESTAPIVersion;
                // Naming the earlier snapshot in this header is what turns the page-list request
                // into a diff against that snapshot.
                additionalHeaders["x-ms-previous-snapshot-url"] = strPrevSnapshotURL;
                additionalHeaders["Accept"] = "application/xml";

                // The byte range in the header is inclusive, so the last byte is start plus length
                // minus one. For example, start 0x200000 (2097152) and length 0x100000 (1048576)
                // give bytes=2097152-3145727.
                long rangeEnd = (rangeStart + rangeLength) - 1;
                // A zero or negative length means "to the end of the blob" and is sent as an
                // open-ended range such as bytes=4096-. In that case rangeEnd is computed but not
                // used.
                if (rangeLength > 0)
                {
                    AzureLogger.DebugLow(nameof(GetPageRangesDiffXML),
                        "Getting change extents for range [0x{0:X}:0x{1:X}], Range Length = [0x{2:X}]", rangeStart, rangeEnd, rangeLength);
                    additionalHeaders["x-ms-range"] = string.Format("bytes={0}-{1}", rangeStart, rangeEnd);
                }
                else
                {
                    AzureLogger.DebugLow(nameof(GetPageRangesDiffXML),
                        "Getting change extents for range [0x{0:X}:EndOfBlob]", rangeStart);
                    additionalHeaders["x-ms-range"] = string.Format("bytes={0}-", rangeStart);
                }

                // The request is marked as not needing auth from the helper, so whatever access it
                // needs has to come with the snapshot URL itself.
                RESTRequestInfo httpRequestInfo = new RESTRequestInfo()
                {
                    Uri = strGetChangeExtentsURL,
                    Method = "GET",
                    AdditionalHeaders = additionalHeaders,
                    NeedsAuth = false
                };

                RESTResponseInfo httpResponseInfo;
                // httpResponseInfo may be null when the call fails, which is why its error
                // response is read with a null-conditional.
                if (!RestAPIHelper.InvokeRESTAPI(httpRequestInfo, out httpResponseInfo, CancellationTokenSource.Token))
                {
                    errorResponse = httpResponseInfo?.ErrorResponse;
                    // The helper's error text is copied through the property so the parent
                    // callback receives it too.
                    LastErrorString = RestAPIHelper.LastErrorString;
                    if (rangeLength > 0)
                    {
                        AzureLogger.Error(nameof(GetPageRangesDiffXML), "Failed to get change extents for range [0x{0:X}:0x{1:X}]", rangeStart, rangeEnd);
                    }
                    else
                    {
                        AzureLogger.Error(nameof(GetPageRangesDiffXML), "Failed to get change extents for range [0x{0:X}:EndOfBlob]", rangeStart);
                    }
                    return false;
                }
                xmlResponse = httpResponseInfo.ContentString;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPageRangesDiffXML), "Exception - [{0}]", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the same request as GetPageRangesDiffXML but without the previous-snapshot header.
        /// The reply therefore lists every set page range in the requested span, not just the
        /// changes. Range handling, error reporting and the return rules are identical.
        /// </summary>
        public bool GetPageRangesXML(string strCurrentSnapshotURL, long rangeStart, long rangeLength, out string xmlResponse, out AzureRESTAPIErrorResponse errorResponse)
        {
            errorResponse = null;
            xmlResponse = null;
            try
            {
                string strGetChangeExtentsURL = string.Format("{0}&comp=pagelist", strCurrentSnapshotURL);
                Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();
                additionalHeaders["x-ms-version"] = StorageRESTAPIVersion;
                additionalHeaders["Accept"] = "application/xml";

                // Same inclusive range end as the diff call. For example, start 0 and length 512
                // give bytes=0-511.
                long rangeEnd = (rangeStart + rangeLength) - 1;
                if (rangeLength > 0)
                {
                    AzureLogger.DebugLow(nameof(GetPageRangesXML),
                        "Getting extents for range [0x{0:X}:0x{1:X}], Range Length = [0x{2:X}]", rangeStart, rangeEnd, rangeLength);
                    additionalHeaders["x-ms-range"] = string.Format("bytes={0}-{1}", rangeStart, rangeEnd);
                }
                else
                {
                    AzureLogger.DebugLow(nameof(GetPageRangesXML),
                        "Getting extents for range [0x{0:X}:EndOfBlob]", rangeStart);
                    additionalHeaders["x-ms-range"] = string.Format("bytes={0}-", rangeStart);
                }

                RESTRequestInfo httpRequestInfo = new RESTRequestInfo()
                {
                    Uri = strGetChangeExtentsURL,
                    Method = "GET",
                    AdditionalHeaders = additionalHeaders,
                    NeedsAuth = false
                };

                RESTResponseInfo httpResponseInfo;
                if (!RestAPIHelper.InvokeRESTAPI(httpRequestInfo, out httpResponseInfo, CancellationTokenSource.Token))
                {
                    errorResponse = httpResponseInfo?.ErrorResponse;
                    LastErrorString = RestAPIHelper.LastErrorString;
                    if (rangeLength > 0)
                    {
                        AzureLogger.Error(nameof(GetPageRangesXML), "Failed to get extents for range [0x{0:X}:0x{1:X}]", rangeStart, rangeEnd);
                    }
                    else
                    {
                        AzureLogger.Error(nameof(GetPageRangesXML), "Failed to get extents for range [0x{0:X}:EndOfBlob]", rangeStart);
                    }
                    return false;
                }
                xmlResponse = httpResponseInfo.ContentString;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPageRangesXML), "Exception - [{0}]", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets TimeToQuit and, when cancelOperations is true, cancels the token used by every
        /// request from this instance. A cancelled source stays cancelled, so later calls on this
        /// instance receive an already-cancelled token. If the source came from the caller,
        /// everything else sharing it is cancelled as well.
        /// </summary>
        public void SignalTimeToQuit(bool cancelOperations)
        {
            // Builds a "ClassName.SignalTimeToQuit" tag for the log entry.
            var strMethodBase = GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name;

            AzureLogger.Debug(strMethodBase, "Received time to quit signal");

            // set the flag
            TimeToQuit = true;

            // cancel outstanding operations?
            if (cancelOperations)
            {
                if (CancellationTokenSource != null)
                {
                    CancellationTokenSource.Cancel();
                }
            }
        }
    }
}
