using System.Collections.Generic;

namespace ServerClients.Brilevo {
    /// <summary>
    /// Builds and executes requests for operations under \brilevo
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class BrilevoRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder {
        /// <summary>The account property</summary>
        public global::ServerClients.Brilevo.Account.AccountRequestBuilder Account { get => new global::ServerClients.Brilevo.Account.AccountRequestBuilder(PathParameters, RequestAdapter); }
        /// <summary>The nanosubscription property</summary>
        public global::ServerClients.Brilevo.Nanosubscription.NanosubscriptionRequestBuilder Nanosubscription { get => new global::ServerClients.Brilevo.Nanosubscription.NanosubscriptionRequestBuilder(PathParameters, RequestAdapter); }
        /// <summary>The quote property</summary>
        public global::ServerClients.Brilevo.Quote.QuoteRequestBuilder Quote { get => new global::ServerClients.Brilevo.Quote.QuoteRequestBuilder(PathParameters, RequestAdapter); }
        /// <summary>The routes property</summary>
        public global::ServerClients.Brilevo.Routes.RoutesRequestBuilder Routes { get => new global::ServerClients.Brilevo.Routes.RoutesRequestBuilder(PathParameters, RequestAdapter); }
        /// <summary>
        /// Instantiates a new BrilevoRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public BrilevoRequestBuilder(Dictionary<string, object> pathParameters, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo", pathParameters) { 
        }
        /// <summary>
        /// Instantiates a new BrilevoRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public BrilevoRequestBuilder(string rawUrl, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo", rawUrl) { 
        }
    }
}
