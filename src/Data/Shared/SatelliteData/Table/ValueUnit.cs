/*
 * A double with a long unit, immutable once built, written through its getters and restored
 * through the name-matched constructor.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Table
{
    public class ValueUnit
    {
        [BsonIgnore]
        private readonly double value;
        [BsonIgnore]
        private readonly long unit;

        [BsonElement]
        public double Value => value;
        [BsonElement]
        public long Unit => unit;

        [BsonConstructor]
        public ValueUnit(double value, long unit)
        {
            this.value = value;
            this.unit = unit;
        }
    }
}
