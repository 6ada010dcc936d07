/*
 * Rectangle given by its top-left corner plus a width and height, stored as four doubles. The
 * right edge is TopLeftX + Width, so 10 and 30 give 40.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual.Shared
{
    public class Box
    {
        [BsonIgnore]
        private readonly double topLeftX;
        [BsonIgnore]
        private readonly double topLeftY;
        [BsonIgnore]
        private readonly double width;
        [BsonIgnore]
        private readonly double height;

        [BsonElement]
        public double TopLeftX => topLeftX;
        [BsonElement]
        public double TopLeftY => topLeftY;
        [BsonElement]
        public double Width => width;
        [BsonElement]
        public double Height => height;

        /// <summary>
        /// Values are kept unchecked, so zero or negative sizes pass through as given.
        /// </summary>
        [BsonConstructor]
        public Box(double topLeftX, double topLeftY, double width, double height)
        {
            this.topLeftX = topLeftX;
            this.topLeftY = topLeftY;
            this.width = width;
            this.height = height;
        }
    }
}
