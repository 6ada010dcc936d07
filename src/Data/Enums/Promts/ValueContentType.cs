/*
 * Byte-backed tag for value content: none, text, JSON, or text plus bytes.
 */
namespace RENRILIO.CoreLib.Data.Enums.Promts
{
    public enum ValueContentType : byte
    {
        NoContent = 0,
        Text = 1,
        Json = 2,
        TextAndBytes = 3
    }
}
