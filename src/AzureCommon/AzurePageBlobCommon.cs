/*
 * Reads the allocated page ranges of a snapshot page blob, or the ranges changed since an earlier
 * snapshot, by calling the storage REST operations once per segment of the blob. GetPageRanges
 * fetches the blob size and picks a starting segment size with CalculateCBTSegmentSizeInBytes. It
 * then drives GetPageRangesInSegments, which walks from an offset to the end of the blob, parses
 * each XML reply with ProcessPageRangesFromXML and reports how far it got. On a server timeout or
 * internal error, GetPageRanges cuts the segment size to an eighth and resumes from that point,
 * stopping once the size would fall below the minimum. Error text set here is mirrored to the
 * storage object, and the quit signal is passed on to the REST operations object.
 */
using AzureSDKWrapper.AzureCommon.StorageRESTOps.Blob;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Common page blob operations to get the allocated and changed page ranges of snapshots
    /// </summary>
    public class AzurePageBlobCommon : ITimeToQuitCallback, ILastErrorInfoCallback
    {
        /// <summary>
        /// One mebibyte; every MB setting is multiplied by it to get bytes.
        /// </summary>
        private const long BytesPerMB = 1048576L;

        /// <summary>
        /// Created lazily by PageStorageRESTOps; stays null until the first segment request unless
        /// assigned through the property.
        /// </summary>
        private IPageBlobStorageRESTOps _pageStorageRESTOps;

        protected readonly CancellationTokenSource m_cancellationTokenSource;

        private string _lastErrorString = "";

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
                // Every error message is also written to the storage object, so callers reading
                // AzStorage.LastErrorString see failures raised here.
                AzStorage.LastErrorString = _lastErrorString;
            }
        }

        internal IPageBlobStorageRESTOps PageStorageRESTOps
        {
            get
            {
                if (_pageStorageRESTOps == null)
                {
                    // Passes itself, which implements both callback interfaces, along with this
                    // object's cancellation source.
                    _pageStorageRESTOps = new PageBlobStorageRESTOps(AzConnection, AzureLogger, this, m_cancellationTokenSource);
                }

                return _pageStorageRESTOps;
            }

            set
            {
                _pageStorageRESTOps = value;
            }
        }

        public bool ForceGetChangedBlocksInSegments { get; set; }

        /// <summary>
        /// Flag to indicate if the current command needs to quit
        /// </summary>
        public bool TimeToQuit { get; set; }

        /// <summary>
        /// Upper bound in MB; the default of 1048576 MB comes to 2^40 bytes once multiplied by
        /// BytesPerMB.
        /// </summary>
        public long MaxGetBlobPageRangeSegmentSizeMB { get; set; } = 1048576L;

        /// <summary>
        /// Lower bound in MB; GetPageRanges gives up once a reduced segment would drop below it.
        /// </summary>
        public long MinGetBlobPageRangeSegmentSizeMB { get; } = 256L;

        /// <summary>
        /// Caller override in MB; zero or negative means no override, so the blob size decides.
        /// </summary>
        public long CBTSegmentSizeInMB { get; set; } = -1L;

        public AzurePageBlobCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureLogger logger)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzStorage = storage;
            AzureLogger = logger;
            // This overload takes the cancellation source from the storage object instead of a
            // separate argument.
            m_cancellationTokenSource = storage.CancellationTokenSource;
        }

        public AzurePageBlobCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureLogger logger, CancellationTokenSource cancellationTokenSource)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzStorage = storage;
            AzureLogger = logger;
            m_cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Calculates the segment size used to query the page ranges of a blob
        /// </summary>
        /// <param name="blobSizeInBytes">blob size in bytes</param>
        /// <returns>segment size in bytes</returns>
        internal long CalculateCBTSegmentSizeInBytes(long blobSizeInBytes)
        {
            // A positive override is clamped into the min and max range, so 100 becomes 256 MB and
            // 2000 stays 2000 MB. Without an override the whole blob is one segment unless it
            // exceeds the maximum, so a 4096 MB blob gives a 4096 MB segment.
            long maxSegmentSize = MaxGetBlobPageRangeSegmentSizeMB * BytesPerMB;
            long minSegmentSize = MinGetBlobPageRangeSegmentSizeMB * BytesPerMB;
            long segmentSize = 0;

            if (CBTSegmentSizeInMB > 0)
            {
                long requestedSize = CBTSegmentSizeInMB * BytesPerMB;
                if (CBTSegmentSizeInMB > MaxGetBlobPageRangeSegmentSizeMB)
                {
                    segmentSize = maxSegmentSize;
                    AzureLogger.Debug("CalculateCBTSegmentSizeInBytes", "Requested segment size [0x{0:X}] bytes is greater than the maximum size [0x{1:X}].  Reducing segment size to [0x{1:X}]", requestedSize, maxSegmentSize);
                }
                else if (CBTSegmentSizeInMB < MinGetBlobPageRangeSegmentSizeMB)
                {
                    segmentSize = minSegmentSize;
                    AzureLogger.Debug("CalculateCBTSegmentSizeInBytes", "Requested segment size [0x{0:X}] bytes is less than the minimum size [0x{1:X}].  Increasing segment size to [0x{1:X}]", requestedSize, minSegmentSize);
                }
                else
                {
                    segmentSize = requestedSize;
                    AzureLogger.Debug("CalculateCBTSegmentSizeInBytes", "Requested CBT segment size [0x{0:X}] bytes", requestedSize);
                }
            }
            else if (blobSizeInBytes > maxSegmentSize)
            {
                segmentSize = maxSegmentSize;
                AzureLogger.Debug("CalculateCBTSegmentSizeInBytes", "No segment size override given.  Blob size is greater than maximum allowed segment size.  Setting segment size to maximum size [0x{0:X}]", segmentSize);
            }
            else
            {
                segmentSize = blobSizeInBytes;
                AzureLogger.Debug("CalculateCBTSegmentSizeInBytes", "No segment size override given.  Setting segment size to full blob size [0x{0:X}]", segmentSize);
            }

            return segmentSize;
        }

        private void DumpPageRangeList(List<SBlobPageRangeLib> blobPageRanges)
        {
            // A null list is logged as zero ranges.
            int rangeCount = blobPageRanges?.Count ?? 0;
            AzureLogger.DebugLvl(AzureLoggerLevel.LOG_LOW4, "DumpPageRangeList", "Page Range List (Bytes) (num ranges=[{0}],):", rangeCount);

            if (rangeCount > 0)
            {
                foreach (SBlobPageRangeLib range in blobPageRanges)
                {
                    // Ends are inclusive, so a range from 0x0 to 0x1FF reports a size of 0x200
                    // bytes.
                    AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW4, "     [0x{0:X}]:[0x{1:X}] Size=[0x{2:X}]", range.start, range.end, range.end - range.start + 1);
                }
            }
        }

        public bool GetChangedPageRangesForManagedSnapshot(string strCurrentSnapshotURL, string strPrevSnapshotURL, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Passing the previous snapshot URL selects the diff request, so only ranges changed
            // since that snapshot come back.
            return GetPageRanges(strCurrentSnapshotURL, strPrevSnapshotURL, startOffset, out blobPageRanges);
        }

        public bool GetPageRangesForManagedSnapshot(string strCurrentSnapshotURL, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // A null previous URL selects the plain request for allocated ranges.
            return GetPageRanges(strCurrentSnapshotURL, null, startOffset, out blobPageRanges);
        }

        /// <summary>
        /// Gets the allocated (or changed, if a previous snapshot is given) page ranges of a snapshot.
        /// The segment size is reduced and the call retried when the storage server times out.
        /// </summary>
        internal bool GetPageRanges(string strCurrentSnapshotURL, string strPrevSnapshotURL, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Always a new list, so callers get an empty list rather than null, even on failure.
            blobPageRanges = new List<SBlobPageRangeLib>();

            AzureLogger.Debug("GetPageRanges", "URIs: Current  [{0}]", strCurrentSnapshotURL);
            if (!String.IsNullOrEmpty(strPrevSnapshotURL))
            {
                AzureLogger.Debug("GetPageRanges", "URIs: Previous [{0}]", strPrevSnapshotURL);
            }

            string rangeType = String.IsNullOrEmpty(strPrevSnapshotURL) ? "allocated" : "changed";

            try
            {
                long blobSize;
                // A zero or negative size counts as failure here, so a zero-sized blob returns
                // false before GetPageRangesInSegments's own zero check is reached.
                if (!GetBlobSizeInBytes(strCurrentSnapshotURL, out blobSize))
                {
                    AzureLogger.Error("GetPageRanges", "Failed to get the size for snapshot [{0}]", strCurrentSnapshotURL);
                    return false;
                }

                long maxSegmentSize = MaxGetBlobPageRangeSegmentSizeMB * BytesPerMB;
                long minSegmentSize = MinGetBlobPageRangeSegmentSizeMB * BytesPerMB;
                long segmentSize = CalculateCBTSegmentSizeInBytes(blobSize);

                AzureLogger.DebugLow("GetPageRanges", "Max segment size [0x{0:X}] bytes, min segment size [0x{1:X}] bytes, page blob size [0x{2:X}] bytes, initial segment size [0x{3:X}] bytes, starting offset [0x{4:X}] ", maxSegmentSize, minSegmentSize, blobSize, segmentSize, startOffset);

                bool success = false;
                bool retry = true;
                int retries = 0;
                long offset = startOffset;

                do
                {
                    retry = false;

                    List<SBlobPageRangeLib> segmentRanges;
                    AzureRESTAPIErrorResponse errorResponse;
                    long nextOffset;
                    // Each pass starts at offset, which is startOffset the first time and the
                    // resume point after a reduction; nextOffset comes back as the start of the
                    // first segment not yet read.
                    success = GetPageRangesInSegments(strCurrentSnapshotURL, strPrevSnapshotURL, blobSize, segmentSize, offset, out segmentRanges, out errorResponse, out nextOffset);

                    // Ranges from segments finished before a failure are kept; since the retry
                    // starts at nextOffset, those segments are not read again.
                    if (nextOffset > startOffset && (segmentRanges?.Count ?? 0) > 0)
                    {
                        blobPageRanges.AddRange(segmentRanges);
                        AzureLogger.Debug("GetPageRanges", "Adding [{0}] new [{1}] page ranges to page range list for a total of [{2}] ranges", segmentRanges?.Count, rangeType, blobPageRanges.Count);
                    }

                    if (!success)
                    {
                        // A failure with no error body or any other code ends the whole call
                        // without retrying.
                        if (!IsRetriableServerError(errorResponse))
                        {
                            AzureLogger.Error("GetPageRanges", "Server error getting the [{0}] extents with segment size [0x{1:X}] bytes", rangeType, segmentSize);
                            return false;
                        }

                        // Reduce the segment size and retry from where the last call stopped
                        long previousSegmentSize = segmentSize;
                        // Example: 4096 MB shifted right by 3 is 512 MB, above the 256 MB minimum,
                        // so it retries; 512 MB gives 64 MB, raised to 256 MB because the previous
                        // size was above it; 256 MB gives 32 MB, not raised since the previous
                        // size equals the minimum, so the loop stops.
                        segmentSize >>= 3;
                        // Rounds down to a whole MB, so a blob-sized segment that is not
                        // MB-aligned becomes aligned after the first cut.
                        segmentSize -= segmentSize % BytesPerMB;
                        // The clamp lets the minimum be tried once; a starting size already at or
                        // below the minimum, such as a 100 MB blob, is not raised, so its first
                        // timeout ends the call.
                        if (segmentSize < minSegmentSize && previousSegmentSize > minSegmentSize)
                        {
                            segmentSize = minSegmentSize;
                        }

                        retry = segmentSize >= minSegmentSize;
                        if (retry)
                        {
                            // Resume at the first unread segment instead of startOffset.
                            offset = nextOffset;
                            AzureLogger.Error("GetPageRanges", "Storage server timed out while getting the [{0}] extents with segment size [0x{1:X}] bytes.  Will retry with reduced segment size [0x{2:X}] bytes starting from offset [0x{3:X}]", rangeType, previousSegmentSize, segmentSize, nextOffset);
                            retries++;
                        }
                        else
                        {
                            AzureLogger.Error("GetPageRanges", "Storage server timed out while getting the [{0}] extents with minumum segment size [0x{1:X}] bytes. Minimum segment threshold reached, failing operation after [{2}] retries", rangeType, previousSegmentSize, retries);
                        }
                    }
                } while (retry);

                if (success)
                {
                    AzureLogger.Debug("GetPageRanges", "Successfuly got [{0}] [{1}] page ranges after reducing segment size [{2}] times", blobPageRanges.Count, rangeType, retries);
                    DumpPageRangeList(blobPageRanges);
                }

                return success;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetPageRanges", "Exception - [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Gets the page ranges of a snapshot from the start offset to the end of the blob, one segment per call
        /// </summary>
        protected bool GetPageRangesInSegments(string strCurrentSnapshotURL, string strPrevSnapshotURL, long blobSizeInBytes, long segmentSize, long startOffset, out List<SBlobPageRangeLib> blobPageRanges, out AzureRESTAPIErrorResponse errorResponse, out long nextOffset)
        {
            // All outputs are set up front so every return path leaves them assigned; nextOffset
            // equals startOffset until a segment succeeds.
            blobPageRanges = new List<SBlobPageRangeLib>();
            errorResponse = null;
            nextOffset = startOffset;

            // A zero-sized blob has no pages, so it succeeds with an empty list and no request.
            if (blobSizeInBytes == 0)
            {
                AzureLogger.Debug("GetPageRangesInSegments", "Snapshot URI [{0}] is zero sized, skipping diff API call", strCurrentSnapshotURL);
                return true;
            }

            string rangeType = String.IsNullOrEmpty(strPrevSnapshotURL) ? "allocated" : "changed";

            try
            {
                // An offset equal to the size is accepted; only an offset past the end is
                // rejected.
                if (startOffset > blobSizeInBytes)
                {
                    AzureLogger.Error("GetPageRangesInSegments", "Requested offset is out of range: startOffset [0x{0:X}] blobSize [0x{1:X}]", startOffset, blobSizeInBytes);
                    return false;
                }

                long offset = startOffset;
                long rangeSize = segmentSize;
                long remainingBytes = blobSizeInBytes - startOffset;

                AzureLogger.Debug("GetPageRangesInSegments", "Getting [{0}] extents starting at offset [0x{1:X}] bytes, range size [0x{2:X}] bytes, total blob size [0x{3:X}], remaining bytes to process [0x{4:X}]", rangeType, startOffset, segmentSize, blobSizeInBytes, remainingBytes);

                // Used only for logging: with 1000 MB remaining and a 256 MB range the last range
                // is 232 MB and 4 calls are expected; with 1024 MB remaining the last range is a
                // full 256 MB, again 4 calls.
                long finalRangeSize = remainingBytes % rangeSize != 0 ? remainingBytes % rangeSize : rangeSize;
                int expectedCalls = (int)(remainingBytes / rangeSize) + (finalRangeSize == rangeSize ? 0 : 1);
                AzureLogger.DebugDetailed("GetPageRangesInSegments", "Expecting [{0}] total calls with a final call range of [0x{1:X}]", expectedCalls, finalRangeSize);

                int successfulCalls = 0;
                int emptyCalls = 0;

                do
                {
                    // Shrinks only the last segment so no request reaches past the end of the
                    // blob.
                    if (offset + rangeSize > blobSizeInBytes)
                    {
                        rangeSize = blobSizeInBytes - offset;
                        AzureLogger.DebugLow("GetPageRangesInSegments", "Adjusting final range size to [0x{0:X}]", rangeSize);
                    }

                    bool success = false;
                    string strOutput = null;
                    if (!String.IsNullOrEmpty(strPrevSnapshotURL))
                    {
                        success = PageStorageRESTOps.GetPageRangesDiffXML(strCurrentSnapshotURL, strPrevSnapshotURL, offset, rangeSize, out strOutput, out errorResponse);
                    }
                    else
                    {
                        success = PageStorageRESTOps.GetPageRangesXML(strCurrentSnapshotURL, offset, rangeSize, out strOutput, out errorResponse);
                    }

                    // Returns at once; ranges from earlier segments stay in blobPageRanges and
                    // nextOffset still points at this failed segment, which GetPageRanges uses to
                    // resume, while errorResponse drives its retry decision.
                    if (!success)
                    {
                        AzureLogger.Error("GetPageRangesInSegments", "Failed to get all of the extents in the range. Total succeesful calls prior to error: [{0}].  Error: [{1}]", successfulCalls, LastErrorString);
                        return false;
                    }

                    // The count before parsing shows whether this segment added any ranges, which
                    // only feeds the empty-call statistic.
                    int previousCount = blobPageRanges.Count;
                    if (!ProcessPageRangesFromXML(strOutput, ref blobPageRanges))
                    {
                        AzureLogger.Error("GetPageRangesInSegments", "Failed to parse page ranges from server response.  Total calls succeesful calls prior to error: [{0}]", successfulCalls);
                        return false;
                    }

                    successfulCalls++;
                    if (previousCount == blobPageRanges.Count)
                    {
                        emptyCalls++;
                    }

                    offset += rangeSize;
                    // nextOffset advances only after the segment's ranges were parsed and stored.
                    nextOffset = offset;
                } while (offset < blobSizeInBytes);

                AzureLogger.DebugLow("GetPageRangesInSegments", "Finished getting [{0}] extents", rangeType);
                AzureLogger.DebugDetailed("GetPageRangesInSegments", "Total successful calls: [{0}], calls returning empty ranges: [{1}]", successfulCalls, emptyCalls);
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetPageRangesInSegments", "Exception - [{0}]", ex.ToString());
                return false;
            }

            return true;
        }

        protected bool GetBlobSizeInBytes(string strURI, out long blobSizeInBytes)
        {
            // The size comes from the storage object; zero or negative is failure, and the storage
            // object's error text is copied here.
            blobSizeInBytes = AzStorage.GetBlobSizeInBytes(strURI);
            if (blobSizeInBytes <= 0)
            {
                LastErrorString = AzStorage.LastErrorString;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the page ranges of a page ranges XML response and appends them to the list
        /// </summary>
        protected bool ProcessPageRangesFromXML(string strOutput, ref List<SBlobPageRangeLib> blobPageRanges)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                // With no resolver the parser does not fetch external resources referenced by the
                // response.
                document.XmlResolver = null;
                document.LoadXml(strOutput);

                // Only PageRange elements are collected; any other element in a response is
                // skipped.
                XmlNodeList pageRangeNodes = document.GetElementsByTagName("PageRange");
                if (pageRangeNodes == null)
                {
                    LastErrorString = "No page ranges found";
                    AzureLogger.Error("ProcessPageRangesFromXML", "ContentString [{0}] is not in the expected format", strOutput);
                    return false;
                }

                // Ranges are appended in document order after whatever the list already holds, so
                // successive segments accumulate in one list.
                foreach (XmlNode pageRangeNode in pageRangeNodes)
                {
                    SBlobPageRangeLib range = new SBlobPageRangeLib();
                    string strStart = "";
                    string strEnd = "";

                    foreach (XmlNode childNode in pageRangeNode.ChildNodes)
                    {
                        if (childNode.Name == "Start")
                        {
                            strStart = childNode.InnerText;
                        }

                        if (childNode.Name == "End")
                        {
                            strEnd = childNode.InnerText;
                        }
                    }

                    AzureLogger.debugLvl(AzureLoggerLevel.LOG_TRACE, "Range Start [{0:X}] - End [{1:X}]", strStart, strEnd);

                    // A PageRange missing Start or End is skipped silently; a non-numeric value
                    // makes long.Parse throw, which becomes a false return below.
                    if (!String.IsNullOrEmpty(strStart) && !String.IsNullOrEmpty(strEnd))
                    {
                        range.start = long.Parse(strStart);
                        range.end = long.Parse(strEnd);
                        blobPageRanges.Add(range);
                    }
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("ProcessPageRangesFromXML", "ProcessPageRangesFromXML Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        internal static bool IsServerTimeoutError(AzureRESTAPIErrorResponse errorResponse)
        {
            // Matching ignores case; a null response or null code gives false.
            return errorResponse?.Code?.Equals("OperationTimedOut", StringComparison.InvariantCultureIgnoreCase) == true;
        }

        internal static bool IsServerInternalError(AzureRESTAPIErrorResponse errorResponse)
        {
            return errorResponse?.Code?.Equals("InternalError", StringComparison.InvariantCultureIgnoreCase) == true;
        }

        internal static bool IsRetriableServerError(AzureRESTAPIErrorResponse errorResponse)
        {
            // Only these two codes lead GetPageRanges to shrink the segment and retry.
            return IsServerTimeoutError(errorResponse) || IsServerInternalError(errorResponse);
        }

        public void SetLastErrorString(string errorString)
        {
            // Lets holders of this object as an ILastErrorInfoCallback set the error, which the
            // setter then mirrors to AzStorage.
            LastErrorString = errorString;
        }

        public void SignalTimeToQuit(bool cancelOperations)
        {
            AzureLogger.debug("AzurePageBlobCommon SignalTimeToQuit: Received time to quit signal");
            TimeToQuit = true;
            // Only an operations object already created receives the signal; one created lazily
            // afterwards starts without it.
            if (_pageStorageRESTOps != null)
            {
                _pageStorageRESTOps.SignalTimeToQuit(cancelOperations);
            }
        }
    }
}
