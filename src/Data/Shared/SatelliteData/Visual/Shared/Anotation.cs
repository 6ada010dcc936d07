/*
 * Immutable description of one annotation: two ints, a layer name, a category index, a list of
 * segmentations, a Box and an area. It is written through the getters and rebuilt by the
 * name-matched constructor.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual.Shared
{
    public class Anotation
    {
        [BsonIgnore]
        private readonly int id;
        [BsonIgnore]
        private readonly int isScrowd;
        [BsonIgnore]
        private readonly string layer;
        [BsonIgnore]
        private readonly int categoryIndex;
        [BsonIgnore]
        private readonly List<Segmentation> segmentations;
        [BsonIgnore]
        private readonly Box box;
        [BsonIgnore]
        private readonly double area;

        [BsonElement]
        public int Id => id;
        [BsonElement]
        public int IsScrowd => isScrowd;
        [BsonElement]
        public string Layer => layer;
        [BsonElement]
        public int CategoryIndex => categoryIndex;
        [BsonElement]
        public List<Segmentation> Segmentations => segmentations;
        [BsonElement]
        public Box Box => box;
        [BsonElement]
        public double Area => area;

        /// <summary>
        /// Area is stored as passed and is not derived from Box or the segmentations, so callers
        /// must keep them consistent. The list is held by reference and stays mutable, so changes
        /// through Segmentations or through the caller's list show in this object.
        /// </summary>
        [BsonConstructor]
        public Anotation(int id, int isScrowd, string layer, int categoryIndex, List<Segmentation> segmentations, Box box, double area)
        {
            this.id = id;
            this.isScrowd = isScrowd;
            this.layer = layer;
            this.categoryIndex = categoryIndex;
            this.segmentations = segmentations;

            this.box = box;
            this.area = area;
        }
    }
}
