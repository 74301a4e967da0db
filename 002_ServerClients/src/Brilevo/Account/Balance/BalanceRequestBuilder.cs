using System.Collections.Generic;

namespace ServerClients.Brilevo.Account.Balance {
    /// <summary>
    /// Builds and executes requests for operations under \brilevo\account\Balance
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class BalanceRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder {
        /// <summary>
        /// Gets an item from the ServerClients.brilevo.account.Balance.item collection
        /// </summary>
        /// <param name="position">The payment account identifier for pool/account specific balance check</param>
        /// <returns>A <see cref="global::ServerClients.Brilevo.Account.Balance.Item.WithAccountItemRequestBuilder"/></returns>
        public global::ServerClients.Brilevo.Account.Balance.Item.WithAccountItemRequestBuilder this[string position] { get {
            // The parameters are copied so that adding the account does not change this builder's
            // own dictionary.
            var urlTplParams = new Dictionary<string, object>(PathParameters);
            // Add throws if an "account" key is already present, such as one carried down from a
            // parent builder's path parameters.
            urlTplParams.Add("account", position);
            return new global::ServerClients.Brilevo.Account.Balance.Item.WithAccountItemRequestBuilder(urlTplParams, RequestAdapter);
        } }
        /// <summary>
        /// Instantiates a new BalanceRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public BalanceRequestBuilder(Dictionary<string, object> pathParameters, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/account/Balance", pathParameters) { 
        }
        /// <summary>
        /// Instantiates a new BalanceRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public BalanceRequestBuilder(string rawUrl, Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/brilevo/account/Balance", rawUrl) { 
        }
    }
}
