/*
 * MongoDB document linking an owner to a set of RENRILIOId entities, keyed by a Guid in standard
 * representation.
 */
using RENRILIO.CoreLib.Data;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;


namespace RENRILIO.CoreLib.EventBus
{
    public class RENRILIORecordsTreeFilter
    {
        [BsonId]
        [BsonGuidRepresentation(MongoDB.Bson.GuidRepresentation.Standard)]
        public Guid FilterId { get; set; }
        /// <summary>
        /// Stored as a string, so values above long.MaxValue fit despite BSON's signed 64-bit
        /// integers.
        /// </summary>
        [BsonRepresentation(MongoDB.Bson.BsonType.String)]
        public ulong OwnerId { get; set; }
        /// <summary>
        /// Starts as an empty HashSet, which ignores duplicate adds.
        /// </summary>
        [BsonSerializer(typeof(RENRILIOId.SerilizerIEnumerable))]
        public IEnumerable<RENRILIOId> Entities { get; set; } = new HashSet<RENRILIOId>();
    }
}
