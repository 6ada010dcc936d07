/*
 * Public time bucket widths from hour to month; Hour is the zero default.
 */
namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    public enum TimeIntegrationRectangleWidth
    {
        Hour,
        Day,
        Week,
        Month
    }
}
