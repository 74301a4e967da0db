using System;
using System.Collections.Generic;
using System.Threading;

namespace ServerClients.Brilevo.Quote {
    /// <summary>
    /// Builds and executes requests for operations under \brilevo\quote
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class QuoteRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder {
        /// <summary>
        /// Instantiates a new QuoteRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public QuoteRequestBuilder(Dictionary<string, object> pathParameters, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/quote", pathParameters) { 
        }
        /// <summary>
        /// Instantiates a new QuoteRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public QuoteRequestBuilder(string rawUrl, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/quote", rawUrl) { 
        }
        /// <summary>
        /// Fetches a quote for a service
        /// </summary>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::System.Threading.Tasks.TaskCanceledException">When the request times out or is cancelled.</exception>
        public async global::System.Threading.Tasks.Task<global::ServerClients.Models.Quote> GetAsync(Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default, CancellationToken cancellationToken = default) {
            // The request is built by the public helper so the sent request matches what
            // ToGetRequestInformation returns for the same configuration.
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            // Without an error mapping, any non-success status is raised as the adapter's generic
            // exception, and an empty body comes back as a null quote.
            return await RequestAdapter.SendAsync<global::ServerClients.Models.Quote>(requestInfo, global::ServerClients.Models.Quote.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Fetches a quote for a service
        /// </summary>
        /// <returns>A <see cref="global::Microsoft.Kiota.Abstractions.RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public global::Microsoft.Kiota.Abstractions.RequestInformation ToGetRequestInformation(Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default) {
            // The base URL placeholder is filled from the path parameters at send time, so this
            // builder carries no host of its own.
            var requestInfo = new global::Microsoft.Kiota.Abstractions.RequestInformation(global::Microsoft.Kiota.Abstractions.Method.GET, UrlTemplate, PathParameters);
            // Configuration is applied first so caller headers and options are in place before the
            // default Accept header is considered.
            requestInfo.Configure(requestConfiguration);
            // TryAdd leaves a caller-supplied Accept header untouched instead of replacing it.
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <returns>A <see cref="global::ServerClients.Brilevo.Quote.QuoteRequestBuilder"/></returns>
        public global::ServerClients.Brilevo.Quote.QuoteRequestBuilder WithUrl(string rawUrl) {
            // Path parameters held by this builder are dropped; the raw URL is used exactly as
            // given.
            return new global::ServerClients.Brilevo.Quote.QuoteRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Configuration for the request such as headers, query parameters, and middleware options.
        /// </summary>
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        public class QuoteRequestBuilderGetRequestConfiguration : global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters> {
        }
    }
}
