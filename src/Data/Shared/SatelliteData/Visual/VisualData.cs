/*
 * Root of the visual tree: a path string, categories, and pick-outs that each hold images and
 * annotations, with each annotation carrying a Box and segmentations. ProtocolContainer holds a
 * collection of these.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual.Shared;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual
{
    public class VisualData
    {
        [BsonIgnore]
        private readonly string pathToOrigin;
        [BsonIgnore]
        private readonly List<Categori> categories;
        [BsonIgnore]
        private readonly List<PickOut> pickOuts;

        [BsonElement]
        public string PathToOrigin => pathToOrigin;
        [BsonElement]
        public List<Categori> Categories => categories;
        [BsonElement]
        public List<PickOut> PickOuts => pickOuts;

        /// <summary>
        /// Both lists are stored by reference without checks, and null passes through.
        /// </summary>
        [BsonConstructor]
        public VisualData(string pathToOrigin, List<Categori> categories, List<PickOut> pickOuts)
        {
            this.pathToOrigin = pathToOrigin;
            this.categories = categories;
            this.pickOuts = pickOuts;
        }
    }
}
