/*
 * A six-slot content-type descriptor kept in BSON as one binary value, with one byte per slot in a
 * fixed order. ToByteArray writes the slots as bytes, and the byte-array constructor reads them
 * back by position, turning any missing or undefined byte into NoContent for that slot. The nested
 * serializer ties both directions to the MongoDB driver.
 */
using System;
using RENRILIO.CoreLib.Data.Enums.Promts;
using MongoDB.Bson.Serialization;

namespace RENRILIO.CoreLib.Data
{
    public readonly struct ParsingPromt
    {
        public readonly ValueContentType ValueContentType;
        public readonly BsonContentType BsonContentType;
        public readonly ValueAContentType ValueAContentType;
        public readonly ValueBContentType ValueBContentType;
        public readonly ValueCContentType ValueCContentType;
        public readonly ValueDContentType ValueDContentType;

        /// <summary>
        /// Each slot is read only when the array reaches its index and the byte names a defined
        /// member; otherwise it becomes NoContent. An empty array leaves all six slots NoContent,
        /// and a two-byte array can fill at most the first two. A null array throws on the Length
        /// read.
        /// </summary>
        public ParsingPromt(byte[] bytes)
        {
            if (bytes.Length is not 0 && Enum.IsDefined(typeof(ValueContentType), bytes[0]))
            {
                ValueContentType = (ValueContentType)bytes[0];
            }
            else
            {
                ValueContentType = ValueContentType.NoContent;
            }

            if (bytes.Length > 1 && Enum.IsDefined(typeof(BsonContentType), bytes[1]))
            {
                BsonContentType = (BsonContentType)bytes[1];
            }
            else
            {
                BsonContentType = BsonContentType.NoContent;
            }

            if (bytes.Length > 2 && Enum.IsDefined(typeof(ValueAContentType), bytes[2]))
            {
                ValueAContentType = (ValueAContentType)bytes[2];
            }
            else
            {
                ValueAContentType = ValueAContentType.NoContent;
            }

            if (bytes.Length > 3 && Enum.IsDefined(typeof(ValueBContentType), bytes[3]))
            {
                ValueBContentType = (ValueBContentType)bytes[3];
            }
            else
            {
                ValueBContentType = ValueBContentType.NoContent;
            }

            if (bytes.Length > 4 && Enum.IsDefined(typeof(ValueCContentType), bytes[4]))
            {
                ValueCContentType = (ValueCContentType)bytes[4];
            }
            else
            {
                ValueCContentType = ValueCContentType.NoContent;
            }

            // Unlike the earlier slots, this one requires a length of exactly six. A seven-byte
            // array still fills the first five slots but leaves this one NoContent.
            if (bytes.Length is 6 && Enum.IsDefined(typeof(ValueDContentType), bytes[5]))
            {
                ValueDContentType = (ValueDContentType)bytes[5];
            }
            else
            {
                ValueDContentType = ValueDContentType.NoContent;
            }
        }
        /// <summary>
        /// Every slot defaults to NoContent, so a call naming only some arguments leaves the rest
        /// empty. The first argument sets ValueContentType.
        /// </summary>
        public ParsingPromt(
            ValueContentType stringContentType = ValueContentType.NoContent,
            BsonContentType bsonContentType = BsonContentType.NoContent,
            ValueAContentType valueAContentType = ValueAContentType.NoContent,
            ValueBContentType valueBContentType = ValueBContentType.NoContent,
            ValueCContentType valueCContentType = ValueCContentType.NoContent,
            ValueDContentType valueDContentType = ValueDContentType.NoContent)
        {
            ValueContentType = stringContentType;
            BsonContentType = bsonContentType;

            ValueAContentType = valueAContentType;
            ValueBContentType = valueBContentType;
            ValueCContentType = valueCContentType;
            ValueDContentType = valueDContentType;
        }

        /// <summary>
        /// The byte positions here match the indexes the byte-array constructor reads, so a round
        /// trip restores the same slots as long as each value is a defined member.
        /// </summary>
        public byte[] ToByteArray()
            => new byte[] { (byte)ValueContentType, (byte)BsonContentType, (byte)ValueAContentType, (byte)ValueBContentType, (byte)ValueCContentType, (byte)ValueDContentType };

        public class Serilizer : IBsonSerializer<ParsingPromt>
        {
            public Type ValueType => typeof(ParsingPromt);

            public object Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
                => new ParsingPromt(context.Reader.ReadBytes());

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
            {
                // A value that is not a ParsingPromt, null included, makes this overload write
                // nothing.
                if (value is ParsingPromt p)
                {
                    context.Writer.WriteBytes(p.ToByteArray());
                }
            }

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, ParsingPromt value)
                => context.Writer.WriteBytes(value.ToByteArray());

            /// <summary>
            /// Typed form of Deserialize, built the same way from the stored bytes.
            /// </summary>
            ParsingPromt IBsonSerializer<ParsingPromt>.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
                => new ParsingPromt(context.Reader.ReadBytes());
        }
    }
}
