using System;
using System.Collections.Generic;

namespace ServerClients.Models {
    [System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class SignedEntityOfGrantedAccessToken : Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, Microsoft.Kiota.Abstractions.Serialization.IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Represents, for serialization, an object an attestion is made about</summary>
        public GrantedAccessToken SignableEntity { get; set; }
        /// <summary>Ed25519 signature of the serialized signable entity field contents</summary>
        public string Signature { get; set; }
        /// <summary>The public key that can be used to verify the signature</summary>
        public string SigningPubkey { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::ServerClients.Models.SignedEntityOfGrantedAccessToken"/> and sets the default values.
        /// </summary>
        public SignedEntityOfGrantedAccessToken() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.SignedEntityOfGrantedAccessToken"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.SignedEntityOfGrantedAccessToken CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ServerClients.Models.SignedEntityOfGrantedAccessToken();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"signableEntity", n => { SignableEntity = n.GetObjectValue<global::ServerClients.Models.GrantedAccessToken>(global::ServerClients.Models.GrantedAccessToken.CreateFromDiscriminatorValue); } },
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
            writer.WriteObjectValue<global::ServerClients.Models.GrantedAccessToken>("signableEntity", SignableEntity);
            writer.WriteStringValue("signature", Signature);
            writer.WriteStringValue("signingPubkey", SigningPubkey);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace ServerClients.Models {
    [System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class SignedEntityOfRouteQuote : Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, Microsoft.Kiota.Abstractions.Serialization.IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Represents, for serialization, an object an attestion is made about</summary>
        public RouteQuote SignableEntity { get; set; }
        /// <summary>Ed25519 signature of the serialized signable entity field contents</summary>
        public string Signature { get; set; }
        /// <summary>The public key that can be used to verify the signature</summary>
        public string SigningPubkey { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::ServerClients.Models.SignedEntityOfRouteQuote"/> and sets the default values.
        /// </summary>
        public SignedEntityOfRouteQuote() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.SignedEntityOfRouteQuote"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.SignedEntityOfRouteQuote CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ServerClients.Models.SignedEntityOfRouteQuote();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"signableEntity", n => { SignableEntity = n.GetObjectValue<global::ServerClients.Models.RouteQuote>(global::ServerClients.Models.RouteQuote.CreateFromDiscriminatorValue); } },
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
            writer.WriteObjectValue<global::ServerClients.Models.RouteQuote>("signableEntity", SignableEntity);
            writer.WriteStringValue("signature", Signature);
            writer.WriteStringValue("signingPubkey", SigningPubkey);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace ServerClients.Models {
    [System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class WeatherForecast : Microsoft.Kiota.Abstractions.Serialization.IParsable {
        public DateTimeOffset? Date { get; set; }
        public string Summary { get; set; }
        public int? TemperatureC { get; set; }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.WeatherForecast"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.WeatherForecast CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::ServerClients.Models.WeatherForecast();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"date", n => { Date = n.GetDateTimeOffsetValue(); } },
                {"summary", n => { Summary = n.GetStringValue(); } },
                {"temperatureC", n => { TemperatureC = n.GetIntValue(); } },
                {"temperatureF", n => { TemperatureF = n.GetIntValue(); } },
            };
        }
        public int? TemperatureF { get; private set; }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteDateTimeOffsetValue("date", Date);
            writer.WriteStringValue("summary", Summary);
            writer.WriteIntValue("temperatureC", TemperatureC);
        }
    }
}
