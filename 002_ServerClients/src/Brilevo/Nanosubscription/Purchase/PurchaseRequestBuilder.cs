using System;
using System.Collections.Generic;
using System.Threading;

namespace ServerClients.Brilevo.Nanosubscription.Purchase {
    /// <summary>
    /// Builds and executes requests for operations under \brilevo\nanosubscription\Purchase
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class PurchaseRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder {
        /// <summary>
        /// Instantiates a new PurchaseRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PurchaseRequestBuilder(Dictionary<string, object> pathParameters, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/nanosubscription/Purchase", pathParameters) { 
        }
        /// <summary>
        /// Instantiates a new PurchaseRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PurchaseRequestBuilder(string rawUrl, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/nanosubscription/Purchase", rawUrl) { 
        }
        /// <summary>
        /// Mints a subscription access token
        /// </summary>
        /// <param name="body"></param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::System.Threading.Tasks.TaskCanceledException">When the request times out or is cancelled.</exception>
        /// <exception cref="global::ServerClients.Models.ProblemDetails">When receiving a 400 status code</exception>
        /// <exception cref="global::ServerClients.Models.ProblemDetails">When receiving a 500 status code</exception>
        public async global::System.Threading.Tasks.Task<global::ServerClients.Models.AccessToken> PostAsync(global::ServerClients.Models.PurchaseInstruction body, Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default, CancellationToken cancellationToken = default) {
            // The body is checked here as well as in the request builder so the null fails before
            // any request object is created.
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // Only 400 and 500 responses are parsed as typed problem details; other error codes
            // fall back to the adapter's generic exception.
            var errorMapping = new Dictionary<string, global::Microsoft.Kiota.Abstractions.Serialization.ParsableFactory<global::Microsoft.Kiota.Abstractions.Serialization.IParsable>> {
                {"400", global::ServerClients.Models.ProblemDetails.CreateFromDiscriminatorValue},
                {"500", global::ServerClients.Models.ProblemDetails.CreateFromDiscriminatorValue},
            };
            // The adapter sends the request, parses a success body as an access token, and throws
            // the mapped problem details model on a 400 or 500 status.
            return await RequestAdapter.SendAsync<global::ServerClients.Models.AccessToken>(requestInfo, global::ServerClients.Models.AccessToken.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Mints a subscription access token
        /// </summary>
        /// <returns>A <see cref="global::Microsoft.Kiota.Abstractions.RequestInformation"/></returns>
        /// <param name="body"></param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public global::Microsoft.Kiota.Abstractions.RequestInformation ToPostRequestInformation(global::ServerClients.Models.PurchaseInstruction body, Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default) {
            // Kept because this method is public and can be called without going through
            // PostAsync.
            if(body == null) throw new ArgumentNullException(nameof(body));
            // POST against the purchase template; the instruction is sent unchanged as the JSON
            // body.
            var requestInfo = new global::Microsoft.Kiota.Abstractions.RequestInformation(global::Microsoft.Kiota.Abstractions.Method.POST, UrlTemplate, PathParameters);
            // Caller configuration is applied before defaults so a caller's Accept header is not
            // overwritten by the TryAdd below.
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            // The body is serialized with the JSON writer the adapter provides for this content
            // type, using the instruction's own Serialize method.
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <returns>A <see cref="global::ServerClients.Brilevo.Nanosubscription.Purchase.PurchaseRequestBuilder"/></returns>
        public global::ServerClients.Brilevo.Nanosubscription.Purchase.PurchaseRequestBuilder WithUrl(string rawUrl) {
            // The returned builder keeps only the adapter, so any path parameters set on this
            // builder are ignored.
            return new global::ServerClients.Brilevo.Nanosubscription.Purchase.PurchaseRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Configuration for the request such as headers, query parameters, and middleware options.
        /// </summary>
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        public class PurchaseRequestBuilderPostRequestConfiguration : global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters> {
        }
    }
}
