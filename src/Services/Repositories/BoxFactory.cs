/*
 * Keeps one Tarantool Box connection alive and hands it out. The constructor connects
 * synchronously and then starts a background loop that polls the connection. When the loop finds
 * the connection down, Reconnect starts a retry loop under a lock and the checker waits until that
 * loop reconnects. GetBox returns the shared Box only while it is connected and otherwise throws
 * TarantoolException.
 */
using System;
using RENRILIO.CoreLib.Exceptions;
using ProGaudi.Tarantool.Client;
using System.Threading.Tasks;

namespace RENRILIO.CoreLib.Services.Repositories
{
    public class BoxFactoryErsatz : IBoxFactory
    {
        public Box GetBox()
        {
            return null;
        }
    }
    public class BoxFactory : IBoxFactory
    {
        /// <summary>
        /// Guards the check-and-replace of _reconnectingTask so that concurrent callers cannot
        /// start two retry loops.
        /// </summary>
        readonly object _locker = new();
        readonly Box _box;
        /// <summary>
        /// Starts as completed so that the first Reconnect call is allowed to launch a loop.
        /// </summary>
        private Task _reconnectingTask = Task.CompletedTask;
        private readonly Task _checkingTask = Task.CompletedTask;

        public BoxFactory(string connectionString)
        {
            _box = new Box(new(connectionString));
            try
            {
                // Wait blocks the constructor until the connection is up. A failure arrives
                // wrapped in AggregateException, is passed to ProcessException, and the Box is
                // disposed first.
                _box.Connect().Wait();
                // The checker starts only after a successful connect. It is stored but never
                // awaited, and it runs for the factory's lifetime.
                _checkingTask = BackgroundConnectionChecking();
            }
            catch (Exception e)
            {
                _box.Dispose();
                TarantoolException.ProcessException(e, true);
                throw e;
            }
        }

        public Box GetBox()
        {
            try
            {
                // Callers always get the same Box instance, and only while it is connected.
                if (!_box.IsConnected)
                    throw new TarantoolException(TarantoolException.TarantoolDisconnectedMessage);
            }
            catch (ObjectDisposedException)
            {
                throw new TarantoolException(TarantoolException.TarantoolDisconnectedMessage);
            }
            return _box;
        }

        private void Reconnect()
        {
            lock (_locker)
            {
                // A loop that is still running is reused rather than replaced.
                if (_reconnectingTask.IsCompleted)
                {
                    _reconnectingTask = CycleReconnection();
                }
            }
        }

        private async Task CycleReconnection()
        {
            while (true)
            {
                try
                {
                    // Connection errors are swallowed, and the loop only exits once IsConnected is
                    // true. A failed attempt waits 5000 ms before the next try.
                    await _box.Connect();
                    if (_box.IsConnected)
                        break;
                }
                catch
                {
                    // ignored
                }

                await Task.Delay(5000);
            }
        }

        private async Task BackgroundConnectionChecking()
        {
            // Checks every 5 seconds for the factory's lifetime; when disconnected it starts one
            // reconnect loop and waits for it.
            while (true)
            {
                if (_box.IsConnected)
                {
                    await Task.Delay(5000);
                }
                else
                {
                    Reconnect();
                    await _reconnectingTask;
                }
            }
        }
    }
}
