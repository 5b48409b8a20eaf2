/*
 * Shared request code for the stand-ins of the Azure Resource Manager SDK clients in this folder
 * (ManagementStorage.cs, ManagementKeyVault.cs); no published library has this type. One call
 * sends one request to {client BaseUri}/{path}?api-version={version}, lets the client's
 * credentials sign it, and reads the JSON reply into the model the way the AutoRest SDK clients
 * do ("properties.x" names flattened, nulls left out). A reply that is not 2xx is thrown as
 * Microsoft.Rest.Azure.CloudException carrying the request, the response and the parsed error.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;

namespace AzureSDKStubs
{
    internal static class ArmRequest
    {
        static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new TransformationJsonConverter() }
        };

        internal static async Task<AzureOperationResponse<T>> SendAsync<T>(HttpClient httpClient, ServiceClientCredentials credentials,
                                                                            Uri baseUri, HttpMethod method, string path, string apiVersion,
                                                                            object body, CancellationToken cancellationToken)
        {
            string baseUrl = baseUri.AbsoluteUri;
            Uri url = new Uri(new Uri(baseUrl + (baseUrl.EndsWith("/") ? "" : "/")), path + "?api-version=" + Uri.EscapeDataString(apiVersion));

            HttpRequestMessage request = new HttpRequestMessage(method, url);
            string requestContent = null;
            if (body != null)
            {
                requestContent = SafeJsonConvert.SerializeObject(body, s_settings);
                request.Content = new StringContent(requestContent, Encoding.UTF8, "application/json");
            }
            if (credentials != null)
            {
                await credentials.ProcessHttpRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }

            HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string responseContent = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                CloudError error = null;
                try
                {
                    error = SafeJsonConvert.DeserializeObject<CloudError>(responseContent, new CloudErrorJsonConverter());
                }
                catch (JsonException)
                {
                }
                var ex = new CloudException(error?.Message ?? string.Format("Operation returned an invalid status code '{0}'", response.StatusCode));
                ex.Body = error;
                ex.Request = new HttpRequestMessageWrapper(request, requestContent);
                ex.Response = new HttpResponseMessageWrapper(response, responseContent);
                if (response.Headers.TryGetValues("x-ms-request-id", out var ids))
                {
                    ex.RequestId = string.Join("", ids);
                }
                throw ex;
            }

            var result = new AzureOperationResponse<T> { Request = request, Response = response };
            if (response.Headers.TryGetValues("x-ms-request-id", out var requestIds))
            {
                result.RequestId = string.Join("", requestIds);
            }
            result.Body = SafeJsonConvert.DeserializeObject<T>(responseContent, s_settings);
            return result;
        }
    }
}
