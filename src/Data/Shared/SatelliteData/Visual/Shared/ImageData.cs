/*
 * Describes one image by layer, long width and height, and name; it is immutable once built and
 * serialized through the getters.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual.Shared
{
    public class ImageData
    {
        [BsonIgnore]
        private readonly string layer;
        [BsonIgnore]
        private readonly long width;
        [BsonIgnore]
        private readonly long height;
        [BsonIgnore]
        private readonly string name;

        [BsonElement]
        public string Layer => layer;
        [BsonElement]
        public long Width => width;
        [BsonElement]
        public long Height => height;
        [BsonElement]
        public string Name => name;

        /// <summary>
        /// Nothing is checked here: null strings and zero or negative sizes are stored as given,
        /// and the driver binds stored elements to these parameters by name.
        /// </summary>
        [BsonConstructor]
        public ImageData(string layer, long width, long height, string name)
        {
            this.layer = layer;
            this.width = width;
            this.height = height;
            this.name = name;
        }
    }
}
