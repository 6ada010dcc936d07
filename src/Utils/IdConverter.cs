using System;

namespace RENRILIO.CoreLib.Utils
{
    /// <summary>
    /// Позволяет конвертировать идентификаторы из старого формата нового
    /// <para>
    /// Формат ULongId представляет собой 64-битный uint.
    /// ULongId = id * ULongIdShift + lib.
    /// </para>
    /// <para>
    /// Формат BigId представляет собой 64-битный uint.
    /// BigId = lib * BigIdShift + id.
    /// </para>
    /// </summary>
    public static class IdConverter
    {
        /// <summary>
        /// ULongId keeps lib in the low four decimal digits, so lib must stay under 10000 to
        /// round-trip. Example: lib 12, id 345 gives 3450012.
        /// </summary>
        internal const UInt64 ULongIdShift = 10_000UL;
        /// <summary>
        /// BigId keeps id in the low seven decimal digits, so id must stay under 10,000,000.
        /// Example: lib 12, id 345 gives 120000345.
        /// </summary>
        internal const UInt64 BigIdShift = 10_000_000UL;

        /// <summary>
        /// Получает StorageId из
        /// lib-id UId
        /// </summary>
        public static ulong ConvertBigIdToUlongId(string value)
        {
            var (lib, id) = ParseBigId(value);
            return GetUlongId(lib, id);
        }

        /// <summary>
        /// Получает StorageId из
        /// lib-id UId
        /// </summary>
        public static ulong ConvertBigIdToUlongId(ulong value)
        {
            var (lib, id) = ParseBigId(value);
            return GetUlongId(lib, id);
        }

        /// <summary>
        /// Получает lib-id UId из 
        /// id-lib StorageId
        /// </summary>
        public static ulong ConvertUlongIdToBigId(string value)
        {
            var (lib, id) = ParseUlongId(value);
            return GetBigId(lib, id);
        }

        /// <summary>
        /// Получает lib-id UId из 
        /// id-lib StorageId
        /// </summary>
        public static ulong ConvertUlongIdToBigId(ulong value)
        {
            var (lib, id) = ParseUlongId(value);
            return GetBigId(lib, id);
        }

        public static ushort ExtractLibFromBigId(string value)
            => ParseBigId(value).lib;

        public static uint ExtractIdFromBigId(string value)
            => ParseBigId(value).id;

        public static ushort ExtractLibFromBigId(ulong value)
            => ParseBigId(value).lib;

        public static uint ExtractIdFromBigId(ulong value)
            => ParseBigId(value).id;

        /// <summary>
        /// ulong.Parse throws on null, on a negative number or on non-numeric text.
        /// </summary>
        public static (ushort lib, uint id) ParseBigId(string value)
            => ParseBigId(ulong.Parse(value));

        public static (ushort lib, uint id) ParseBigId(ulong value)
        {
            // The ushort cast wraps silently when value / 10,000,000 exceeds 65535.
            ushort lib = (ushort)(value / BigIdShift);
            uint id = (uint)(value - (lib * BigIdShift));
            return (lib, id);
        }

        /// <summary>
        /// Получает идентификатор формата BigId
        /// BigId = lib * BigIdShift + id.
        /// </summary>
        public static ulong GetBigId(ushort lib, uint id)
            => lib * BigIdShift + id;

        public static ushort ExtractLibFromUlongId(string value)
            => ParseUlongId(value).lib;

        public static uint ExtractIdFromUlongId(string value)
            => ParseUlongId(value).id;

        public static ushort ExtractLibFromUlongId(ulong value)
            => ParseUlongId(value).lib;

        public static uint ExtractIdFromUlongId(ulong value)
            => ParseUlongId(value).id;

        public static (ushort lib, uint id) ParseUlongId(string value)
            => ParseUlongId(ulong.Parse(value));

        public static (ushort lib, uint id) ParseUlongId(ulong value)
        {
            // The uint cast wraps silently when value / 10000 exceeds uint.MaxValue.
            uint id = (uint)(value / ULongIdShift);
            ushort lib = (ushort)(value - (id * ULongIdShift));
            return (lib, id);
        }

        /// <summary>
        /// Получает идентификатор формата UlongId
        /// UlongId = id * ULongIdShift + lib.
        /// </summary>
        public static ulong GetUlongId(ushort lib, uint id)
            => id * ULongIdShift + lib;
    }
}
