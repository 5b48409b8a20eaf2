using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml;

namespace AzureSDKWrapper.AzureCommon
{
    public class PageBlobCommonExceptionDelegate : AzureRESTExceptionDelegate
    {
        // Default to true for now
        // When this flag is true, if this delegate is the one assigned to the RESTAPIHelper,
        // any exceptions not handled by the per-api exception handler will be passed through
        // to the common delegate to get retries and proper behavior onerror.
        // See the "need to revisit" comment below for reasoning to do this for now.
        internal bool PassThroughUnhandledExceptions { get; set; } = true;

        // This method is the exception retry delegate to use if you have a RESTAPIHelper object
        // that will be used for calling the page blob get ranges APIs.
        // You assign this delegate to the RESTAPIHelper object after construction to activate the retries.
        // The RESTAPIhelper constructor sets the ExceptionRetryDelegate member to the default common delegate function
        // so, if this Exception delegate is used, it could pass things through to the common delegate.
        //
        // Note:
        // This doesn't handle retries for HTTPRequestExceptions with other errors codes.
        // If you get a different response code, you may need to handle that in this delegate

        public bool PageBlobCommonExceptionRetryDelegate(Exception ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt)
        {
            // Need to revisit to see if we can key off of the fact that the
            // exception is thrown from GetPageRanges()
            if (ex is HttpRequestException && 
                responseInfo.IsStatusValid && responseInfo.StatusCode == HttpStatusCode.Forbidden)
            {

                var httpEx = ex as HttpRequestException;

                // Blob snapshot shouldn't have a previoussnapshot header but
                // also shouldn't need to check anything in the response
                // So the below only catches if its not a blob snapshot and they're passed.
                if (httpEx.Message.Contains("Could not verify the previous snapshot url within the specified time"))
                {
                    AzureLogger.Error("PageBlobCommonExceptionRetryDelegate", "Handling InvokeRESTAPI Helper HTTPRequest Exception- [{0}], URL [{1}]", ex.ToString(), requestInfo?.Uri ?? "");

                    int waitSeconds = responseInfo?.RetryAfterSeconds > 0 ? responseInfo.RetryAfterSeconds : RetryWaitSeconds;

                    return RetrySleepIfNotMax(requestInfo, attempt, waitSeconds, "PageBlobCommonExceptionRetryDelegate");                   
                }                
            }
            if (PassThroughUnhandledExceptions)
            {
                AzureLogger.Error("PageBlobCommonExceptionRetryDelegate", "Passing exception to common handler");
                return CommonExceptionRetryDelegate(ex, requestInfo, ref responseInfo, attempt);
            }
            return false;
        }
    }

    public class AzurePageBlobCommon
    {
        public IAzureCompute AzCompute { get; }
        public IAzureConnection AzConnection { get; set; }
        public IAzureLogger AzureLogger { get; set; }
        public IAzureStorage AzStorage { get; }
        public string LastErrorString
        {
            get
            {
                return _lastErrorString;
            }
            set
            {
                _lastErrorString = value;
                AzStorage.LastErrorString = _lastErrorString;
            }
        }
        private string _lastErrorString = "";
        public IAzureRESTHelper RestAPIHelper { get; }
        /// <summary>
        /// Segment size in MB, for fetching changed blocks between snapshots
        /// </summary>
        /// <value></value>
        public int CBTSegmentSizeInMB { get; set; } = 256;
        public bool ForceGetChangedBlocksInSegments { get; set; } = false;

        
        public AzurePageBlobCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureLogger logger)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzStorage = storage;
            AzureLogger = logger;
            RestAPIHelper = new AzureSDKRESTHelper(AzConnection, AzureLogger) { ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new PageBlobCommonExceptionDelegate().PageBlobCommonExceptionRetryDelegate) };
        }
        public AzurePageBlobCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureLogger logger, IAzureRESTHelper restHelper)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzStorage = storage;
            AzureLogger = logger;
            RestAPIHelper = restHelper;
        }
        /// <summary>
        /// Get page range differences for two managed disk snapshots
        /// Managed disk snapshot URL for current snapshot and previous snapshot.
        /// </summary>
        /// <param name="strCurrentSnapshotURL"></param>
        /// <param name="strPrevSnapshotURL"></param>
        /// <returns></returns>
        public bool GetBlobPageRangesDiffForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            try
            {
                bool bSuccess = true;

                if (!ForceGetChangedBlocksInSegments)
                {
                    // First try to attempt to get pageblobdiff for the entire snapshot
                    bSuccess = GetBlobPageRangesDiffAllForManagedDiskURIs(strCurrentSnapshotURL, strPrevSnapshotURL, out blobPageRanges);
                    if (!bSuccess)
                    {
                        AzureLogger.debug("Failed to get the PageRangesDiff for the entire snapshot. Will attempt to get in segments");
                    }
                }

                if (!bSuccess || ForceGetChangedBlocksInSegments)
                {
                    // Now attempt to get changed blocks in segments
                    long segmentSize = CBTSegmentSizeInMB * 1048576L;
                    AzureLogger.debug("Fetching changed blocks in segments of [{0}] MB", CBTSegmentSizeInMB);
                    bSuccess = GetBlobPageRangesDiffInSegmentsForManagedDiskURIs(strCurrentSnapshotURL, strPrevSnapshotURL, segmentSize, out blobPageRanges);
                    if (!bSuccess)
                    {
                        AzureLogger.error("Failed to get the PageRangesDiff in segments. Bailing out...");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.error("GetBlobPageRangesDiffForManagedDiskURIs Exception {0}", e.ToString());
                return false;
            }

            return true;
        }

        protected bool GetBlobPageRangesDiffAllForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();

            // Get the blob size
            try
            {
                long blobSizeinBytes = 0;

                GetBlobSizeInBytes(strCurrentSnapshotURL, ref blobSizeinBytes);

                if (blobSizeinBytes > 0)
                {
                    // Get all Page ranges for the blob in its entirety

                    if (!GetBlobPageRangesDiffInSegmentsForManagedDiskURIs(strCurrentSnapshotURL, strPrevSnapshotURL, blobSizeinBytes, out blobPageRanges))
                    {
                        AzureLogger.error("Failed to get the PageRangesDiff for blob [{0}]", strCurrentSnapshotURL);
                        return false;
                    }
                }
                else
                {
                    AzureLogger.error("Failed to get the blob size for URI [{0}]", strCurrentSnapshotURL);
                    return false;
                }
            }
            catch (Exception exp)
            {
                LastErrorString = exp.Message;
                AzureLogger.error("GetBlobPageRangesDiffAllForManagedDiskURIs Exception {0}", exp.ToString());
                return false;
            }

            return true;
        }

        private bool GetBlobPageRangesDiffRetryDelegate(Exception ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt)
        {
            // Need to revisit to see if we can key off of the fact that the
            // exception is thrown from GetPageRanges()
            if (ex is HttpRequestException)
            {
                if (responseInfo.IsStatusValid && responseInfo.StatusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.Error("GetBlobPageRangesDiffRetryDelegate", "InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", ex.ToString(), requestInfo?.Uri ?? "");
                    return false;
                }
                AzureLogger.Error("GetBlobPageRangesDiffRetryDelegate", "Exception- [{0}], URL [{1}]", ex.ToString(), requestInfo?.Uri ?? "");
                AzureLogger.error("Error Message [{0}]", ex.Message);

                // Need a customized attempt setting for this one that
                // reflects the 64MB changedrange limit on calls
                int maxAttempts = 5;
                int waitSeconds = responseInfo?.RetryAfterSeconds > 0 ? responseInfo.RetryAfterSeconds : 30;

                if (attempt < maxAttempts)
                {
                    try
                    {
                        AzureLogger.Debug("GetBlobPageRangesDiffRetryDelegate", "Attempt [{0}] waiting for [{1}] seconds before retry.", attempt, waitSeconds);
                        System.Threading.Thread.Sleep(waitSeconds * 1000);
                        return true;
                    }
                    catch (Exception innerEx)
                    {
                        AzureLogger.Error("GetBlobPageRangesDiffRetryDelegate", "Delegate Exception- [{0}], URL [{1}]", innerEx.ToString(), requestInfo?.Uri ?? "");
                    }
                }
            }
            else
            {
                AzureLogger.Error("GetBlobPageRangesDiffRetryDelegate", "InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", ex.ToString(), requestInfo?.Uri ?? "");
            }
            return false;
        }

        protected bool GetBlobPageRangesDiffInSegmentsForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, long segmentSize, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            AzureLogger.DebugLow("GetBlobPageRangesDiffInSegmentsForManagedDiskURIs Common", "Entering");
            try
            {
                if (segmentSize > 0)
                {
                    long blobSizeinBytes = 0;

                    GetBlobSizeInBytes(strCurrentSnapshotURL, ref blobSizeinBytes);

                    AzureLogger.debug("Snapshot URI [{0}], Blob Size [{1}], Segment Size [{2}]", strCurrentSnapshotURL, blobSizeinBytes, segmentSize);

                    if (blobSizeinBytes > 0)
                    {
                        long currentOffset = 0;

                        string uri = string.Format("{0}&comp=pagelist", strCurrentSnapshotURL);
                        // x-ms-version needs to be 2019-07-07" (or later) also "x-ms-previous-snapshot-url" will be different from regular pageblob "prevsnapshot"
                        Dictionary<string, string> headers = new Dictionary<string, string>();
                        headers["x-ms-version"] = "2019-07-07";
                        headers["x-ms-previous-snapshot-url"] = strPrevSnapshotURL;

                        do                        
                        {
                            // Enumerate the differences
                            long currentSegSize = segmentSize;
                            // Ensure we don't cross the blobSize and go over
                            if (currentOffset + currentSegSize > blobSizeinBytes)
                            {
                                currentSegSize = blobSizeinBytes - currentOffset;
                            }
                            // Range is inclusive, so subtract 1 off the end.
                            long startSize = currentOffset;
                            long endSize = (currentOffset + currentSegSize) - 1;
                            string rangeStr = string.Format("bytes={0}-{1}", startSize, endSize);
                            AzureLogger.debugLvl(AzureLoggerLevel.LOG_TRACE, "CBT In Segments Query Range : [{0}]", rangeStr);
                            headers["x-ms-range"] = rangeStr;

                            var request = new RESTRequestInfo
                            {
                                Uri = uri,
                                Method = "GET",
                                AdditionalHeaders = headers,
                                LogOutput = true,
                                NeedsAuth = false
                            };

                            RESTResponseInfo response;

                            if (!RestAPIHelper.InvokeRESTAPI(request, out response))
                            {
                                LastErrorString = "GetBlobPageRangesDiffInSegmentsForManagedDiskURIs:  Failed to get page range differences";
                                AzureLogger.error(LastErrorString);
                                return false;
                            }

                            // Process the page ranges
                            if (!ProcessPageRangesFromXML(response.ContentString, ref blobPageRanges))
                            {
                                AzureLogger.error("Failed to parse page ranges from ContentString XML");
                                return false;
                            }

                            currentOffset += currentSegSize;

                        } while (currentOffset < blobSizeinBytes);
                    }
                    else
                    {
                        AzureLogger.error("Failed to get the blob size for URI [{0}]", strCurrentSnapshotURL);
                        return false;
                    }
                }
                else
                {
                    AzureLogger.error("Invalid segment size [{0}]", segmentSize);
                    return false;
                }
            }
            catch (Exception exp)
            {
                LastErrorString = exp.Message;
                AzureLogger.Error("GetBlobPageRangesDiffInSegmentsForManagedDiskURIs Common", "Exception {0}", exp.ToString());
                return false;
            }
            return true;
        }

        protected bool GetBlobSizeInBytes(string strURI, ref long blobSizeInBytes)
        {
            blobSizeInBytes = AzStorage.GetBlobSizeInBytes(strURI);
            return true;
        }
        protected bool ProcessPageRangesFromXML(string strOutput, ref List<SBlobPageRangeLib> blobPageRanges)
        {
            try
            {
                // Process the XML and get the page ranges
                XmlDocument pagedoc = new XmlDocument();
                pagedoc.XmlResolver = null;
                pagedoc.LoadXml(strOutput);
                XmlNodeList pageRanges = pagedoc.GetElementsByTagName("PageRange");
                if (pageRanges != null)
                {
                    foreach (XmlNode pageRange in pageRanges)
                    {
                        SBlobPageRangeLib oPageRange = new SBlobPageRangeLib();
                        string strRangeStart = "";
                        string strRangeEnd = "";
                        foreach (XmlNode pageRangeNode in pageRange.ChildNodes)
                        {
                            if (pageRangeNode.Name == "Start")
                            {
                                strRangeStart = pageRangeNode.InnerText;
                            }
                            if (pageRangeNode.Name == "End")
                            {
                                strRangeEnd = pageRangeNode.InnerText;
                            }
                        }
                        AzureLogger.debugLvl(AzureLoggerLevel.LOG_TRACE, "Range Start [{0}] - End [{1}]", strRangeStart, strRangeEnd);

                        if (!string.IsNullOrEmpty(strRangeStart) && !string.IsNullOrEmpty(strRangeEnd))
                        {
                            oPageRange.start = Int64.Parse(strRangeStart);
                            oPageRange.end = Int64.Parse(strRangeEnd);
                            blobPageRanges.Add(oPageRange);
                        }
                    }
                }
                else
                {
                    AzureLogger.error("ContentString [{0}] is not in the expected format", strOutput);
                    return false;
                }
            }
            catch (Exception exp)
            {
                LastErrorString = exp.Message;
                AzureLogger.error("ProcessPageRangesFromXML Exception {0}", exp.ToString());
                return false;
            }
            return true;
        }

    }
}
