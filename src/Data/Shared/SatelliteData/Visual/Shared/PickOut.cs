/*
 * Groups a serial and its name with a list of image data and a list of annotations, serialized
 * through the getters.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual.Shared
{
    public class PickOut
    {
        [BsonIgnore]
        private readonly string serial;
        [BsonIgnore]
        private readonly string serialName;
        [BsonIgnore]
        private readonly List<ImageData> imageDatas;
        [BsonIgnore]
        private readonly List<Anotation> anotations;

        [BsonElement]
        public string Serial => serial;
        [BsonElement]
        public string SerialName => serialName;
        [BsonElement]
        public List<ImageData> ImageDatas => imageDatas;
        [BsonElement]
        public List<Anotation> Anotations => anotations;

        /// <summary>
        /// Both lists are kept by reference and remain mutable, so later edits by the caller, or
        /// through ImageDatas and Anotations, change this object.
        /// </summary>
        [BsonConstructor]
        public PickOut(string serial, string serialName, List<ImageData> imageDatas, List<Anotation> anotations)
        {
            this.serial = serial;
            this.serialName = serialName;
            this.imageDatas = imageDatas;
            this.anotations = anotations;
        }
    }
}
