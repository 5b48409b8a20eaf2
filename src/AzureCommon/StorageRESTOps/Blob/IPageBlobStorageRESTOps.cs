/*
 * Page blob REST operations used by AzurePageBlobCommon: the page ranges of a snapshot, all of
 * them or only those changed since an earlier snapshot, as the service's raw XML.
 * PageBlobStorageRESTOps implements it.
 */
namespace AzureSDKWrapper.AzureCommon.StorageRESTOps.Blob
{
    internal interface IPageBlobStorageRESTOps
    {
        bool GetPageRangesDiffXML(string strCurrentSnapshotURL, string strPrevSnapshotURL, long rangeStart, long rangeLength, out string xmlResponse, out AzureRESTAPIErrorResponse errorResponse);
        bool GetPageRangesXML(string strCurrentSnapshotURL, long rangeStart, long rangeLength, out string xmlResponse, out AzureRESTAPIErrorResponse errorResponse);
        void SignalTimeToQuit(bool cancelOperations);
    }
}
