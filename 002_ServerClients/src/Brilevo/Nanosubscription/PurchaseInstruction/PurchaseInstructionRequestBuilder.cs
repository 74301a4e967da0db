using System;
using System.Collections.Generic;
using System.Threading;

namespace ServerClients.Brilevo.Nanosubscription.PurchaseInstruction {
    /// <summary>
    /// Builds and executes requests for operations under \brilevo\nanosubscription\PurchaseInstruction
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class PurchaseInstructionRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder {
        /// <summary>
        /// Instantiates a new PurchaseInstructionRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PurchaseInstructionRequestBuilder(Dictionary<string, object> pathParameters, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/nanosubscription/PurchaseInstruction", pathParameters) { 
        }
        /// <summary>
        /// Instantiates a new PurchaseInstructionRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PurchaseInstructionRequestBuilder(string rawUrl, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/nanosubscription/PurchaseInstruction", rawUrl) { 
        }
        /// <summary>
        /// Generates a payment instruction
        /// </summary>
        /// <param name="body"></param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <exception cref="global::System.Threading.Tasks.TaskCanceledException">When the request times out or is cancelled.</exception>
        /// <exception cref="global::ServerClients.Models.ProblemDetails">When receiving a 400 status code</exception>
        /// <exception cref="global::ServerClients.Models.ProblemDetails">When receiving a 500 status code</exception>
        public async global::System.Threading.Tasks.Task<global::ServerClients.Models.PurchaseInstruction> PostAsync(global::ServerClients.Models.GeneratePurchaseInstructionRequestMessage body, Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default, CancellationToken cancellationToken = default) {
            // Rejecting a null body here fails before any request is built or network call is
            // made.
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
            // A 400 or 500 response is deserialized as problem details and thrown; any other
            // failing status raises the adapter's generic exception.
            var errorMapping = new Dictionary<string, global::Microsoft.Kiota.Abstractions.Serialization.ParsableFactory<global::Microsoft.Kiota.Abstractions.Serialization.IParsable>> {
                {"400", global::ServerClients.Models.ProblemDetails.CreateFromDiscriminatorValue},
                {"500", global::ServerClients.Models.ProblemDetails.CreateFromDiscriminatorValue},
            };
            // The response is parsed as a purchase instruction, which is the same model that the
            // purchase endpoint accepts as its body.
            return await RequestAdapter.SendAsync<global::ServerClients.Models.PurchaseInstruction>(requestInfo, global::ServerClients.Models.PurchaseInstruction.CreateFromDiscriminatorValue, errorMapping, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Generates a payment instruction
        /// </summary>
        /// <returns>A <see cref="global::Microsoft.Kiota.Abstractions.RequestInformation"/></returns>
        /// <param name="body"></param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public global::Microsoft.Kiota.Abstractions.RequestInformation ToPostRequestInformation(global::ServerClients.Models.GeneratePurchaseInstructionRequestMessage body, Action<global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default) {
            // Repeated from PostAsync because callers may build the request directly through this
            // public method.
            if(body == null) throw new ArgumentNullException(nameof(body));
            // POST to the purchase instruction template with the builder's path parameters,
            // including the base URL the adapter fills in.
            var requestInfo = new global::Microsoft.Kiota.Abstractions.RequestInformation(global::Microsoft.Kiota.Abstractions.Method.POST, UrlTemplate, PathParameters);
            // Configuration runs first so the caller's headers and options win over the defaults
            // added below.
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            // The request message is written as JSON through the adapter's serialization writer
            // factory.
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <returns>A <see cref="global::ServerClients.Brilevo.Nanosubscription.PurchaseInstruction.PurchaseInstructionRequestBuilder"/></returns>
        public global::ServerClients.Brilevo.Nanosubscription.PurchaseInstruction.PurchaseInstructionRequestBuilder WithUrl(string rawUrl) {
            // Only the adapter is carried over; the raw URL replaces the template and every path
            // parameter.
            return new global::ServerClients.Brilevo.Nanosubscription.PurchaseInstruction.PurchaseInstructionRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Configuration for the request such as headers, query parameters, and middleware options.
        /// </summary>
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        public class PurchaseInstructionRequestBuilderPostRequestConfiguration : global::Microsoft.Kiota.Abstractions.RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters> {
        }
    }
}
