/*
 * Immutable bundle of five read-only collections of table values. For BSON, the backing fields are
 * ignored and each getter-only property is written as an element under its own name. On reading,
 * the driver binds stored elements to the marked constructor by matching parameter names, which is
 * the only way values get back in.
 */
using System.Collections.Generic;
using RENRILIO.CoreLib.Data.Shared.SatelliteData.Table;
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData
{
    public class Container
    {
        [BsonIgnore]
        private readonly IReadOnlyCollection<ValueConcept> valueConcepts;
        [BsonIgnore]
        private readonly IReadOnlyCollection<ValueUnit> valueUnits;
        [BsonIgnore]
        private readonly IReadOnlyCollection<ValueRangeUnit> valueRangeUnits;
        [BsonIgnore]
        private readonly IReadOnlyCollection<ValueRatioUnit> valueRatioUnits;
        [BsonIgnore]
        private readonly IReadOnlyCollection<ValueRatio2Unit> valueRatio2Units;

        [BsonElement]
        public IReadOnlyCollection<ValueConcept> ValueConcepts => valueConcepts;
        [BsonElement]
        public IReadOnlyCollection<ValueUnit> ValueUnits => valueUnits;
        [BsonElement]
        public IReadOnlyCollection<ValueRangeUnit> ValueRangeUnits => valueRangeUnits;
        [BsonElement]
        public IReadOnlyCollection<ValueRatioUnit> ValueRatioUnits => valueRatioUnits;
        [BsonElement]
        public IReadOnlyCollection<ValueRatio2Unit> ValueRatio2Units => valueRatio2Units;
        /// <summary>
        /// Renaming a parameter without its property breaks that binding. References are kept as
        /// given, so null passes through, and later changes to a mutable collection passed in show
        /// through the getters.
        /// </summary>
        [BsonConstructor]
        public Container(
            IReadOnlyCollection<ValueConcept> valueConcepts,
            IReadOnlyCollection<ValueUnit> valueUnits,
            IReadOnlyCollection<ValueRangeUnit> valueRangeUnits,
            IReadOnlyCollection<ValueRatioUnit> valueRatioUnits,
            IReadOnlyCollection<ValueRatio2Unit> valueRatio2Units)
        {
            this.valueConcepts = valueConcepts;
            this.valueUnits = valueUnits;
            this.valueRangeUnits = valueRangeUnits;
            this.valueRatioUnits = valueRatioUnits;
            this.valueRatio2Units = valueRatio2Units;
        }
    }
}
