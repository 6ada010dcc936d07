/*
 * Interface with one method that supplies a Tarantool client Box to callers.
 */
using ProGaudi.Tarantool.Client;

namespace RENRILIO.CoreLib.Services.Repositories
{
    public interface IBoxFactory
    {
        Box GetBox();
    }
}
