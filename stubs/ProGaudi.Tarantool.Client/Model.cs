// Plain stand-in for the Tarantool client (not served, and no Tarantool server can be had): only
// the members RENRILIO.CoreLib calls.
namespace ProGaudi.Tarantool.Client.Model
{
    public class ClientOptions
    {
        public ClientOptions(string connectionString)
        {
            // The string is only stored, not parsed into node settings as the Tarantool client's
            // ClientOptions does.
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }
    }

    public class DataResponse<T>
    {
        public T Data { get; init; }
    }

    public static class TarantoolTuple
    {
        public static TarantoolTuple<T1> Create<T1>(T1 item1) => new(item1);
        public static TarantoolTuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2) => new(item1, item2);
        public static TarantoolTuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3) => new(item1, item2, item3);
        public static TarantoolTuple<T1, T2, T3, T4> Create<T1, T2, T3, T4>(T1 item1, T2 item2, T3 item3, T4 item4) => new(item1, item2, item3, item4);
        public static TarantoolTuple<T1, T2, T3, T4, T5> Create<T1, T2, T3, T4, T5>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) => new(item1, item2, item3, item4, item5);
        public static TarantoolTuple<T1, T2, T3, T4, T5, T6> Create<T1, T2, T3, T4, T5, T6>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) => new(item1, item2, item3, item4, item5, item6);
        public static TarantoolTuple<T1, T2, T3, T4, T5, T6, T7> Create<T1, T2, T3, T4, T5, T6, T7>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7) => new(item1, item2, item3, item4, item5, item6, item7);
    }

    public record TarantoolTuple<T1>(T1 Item1);
    public record TarantoolTuple<T1, T2>(T1 Item1, T2 Item2);
    public record TarantoolTuple<T1, T2, T3>(T1 Item1, T2 Item2, T3 Item3);
    public record TarantoolTuple<T1, T2, T3, T4>(T1 Item1, T2 Item2, T3 Item3, T4 Item4);
    public record TarantoolTuple<T1, T2, T3, T4, T5>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5);
    public record TarantoolTuple<T1, T2, T3, T4, T5, T6>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6);
    public record TarantoolTuple<T1, T2, T3, T4, T5, T6, T7>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6, T7 Item7);
}
