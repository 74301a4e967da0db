using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Kiota.Abstractions.Extensions;

namespace ServerClients.Brilevo.Routes {
    /// <summary>
    /// Builds and executes requests for operations under \brilevo\routes
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class RoutesRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder {
        /// <summary>
        /// Instantiates a new RoutesRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public RoutesRequestBuilder(Dictionary<string, object> pathParameters, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/routes", pathParameters) { 
        }
        /// <summary>
        /// Instantiates a new RoutesRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public RoutesRequestBuilder(string rawUrl, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/routes", rawUrl) { 
        }
        /// <summary>
        /// Fetches supported routes
        /// </summary>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::System.Threading.Tasks.TaskCanceledException">When the request times out or is cancelled.</exception>
        public async global::System.Threading.Tasks.Task<List<global::ServerClients.Models.ProxiedRoute>> GetAsync(Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default, CancellationToken cancellationToken = default) {
            // Routes the request through the same builder that callers can use to inspect or send
            // the request themselves, so the two paths never differ in headers or URL.
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            // No error mapping is passed, so a failing status code surfaces as the adapter's
            // generic API exception rather than a typed model.
            var collectionResult = await RequestAdapter.SendCollectionAsync<global::ServerClients.Models.ProxiedRoute>(requestInfo, global::ServerClients.Models.ProxiedRoute.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
            // A missing or empty body yields null here rather than an empty list, so callers must
            // check for null before iterating.
            return collectionResult?.AsList();
        }
        /// <summary>
        /// Fetches supported routes
        /// </summary>
        /// <returns>A <see cref="global::Microsoft.Kiota.Abstractions.RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public global::Microsoft.Kiota.Abstractions.RequestInformation ToGetRequestInformation(Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default) {
            // The URL is expanded from the builder's template and path parameters, including the
            // base URL that the adapter supplies when the request is sent.
            var requestInfo = new global::Microsoft.Kiota.Abstractions.RequestInformation(global::Microsoft.Kiota.Abstractions.Method.GET, UrlTemplate, PathParameters);
            // Caller configuration runs before the Accept header is added, and TryAdd keeps any
            // Accept value the caller set.
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <returns>A <see cref="global::ServerClients.Brilevo.Routes.RoutesRequestBuilder"/></returns>
        public global::ServerClients.Brilevo.Routes.RoutesRequestBuilder WithUrl(string rawUrl) {
            // The new builder keeps only the adapter; the path parameters of this builder are not
            // carried over to the raw URL.
            return new global::ServerClients.Brilevo.Routes.RoutesRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Configuration for the request such as headers, query parameters, and middleware options.
        /// </summary>
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        public class RoutesRequestBuilderGetRequestConfiguration : global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters> {
        }
    }
}
