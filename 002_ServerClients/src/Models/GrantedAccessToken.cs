#pragma warning disable CS0618
using System;
using System.Collections.Generic;

namespace ServerClients.Models {
    /// <summary>
    /// The access granted to a client account for a route
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class GrantedAccessToken : Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, Microsoft.Kiota.Abstractions.Serialization.IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The account access is granted to</summary>
        public string ClientAccount { get; set; }
        /// <summary>When the access expires, as a Unix timestamp</summary>
        public double? ExpirationUnixTimeStamp { get; set; }
        /// <summary>The identifier of the route access is granted to</summary>
        public string RouteId { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::ServerClients.Models.GrantedAccessToken"/> and sets the default values.
        /// </summary>
        public GrantedAccessToken() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.GrantedAccessToken"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.GrantedAccessToken CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ServerClients.Models.GrantedAccessToken();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"clientAccount", n => { ClientAccount = n.GetStringValue(); } },
                {"expirationUnixTimeStamp", n => { ExpirationUnixTimeStamp = n.GetDoubleValue(); } },
                {"routeId", n => { RouteId = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("clientAccount", ClientAccount);
            writer.WriteDoubleValue("expirationUnixTimeStamp", ExpirationUnixTimeStamp);
            writer.WriteStringValue("routeId", RouteId);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
