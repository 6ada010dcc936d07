using System;
using System.Text;

namespace RENRILIO.CoreLib.Utils
{
    /// <summary>
    /// Класс, отвечающий за ковертацию массива байт в типы данных
    /// </summary>
    public static class BytesParser
    {
        /// <summary>
        /// Only a first byte of 0x01 is recognised, and it selects UTF-8; any other value, or an
        /// empty array, makes the whole read fail.
        /// </summary>
        internal static bool TryGetEncoding(byte[] bytes, out Encoding enc)
        {
            enc = Encoding.UTF8;
            if (bytes.Length >= 1 && bytes[0] == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The length is a little-endian UInt16 in bytes 1-2 on little-endian hosts, because
        /// BitConverter follows the machine byte order.
        /// </summary>
        internal static bool TryGetTextLength(byte[] bytes, out int length)
        {
            length = 0;
            if (bytes.Length >= 3)
            {
                // This counts encoded bytes, not characters, so text up to 65535 bytes can be
                // described.
                length = BitConverter.ToUInt16(bytes, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Получить текст из массива байт
        /// !!Расшифровка массива!!
        ///  0: Тип UTF - определяет кодировку текста
        ///     0x01 - UTF8;
        ///  1-2: Размер текста в uInt16 - сообщает длину текста
        ///  3-*: Текст - кодированный текст
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static bool TryGetText(byte[] bytes, out string text)
        {
            text = string.Empty;

            // Only the header is checked; if the stored length runs past the end of the array,
            // GetString throws instead of returning false.
            if (TryGetEncoding(bytes, out Encoding enc) && TryGetTextLength(bytes, out int length))
            {
                text = enc.GetString(bytes, 3, length);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Получить массив байт для записи в бд из текста
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte[] ConvertTextByUTF8(string text)
        {
            var bytesText = Encoding.UTF8.GetBytes(text);

            // The length header is a UInt16, so text over 65535 bytes throws OverflowException.
            var lengthBytes = BitConverter.GetBytes(checked((UInt16)bytesText.Length));
            // The layout is three header bytes and then the body; for "abc" that is 01 03 00 61 62
            // 63, six bytes in all.
            var result = new byte[bytesText.Length + 3];
            result[0] = 0x01;
            result[1] = lengthBytes[0];
            result[2] = lengthBytes[1];

            for (int i = 0; i < bytesText.Length; i++)
                result[i + 3] = bytesText[i];

            return result;
        }

    }

}
