#pragma warning disable CS0618
using System;
using System.Collections.Generic;

namespace ServerClients.Models {
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class RateLimiterStrategyCallCount : Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, Microsoft.Kiota.Abstractions.Serialization.IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The maximum number of calls</summary>
        public int? Count { get; set; }
        /// <summary>The type discriminator, "CallCount" for this strategy</summary>
        public string Type { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::ServerClients.Models.RateLimiterStrategyCallCount"/> and sets the default values.
        /// </summary>
        public RateLimiterStrategyCallCount() {
            AdditionalData = new Dictionary<string, object>();
            Type = "CallCount";
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.RateLimiterStrategyCallCount"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.RateLimiterStrategyCallCount CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ServerClients.Models.RateLimiterStrategyCallCount();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"$type", n => { Type = n.GetStringValue(); } },
                {"count", n => { Count = n.GetIntValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // The discriminator goes first: RateLimiterStrategy reads it to pick the alternative,
            // and readers that expect type metadata ahead of the other fields need it there.
            writer.WriteStringValue("$type", Type);
            writer.WriteIntValue("count", Count);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
