// Stands in for a MongoDB server for RENRILIO.CoreLib's tests and example: BSON order, paths, filters, sorts and find projections.
using System.Text;
using MongoDB.Bson;

namespace MongoStandIn
{
    /// <summary>An error answered as {ok:0, errmsg, code, codeName}.</summary>
    internal sealed class CommandException(int code, string codeName, string message) : Exception(message)
    {
        public int Code { get; } = code;
        public string CodeName { get; } = codeName;

        public static CommandException BadValue(string message) => new(2, "BadValue", message);

        public static CommandException Unsupported(string what) => new(2, "BadValue", $"the MongoDB stand-in does not support {what}");
    }

    /// <summary>MongoDB's BSON comparison order. A C# null stands for a missing value.</summary>
    internal static class BsonOrder
    {
        public static readonly IEqualityComparer<BsonValue> KeyComparer = new Comparer();

        // Canonical type ranks, as MongoDB orders types.
        public static int Rank(BsonValue? v) => v == null ? 0 : v.BsonType switch
        {
            BsonType.MinKey => -1,
            BsonType.Undefined => 0,
            BsonType.Null => 5,
            BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 10,
            BsonType.String or BsonType.Symbol => 15,
            BsonType.Document => 20,
            BsonType.Array => 25,
            BsonType.Binary => 30,
            BsonType.ObjectId => 35,
            BsonType.Boolean => 40,
            BsonType.DateTime => 45,
            BsonType.Timestamp => 47,
            BsonType.RegularExpression => 50,
            BsonType.JavaScript => 60,
            BsonType.JavaScriptWithScope => 65,
            _ => 127,
        };

        public static int Compare(BsonValue? a, BsonValue? b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb)
            {
                return ra.CompareTo(rb);
            }
            if (a == null || b == null)
            {
                return 0;
            }
            switch (ra)
            {
                case 10:
                    return CompareNumbers(a, b);
                case 15:
                    return CompareStrings(a.AsString, b.AsString);
                case 20:
                    return CompareDocuments(a.AsBsonDocument, b.AsBsonDocument);
                case 25:
                    return CompareArrays(a.AsBsonArray, b.AsBsonArray);
                case 30:
                {
                    // MongoDB: length first, then subtype, then the bytes.
                    BsonBinaryData x = a.AsBsonBinaryData, y = b.AsBsonBinaryData;
                    var c = x.Bytes.Length.CompareTo(y.Bytes.Length);
                    if (c == 0)
                    {
                        c = ((byte)x.SubType).CompareTo((byte)y.SubType);
                    }
                    return c != 0 ? c : Math.Sign(x.Bytes.AsSpan().SequenceCompareTo(y.Bytes));
                }
                case 35:
                    return a.AsObjectId.CompareTo(b.AsObjectId);
                case 40:
                    return a.AsBoolean.CompareTo(b.AsBoolean);
                case 45:
                    return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 47:
                    return ((ulong)a.AsBsonTimestamp.Value).CompareTo((ulong)b.AsBsonTimestamp.Value);
                case 0:
                case 5:
                case -1:
                case 127:
                    return 0;
                // Two regular expressions, or two JavaScript values, reach this error in this
                // stub. MongoDB orders values of these types too.
                default:
                    throw CommandException.Unsupported($"comparing {a.BsonType} values");
            }
        }

        // Strings compare by their UTF-8 bytes.
        private static int CompareStrings(string a, string b) =>
            Math.Sign(Encoding.UTF8.GetBytes(a).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b)));

        // Element by element: type rank, then field name, then value; a prefix sorts first.
        private static int CompareDocuments(BsonDocument a, BsonDocument b)
        {
            var n = Math.Min(a.ElementCount, b.ElementCount);
            for (var i = 0; i < n; i++)
            {
                BsonElement x = a.GetElement(i), y = b.GetElement(i);
                var c = Rank(x.Value).CompareTo(Rank(y.Value));
                if (c == 0)
                {
                    c = CompareStrings(x.Name, y.Name);
                }
                if (c == 0)
                {
                    c = Compare(x.Value, y.Value);
                }
                if (c != 0)
                {
                    return c;
                }
            }
            return a.ElementCount.CompareTo(b.ElementCount);
        }

        private static int CompareArrays(BsonArray a, BsonArray b)
        {
            var n = Math.Min(a.Count, b.Count);
            for (var i = 0; i < n; i++)
            {
                var c = Compare(a[i], b[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return a.Count.CompareTo(b.Count);
        }

        // Numbers compare by value whatever their BSON type; NaN sorts below every number.
        private static int CompareNumbers(BsonValue a, BsonValue b)
        {
            if (a.IsDecimal128 || b.IsDecimal128)
            {
                return a.ToDecimal128().CompareTo(b.ToDecimal128());
            }
            bool ai = a.IsInt32 || a.IsInt64, bi = b.IsInt32 || b.IsInt64;
            if (ai && bi)
            {
                return a.ToInt64().CompareTo(b.ToInt64());
            }
            if (ai)
            {
                return CompareLongDouble(a.ToInt64(), b.AsDouble);
            }
            if (bi)
            {
                return -CompareLongDouble(b.ToInt64(), a.AsDouble);
            }
            double x = a.AsDouble, y = b.AsDouble;
            if (double.IsNaN(x) || double.IsNaN(y))
            {
                return double.IsNaN(x).CompareTo(double.IsNaN(y)) * -1;
            }
            return x.CompareTo(y);
        }

        private static int CompareLongDouble(long l, double d)
        {
            if (double.IsNaN(d) || d < -9223372036854775808.0)
            {
                return 1;
            }
            if (d >= 9223372036854775808.0)
            {
                return -1;
            }
            double ld = l;
            return ld != d ? ld.CompareTo(d) : l.CompareTo((long)d);
        }

        // Hashing consistent with Compare(a, b) == 0, for group keys and _id sets.
        private static int Hash(BsonValue v)
        {
            switch (Rank(v))
            {
                case 10:
                    return v.ToDouble().GetHashCode();
                case 15:
                    return v.AsString.GetHashCode();
                case 20:
                {
                    var h = new HashCode();
                    foreach (var e in v.AsBsonDocument)
                    {
                        h.Add(e.Name);
                        h.Add(Hash(e.Value));
                    }
                    return h.ToHashCode();
                }
                case 25:
                {
                    var h = new HashCode();
                    foreach (var e in v.AsBsonArray)
                    {
                        h.Add(Hash(e));
                    }
                    return h.ToHashCode();
                }
                case 30:
                {
                    var h = new HashCode();
                    h.AddBytes(v.AsBsonBinaryData.Bytes);
                    return h.ToHashCode();
                }
                case 35:
                case 40:
                case 45:
                case 47:
                    return v.GetHashCode();
                default:
                    return Rank(v);
            }
        }

        private sealed class Comparer : IEqualityComparer<BsonValue>
        {
            public bool Equals(BsonValue? x, BsonValue? y) => Compare(x, y) == 0;

            public int GetHashCode(BsonValue obj) => Hash(obj);
        }
    }

    /// <summary>Field paths such as "Records.CreationTime.DateTime".</summary>
    internal static class Paths
    {
        // Query style: every value the path reaches, stepping into array elements; missing as null.
        public static List<BsonValue?> Collect(BsonDocument doc, string[] parts)
        {
            var acc = new List<BsonValue?>();
            Collect(doc, parts, 0, acc);
            if (acc.Count == 0)
            {
                acc.Add(null);
            }
            return acc;
        }

        private static void Collect(BsonValue current, string[] parts, int i, List<BsonValue?> acc)
        {
            if (i == parts.Length)
            {
                acc.Add(current);
                return;
            }
            switch (current)
            {
                case BsonDocument d:
                    if (d.TryGetValue(parts[i], out var v))
                    {
                        Collect(v, parts, i + 1, acc);
                    }
                    else
                    {
                        acc.Add(null);
                    }
                    break;
                // Here a numeric part such as "0" is looked up only as a field name inside element
                // documents, never as an array position. MongoDB also matches "tags.0" against the
                // first element of the array.
                case BsonArray a:
                    foreach (var e in a)
                    {
                        if (e is BsonDocument)
                        {
                            Collect(e, parts, i, acc);
                        }
                    }
                    break;
                default:
                    acc.Add(null);
                    break;
            }
        }

        // Aggregation style: through an array the result is the array of what its elements give; null when missing.
        public static BsonValue? Get(BsonValue current, string[] parts, int i)
        {
            if (i == parts.Length)
            {
                return current;
            }
            if (current is BsonDocument d)
            {
                return d.TryGetValue(parts[i], out var v) ? Get(v, parts, i + 1) : null;
            }
            if (current is BsonArray a)
            {
                var result = new BsonArray();
                foreach (var e in a)
                {
                    if (e is BsonDocument or BsonArray && Get(e, parts, i) is { } x)
                    {
                        result.Add(x);
                    }
                }
                return result;
            }
            return null;
        }
    }

    /// <summary>Query filters, sorts and find projections.</summary>
    internal static class Query
    {
        public static Func<BsonDocument, bool> Compile(BsonDocument filter)
        {
            var tests = new List<Func<BsonDocument, bool>>();
            foreach (var element in filter)
            {
                if (element.Name.StartsWith('$'))
                {
                    throw CommandException.Unsupported($"the top level operator {element.Name}");
                }
                var parts = element.Name.Split('.');
                var test = Condition(element.Value);
                tests.Add(doc => test(Paths.Collect(doc, parts)));
            }
            return doc => tests.TrueForAll(t => t(doc));
        }

        // Equality against a value, or a document of operators that must all hold.
        private static Func<List<BsonValue?>, bool> Condition(BsonValue condition)
        {
            if (condition is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$'))
            {
                var tests = d.Elements.Select(e => Operator(e.Name, e.Value)).ToList();
                return values => tests.TrueForAll(t => t(values));
            }
            if (condition is BsonRegularExpression)
            {
                throw CommandException.Unsupported("regular expressions in filters");
            }
            return values => Any(values, v => QueryEquals(v, condition));
        }

        private static Func<List<BsonValue?>, bool> Operator(string op, BsonValue arg)
        {
            switch (op)
            {
                case "$in":
                case "$nin":
                {
                    if (arg is not BsonArray list)
                    {
                        throw CommandException.BadValue($"{op} needs an array");
                    }
                    var isIn = op == "$in";
                    return values => Any(values, v => list.Any(t => QueryEquals(v, t))) == isIn;
                }
                case "$gt":
                    return Comparison(arg, c => c > 0, false);
                case "$gte":
                    return Comparison(arg, c => c >= 0, true);
                case "$lt":
                    return Comparison(arg, c => c < 0, false);
                case "$lte":
                    return Comparison(arg, c => c <= 0, true);
                default:
                    // $eq, $ne, $exists and every other operator not listed above end here with
                    // "unknown operator". MongoDB supports them.
                    throw new CommandException(2, "BadValue", $"unknown operator: {op}");
            }
        }

        // Comparisons hold only between values of the same type rank; $gte/$lte null match null and missing.
        private static Func<List<BsonValue?>, bool> Comparison(BsonValue target, Func<int, bool> holds, bool inclusive)
        {
            if (target.IsBsonNull)
            {
                return values => inclusive && Any(values, v => v == null || v.IsBsonNull);
            }
            var rank = BsonOrder.Rank(target);
            return values => Any(values, v => v != null && BsonOrder.Rank(v) == rank && holds(BsonOrder.Compare(v, target)));
        }

        // A predicate holds for a field if it holds for a value reached or, for an array, one of its elements.
        public static bool Any(List<BsonValue?> values, Func<BsonValue?, bool> test)
        {
            foreach (var v in values)
            {
                if (test(v))
                {
                    return true;
                }
                if (v is BsonArray a)
                {
                    foreach (var e in a)
                    {
                        if (test(e))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // Query equality: null also matches a missing field.
        public static bool QueryEquals(BsonValue? v, BsonValue target) =>
            target.IsBsonNull ? v == null || v.IsBsonNull || v.IsBsonUndefined : v != null && BsonOrder.Compare(v, target) == 0;

        public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument spec)
        {
            var keys = new List<(string[] Parts, int Direction)>();
            foreach (var e in spec)
            {
                if (!e.Value.IsNumeric || Math.Abs(e.Value.ToDouble()) != 1)
                {
                    throw CommandException.Unsupported($"the sort {spec.ToJson()}");
                }
                keys.Add((e.Name.Split('.'), e.Value.ToDouble() > 0 ? 1 : -1));
            }
            var rows = docs.Select(d => (Doc: d, Key: keys.Select(k => SortKey(d, k.Parts, k.Direction)).ToArray())).ToList();
            var comparer = Comparer<BsonValue[]>.Create((x, y) =>
            {
                for (var i = 0; i < keys.Count; i++)
                {
                    var c = BsonOrder.Compare(x[i], y[i]) * keys[i].Direction;
                    if (c != 0)
                    {
                        return c;
                    }
                }
                return 0;
            });
            return rows.OrderBy(r => r.Key, comparer).Select(r => r.Doc).ToList();
        }

        // An array sorts by its smallest element ascending and its largest descending; missing sorts as null.
        private static BsonValue SortKey(BsonDocument doc, string[] parts, int direction)
        {
            BsonValue? best = null;
            void Consider(BsonValue v)
            {
                if (best == null || BsonOrder.Compare(v, best) * direction < 0)
                {
                    best = v;
                }
            }
            foreach (var v in Paths.Collect(doc, parts))
            {
                if (v is BsonArray a)
                {
                    if (a.Count == 0)
                    {
                        Consider(BsonUndefined.Value);
                    }
                    foreach (var e in a)
                    {
                        Consider(e);
                    }
                }
                else
                {
                    Consider(v ?? BsonNull.Value);
                }
            }
            return best ?? BsonNull.Value;
        }

        // find projections: inclusion of top-level fields, such as {_id:1, BsonValue:1} or {EndId:1, _id:0}.
        public static Func<BsonDocument, BsonDocument> Projection(BsonDocument spec)
        {
            var idOn = true;
            var include = new HashSet<string>();
            foreach (var e in spec)
            {
                var on = e.Value.IsBoolean ? e.Value.AsBoolean : e.Value.IsNumeric && e.Value.ToDouble() != 0;
                if (e.Name.Contains('.') || e.Name.StartsWith('$') || !(e.Value.IsBoolean || e.Value.IsNumeric) || !on && e.Name != "_id")
                {
                    throw CommandException.Unsupported($"the projection {spec.ToJson()} (inclusion of top-level fields only)");
                }
                if (e.Name == "_id")
                {
                    idOn = on;
                }
                else
                {
                    include.Add(e.Name);
                }
            }
            if (include.Count == 0 && !idOn)
            {
                throw CommandException.Unsupported("an exclusion-only projection");
            }
            return doc => new BsonDocument(doc.Where(e => e.Name == "_id" ? idOn : include.Contains(e.Name)));
        }
    }
}
