/*
 * Helpers shared by the AzureCommon operation classes. GetMethodName gives the name of the
 * calling method, for log lines.
 */
using System.Runtime.CompilerServices;

namespace AzureSDKWrapper.AzureCommon
{
    public static class ACMBaseClass
    {
        /// <summary>
        /// Returns the name of the calling method.
        /// </summary>
        public static string GetMethodName([CallerMemberName] string methodName = "")
        {
            return methodName;
        }
    }
}
