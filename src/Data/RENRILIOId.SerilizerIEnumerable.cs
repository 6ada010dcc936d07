/*
 * Stores a sequence of RENRILIOId values in one BSON binary field and reads it back. Both
 * Serialize overloads pass the sequence to ToByteArray, which calls AddBytes once per id to append
 * a length prefix and that id's own byte form. Both Deserialize paths first consume a BSON null
 * and return null; otherwise they hand the binary payload to FromBytes, which walks the prefixes
 * and rebuilds a list. The nullable-id overloads of ToByteArray and AddBytes use the same layout
 * and drop null entries.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;

namespace RENRILIO.CoreLib.Data
{
    public readonly partial struct RENRILIOId
    {
        /// <summary>
        /// Serializer that packs a whole sequence into one binary field. Each entry is a 4-byte
        /// length followed by that many id bytes. A null sequence is written as BSON null.
        /// </summary>
        public class SerilizerIEnumerable : IBsonSerializer<IEnumerable<RENRILIOId>>
        {
            public Type ValueType => typeof(IEnumerable<RENRILIOId>);

            public object Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            {
                if (context.Reader.GetCurrentBsonType() == BsonType.Null)
                {
                    context.Reader.ReadNull();
                    return null;
                }
                return FromBytes(context.Reader.ReadBytes());
            }

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
            {
                // A null reference or a value of any other type fails this test and is written as
                // BSON null.
                if(value is IEnumerable<RENRILIOId> list)
                {
                    var bytes = ToByteArray(list);
                    context.Writer.WriteBytes(bytes);
                    return;
                }
                context.Writer.WriteNull();
            }

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, IEnumerable<RENRILIOId> value)
            {
                if (value == null)
                {
                    context.Writer.WriteNull();
                    return;
                }
                var bytes = ToByteArray(value);
                context.Writer.WriteBytes(bytes);
            }

            /// <summary>
            /// Same logic as the untyped Deserialize above, so the two must be kept in step.
            /// </summary>
            IEnumerable<RENRILIOId> IBsonSerializer<IEnumerable<RENRILIOId>>.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            {
                if (context.Reader.GetCurrentBsonType() == BsonType.Null)
                {
                    context.Reader.ReadNull();
                    return null;
                }
                return FromBytes(context.Reader.ReadBytes());
            }

            /// <summary>
            /// Rebuilds ids from prefix-framed bytes. For example, 13 bytes holding the prefix 9
            /// and then a Ulong id give one id and leave index at 13, which ends the loop.
            /// </summary>
            internal static IEnumerable<RENRILIOId> FromBytes(byte[] bytes)
            {
                var res = new List<RENRILIOId>();
                var index = 0;
                while(index < bytes.Length)
                {
                    // The prefix is read in the machine's byte order, matching the
                    // BitConverter.GetBytes call in AddBytes.
                    var idLen = BitConverter.ToInt32(bytes, index);
                    index += 4;
                    // A non-positive length, or a prefix that ends the buffer, moves the index
                    // only past the 4 prefix bytes, and the loop goes on from there.
                    if(idLen > 0 && index < bytes.Length)
                    {
                        var idBytes = bytes.AsSpan(index, idLen);
                        // Bytes that the RENRILIOId constructor rejects are dropped without an
                        // error, and the index still moves past them so that later entries can be
                        // read.
                        try
                        {
                            var id = new RENRILIOId(idBytes.ToArray());
                            // Ids whose fields are all null are left out of the result.
                            if (!id.IsEmpty)
                                res.Add(id);
                        }
                        catch { }
                        index += idBytes.Length;
                    }
                }
                return res;
            }

            internal static byte[] ToByteArray(IEnumerable<RENRILIOId> ids)
            {
                var res = new List<byte>();
                foreach (var id in ids)
                {
                    AddBytes(res, id);
                }
                return res.ToArray();
            }

            /// <summary>
            /// Null entries add no bytes, so the decoded list is shorter than the input by the
            /// number of nulls.
            /// </summary>
            internal static byte[] ToByteArray(IEnumerable<RENRILIOId?> ids)
            {
                var res = new List<byte>();
                foreach (var id in ids)
                {
                    AddBytes(res, id);
                }
                return res.ToArray();
            }

            internal static void AddBytes(List<byte> bytes, RENRILIOId id)
            {
                var idBytes = id.ToByteArray();
                // ToByteArray always writes the type byte first, so this test passes for every id
                // whose ToByteArray returns.
                if (idBytes.Length > 0)
                {
                    bytes.AddRange(BitConverter.GetBytes(idBytes.Length));
                    bytes.AddRange(idBytes);
                }
            }

            internal static void AddBytes(List<byte> bytes, RENRILIOId? id)
            {
                if (id != null)
                {
                    AddBytes(bytes, id.Value);
                }
            }
        }
    }
}
