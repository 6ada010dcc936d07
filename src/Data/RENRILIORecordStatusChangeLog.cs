/*
 * One entry recording that an author set a record to a status at a given time, mapped for MongoDB
 * storage.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

using RENRILIO.CoreLib.Data.Enums;

namespace RENRILIO.CoreLib.Data
{
    public class RENRILIORecordStatusChangeLog
    {
        [BsonId]
        [BsonGuidRepresentation(MongoDB.Bson.GuidRepresentation.Standard)]
        public Guid LogId { get; set; }
        [BsonSerializer(typeof(RENRILIOId.Serilizer))]
        public RENRILIOId RecordId { get; set; }
        public RENRILIODataStatus Status { get; set; }
        [BsonDateTimeOptions(Representation = MongoDB.Bson.BsonType.Document)]
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Written as a string, so ulong values above long.MaxValue are kept rather than forced
        /// into a signed 64-bit number.
        /// </summary>
        [BsonRepresentation(MongoDB.Bson.BsonType.String)]
        public ulong Author { get; set; }

        /// <summary>
        /// A fresh random Guid keys each entry, so two logs with identical arguments are still
        /// separate documents.
        /// </summary>
        public RENRILIORecordStatusChangeLog(DateTime time, RENRILIOId recordId, ulong author, RENRILIODataStatus status)
        {
            LogId = Guid.NewGuid();
            this.RecordId = recordId;
            Timestamp = time;
            Author = author;
            Status = status;
        }
    }
}
