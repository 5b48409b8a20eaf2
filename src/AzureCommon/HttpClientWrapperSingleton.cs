/*
 * Keeps one process-wide HttpClient and the message handler beneath it, building each lazily and
 * rebuilding the client whenever the handler or its proxy changes. Every member takes the private
 * lock propertySync, so the handler, proxy and client are read and replaced as one unit. The lock
 * is reentrant, which lets HttpClientHandlerInstance call the HttpMessageHandlerOverride getter
 * while already holding it. Callers set ProxyOverride or HttpMessageHandlerOverride first and then
 * read HttpClientInstance, which wraps whatever handler is current at that moment. A client
 * already handed out keeps using the handler it was built on.
 */
using System.Net;
using System.Net.Http;

//
// Singleton pattern for re-using a single HttpMessageHandler or HttpClientHandler for use thru-out the application.
//
// This is needed because using multiple new instances for HttpClient or HttpClientHandler on every request:
//
//  1.) Causes socket exhaustion due to TIME_WAIT having been hit due to opening and closing a socket per HttpClient request,
//
//  or
//
//  2.) In .NET Core 2.1 and higher, if HttpClient is used in a using statement causing a socket is closed = HttpRequestException "Client Disposed" 
//
//  For greatest performance and to prevent the above mentioned issues with HttpClient is highly recommended to use one HttpClient instance for 
//  the lifetime of your application and have it injected into your class and re-used on every request.
//
// Singleton pattern required for HTTP handle to prevent hitting TIME_WAIT problem
//

namespace AzureSDKWrapper.AzureCommon
{
    public sealed class HttpClientWrapperSingleton
    {
        /// <summary>
        /// Built by the static field initializer, so there is exactly one instance per AppDomain.
        /// </summary>
        private static readonly HttpClientWrapperSingleton instance = new HttpClientWrapperSingleton();

        public static HttpClientWrapperSingleton Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A null _httpClient means the next read of HttpClientInstance builds a new client. Every
        /// change to the handler or the proxy sets it back to null.
        /// </summary>
        private HttpClient _httpClient;
        private HttpMessageHandler _httpMessageHandlerOverride;

        public IWebProxy ProxyOverride
        {
            set
            {
                lock (propertySync)
                {
                    bool retry = false;
                    // The comparison is by reference, so assigning the same proxy object again
                    // changes nothing. If no handler exists yet, reading HttpClientHandlerInstance
                    // here first creates a default one.
                    if (HttpClientHandlerInstance?.Proxy == value)
                    {
                        return; // nothing changed, so do not reset the handle
                    }

                    // The loop runs at most twice. If the first pass succeeds, retry stays false.
                    // If the first pass throws, retry becomes true and the loop runs again on a
                    // fresh handler. If the second pass also throws, retry flips back to false and
                    // the setter returns without applying the proxy.
                    do
                    {
                        try {
                            // When a custom handler that is not an HttpClientHandler has been
                            // installed, the proxy is not applied and no error is raised.
                            if (this.HttpMessageHandlerOverride is HttpClientHandler)
                            {
                                this.HttpClientHandlerInstance.Proxy = value;
                                AzureLoggerSingleton.Instance.debug("HttpClientWrapperSingleton - Setting proxy");
                                this._httpClient = null; // invalidate the hCache
                            }
                            retry = false;
                        } catch (System.Exception) { // reset the handler and try once more
                            if (!retry)
                            {
                                this._httpMessageHandlerOverride = null; // invalidate the hCache
                                this._httpClient = null; // invalidate the hCache
                            }
                            retry = !retry;
                        }
                    } while (retry);
                }
            }
        }

        public HttpMessageHandler HttpMessageHandlerOverride
        {
            get
            {
                lock (propertySync)
                {
                    if (this._httpMessageHandlerOverride == null)
                    {
                        // A new default handler carries no proxy from an earlier handler, so
                        // ProxyOverride has to be applied again after ReleaseResources or after a
                        // reset.
                        this._httpMessageHandlerOverride = new HttpClientHandler();
                        AzureLoggerSingleton.Instance.debug("HttpClientWrapperSingleton - Creating new client handler extension");
                        this._httpClient = null; // invalidate the cache
                    }
                    return this._httpMessageHandlerOverride;
                }
            }
            set
            {
                lock (propertySync)
                {
                    // Assigning null here makes the next read create a default HttpClientHandler.
                    this._httpMessageHandlerOverride = value;
                    this._httpClient = null; // invalidate the cache
                }
            }
        }

        public HttpClientHandler HttpClientHandlerInstance
        {
            get
            {
                lock (propertySync)
                {
                    // Returns null when the installed handler is a custom HttpMessageHandler that
                    // is not an HttpClientHandler.
                    if ( this.HttpMessageHandlerOverride is HttpClientHandler )
                    {
                        return _httpMessageHandlerOverride as HttpClientHandler;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        public HttpClient HttpClientInstance
        {
            get
            {
                lock (propertySync)
                {
                    // Passing disposeHandler: false keeps the shared handler alive when a client
                    // is dropped, so the same handler can back the next client.
                    if (this._httpClient == null)
                    {
                        //Disposing the HttpClient explicitly is not recommended
                        this._httpClient = new HttpClient(this.HttpMessageHandlerOverride, disposeHandler: false);
                        AzureLoggerSingleton.Instance.debug("HttpClientWrapperSingleton - Creating new HttpClient");
                    }
                    return this._httpClient;
                }
            }
        }

        /// <summary>
        /// Only drops the references and disposes neither object. The next read of
        /// HttpClientInstance rebuilds both, and any proxy set earlier is lost along with the old
        /// handler.
        /// </summary>
        public void ReleaseResources()
        {   // Invalidate the caches
            AzureLoggerSingleton.Instance.debug("HttpClientWrapperSingleton - Releasing resources");
            lock (propertySync)
            {
                this._httpClient = null;
                this._httpMessageHandlerOverride = null;
            }
        }

        private object propertySync = new object();
    }
}
