/*
 * Holds an identifier in one of four forms, tagged by Type: a Guid, a MongoDB ObjectId, a single
 * ulong, or a combo of two to seven ulongs. The byte form is the Type byte followed by the
 * payload. The byte-array constructor validates it with Check and fills the matching fields, and
 * ToByteArray writes it back, so the two must be changed together. Value gives a text form, and
 * the TryGet methods and operators read out or compare the payload. The serializer classes in the
 * other partial files rely on ToByteArray and the byte constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MongoDB.Bson;

namespace RENRILIO.CoreLib.Data
{
    /// <summary>
    /// RENRILIOId, как основной тип идентификаторов в решениях под наблюдением.
    /// </summary>
    public readonly partial struct RENRILIOId
    {
        #region Pubilc Types
        /// <summary>
        /// Each value is stored as the first byte of the byte form, so changing a number changes
        /// stored data. Unspec passes Check, but the byte constructor then rejects it.
        /// </summary>
        public enum RENRILIOIdType : byte
        {
            Guid      = 0,
            Ulong     = 1,
            Combo     = 2,
            ObjectId  = 3,
            Unspec    = 255
        }
        #endregion

        #region Private Fields

        /// <summary>
        /// Only the fields matching Type are set and the rest stay null. Id1 holds the single value
        /// for Ulong, and Id2 to Id7 are used only for Combo.
        /// </summary>
        internal readonly Guid? Guid;
        internal readonly ObjectId? ObjectId;
        public readonly ulong? Id1;
        internal readonly ulong? Id2, Id3, Id4, Id5, Id6, Id7;
        #endregion

        #region Ctors
        ///<summary>Create instance from bytes array. Throws ArgumentException on invalid bytes.</summary>
        public RENRILIOId(
            byte[] bytes)
        {
            // Check rejects unknown type bytes and wrong lengths, and its message becomes the text
            // of the ArgumentException.
            if (Check(bytes, out var error))
            {
                // A struct constructor must assign every field before it returns, so all of them
                // are cleared first and only the matching ones are set afterwards.
                Guid = null;
                ObjectId = null;
                Id1 = null; Id2 = null; Id3 = null; Id4 = null;
                Id5 = null; Id6 = null; Id7 = null;

                Type = (RENRILIOIdType)bytes[0];

                if (Type == RENRILIOIdType.Guid)
                {
                    Guid = new Guid(bytes.AsSpan(1, 16));
                }
                else if (Type == RENRILIOIdType.ObjectId)
                {
                    var oid_bytes = new byte[12];
                    Array.Copy(bytes, 1, oid_bytes, 0, 12);
                    ObjectId = new ObjectId(oid_bytes);
                }
                else if (Type == RENRILIOIdType.Ulong)
                {
                    Id1 = BitConverter.ToUInt64(bytes, 1);
                }
                else if (Type == RENRILIOIdType.Combo)
                {
                    // Counts the 8-byte slots after the type byte. For example, 25 bytes give 24 /
                    // 8 = 3, so Id1 to Id3 are read from offsets 1, 9 and 17; slots after the
                    // seventh are not read.
                    var count = (bytes.Length - 1) / 8;
                    if (count > 1)
                    {
                        Id1 = BitConverter.ToUInt64(bytes, 1);
                        Id2 = BitConverter.ToUInt64(bytes, 9);
                        if (count > 2) Id3 = BitConverter.ToUInt64(bytes, 17);
                        if (count > 3) Id4 = BitConverter.ToUInt64(bytes, 25);
                        if (count > 4) Id5 = BitConverter.ToUInt64(bytes, 33);
                        if (count > 5) Id6 = BitConverter.ToUInt64(bytes, 41);
                        if (count > 6) Id7 = BitConverter.ToUInt64(bytes, 49);
                    }
                }
                else
                {
                    throw new ArgumentException("First byte must converts to RENRILIOIdType enum");
                }
            }
            else
            {
                throw new ArgumentException(error);
            }
        }

        /// <summary>
        /// One value gives a Ulong id, and two or more give a Combo id, ignoring entries after the
        /// seventh. For example, new RENRILIOId(5, 6) gives a Combo with Id1 = 5 and Id2 = 6.
        /// </summary>
        public RENRILIOId(params ulong[] ids)
        {
            if (ids.Length == 0)
                throw new ArgumentException("ids must have 1 or more elements!");

            Guid = null;
            ObjectId = null;

            if (ids.Length == 1)
            {
                Type = RENRILIOIdType.Ulong;
                Id1 = ids[0];
                Id2 = null; Id3 = null; Id4 = null;
                Id5 = null; Id6 = null; Id7 = null;
            }
            else
            {
                Type = RENRILIOIdType.Combo;
                Id1 = ids[0]; Id2 = ids[1]; Id3 = null; Id4 = null;
                Id5 = null; Id6 = null; Id7 = null;
                if (ids.Length > 2) Id3 = ids[2];
                if (ids.Length > 3) Id4 = ids[3];
                if (ids.Length > 4) Id5 = ids[4];
                if (ids.Length > 5) Id6 = ids[5];
                if (ids.Length > 6) Id7 = ids[6];
            }
        }

        public RENRILIOId(Guid id)
        {
            Type = RENRILIOIdType.Guid;
            Guid = id;
            Id1 = null;
            Id2 = null; Id3 = null; Id4 = null;
            Id5 = null; Id6 = null; Id7 = null;
            ObjectId = null;
        }

        public RENRILIOId(ObjectId id)
        {
            Type = RENRILIOIdType.ObjectId;
            ObjectId = id;
            Guid = null;
            Id1 = null;
            Id2 = null; Id3 = null; Id4 = null;
            Id5 = null; Id6 = null; Id7 = null;
        }

        public static RENRILIOId CreateNew() => new RENRILIOId(System.Guid.NewGuid());
        #endregion

        #region Public Members
        /// <summary>
        /// Empty is Guid.Empty in Guid form, so its Guid field is set and IsEmpty is false for it.
        /// IsEmpty holds for a default instance, where every nullable field is null.
        /// </summary>
        public static readonly RENRILIOId Empty = new RENRILIOId(System.Guid.Empty);

        internal bool IsEmpty => Id1 == null && Id2 == null && Id3 == null && Id4 == null && Id5 == null && Id6 == null && Id7 == null && Guid == null && ObjectId == null;

        public readonly RENRILIOIdType Type;

        public string Value
        {
            get
            {
                // Guid and ObjectId use their own text forms, while Ulong and Combo go through
                // GetFormattedString.
                if (Type == RENRILIOIdType.Guid) return Guid.ToString();
                if (Type == RENRILIOIdType.ObjectId) return ObjectId.ToString();
                return GetFormattedString();
            }
        }

        public bool TryGetGuid(out Guid guid)
        {
            var res = Type == RENRILIOIdType.Guid && Guid != null;
            guid = res ? Guid.Value : System.Guid.Empty;
            return res;
        }

        public bool TryGetUlong(out ulong guid)
        {
            var res = Type == RENRILIOIdType.Ulong && Id1 != null;
            guid = res ? Id1.Value : 0;
            return res;
        }

        /// <summary>
        /// Succeeds for Ulong and Combo ids and lists the values from Id1 to Id7. The result is
        /// always a new list, left empty when false is returned.
        /// </summary>
        public bool TryGetUlongList(out IEnumerable<ulong> result)
        {
            var typeOk = Type == RENRILIOIdType.Combo || Type == RENRILIOIdType.Ulong;
            var list = new List<ulong>();
            result = list;

            if (!typeOk || Id1 == null)
                return false;

            if (Id1 != null) list.Add(Id1.Value);
            if (Id2 != null) list.Add(Id2.Value);
            if (Id3 != null) list.Add(Id3.Value);
            if (Id4 != null) list.Add(Id4.Value);
            if (Id5 != null) list.Add(Id5.Value);
            if (Id6 != null) list.Add(Id6.Value);
            if (Id7 != null) list.Add(Id7.Value);
            return true;
        }

        /// <summary>
        /// Layout is the Type byte followed by the payload: 17 bytes in all for Guid, 13 for
        /// ObjectId, 9 for Ulong, and 1 + 8 per value for Combo. Numbers are written by
        /// BitConverter in the machine's byte order.
        /// </summary>
        public byte[] ToByteArray()
        {
            var bytes = new List<byte> { (byte)Type };
            if (Type == RENRILIOIdType.Guid && Guid != null)
            {
                bytes.AddRange(Guid.Value.ToByteArray());
            }
            else if (Type == RENRILIOIdType.ObjectId && ObjectId != null)
            {
                bytes.AddRange(ObjectId.Value.ToByteArray());
            }
            else if (Type == RENRILIOIdType.Ulong && Id1 != null)
            {
                bytes.AddRange(BitConverter.GetBytes(Id1.Value));
            }
            else if (Type == RENRILIOIdType.Combo)
            {
                if (Id1 != null) bytes.AddRange(BitConverter.GetBytes(Id1.Value));
                if (Id2 != null) bytes.AddRange(BitConverter.GetBytes(Id2.Value));
                if (Id3 != null) bytes.AddRange(BitConverter.GetBytes(Id3.Value));
                if (Id4 != null) bytes.AddRange(BitConverter.GetBytes(Id4.Value));
                if (Id5 != null) bytes.AddRange(BitConverter.GetBytes(Id5.Value));
                if (Id6 != null) bytes.AddRange(BitConverter.GetBytes(Id6.Value));
                if (Id7 != null) bytes.AddRange(BitConverter.GetBytes(Id7.Value));
            }
            else
            {
                // A default instance has Type Guid (0) but a null Guid, so no branch matches and
                // it ends up here. Serializers that call ToByteArray therefore throw for such a
                // value.
                throw new BadIdException("RENRILIOId instance has no value!");
            }

            return bytes.ToArray();
        }
        #endregion

        #region Operators
        /// <summary>
        /// A single ulong becomes a Ulong id through the params constructor. A byte array goes
        /// through the validating constructor and can throw ArgumentException.
        /// </summary>
        public static implicit operator RENRILIOId(ulong value) => new RENRILIOId(value);
        public static implicit operator RENRILIOId(byte[] bytes) => new RENRILIOId(bytes);
        public static bool operator !=(RENRILIOId id1, RENRILIOId id2) => !id1.Equals(id2);
        public static bool operator ==(RENRILIOId id1, RENRILIOId id2) => id1.Equals(id2);
        /// <summary>
        /// Only a Ulong id can match, so a Combo whose Id1 equals the value compares as unequal.
        /// </summary>
        public static bool operator ==(RENRILIOId id1, ulong id2)
        {
            return id1.Type == RENRILIOIdType.Ulong && id1.Id1 != null && id1.Id1.Value == id2;
        }
        public static bool operator !=(RENRILIOId id1, ulong id2)
        {
            return !(id1.Type == RENRILIOIdType.Ulong && id1.Id1 != null && id1.Id1.Value == id2);
        }
        public static bool operator ==(RENRILIOId id1, Guid id2)
        {
            return id1.Type == RENRILIOIdType.Guid && id1.Guid != null && id1.Guid.Value == id2;
        }
        public static bool operator !=(RENRILIOId id1, Guid id2)
        {
            return !(id1.Type == RENRILIOIdType.Guid && id1.Guid != null && id1.Guid.Value == id2);
        }
        public static bool operator ==(Guid id1, RENRILIOId id2)
        {
            return id2.Type == RENRILIOIdType.Guid && id2.Guid != null && id2.Guid.Value == id1;
        }
        public static bool operator !=(Guid id1, RENRILIOId id2)
        {
            return !(id2.Type == RENRILIOIdType.Guid && id2.Guid != null && id2.Guid.Value == id1);
        }

        /// <summary>
        /// Uses the default ValueType equality, which compares every field, so ids are equal only
        /// when the type and all payload fields match. For example, a Ulong id 5 and a Combo id [5,
        /// 6] differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion

        #region Nested Types
        public class BadIdException : Exception
        {
            public BadIdException(string message) : base(message)
            {
            }
        }
        #endregion

        #region Private members
        /// <summary>
        /// Null slots are skipped. For example, a Ulong id 42 gives "42", and a Combo of 1, 2 and 3
        /// gives "[1,2,3]".
        /// </summary>
        private string GetFormattedString()
        {
            var sb = new StringBuilder();
            if (Type == RENRILIOIdType.Combo) sb.Append("[");
            if (Id1 != null)
            {
                sb.Append(Id1.Value.ToString());
            }
            if (Id2 != null)
            {
                sb.Append(",");
                sb.Append(Id2.Value.ToString());
            }
            if (Id3 != null)
            {
                sb.Append(",");
                sb.Append(Id3.Value.ToString());
            }
            if (Id4 != null)
            {
                sb.Append(",");
                sb.Append(Id4.Value.ToString());
            }
            if (Id5 != null)
            {
                sb.Append(",");
                sb.Append(Id5.Value.ToString());
            }
            if (Id6 != null)
            {
                sb.Append(",");
                sb.Append(Id6.Value.ToString());
            }
            if (Id7 != null)
            {
                sb.Append(",");
                sb.Append(Id7.Value.ToString());
            }
            if (Type == RENRILIOIdType.Combo) sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Checks the type byte and the exact length for Guid (17) and Ulong (9), and the length
        /// rule for Combo. ObjectId and Unspec pass with no length test.
        /// </summary>
        internal static bool Check(byte[] bytes, out string error)
        {
            error = String.Empty;
            if (Enum.IsDefined(typeof(RENRILIOIdType), bytes[0]))
            {
                RENRILIOIdType type = (RENRILIOIdType)bytes[0];

                if (type == RENRILIOIdType.Guid && bytes.Length != 17)
                {
                    error = "For using guid type (bytes[0]==0) bytes.Length must be = 17";
                    return false;
                }
                else if (type == RENRILIOIdType.Ulong && bytes.Length != 9)
                {
                    error = "For using Ulong type (bytes[0]==1) bytes.Length must be = 9";
                    return false;
                }
                else if (type == RENRILIOIdType.Combo)
                {
                    // Combo needs at least two values in whole 8-byte slots. Length 17 passes
                    // because 16 = 2 × 8, length 20 fails because 19 / 8 * 8 = 16 ≠ 19, and length
                    // 9 fails because it holds a single value.
                    if (bytes.Length <= 9 || (bytes.Length - 1) / 8 * 8 != (bytes.Length - 1))
                    {
                        error = "For using Combo type (bytes[0]==2) bytes.Length-1 must be a multiple of 8.";
                        return false;
                    }
                }
            }
            else
            {
                error = "First byte must be convertable to RENRILIOIdType enum";
                return false;
            }
            return true;
        }
        #endregion
    }
}
