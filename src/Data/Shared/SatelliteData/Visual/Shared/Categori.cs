/*
 * Immutable category entry of an int, a long id and a name, written through the getters and
 * restored by the constructor that matches them by parameter name.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual.Shared
{
    public class Categori
    {
        [BsonIgnore]
        private readonly int lib;
        [BsonIgnore]
        private readonly long id;
        [BsonIgnore]
        private readonly string name;

        [BsonElement]
        public int Lib => lib;
        [BsonElement]
        public long Id => id;
        [BsonElement]
        public string Name => name;

        [BsonConstructor]
        public Categori(int lib, long id, string name)
        {
            this.lib = lib;
            this.id = id;
            this.name = name;
        }
    }
}
