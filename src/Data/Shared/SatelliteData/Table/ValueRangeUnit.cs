/*
 * Two doubles and a long unit, fixed at construction and serialized through the getters. The
 * constructor keeps Value1 and Value2 in the order given, without comparing or reordering them.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Table
{
    public class ValueRangeUnit
    {
        [BsonIgnore]
        private readonly double value1;
        [BsonIgnore]
        private readonly double value2;
        [BsonIgnore]
        private readonly long unit;

        [BsonElement]
        public double Value1 => value1;
        [BsonElement]
        public double Value2 => value2;
        [BsonElement]
        public long Unit => unit;

        [BsonConstructor]
        public ValueRangeUnit(double value1, double value2, long unit)
        {
            this.value1 = value1;
            this.value2 = value2;
            this.unit = unit;
        }
    }
}
