/*
 * Holds points as parallel X and Y arrays plus a Count. Nothing ties Count to the array lengths,
 * so X[i] and Y[i] pair up only for i below all three.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual.Shared
{
    public class Segmentation
    {
        [BsonIgnore]
        private readonly int count;
        [BsonIgnore]
        private readonly double[] x;
        [BsonIgnore]
        private readonly double[] y;

        [BsonElement]
        public int Count => count;
        [BsonElement]
        public double[] X => x;
        [BsonElement]
        public double[] Y => y;

        [BsonConstructor]
        public Segmentation(int count, double[] x, double[] y)
        {
            this.count = count;
            this.x = x;
            this.y = y;
        }
    }
}
