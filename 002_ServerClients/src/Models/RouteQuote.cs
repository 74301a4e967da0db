#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using Microsoft.Kiota.Abstractions.Extensions;

namespace ServerClients.Models {
    /// <summary>
    /// A priced offer for access to one route
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class RouteQuote : Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, Microsoft.Kiota.Abstractions.Serialization.IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The payment currency, as the numeric value of the currency enum</summary>
        public int? Currency { get; set; }
        /// <summary>The price in micro units of the currency</summary>
        public long? MicroUnitPrice { get; set; }
        /// <summary>The pricingStrategy property</summary>
        public global::ServerClients.Models.PricingStrategy PricingStrategy { get; set; }
        /// <summary>The rate limits that apply to access bought with this quote</summary>
        public List<global::ServerClients.Models.RateLimiterStrategy> RateLimiterStrategies { get; set; }
        /// <summary>The identifier of the route the quote is for</summary>
        public string RouteId { get; set; }
        /// <summary>The account that receives the payment</summary>
        public string ServerFundsRecipient { get; set; }
        /// <summary>The end of the quote's validity, in Unix seconds</summary>
        public long? ValidityEndUnixTimestamp { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::ServerClients.Models.RouteQuote"/> and sets the default values.
        /// </summary>
        public RouteQuote() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.RouteQuote"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.RouteQuote CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ServerClients.Models.RouteQuote();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"currency", n => { Currency = n.GetIntValue(); } },
                {"microUnitPrice", n => { MicroUnitPrice = n.GetLongValue(); } },
                {"pricingStrategy", n => { PricingStrategy = n.GetObjectValue<global::ServerClients.Models.PricingStrategy>(global::ServerClients.Models.PricingStrategy.CreateFromDiscriminatorValue); } },
                {"rateLimiterStrategies", n => { RateLimiterStrategies = n.GetCollectionOfObjectValues<global::ServerClients.Models.RateLimiterStrategy>(global::ServerClients.Models.RateLimiterStrategy.CreateFromDiscriminatorValue)?.AsList(); } },
                {"routeId", n => { RouteId = n.GetStringValue(); } },
                {"serverFundsRecipient", n => { ServerFundsRecipient = n.GetStringValue(); } },
                {"validityEndUnixTimestamp", n => { ValidityEndUnixTimestamp = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteIntValue("currency", Currency);
            writer.WriteLongValue("microUnitPrice", MicroUnitPrice);
            writer.WriteObjectValue<global::ServerClients.Models.PricingStrategy>("pricingStrategy", PricingStrategy);
            writer.WriteCollectionOfObjectValues<global::ServerClients.Models.RateLimiterStrategy>("rateLimiterStrategies", RateLimiterStrategies);
            writer.WriteStringValue("routeId", RouteId);
            writer.WriteStringValue("serverFundsRecipient", ServerFundsRecipient);
            writer.WriteLongValue("validityEndUnixTimestamp", ValidityEndUnixTimestamp);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
