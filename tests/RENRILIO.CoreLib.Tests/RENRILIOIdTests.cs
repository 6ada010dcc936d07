/*
 * Checks the binary form of RENRILIOId and ParsingPromt and the BSON serializers built on it. Each
 * id kind (one ulong, a ulong list, a Guid and an ObjectId) survives ToByteArray and the byte
 * constructor, and malformed input is refused. The serializer attributes on Holder round-trip a
 * whole document through BSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums.Promts;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    public class RENRILIOIdTests
    {
        /// <summary>
        /// One property per serializer. Missing is left null to check how the nullable serializer
        /// writes an absent value.
        /// </summary>
        private class Holder
        {
            [BsonSerializer(typeof(RENRILIOId.Serilizer))]
            public RENRILIOId Single { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? Present { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerNullable))]
            public RENRILIOId? Missing { get; set; }
            [BsonSerializer(typeof(RENRILIOId.SerilizerIEnumerable))]
            public IEnumerable<RENRILIOId> Sequence { get; set; }
            [BsonSerializer(typeof(ParsingPromt.Serilizer))]
            public ParsingPromt Promt { get; set; }
        }

        [Fact]
        public void Ids_RoundTripThroughBytesAndValue()
        {
            var guid = Guid.NewGuid();
            var objectId = ObjectId.GenerateNewId();
            // Equality after the round trip is checked for each constructor kind in turn.
            foreach (var id in new[] { new RENRILIOId(42), new RENRILIOId(1, 2, 3), new RENRILIOId(guid), new RENRILIOId(objectId) })
                Assert.Equal(id, new RENRILIOId(id.ToByteArray()));

            Assert.Equal(9, new RENRILIOId(42).ToByteArray().Length);
            Assert.Equal(17, new RENRILIOId(guid).ToByteArray().Length);
            Assert.Equal("42", new RENRILIOId(42).Value);
            Assert.Equal("[1,2,3]", new RENRILIOId(1, 2, 3).Value);
            Assert.Equal(guid.ToString(), new RENRILIOId(guid).Value);
            Assert.Equal(objectId.ToString(), new RENRILIOId(objectId).Value);
            // A list id gives its numbers back in order. A Guid id is not a single ulong, so
            // TryGetUlong reports false.
            Assert.True(new RENRILIOId(1, 2, 3).TryGetUlongList(out var list));
            Assert.Equal(new ulong[] { 1, 2, 3 }, list);
            Assert.False(new RENRILIOId(guid).TryGetUlong(out _));
        }

        [Fact]
        public void Ids_RejectBadBytes()
        {
            // Byte arrays of a wrong size or layout and an empty ulong list throw
            // ArgumentException. An id that holds no value throws BadIdException only when it is
            // converted to bytes.
            Assert.Throws<ArgumentException>(() => new RENRILIOId(new byte[] { 1, 2, 3 }));
            Assert.Throws<ArgumentException>(() => new RENRILIOId(new byte[] { 0, 1 }));
            Assert.Throws<ArgumentException>(() => new RENRILIOId(new byte[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 1 }));
            Assert.Throws<ArgumentException>(() => new RENRILIOId(new byte[] { 9, 0 }));
            Assert.Throws<ArgumentException>(() => new RENRILIOId(Array.Empty<ulong>()));
            Assert.Throws<RENRILIOId.BadIdException>(() => default(RENRILIOId).ToByteArray());
        }

        [Fact]
        public void ParsingPromt_RoundTripsItsSixBytes_AndFallsBackToNoContent()
        {
            var promt = new ParsingPromt(ValueContentType.NoContent, BsonContentType.Json);
            var back = new ParsingPromt(promt.ToByteArray());
            Assert.Equal(BsonContentType.Json, back.BsonContentType);
            Assert.Equal(6, promt.ToByteArray().Length);
            // A short or empty array does not throw; it yields NoContent.
            Assert.Equal(BsonContentType.NoContent, new ParsingPromt(new byte[] { 0, 200 }).BsonContentType);
            Assert.Equal(BsonContentType.NoContent, new ParsingPromt(Array.Empty<byte>()).BsonContentType);
        }

        [Fact]
        public void Serializers_RoundTripThroughBson()
        {
            var holder = new Holder
            {
                Single = new RENRILIOId(Guid.NewGuid()),
                Present = new RENRILIOId(5, 6),
                Missing = null,
                Sequence = new[] { new RENRILIOId(1), new RENRILIOId(Guid.NewGuid()) },
                Promt = new ParsingPromt(bsonContentType: BsonContentType.Json)
            };

            var document = holder.ToBsonDocument();
            // Single is stored as BSON binary, and Missing is written as an explicit BSON null
            // rather than left out.
            Assert.Equal(BsonType.Binary, document["Single"].BsonType);
            Assert.Equal(BsonNull.Value, document["Missing"]);
            // The sequence is a single binary value: each element's own length (9 for the ulong
            // id, 17 for the Guid id) plus 4 bytes per element.
            Assert.Equal(4 + 9 + 4 + 17, document["Sequence"].AsByteArray.Length);

            var back = BsonSerializer.Deserialize<Holder>(document.ToBson());
            Assert.Equal(holder.Single, back.Single);
            Assert.Equal(holder.Present, back.Present);
            Assert.Null(back.Missing);
            Assert.Equal(holder.Sequence, back.Sequence.ToList());
            Assert.Equal(BsonContentType.Json, back.Promt.BsonContentType);

            // The typed call writes a null sequence as BSON null.
            var wrapped = new BsonDocument();
            // The serializer is called directly on a raw writer, so a document must be started and
            // the name written before the value.
            using (var writer = new BsonDocumentWriter(wrapped))
            {
                writer.WriteStartDocument();
                writer.WriteName("Sequence");
                // The cast picks the typed Serialize overload for the null value.
                new RENRILIOId.SerilizerIEnumerable().Serialize(BsonSerializationContext.CreateRoot(writer), default, (IEnumerable<RENRILIOId>)null);
                writer.WriteEndDocument();
            }
            Assert.Equal(BsonNull.Value, wrapped["Sequence"]);
        }
    }
}
