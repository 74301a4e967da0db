/*
 * Models a rate-limiter strategy that arrives in one of seven shapes, told apart by a "$type"
 * discriminator. CreateFromDiscriminatorValue reads that discriminator and creates only the
 * matching alternative. GetFieldDeserializers then gives the parser that alternative's own field
 * map, so the remaining fields land in the chosen object. Serialize writes whichever alternative
 * is set. GetFieldDeserializers and Serialize test the alternatives in the same fixed order, so if
 * a caller sets more than one, only the first non-null one in that order is read into or written.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;

namespace ServerClients.Models {
    /// <summary>
    /// Composed type wrapper for classes <see cref="global::ServerClients.Models.RateLimiterStrategyCallCount"/>, <see cref="global::ServerClients.Models.RateLimiterStrategyCallRate"/>, <see cref="global::ServerClients.Models.RateLimiterStrategyCredit"/>, <see cref="global::ServerClients.Models.RateLimiterStrategyDataLimitDownload"/>, <see cref="global::ServerClients.Models.RateLimiterStrategyDataLimitUpload"/>, <see cref="global::ServerClients.Models.RateLimiterStrategyStreamRateDownload"/>, <see cref="global::ServerClients.Models.RateLimiterStrategyStreamRateUpload"/>
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class RateLimiterStrategy : Microsoft.Kiota.Abstractions.Serialization.IComposedTypeWrapper, Microsoft.Kiota.Abstractions.Serialization.IParsable {
        /// <summary>Composed type representation for type <see cref="global::ServerClients.Models.RateLimiterStrategyCallCount"/></summary>
        public global::ServerClients.Models.RateLimiterStrategyCallCount RateLimiterStrategyCallCount { get; set; }
        /// <summary>Composed type representation for type <see cref="global::ServerClients.Models.RateLimiterStrategyCallRate"/></summary>
        public global::ServerClients.Models.RateLimiterStrategyCallRate RateLimiterStrategyCallRate { get; set; }
        /// <summary>Composed type representation for type <see cref="global::ServerClients.Models.RateLimiterStrategyCredit"/></summary>
        public global::ServerClients.Models.RateLimiterStrategyCredit RateLimiterStrategyCredit { get; set; }
        /// <summary>Composed type representation for type <see cref="global::ServerClients.Models.RateLimiterStrategyDataLimitDownload"/></summary>
        public global::ServerClients.Models.RateLimiterStrategyDataLimitDownload RateLimiterStrategyDataLimitDownload { get; set; }
        /// <summary>Composed type representation for type <see cref="global::ServerClients.Models.RateLimiterStrategyDataLimitUpload"/></summary>
        public global::ServerClients.Models.RateLimiterStrategyDataLimitUpload RateLimiterStrategyDataLimitUpload { get; set; }
        /// <summary>Composed type representation for type <see cref="global::ServerClients.Models.RateLimiterStrategyStreamRateDownload"/></summary>
        public global::ServerClients.Models.RateLimiterStrategyStreamRateDownload RateLimiterStrategyStreamRateDownload { get; set; }
        /// <summary>Composed type representation for type <see cref="global::ServerClients.Models.RateLimiterStrategyStreamRateUpload"/></summary>
        public global::ServerClients.Models.RateLimiterStrategyStreamRateUpload RateLimiterStrategyStreamRateUpload { get; set; }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::ServerClients.Models.RateLimiterStrategy"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::ServerClients.Models.RateLimiterStrategy CreateFromDiscriminatorValue(Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // A null parse node throws before any field is read.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            // The null-conditional turns a missing "$type" child into a null mappingValue instead
            // of an exception, and a null value matches none of the branches below.
            var mappingValue = parseNode.GetChildNode("$type")?.GetStringValue();
            // The wrapper is created before matching, so an unmatched discriminator still returns
            // a non-null wrapper rather than null.
            var result = new global::ServerClients.Models.RateLimiterStrategy();
            // A missing or unknown discriminator leaves every alternative null, so the strategy is
            // read as empty rather than failing the whole response.
            if("CallCount".Equals(mappingValue, StringComparison.OrdinalIgnoreCase)) {
                // The match is ordinal and case-insensitive, so "callcount" or "CALLCOUNT" also
                // select this branch. The new object holds only its constructor defaults here, and
                // its count is filled later through GetFieldDeserializers.
                result.RateLimiterStrategyCallCount = new global::ServerClients.Models.RateLimiterStrategyCallCount();
            }
            else if("CallRate".Equals(mappingValue, StringComparison.OrdinalIgnoreCase)) {
                // Each branch, like this one, creates an empty alternative whose constructor sets
                // Type to its discriminator name, so Type is correct even before the "$type" field
                // is parsed again.
                result.RateLimiterStrategyCallRate = new global::ServerClients.Models.RateLimiterStrategyCallRate();
            }
            else if("Credit".Equals(mappingValue, StringComparison.OrdinalIgnoreCase)) {
                result.RateLimiterStrategyCredit = new global::ServerClients.Models.RateLimiterStrategyCredit();
            }
            else if("DataLimitDownload".Equals(mappingValue, StringComparison.OrdinalIgnoreCase)) {
                result.RateLimiterStrategyDataLimitDownload = new global::ServerClients.Models.RateLimiterStrategyDataLimitDownload();
            }
            else if("DataLimitUpload".Equals(mappingValue, StringComparison.OrdinalIgnoreCase)) {
                result.RateLimiterStrategyDataLimitUpload = new global::ServerClients.Models.RateLimiterStrategyDataLimitUpload();
            }
            else if("StreamRateDownload".Equals(mappingValue, StringComparison.OrdinalIgnoreCase)) {
                result.RateLimiterStrategyStreamRateDownload = new global::ServerClients.Models.RateLimiterStrategyStreamRateDownload();
            }
            else if("StreamRateUpload".Equals(mappingValue, StringComparison.OrdinalIgnoreCase)) {
                result.RateLimiterStrategyStreamRateUpload = new global::ServerClients.Models.RateLimiterStrategyStreamRateUpload();
            }
            // No field values have been read yet; at most one alternative is non-null, and it is
            // still empty.
            return result;
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary<string, Action<IParseNode>></returns>
        public virtual IDictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // The parser calls this after CreateFromDiscriminatorValue, so the non-null
            // alternative decides which keys are recognized. For example, "$type": "CallRate"
            // yields a map for "$type", "maxCalls" and "windowSeconds", whose setters write into
            // RateLimiterStrategyCallRate and not into this wrapper.
            if(RateLimiterStrategyCallCount != null) {
                return RateLimiterStrategyCallCount.GetFieldDeserializers();
            }
            else if(RateLimiterStrategyCallRate != null) {
                return RateLimiterStrategyCallRate.GetFieldDeserializers();
            }
            else if(RateLimiterStrategyCredit != null) {
                return RateLimiterStrategyCredit.GetFieldDeserializers();
            }
            else if(RateLimiterStrategyDataLimitDownload != null) {
                // Every alternative, including the ones from here down, is tested in the same
                // order as in Serialize, so reading and writing agree on which alternative counts
                // when several are set.
                return RateLimiterStrategyDataLimitDownload.GetFieldDeserializers();
            }
            else if(RateLimiterStrategyDataLimitUpload != null) {
                return RateLimiterStrategyDataLimitUpload.GetFieldDeserializers();
            }
            else if(RateLimiterStrategyStreamRateDownload != null) {
                return RateLimiterStrategyStreamRateDownload.GetFieldDeserializers();
            }
            else if(RateLimiterStrategyStreamRateUpload != null) {
                return RateLimiterStrategyStreamRateUpload.GetFieldDeserializers();
            }
            // With no alternative set, an empty map is returned, so no key on the node is bound to
            // anything and its values are dropped.
            return new Dictionary<string, Action<Microsoft.Kiota.Abstractions.Serialization.IParseNode>>();
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer throws before anything is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // Passing a null key writes the alternative's fields directly into the current object
            // rather than under a named property. For CallCount that means "$type" and then
            // "count" appear at this level, which matches the flat shape
            // CreateFromDiscriminatorValue expects when reading it back.
            if(RateLimiterStrategyCallCount != null) {
                writer.WriteObjectValue<global::ServerClients.Models.RateLimiterStrategyCallCount>(null, RateLimiterStrategyCallCount);
            }
            else if(RateLimiterStrategyCallRate != null) {
                writer.WriteObjectValue<global::ServerClients.Models.RateLimiterStrategyCallRate>(null, RateLimiterStrategyCallRate);
            }
            else if(RateLimiterStrategyCredit != null) {
                writer.WriteObjectValue<global::ServerClients.Models.RateLimiterStrategyCredit>(null, RateLimiterStrategyCredit);
            }
            else if(RateLimiterStrategyDataLimitDownload != null) {
                writer.WriteObjectValue<global::ServerClients.Models.RateLimiterStrategyDataLimitDownload>(null, RateLimiterStrategyDataLimitDownload);
            }
            else if(RateLimiterStrategyDataLimitUpload != null) {
                // The data-limit and stream-rate alternatives follow the same pattern, and each
                // one delegates to its own Serialize to write its fields.
                writer.WriteObjectValue<global::ServerClients.Models.RateLimiterStrategyDataLimitUpload>(null, RateLimiterStrategyDataLimitUpload);
            }
            else if(RateLimiterStrategyStreamRateDownload != null) {
                writer.WriteObjectValue<global::ServerClients.Models.RateLimiterStrategyStreamRateDownload>(null, RateLimiterStrategyStreamRateDownload);
            }
            else if(RateLimiterStrategyStreamRateUpload != null) {
                // When every alternative is null, no branch matches and nothing at all is written
                // for this strategy.
                writer.WriteObjectValue<global::ServerClients.Models.RateLimiterStrategyStreamRateUpload>(null, RateLimiterStrategyStreamRateUpload);
            }
        }
    }
}
#pragma warning restore CS0618
