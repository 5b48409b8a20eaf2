/*
 * Declares the contracts through which the Azure library gets credentials and endpoints, passes
 * error text back, and learns that it should stop. An IAzureConnection implementation supplies the
 * subscription, the management endpoint and region, and two kinds of bearer token. The library
 * picks one token or the other by the endpoint it is about to call, so a Graph request given the
 * management token is refused. Tokens are returned as plain strings with no expiry attached, so
 * deciding when to fetch again rests with the caller. The two callback interfaces are attached by
 * the client to other objects; one receives error text, the other carries a quit flag.
 */
using System;
using System.Linq;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Interface for classes that provide connection properties needed by AzureCommon
    /// operations.
    /// </summary>
    public interface IAzureConnection
    {
        /// <summary>
        /// Returns a token that can be used to authenticate. Generally speaking, the class that
        /// authenticated AzureCommon will own performing re-authentication when the
        /// token expires; get the latest token with GetToken when your operations fail. NOTE:
        /// this API performs no cache invalidation for your specific token.
        /// </summary>
        /// <returns>A token to be used for authenticated communication.</returns>
        string GetToken();

        /// <summary>
        /// Return the Azure subscription Id.
        /// </summary>
        /// <returns>The Azure subscription Id.</returns>
        string GetSubscriptionId();

        /// <summary>
        /// Return the Azure management endpoint, such as https://management.azure.com/
        /// </summary>
        /// <returns>The Azure management endpoint.</returns>
        string GetManagementEndPoint();

        /// <summary>
        /// Get the endpoint region. An example value would be
        /// "https://management.azure.com"
        /// </summary>
        /// <returns>The Azure region.</returns>
        string GetEndPointRegion();

        /// <summary>
        /// To support Azure AD and Azure AD graph (DCbE), we must also provide an alternative
        /// token type for Microsoft graph. I don't know the exact reason for why Azure AD graph work
        /// would require this but without supporting Microsoft graph API accessed used by
        /// Azure AD operations fails with unauthorized. The general guidance is that the token to be
        /// used is based on resource endpoint. The resource
        /// https://management.azure.com/subscriptions/subid/resource is a management endpoint and so
        /// the token provided by GetToken is appropriate-but the
        /// endpoint, https://graph.microsoft.com/, requires a different type of token. Note that the
        /// token is cached on the server side to reduce trips to authentication
        /// server, and so, just like with GetToken, we have no API that can invalidate the token.
        /// Therefore, re-authentication must be handled when certain errors occur (i.e., an
        ///  Azure AD operation may fail with a certain errors if its token is no longer valid).
        /// </summary>
        /// <returns>Returns a token that works with Microsoft Graph endpoints.</returns>
        string GetMicrosoftGraphAccessToken();
    }

    /// <summary>
    /// If you wish to receive texted feedback from Azure library operations, implement this
    /// interface and set it onto an interface that supports it, such as IAzureCompute and
    /// IAzureNetwork.
    /// </summary>
    public interface ILastErrorInfoCallback
    {
        /// <summary>
        /// Callback invoked when an operation is unable to return a value directly (i.e., a Boolean
        /// indicating whether an operation succeeded or not), it will set a detailed error
        /// message using this method. This method is only supported if the client
        /// implements it and calls it's SetLastErrorInfo method on the interface. When this callback
        /// occurs, the error string is also set on the object providing the
        /// callback via its LastErrorString property.
        /// </summary>
        /// <param name="errorString">An error string that can help in troubleshooting.</param>
        void SetLastErrorString(string errorString);
    }

    /// <summary>
    /// Handlers of this interface are told when it is time to quit, so that if they are running
    /// long operations they may response by aborting.
    /// </summary>
    public interface ITimeToQuitCallback
    {
        /// <summary>
        /// The flag is settable rather than a method. Whoever decides to quit sets it to true, and
        /// a long-running handler must check it itself; setting it does not by itself interrupt
        /// work already in progress.
        /// </summary>
        bool TimeToQuit { get; set; }
    }
}
