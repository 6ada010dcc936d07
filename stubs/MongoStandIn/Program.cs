// Stands in for a MongoDB server for RENRILIO.CoreLib's tests and example: command-line entry point.
namespace MongoStandIn
{
    internal static class Program
    {
        // Usage: MongoStandIn [port] (default 27017). Runs until killed.
        private static int Main(string[] args)
        {
            var port = 27017;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
            {
                Console.Error.WriteLine("usage: MongoStandIn [port]");
                return 2;
            }
            using var server = new StandInServer(port);
            Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
