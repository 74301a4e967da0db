#pragma warning disable CS0618
using System;
using System.Collections.Generic;

namespace ServerClients.Models {
    /// <summary>
    /// A signed granted access token, as returned by a purchase
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class AccessToken : Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, Microsoft.Kiota.Abstractions.Serialization.IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The server-signed granted access token</summary>
        public global::ServerClients.Models.SignedEntityOfGrantedAccessToken SignableEntity { get; set; }
        /// <summary>Ed25519 signature of the serialized signable entity field contents</summary>
        public string Signature { get; set; }
        /// <summary>The public key that can be used to verify the signature</summary>
        public string SigningPubkey { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::ServerClients.Models.AccessToken"/> and sets the default values.
        /// </summary>
        public AccessToken() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.AccessToken"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.AccessToken CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ServerClients.Models.AccessToken();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"signableEntity", n => { SignableEntity = n.GetObjectValue<global::ServerClients.Models.SignedEntityOfGrantedAccessToken>(global::ServerClients.Models.SignedEntityOfGrantedAccessToken.CreateFromDiscriminatorValue); } },
                {"signature", n => { Signature = n.GetStringValue(); } },
                {"signingPubkey", n => { SigningPubkey = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteObjectValue<global::ServerClients.Models.SignedEntityOfGrantedAccessToken>("signableEntity", SignableEntity);
            writer.WriteStringValue("signature", Signature);
            writer.WriteStringValue("signingPubkey", SigningPubkey);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
