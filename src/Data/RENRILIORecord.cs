/*
 * Defines the patient record, which is kept both as a MongoDB document shaped by the BSON
 * attributes on its properties and as a Tarantool tuple of five nested groups. The ReadTuple
 * constructor reads the tuple and GetTarantoolTuple writes it. The write form carries three
 * doubles more than the read form: the patient number and the creation and cancellation times as
 * Unix seconds, computed by GetPatientId and GetTime. Ids travel through RENRILIOId's serializers
 * and byte arrays, and times travel as ticks that are read back as UTC. Check appends one message
 * per missing id to a caller's builder, and the nested classes are the shapes that aggregation
 * results are read into.
 */
using System;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using ProGaudi.Tarantool.Client.Model;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Data.Extensions;

using ReadTuple = ProGaudi.Tarantool.Client.Model.TarantoolTuple<
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<ulong, ulong?, ulong?, ulong?>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<long, long>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<long, byte[], long>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<ulong?, double?, double?, double?, double?, byte[]>>;
using WriteTuple = ProGaudi.Tarantool.Client.Model.TarantoolTuple<
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<ulong, ulong?, ulong?, ulong?, double, double, double>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<long, long>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<long, byte[], long>,
    ProGaudi.Tarantool.Client.Model.TarantoolTuple<ulong?, double?, double?, double?, double?, byte[]>>;

namespace RENRILIO.CoreLib.Data
{
    /// <summary>
    /// One node of a patient's record tree. Id is the document's _id; a header is the record whose
    /// HeaderId is its own Id, and every record of a tree shares the root's RootId.
    /// </summary>
    public class RENRILIORecord
    {
        /// <summary>
        /// Each id property names RENRILIOId's serializer, or its nullable form for StartId and
        /// ParentId, so ids are stored in whatever form those serializers write and queries must
        /// compare against that form.
        /// </summary>
        [BsonSerializer(typeof(RENRILIOId.Serilizer))]
        public RENRILIOId Id { get; set; }
        [BsonSerializer(typeof(RENRILIOId.Serilizer))]
        public RENRILIOId EndId { get; set; }
        [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
        public RENRILIOId? StartId { get; set; }
        [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
        public RENRILIOId? ParentId { get; set; }
        [BsonSerializer(typeof(RENRILIOId.Serilizer))]
        public RENRILIOId HeaderId { get; set; }
        [BsonSerializer(typeof(RENRILIOId.Serilizer))]
        public RENRILIOId RootId { get; set; }
        public ulong PatientId { get; set; }
        /// <summary>
        /// Stored as a string: the doctors' statistic matches and parses it as one.
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        public ulong? DoctorId { get; set; }
        public ulong? ClinicId { get; set; }
        public ulong? DepartmentId { get; set; }
        public ulong? Level { get; set; }
        public byte[] Value { get; set; }
        [BsonSerializer(typeof(ParsingPromt.Serilizer))]
        public ParsingPromt ParsingPromt { get; set; }
        /// <summary>
        /// In the Tarantool tuple, Status and Type are written as their enum values cast to long
        /// and are mapped back by GetDataStatus and GetDataType on read.
        /// </summary>
        public RENRILIODataStatus Status { get; set; }
        public RENRILIODataType Type { get; set; }
        /// <summary>
        /// Stored as { DateTime, Ticks }: the charts read "CreationTime.DateTime".
        /// </summary>
        [BsonDateTimeOptions(Representation = BsonType.Document)]
        public DateTime CreationTime { get; set; }
        [BsonDateTimeOptions(Representation = BsonType.Document)]
        public DateTime CancellationTime { get; set; }
        public double? ValueA { get; set; }
        public double? ValueB { get; set; }
        public double? ValueC { get; set; }
        public double? ValueD { get; set; }
        public BsonDocument BsonValue { get; set; }

        /// <summary>
        /// BsonIgnore keeps this derived flag out of documents; it holds only when HeaderId was set
        /// to the record's own Id.
        /// </summary>
        [BsonIgnore]
        public bool IsHeader => HeaderId == Id;

        /// <summary>
        /// A new record is created now and stays in force until cancelled: the mask query takes
        /// records cancelled at or after its moment.
        /// </summary>
        public RENRILIORecord()
        {
            // Every construction through this constructor makes a fresh Id, so a caller can point
            // HeaderId or RootId at the record itself only once the object exists.
            Id = RENRILIOId.CreateNew();
            CreationTime = DateTime.UtcNow;
            // MaxValue marks a record not yet cancelled; through GetTime it becomes about
            // 253,402,300,800 Unix seconds, later than any real cancellation time.
            CancellationTime = DateTime.MaxValue;
        }

        /// <summary>
        /// A one-record tree holding the document: its own header and root.
        /// </summary>
        public RENRILIORecord(BsonDocument bsonDocument) : this()
        {
            // These are set after the chained constructor has made Id, so the record heads and
            // roots its own one-node tree.
            BsonValue = bsonDocument;
            HeaderId = Id;
            RootId = Id;
        }

        /// <summary>
        /// Rebuilds a record from the five groups of a stored tuple. The groups are: the ids as
        /// byte arrays; patient, doctor, clinic and department; type and creation ticks; status,
        /// value and cancellation ticks; then level, the four values and the parsing prompt. This
        /// constructor does not chain to the parameterless one, so no new Id or times are made and
        /// every field comes from the tuple.
        /// </summary>
        public RENRILIORecord(ReadTuple tuple)
        {
            Id = new RENRILIOId(tuple.Item1.Item1);
            EndId = new RENRILIOId(tuple.Item1.Item2);
            // An absent StartId or ParentId arrives as a null byte array and stays null instead of
            // being wrapped in a RENRILIOId.
            StartId = tuple.Item1.Item3 == null ? null : new RENRILIOId(tuple.Item1.Item3);
            ParentId = tuple.Item1.Item4 == null ? null : new RENRILIOId(tuple.Item1.Item4);
            HeaderId = new RENRILIOId(tuple.Item1.Item5);
            RootId = new RENRILIOId(tuple.Item1.Item6);
            PatientId = tuple.Item2.Item1;
            DoctorId = tuple.Item2.Item2;
            ClinicId = tuple.Item2.Item3;
            DepartmentId = tuple.Item2.Item4;
            Type = tuple.Item3.Item1.GetDataType();
            // Times are stored as raw DateTime ticks and are read back with Kind Utc, so the round
            // trip keeps the tick value exactly.
            CreationTime = new DateTime(tuple.Item3.Item2, DateTimeKind.Utc);
            Status = tuple.Item4.Item1.GetDataStatus();
            Value = tuple.Item4.Item2;
            CancellationTime = new DateTime(tuple.Item4.Item3, DateTimeKind.Utc);
            Level = tuple.Item5.Item1;
            ValueA = tuple.Item5.Item2;
            ValueB = tuple.Item5.Item3;
            ValueC = tuple.Item5.Item4;
            ValueD = tuple.Item5.Item5;
            // A null prompt field is read as an empty byte array, so a record read from Tarantool
            // always has a ParsingPromt built from bytes.
            ParsingPromt = new ParsingPromt(tuple.Item5.Item6 ?? Array.Empty<byte>());
        }

        /// <summary>
        /// Produces the WriteTuple, which differs from ReadTuple only in its second group: after
        /// the four owner numbers come the patient number as a double and the creation and
        /// cancellation times as Unix seconds. For a record created one minute after the Unix epoch
        /// and not cancelled, those two times are 60 and about 253,402,300,800, while groups three
        /// and four still carry the exact ticks.
        /// </summary>
        public WriteTuple GetTarantoolTuple() => TarantoolTuple.Create(
            TarantoolTuple.Create(Id.ToByteArray(), EndId.ToByteArray(), StartId?.ToByteArray(), ParentId?.ToByteArray(), HeaderId.ToByteArray(), RootId.ToByteArray()),
            TarantoolTuple.Create(PatientId, DoctorId, ClinicId, DepartmentId, GetPatientId(PatientId), GetTime(CreationTime), GetTime(CancellationTime)),
            TarantoolTuple.Create((long)Type, CreationTime.Ticks),
            TarantoolTuple.Create((long)Status, Value, CancellationTime.Ticks),
            TarantoolTuple.Create(Level, ValueA, ValueB, ValueC, ValueD, ParsingPromt.ToByteArray()));

        /// <summary>
        /// Seconds since the Unix epoch, the numeric time form the Tarantool functions index.
        /// </summary>
        public static double GetTime(DateTime time) => (time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

        /// <summary>
        /// Widens the patient number to a double for the tuple's numeric field. Above 2^53, that is
        /// 9,007,199,254,740,992, neighbouring numbers can share one double, while the ulong beside
        /// it in the tuple stays exact.
        /// </summary>
        public static double GetPatientId(ulong patientId) => patientId;

        /// <summary>
        /// Appends a line for each id the record must have and lacks; the header only when
        /// errorOnNoHeader.
        /// </summary>
        public void Check(StringBuilder errors, bool errorOnNoHeader)
        {
            // Each missing id adds its own line and nothing is thrown, so one record can
            // contribute several lines and the caller decides what a non-empty builder means.
            if (Id.IsEmpty)
                errors.AppendLine("record has no Id; ");
            if (EndId.IsEmpty)
                errors.AppendLine($"record {Id.Value} has no EndId; ");
            if (RootId.IsEmpty)
                errors.AppendLine($"record {Id.Value} has no RootId; ");
            // With errorOnNoHeader false, an empty HeaderId passes, while Id, EndId and RootId are
            // checked on every call.
            if (errorOnNoHeader && HeaderId.IsEmpty)
                errors.AppendLine($"record {Id.Value} has no HeaderId; ");
        }

        #region Nested Types
        /// <summary>
        /// The record's data as the lite pipelines carry it, marked Target or Assistant.
        /// </summary>
        public class RENRILIORecordLite
        {
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId Id { get; set; }
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId IdForUnwind { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? StartId { get; set; }
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId EndId { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? ParentId { get; set; }
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId HeaderId { get; set; }
            public ulong? ClinicId { get; set; }
            public ulong? DepartmentId { get; set; }
            public ulong PatientId { get; set; }
            [BsonRepresentation(BsonType.String)]
            public ulong? DoctorId { get; set; }
            public byte[] Value { get; set; }
            [BsonSerializer(typeof(ParsingPromt.Serilizer))]
            public ParsingPromt ParsingPromt { get; set; }
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId RootId { get; set; }
            public ulong? Level { get; set; }
            public RENRILIODataStatus Status { get; set; }
            [BsonDateTimeOptions(Representation = BsonType.Document)]
            public DateTime CreationTime { get; set; }
            [BsonDateTimeOptions(Representation = BsonType.Document)]
            public DateTime CancellationTime { get; set; }
            public double? ValueA { get; set; }
            public double? ValueB { get; set; }
            public double? ValueC { get; set; }
            public double? ValueD { get; set; }
            public BsonDocument BsonValue { get; set; }
            public RENRILIORecordAdditionalStatus AdditionalStatus { get; set; }
        }

        /// <summary>
        /// Uses the same Records field as RENRILIORecordGrouping but holds one lite record, the
        /// shape each document takes after that array is unwound.
        /// </summary>
        public class RENRILIORecordLiteGroupingUnwinded
        {
            public RENRILIORecordLite Records { get; set; }
        }

        public class RENRILIORecordGrouping
        {
            public RENRILIORecordLite[] Records { get; set; }
            public double? AverageLevel { get; set; }
        }

        public class RENRILIORecordRootIdProjection
        {
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId RootIds { get; set; }
            public double? AverageLevel { get; set; }
        }

        public class RENRILIORecordLookupByRootIdProjection
        {
            public RENRILIORecord[] Records { get; set; }
        }

        /// <summary>
        /// The single-record counterpart of the lookup projection above, for documents whose
        /// Records array has been unwound.
        /// </summary>
        public class RENRILIORecordLookupByRootIdUnwindProjection
        {
            public RENRILIORecord Records { get; set; }
        }

        /// <summary>
        /// _id is read as an int, so the stage producing this shape must group on an integer key
        /// such as a constant, not on an id or a string.
        /// </summary>
        public class RENRILIORecordLookupByRootIdCountProjection
        {
            public int _id { get; set; }
            public long Count { get; set; }
        }

        /// <summary>
        /// One statistics row: Id is the doctor for the per-doctor requests, EndId the entity for
        /// the others.
        /// </summary>
        public class RENRILIORecordEntityProjection
        {
            /// <summary>
            /// Id carries the string representation like DoctorId on the record, so a doctor key
            /// grouped from the stored field reads back into this ulong.
            /// </summary>
            [BsonRepresentation(BsonType.String)]
            public ulong? Id { get; set; }
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId EndId { get; set; }
            public int Count { get; set; }
            public double? Value1 { get; set; }
        }

        public class RENRILIORecordPatientsCounterGrouping
        {
            [BsonRepresentation(BsonType.String)]
            public ulong? DoctorId { get; set; }
            public ulong PatientId { get; set; }
        }

        public class RENRILIORecordStartIdsCounterGrouping
        {
            [BsonRepresentation(BsonType.String)]
            public ulong? DoctorId { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? StartId { get; set; }
        }

        public class RENRILIORecordBsonProjection
        {
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId Id { get; set; }
            public BsonDocument BsonValue { get; set; }
        }

        /// <summary>
        /// The grouping keys repeat the record fields' serializers and representations, so a key
        /// built from stored fields reads back into these properties.
        /// </summary>
        public class ValueAEndIdStartIdGroupingKey
        {
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId EndId { get; set; }
            public double? ValueA { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? StartId { get; set; }
        }

        public class ValueAEndIdGroupingKey
        {
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId EndId { get; set; }
            public double? ValueA { get; set; }
        }

        public class EndIdStartIdGroupingKey
        {
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId EndId { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? StartId { get; set; }
        }

        public class DoctorPatientGroupingKey
        {
            [BsonRepresentation(BsonType.String)]
            public ulong? DoctorId { get; set; }
            public ulong PatientId { get; set; }
        }

        public class DoctorStartIdGroupingKey
        {
            [BsonRepresentation(BsonType.String)]
            public ulong? DoctorId { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? StartId { get; set; }
        }
        #endregion
    }
}
