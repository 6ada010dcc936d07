/*
 * Maps an optional RENRILIOId to a BSON field: a value is written as the binary form from
 * ToByteArray, and a missing value is written as BSON null. Both read paths return a new id only
 * when the current BSON type is Binary; any other type goes to ReadNull and gives null.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;

namespace RENRILIO.CoreLib.Data
{
    public readonly partial struct RENRILIOId
    {
        public class SerilizerNullable : IBsonSerializer<RENRILIOId?>
       {
            public Type ValueType => typeof(RENRILIOId?);

            public object Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            {
                // Only a binary field carries an id, and the RENRILIOId constructor can still
                // throw ArgumentException if those bytes fail Check.
                if (context.Reader.GetCurrentBsonType() == BsonType.Binary)
                    return new RENRILIOId(context.Reader.ReadBytes());
                context.Reader.ReadNull();
                return null;
            }

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
            {
                // A boxed nullable with a value boxes as a plain RENRILIOId, so this type test
                // catches it. A null reference falls through to WriteNull.
                if(value is RENRILIOId obj)
                {
                    context.Writer.WriteBytes(obj.ToByteArray());
                    return;
                }
                context.Writer.WriteNull();
            }

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, RENRILIOId? value)
            {
                // A missing value is written as BSON null, which the Deserialize methods turn back
                // into null.
                if (value.HasValue)
                {
                    context.Writer.WriteBytes(value.Value.ToByteArray());
                    return;
                }
                context.Writer.WriteNull();
            }

            /// <summary>
            /// Same logic as the untyped Deserialize above, so the two must be kept in step.
            /// </summary>
            RENRILIOId? IBsonSerializer<RENRILIOId?>.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            {
                if (context.Reader.GetCurrentBsonType() == BsonType.Binary)
                    return new RENRILIOId(context.Reader.ReadBytes());
                context.Reader.ReadNull();
                return null;
            }
        }
    }
}
