using System.Collections.Generic;

namespace ServerClients.Brilevo.Nanosubscription {
    /// <summary>
    /// Builds and executes requests for operations under \brilevo\nanosubscription
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class NanosubscriptionRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder {
        /// <summary>The purchase property</summary>
        public global::ServerClients.Brilevo.Nanosubscription.Purchase.PurchaseRequestBuilder Purchase { get => new global::ServerClients.Brilevo.Nanosubscription.Purchase.PurchaseRequestBuilder(PathParameters, RequestAdapter); }
        /// <summary>The purchaseInstruction property</summary>
        public global::ServerClients.Brilevo.Nanosubscription.PurchaseInstruction.PurchaseInstructionRequestBuilder PurchaseInstruction { get => new global::ServerClients.Brilevo.Nanosubscription.PurchaseInstruction.PurchaseInstructionRequestBuilder(PathParameters, RequestAdapter); }
        /// <summary>
        /// Instantiates a new NanosubscriptionRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public NanosubscriptionRequestBuilder(Dictionary<string, object> pathParameters, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/nanosubscription", pathParameters) { 
        }
        /// <summary>
        /// Instantiates a new NanosubscriptionRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public NanosubscriptionRequestBuilder(string rawUrl, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/nanosubscription", rawUrl) { 
        }
    }
}
