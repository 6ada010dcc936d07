using MongoDB.Bson.Serialization;
using System;

namespace RENRILIO.CoreLib.Data
{
    /// <summary>
    /// RENRILIOId, как основной тип идентификаторов в решениях под наблюдением.
    /// </summary>
    public readonly partial struct RENRILIOId
    {
        /// <summary>
        /// BSON serializer that stores the value as one binary field holding the bytes from
        /// ToByteArray, for example 17 bytes for a Guid value.
        /// </summary>
        public class Serilizer : IBsonSerializer<RENRILIOId>
        {
            public Type ValueType => typeof(RENRILIOId);

            /// <summary>
            /// The untyped and typed reads both rebuild the value through the byte constructor, so
            /// malformed binary data throws ArgumentException.
            /// </summary>
            public object Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            {
                return new RENRILIOId(context.Reader.ReadBytes());
            }

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
            {
                // Any value that is not an RENRILIOId writes nothing, so no field value is
                // produced.
                if (value is RENRILIOId obj)
                {
                    context.Writer.WriteBytes(obj.ToByteArray());
                }
            }

            public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, RENRILIOId value)
            {
                context.Writer.WriteBytes(value.ToByteArray());
            }

            RENRILIOId IBsonSerializer<RENRILIOId>.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            {
                return new RENRILIOId(context.Reader.ReadBytes());
            }
        }
    }
}
