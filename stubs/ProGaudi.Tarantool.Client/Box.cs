// Plain stand-in for the Tarantool client (not served, and no Tarantool server can be had): only
// the members RENRILIO.CoreLib calls. It never connects, so BoxFactory reports Tarantool as not
// available; the Mongo backend that GlobalSwitcher selects never uses it.
using System;
using System.Threading.Tasks;
using ProGaudi.Tarantool.Client.Model;

namespace ProGaudi.Tarantool.Client
{
    public class Box : IDisposable
    {
        private readonly ClientOptions _options;

        public Box(ClientOptions options)
        {
            _options = options;
        }

        public bool IsConnected => false;

        public Task Connect() =>
            Task.FromException(new InvalidOperationException($"Resource temporarily unavailable: no Tarantool server at '{_options.ConnectionString}'"));

        public Task Call<TRequest>(string functionName, TRequest request) => throw NotConnected();

        public Task<DataResponse<TResponse[]>> Call<TRequest, TResponse>(string functionName, TRequest request) => throw NotConnected();

        public void Dispose()
        {
        }

        private static InvalidOperationException NotConnected() => new InvalidOperationException("Box is not connected.");
    }
}
