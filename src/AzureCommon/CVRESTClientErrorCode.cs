/*
 * Defines one error code string constant, CVErrorPollAbandoned.
 */
using AzureSDKWrapper.AzureCommon;

namespace AzureSDKWrapper.AzureCommon
{
    public class CVRESTClientErrorCode
    {
        public const string CVErrorPollAbandoned = "CVErrorPollAbandoned";
    }
}
