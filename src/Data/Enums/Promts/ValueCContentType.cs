/*
 * Byte-backed tag for value C content: none, Double or Unit.
 */
namespace RENRILIO.CoreLib.Data.Enums.Promts
{

    public enum ValueCContentType : byte
    {
        NoContent = 0,
        Double = 1,
        Unit = 2
    }
}
