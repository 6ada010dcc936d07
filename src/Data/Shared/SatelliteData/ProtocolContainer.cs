/*
 * Wraps one read-only collection of visual data for BSON; it is written through the getter and
 * restored by the constructor whose parameter name matches it.
 */
using System.Collections.Generic;
using RENRILIO.CoreLib.Data.Shared.SatelliteData.Visual;
using MongoDB.Bson.Serialization.Attributes;

namespace RENRILIO.CoreLib.Data.Shared.SatelliteData
{
    public class ProtocolContainer
    {
        [BsonIgnore]
        private readonly IReadOnlyCollection<VisualData> visualDatas;
        [BsonElement]
        public IReadOnlyCollection<VisualData> VisualDatas => visualDatas;

        [BsonConstructor]
        public ProtocolContainer(IReadOnlyCollection<VisualData> visualDatas)
        {
            this.visualDatas = visualDatas;
        }
    }
}
