/*
 * Immutable double, int and long, serialized through the getters and rebuilt by the constructor,
 * whose parameter names match the properties so the driver can bind them.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Table
{
    public class ValueConcept
    {
        [BsonIgnore]
        private readonly double value;
        [BsonIgnore]
        private readonly int lib;
        [BsonIgnore]
        private readonly long id;

        [BsonElement]
        public double Value => value;
        [BsonElement]
        public int Lib => lib;
        [BsonElement]
        public long Id => id;

        [BsonConstructor]
        public ValueConcept(double value, int lib, long id)
        {
            this.value = value;
            this.lib = lib;
            this.id = id;
        }
    }
}
