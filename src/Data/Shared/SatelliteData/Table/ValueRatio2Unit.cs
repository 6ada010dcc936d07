/*
 * Has the same three members and element names as ValueRatioUnit and ValueRangeUnit, so only the
 * class type tells them apart. Values are fixed at construction and restored through the
 * name-matched constructor.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Table
{
    public class ValueRatio2Unit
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
        public ValueRatio2Unit(double value1, double value2, long unit)
        {
            this.value1 = value1;
            this.value2 = value2;
            this.unit = unit;
        }
    }
}
