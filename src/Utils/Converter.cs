using RENRILIO.CoreLib.Data;
using Newtonsoft.Json;
using System;

namespace RENRILIO.CoreLib.Utils
{
    /// <summary>
    /// Позволяет преобразовывать строки
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// Попробует преобразовать строку в RENRILIOId, строка может находиться в следующих форматах:
        /// - guid string
        /// - ulong[] string
        /// - ulong string
        /// </summary>
        /// <param name="value"></param>
        /// <param name="renrilioId"></param>
        /// <returns></returns>
        public static bool TryParseRENRILIOId(string value, out RENRILIOId renrilioId)
        {
            // The out value is reset to Empty first, so callers see Empty on every failure path.
            renrilioId = RENRILIOId.Empty;

            if (value == null)
                return false;

            // The order matters: a Guid is tried first, then a single ulong, and JSON is tried
            // last because deserialising is the costliest step and throws on bad input.
            if (Guid.TryParse(value, out Guid itemGuid))
            {
                renrilioId = new RENRILIOId(itemGuid);
                return true;
            }

            if (UInt64.TryParse(value, out ulong itemUint64))
            {
                // A plain number such as "42" becomes a one-element id, the same as the JSON
                // "[42]".
                renrilioId = new RENRILIOId(new[] { itemUint64 });
                return true;
            }

            try
            {
                // This covers the array form, for example "[1,2]"; the literal "null" deserialises
                // to null and falls through to false.
                var strArray = JsonConvert.DeserializeObject<UInt64[]>(value);

                if (strArray != null)
                {
                    renrilioId = new RENRILIOId(strArray);
                    return true;
                }
            }
            catch (Exception e)
            {
                // A parse error is only written to the console and reported as false, so callers
                // never see the exception.
                System.Console.WriteLine(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Попробует преобразовать строку в RENRILIOId, строка может находиться в следующих форматах:
        /// - guid string
        /// - ulong[] string
        /// - ulong string
        /// 
        /// или строка может принимать значение null
        /// </summary>
        /// <param name="value"></param>
        /// <param name="renrilioId"></param>
        /// <returns></returns>
        public static bool TryParseRENRILIOIdNullable(string value, out RENRILIOId? renrilioId)
        {
            // Unlike TryParseRENRILIOId, a null input counts as success here and yields a null id.
            renrilioId = null;

            if (value == null)
                return true;

            if (Guid.TryParse(value, out Guid itemGuid))
            {
                renrilioId = new RENRILIOId(itemGuid);
                return true;
            }

            if (UInt64.TryParse(value, out ulong itemUint64))
            {
                renrilioId = new RENRILIOId(new[] { itemUint64 });
                return true;
            }

            try
            {
                var strArray = JsonConvert.DeserializeObject<UInt64[]>(value);

                if (strArray != null)
                {
                    renrilioId = new RENRILIOId(strArray);
                    return true;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Попробует преобразовать строку в RENRILIOId, строка может находиться в следующих форматах:
        /// - guid string
        /// - ulong[] string
        /// - ulong string
        /// </summary>
        /// <param name="value">Строка, которую необходимо преобразовать</param>
        /// <returns></returns>
        public static RENRILIOId Convert(string value)
        {
            if (TryParseRENRILIOId(value, out RENRILIOId renrilioId))
            {
                return renrilioId;
            }

            // This is the throwing form of TryParseRENRILIOId, for callers that treat a bad id as
            // an error.
            throw new InvalidCastException("Не удалось преобразовать " + value + " в RENRILIOId");
        }
    }
}
