/*
 * Byte-backed marker saying whether BSON content is absent or JSON.
 */
namespace RENRILIO.CoreLib.Data.Enums.Promts
{
    public enum BsonContentType : byte
    {
        NoContent = 0,
        Json = 1
    }
}
