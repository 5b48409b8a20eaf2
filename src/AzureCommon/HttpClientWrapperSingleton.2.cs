using System;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Http Client wrapper Singleton
    /// </summary>
    public sealed class HttpClientWrapperSingleton
    {
        /// <summary>
        /// instance
        /// </summary>
        private static readonly HttpClientWrapperSingleton instance;

        /// <summary>
        /// Property sync
        /// </summary>
        private object propertySync = new object();
        /// <summary>
        /// HttpClient instance.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// HttpMessage Handler override
        /// </summary>
        private HttpMessageHandler _httpMessageHandlerOverride;

        /// <summary>
        /// Static constructor
        /// </summary>
        static HttpClientWrapperSingleton()
        {
            instance = new HttpClientWrapperSingleton();
        }

        /// <summary>
        /// Instance property getter.
        /// </summary>
        /// <value>Instance of the singleton class.</value>
        public static HttpClientWrapperSingleton Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HttpClientWrapperSingleton()
        {
        }

        /// <summary>
        /// Http Message Handler to set.
        /// </summary>
        /// <value>The HTTP message handler override.</value>
        public HttpMessageHandler HttpMessageHandlerOverride
        {
            get
            {
                lock (this.propertySync)
                {
                    if (this._httpMessageHandlerOverride == null)
                    {
                        this._httpMessageHandlerOverride = new HttpClientHandler();
                    }
                    return this._httpMessageHandlerOverride;
                }
            }
            set
            {
                lock(this.propertySync)
                {
                    if (this._httpClient == null)
                    {
                        this._httpMessageHandlerOverride = value;
                        return;
                    }
                    throw new InvalidOperationException("Cannot set message handler for existing http client");
                }
            }
        }

        /// <summary>
        /// Http client instance
        /// </summary>
        /// <value>The HTTP client instance.</value>
        public HttpClient HttpClientInstance
        {
            get
            {
                lock (this.propertySync)
                {
                    if (this._httpClient == null)
                    {
                        this._httpClient = new HttpClient(this.HttpMessageHandlerOverride, disposeHandler: true);
                    }
                    return _httpClient;
                }
            }
        }
    }
}
