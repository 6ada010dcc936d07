// Stands in for a MongoDB server for RENRILIO.CoreLib's tests and example: aggregation stages, accumulators and expressions.
using System.Globalization;
using System.Text;
using MongoDB.Bson;

namespace MongoStandIn
{
    using Stage = Func<List<BsonDocument>, List<BsonDocument>>;
    using Expression = Func<BsonDocument, BsonValue?>;

    /// <summary>Runs $match, $group, $project, $lookup, $unwind, $sort, $skip and $limit.</summary>
    internal static class Pipeline
    {
        /// <summary>Evaluates a pipeline; collection gives the documents of a collection of the same database.</summary>
        public static List<BsonDocument> Run(List<BsonDocument> input, BsonArray pipeline, Func<string, List<BsonDocument>> collection)
        {
            // Every stage is parsed before any runs, so a bad pipeline fails even on no documents.
            var stages = pipeline.Select(s => Parse(s, collection)).ToList();
            return stages.Aggregate(new List<BsonDocument>(input), (docs, stage) => stage(docs));
        }

        private static Stage Parse(BsonValue spec, Func<string, List<BsonDocument>> collection)
        {
            if (spec is not BsonDocument stage || stage.ElementCount != 1)
            {
                throw new CommandException(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
            }
            var (name, arg) = (stage.GetElement(0).Name, stage.GetElement(0).Value);
            switch (name)
            {
                case "$match":
                {
                    var test = Query.Compile(arg.AsBsonDocument);
                    return docs => docs.Where(test).ToList();
                }
                case "$group":
                    return Group(arg.AsBsonDocument);
                case "$project":
                    return Project(arg.AsBsonDocument);
                case "$lookup":
                    return Lookup(arg.AsBsonDocument, collection);
                case "$unwind":
                    return Unwind(arg);
                case "$sort":
                    return docs => Query.Sort(docs, arg.AsBsonDocument);
                case "$skip":
                    return docs => docs.Skip((int)Math.Min(arg.ToInt64(), int.MaxValue)).ToList();
                case "$limit":
                    // A zero or negative limit yields no documents here, whereas MongoDB rejects
                    // $limit values that are not positive.
                    return docs => docs.Take((int)Math.Min(arg.ToInt64(), int.MaxValue)).ToList();
                // Only eight stage names parse; MongoDB stages such as $addFields, $count or
                // $facet throw here, where a server would run them.
                default:
                    throw new CommandException(40324, "Location40324", $"Unrecognized pipeline stage name: '{name}' (not supported by the MongoDB stand-in)");
            }
        }

        private static Stage Group(BsonDocument spec)
        {
            if (!spec.Contains("_id"))
            {
                throw new CommandException(15955, "Location15955", "a group specification must include an _id");
            }
            var id = Expr.Compile(spec["_id"]);
            var fields = new List<(string Name, string Op, Expression Arg)>();
            foreach (var e in spec.Elements.Where(e => e.Name != "_id"))
            {
                // Only $first, $push, $avg, $sum and $max are accepted; other accumulators MongoDB
                // offers, such as $min or $last, throw here.
                if (e.Value is not BsonDocument acc || acc.ElementCount != 1 || !Accumulator.Known(acc.GetElement(0).Name))
                {
                    throw new CommandException(15952, "Location15952", $"unknown or unsupported group operator in {e.Name}: {e.Value.ToJson()}");
                }
                fields.Add((e.Name, acc.GetElement(0).Name, Expr.Compile(acc[0])));
            }
            return docs =>
            {
                // Groups come out in the order their keys were first met.
                var groups = new Dictionary<BsonValue, Accumulator[]>(BsonOrder.KeyComparer);
                // MongoDB makes no promise about the order of $group output, so code relying on
                // this first-met order gets no such guarantee from a server.
                var keys = new List<BsonValue>();
                foreach (var doc in docs)
                {
                    var key = id(doc) ?? BsonNull.Value;
                    if (!groups.TryGetValue(key, out var state))
                    {
                        state = fields.Select(f => new Accumulator(f.Op)).ToArray();
                        groups[key] = state;
                        keys.Add(key);
                    }
                    for (var i = 0; i < fields.Count; i++)
                    {
                        state[i].Add(fields[i].Arg(doc));
                    }
                }
                return keys.Select(k =>
                {
                    var result = new BsonDocument("_id", k);
                    var state = groups[k];
                    for (var i = 0; i < fields.Count; i++)
                    {
                        result.Add(fields[i].Name, state[i].Result());
                    }
                    return result;
                }).ToList();
            };
        }

        // Inclusion and computed top-level fields; _id stays unless _id:0 or computed.
        private static Stage Project(BsonDocument spec)
        {
            var idOn = true;
            var include = new HashSet<string>();
            var computed = new List<(string Name, Expression Value)>();
            foreach (var e in spec)
            {
                var flag = e.Value.IsBoolean || e.Value.IsNumeric;
                var on = flag && (e.Value.IsBoolean ? e.Value.AsBoolean : e.Value.ToDouble() != 0);
                // Dotted names, operator names and exclusions other than _id: 0 throw here, while
                // MongoDB accepts them in $project.
                if (e.Name.Contains('.') || e.Name.StartsWith('$') || flag && !on && e.Name != "_id")
                {
                    throw CommandException.Unsupported($"the $project {spec.ToJson()} (top-level inclusion and computed fields only)");
                }
                if (e.Name == "_id" && flag)
                {
                    idOn = on;
                }
                else if (flag)
                {
                    include.Add(e.Name);
                }
                else
                {
                    computed.Add((e.Name, Expr.Compile(e.Value)));
                }
            }
            if (include.Count == 0 && computed.Count == 0 && !idOn)
            {
                // A $project of _id: 0 alone throws here, though MongoDB treats it as an exclusion
                // that keeps every other field.
                throw CommandException.Unsupported("an exclusion-only $project");
            }
            idOn &= !computed.Any(c => c.Name == "_id");
            return docs => docs.Select(doc =>
            {
                var result = new BsonDocument();
                if (idOn && doc.TryGetValue("_id", out var idValue))
                {
                    result.Add("_id", idValue);
                }
                foreach (var e in doc)
                {
                    if (include.Contains(e.Name))
                    {
                        result.Add(e);
                    }
                }
                foreach (var (name, value) in computed)
                {
                    if (value(doc) is { } v)
                    {
                        result.Set(name, v);
                    }
                }
                return result;
            }).ToList();
        }

        // Equality lookup: a foreign document joins when its foreignField equals the localField value or,
        // for an array (or a path through one), any of its elements. A missing localField matches as null.
        private static Stage Lookup(BsonDocument spec, Func<string, List<BsonDocument>> collection)
        {
            // Only the four-field equality form is accepted; the let and pipeline forms of $lookup
            // that MongoDB supports throw here.
            if (spec.Names.Any(n => n is not ("from" or "localField" or "foreignField" or "as")) || spec.ElementCount != 4)
            {
                throw CommandException.Unsupported($"the $lookup {spec.ToJson()}");
            }
            var from = spec["from"].AsString;
            var local = spec["localField"].AsString.Split('.');
            var foreign = spec["foreignField"].AsString.Split('.');
            var asField = spec["as"].AsString;
            if (asField.Contains('.'))
            {
                throw CommandException.Unsupported($"a dotted $lookup 'as' ({asField})");
            }
            return docs =>
            {
                // Index the foreign documents by every value their foreignField reaches.
                var foreignDocs = collection(from);
                var index = new Dictionary<BsonValue, List<int>>(BsonOrder.KeyComparer);
                for (var i = 0; i < foreignDocs.Count; i++)
                {
                    foreach (var key in Keys(foreignDocs[i], foreign, true).Distinct(BsonOrder.KeyComparer))
                    {
                        if (!index.TryGetValue(key, out var list))
                        {
                            index[key] = list = new List<int>();
                        }
                        list.Add(i);
                    }
                }
                return docs.Select(doc =>
                {
                    var hits = new SortedSet<int>();
                    foreach (var key in Keys(doc, local, false))
                    {
                        if (index.TryGetValue(key, out var list))
                        {
                            hits.UnionWith(list);
                        }
                    }
                    var result = doc.Clone().AsBsonDocument;
                    result.Set(asField, new BsonArray(hits.Select(i => foreignDocs[i])));
                    return result;
                }).ToList();
            };
        }

        // The values a path reaches, arrays opened into their elements (foreign side: the array too); missing and undefined as null.
        private static IEnumerable<BsonValue> Keys(BsonDocument doc, string[] path, bool keepArrays)
        {
            foreach (var v in Paths.Collect(doc, path))
            {
                if (v is BsonArray a)
                {
                    if (keepArrays)
                    {
                        yield return a;
                    }
                    foreach (var e in a)
                    {
                        yield return e.IsBsonUndefined ? BsonNull.Value : e;
                    }
                }
                else
                {
                    yield return v == null || v.IsBsonUndefined ? BsonNull.Value : v;
                }
            }
        }

        // {$unwind: "$field"}: one document per array element; null, missing and empty arrays drop the document.
        private static Stage Unwind(BsonValue arg)
        {
            // Only a plain top-level "$field" string unwinds; dotted paths and the document form
            // with includeArrayIndex or preserveNullAndEmptyArrays, which MongoDB accepts, throw
            // here.
            if (arg is not BsonString { Value: var path } || !path.StartsWith('$') || path.Contains('.'))
            {
                throw CommandException.Unsupported($"the $unwind {arg.ToJson()}");
            }
            var field = path[1..];
            return docs =>
            {
                var output = new List<BsonDocument>();
                foreach (var doc in docs)
                {
                    if (!doc.TryGetValue(field, out var v) || v.IsBsonNull)
                    {
                        continue;
                    }
                    if (v is not BsonArray a)
                    {
                        output.Add(doc);
                        continue;
                    }
                    foreach (var e in a)
                    {
                        var copy = doc.Clone().AsBsonDocument;
                        copy[field] = e;
                        output.Add(copy);
                    }
                }
                return output;
            };
        }
    }

    /// <summary>The $group accumulators $first, $push, $avg, $sum and $max.</summary>
    internal sealed class Accumulator(string op)
    {
        private BsonValue? _value;
        private bool _seen;
        private BsonArray? _list;
        private readonly NumberSum _sum = new();
        private long _count;

        public static bool Known(string op) => op is "$first" or "$push" or "$avg" or "$sum" or "$max";

        public void Add(BsonValue? v)
        {
            switch (op)
            {
                case "$first":
                    if (!_seen)
                    {
                        _seen = true;
                        _value = v ?? BsonNull.Value;
                    }
                    break;
                case "$push":
                    _list ??= new BsonArray();
                    if (v != null)
                    {
                        _list.Add(v);
                    }
                    break;
                case "$max":
                    if (v != null && !v.IsBsonNull && !v.IsBsonUndefined && (_value == null || BsonOrder.Compare(v, _value) > 0))
                    {
                        _value = v;
                    }
                    break;
                default:
                    // $sum and $avg take numbers only and skip anything else.
                    if (v != null && v.IsNumeric)
                    {
                        _sum.Add(v);
                        _count++;
                    }
                    break;
            }
        }

        public BsonValue Result() => op switch
        {
            "$first" or "$max" => _value ?? BsonNull.Value,
            "$push" => _list ?? new BsonArray(),
            "$sum" => _sum.Total(),
            _ => _count == 0 ? BsonNull.Value : new BsonDouble(_sum.Double() / _count),
        };
    }

    /// <summary>
    /// A sum typed as MongoDB types it: int32 while everything is an int32 that fits, then int64,
    /// then double; doubles are summed with compensation.
    /// </summary>
    internal sealed class NumberSum
    {
        private Int128 _integral;
        private bool _long;
        private bool _double;
        private double _hi;
        private double _lo;
        private double _special;

        public void Add(BsonValue v)
        {
            switch (v.BsonType)
            {
                case BsonType.Int32:
                    _integral += v.AsInt32;
                    break;
                case BsonType.Int64:
                    _integral += v.AsInt64;
                    _long = true;
                    break;
                case BsonType.Double:
                    _double = true;
                    AddDouble(v.AsDouble, ref _hi, ref _lo);
                    break;
                default:
                    // Decimal128 operands throw here, whereas MongoDB sums them to a Decimal128.
                    throw CommandException.Unsupported("$sum/$avg over Decimal128");
            }
        }

        private void AddDouble(double x, ref double hi, ref double lo)
        {
            if (!double.IsFinite(x))
            {
                _special += x;
                return;
            }
            var t = hi + x;
            lo += Math.Abs(hi) >= Math.Abs(x) ? (hi - t) + x : (x - t) + hi;
            hi = t;
        }

        public double Double()
        {
            double hi = _hi, lo = _lo;
            AddDouble((double)_integral, ref hi, ref lo);
            return _special != 0 || double.IsNaN(_special) ? _special : hi + lo;
        }

        public BsonValue Total()
        {
            if (!_double)
            {
                if (!_long && _integral >= int.MinValue && _integral <= int.MaxValue)
                {
                    return new BsonInt32((int)_integral);
                }
                if (_integral >= long.MinValue && _integral <= long.MaxValue)
                {
                    return new BsonInt64((long)_integral);
                }
            }
            return new BsonDouble(Double());
        }
    }

    /// <summary>Aggregation expressions: field paths, literals, objects and the operators the library sends.</summary>
    internal static class Expr
    {
        public static Expression Compile(BsonValue e)
        {
            switch (e)
            {
                case BsonString s when s.Value.StartsWith("$$", StringComparison.Ordinal):
                    // Variables such as $$ROOT and $$CURRENT, which MongoDB resolves, throw here.
                    throw CommandException.Unsupported($"the variable {s.Value}");
                case BsonString s when s.Value.StartsWith('$'):
                {
                    var parts = s.Value[1..].Split('.');
                    return doc => Paths.Get(doc, parts, 0);
                }
                case BsonDocument d when d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$'):
                    if (d.ElementCount != 1)
                    {
                        throw new CommandException(15983, "Location15983", $"an expression specification must contain exactly one field: {d.ToJson()}");
                    }
                    return Operator(d.GetElement(0).Name, d[0]);
                case BsonDocument d:
                {
                    // Fields that evaluate to missing are left out.
                    var fields = d.Elements.Select(x => (x.Name, Value: Compile(x.Value))).ToList();
                    return doc =>
                    {
                        var result = new BsonDocument();
                        foreach (var (name, value) in fields)
                        {
                            if (value(doc) is { } v)
                            {
                                result.Add(name, v);
                            }
                        }
                        return result;
                    };
                }
                case BsonArray a:
                {
                    var items = a.Select(Compile).ToList();
                    return doc => new BsonArray(items.Select(f => f(doc) ?? BsonNull.Value));
                }
                default:
                    return _ => e;
            }
        }

        private static Expression Operator(string name, BsonValue arg)
        {
            switch (name)
            {
                case "$literal":
                    return _ => arg;
                case "$cond":
                {
                    Expression c, t, f;
                    if (arg is BsonArray a && a.Count == 3)
                    {
                        (c, t, f) = (Compile(a[0]), Compile(a[1]), Compile(a[2]));
                    }
                    else if (arg is BsonDocument d && d.ElementCount == 3 && d.Contains("if") && d.Contains("then") && d.Contains("else"))
                    {
                        (c, t, f) = (Compile(d["if"]), Compile(d["then"]), Compile(d["else"]));
                    }
                    else
                    {
                        throw CommandException.BadValue($"$cond needs if, then and else: {arg.ToJson()}");
                    }
                    return doc => Truthy(c(doc)) ? t(doc) : f(doc);
                }
                case "$eq":
                case "$ne":
                {
                    var args = Args(name, arg, 2, 2);
                    var wantEqual = name == "$eq";
                    // Missing and null differ here, as in MongoDB expressions.
                    return doc => (BsonOrder.Compare(args[0](doc), args[1](doc)) == 0) == wantEqual;
                }
                case "$ifNull":
                {
                    var args = Args(name, arg, 2, 2);
                    return doc => args[0](doc) is { IsBsonNull: false, IsBsonUndefined: false } v ? v : args[1](doc);
                }
                case "$toDouble":
                case "$toLong":
                {
                    var x = Args(name, arg, 1, 1)[0];
                    var toLong = name == "$toLong";
                    return doc => Convert(x(doc), toLong);
                }
                case "$dateToString":
                    return DateToString(arg);
                default:
                    // Any other operator, including common ones such as $add or $concat, throws
                    // here instead of being evaluated as MongoDB would.
                    throw new CommandException(168, "InvalidPipelineOperator", $"Unrecognized expression '{name}' (not supported by the MongoDB stand-in)");
            }
        }

        // Operator arguments: an array of expressions, or a single expression for one-argument operators.
        private static List<Expression> Args(string name, BsonValue arg, int min, int max)
        {
            var list = arg is BsonArray a ? a.Select(Compile).ToList() : new List<Expression> { Compile(arg) };
            if (list.Count < min || list.Count > max)
            {
                throw new CommandException(16020, "Location16020", $"Expression {name} takes {min}..{max} arguments, got {list.Count}");
            }
            return list;
        }

        private static bool Truthy(BsonValue? v) => v switch
        {
            null => false,
            { IsBsonNull: true } or { IsBsonUndefined: true } => false,
            { IsBoolean: true } => v.AsBoolean,
            { IsNumeric: true } => v.ToDouble() != 0,
            _ => true,
        };

        private static bool IsNullish(BsonValue? v) => v == null || v.IsBsonNull || v.IsBsonUndefined;

        // $toDouble / $toLong of a number; null and missing give null.
        private static BsonValue Convert(BsonValue? v, bool toLong)
        {
            if (IsNullish(v))
            {
                return BsonNull.Value;
            }
            if (v!.BsonType is not (BsonType.Int32 or BsonType.Int64 or BsonType.Double))
            {
                throw new CommandException(241, "ConversionFailure", $"the MongoDB stand-in converts only numbers, not {v.BsonType}");
            }
            if (!toLong)
            {
                return new BsonDouble(v.ToDouble());
            }
            if (v.IsDouble)
            {
                var d = Math.Truncate(v.AsDouble);
                if (!double.IsFinite(d) || d < -9223372036854775808.0 || d >= 9223372036854775808.0)
                {
                    throw new CommandException(241, "ConversionFailure", $"Conversion would overflow target type in $convert with no onError value: {d}");
                }
                return new BsonInt64((long)d);
            }
            return new BsonInt64(v.ToInt64());
        }

        // {format, date} with the specifiers %Y %m %d %H (and %% for a percent sign), in UTC; null when there is no date.
        private static Expression DateToString(BsonValue arg)
        {
            // Only format and date are allowed, so the timezone and onNull options of MongoDB's
            // $dateToString throw here; an omitted format also throws, where MongoDB uses an ISO
            // 8601 default.
            if (arg is not BsonDocument spec || !spec.Contains("date") || spec.Names.Any(n => n is not ("format" or "date")))
            {
                throw CommandException.Unsupported($"the $dateToString {arg.ToJson()}");
            }
            if (!spec.TryGetValue("format", out var f) || !f.IsString)
            {
                throw CommandException.Unsupported("$dateToString without a literal format");
            }
            var format = f.AsString;
            for (var i = 0; i < format.Length; i++)
            {
                if (format[i] == '%' && (i + 1 >= format.Length || "YmdH%".IndexOf(format[++i]) < 0))
                {
                    // Only four specifiers pass; others that MongoDB supports, such as %M, %S or
                    // %j, throw here.
                    throw CommandException.Unsupported($"the $dateToString format '{format}' (only %Y %m %d %H %%)");
                }
            }
            var date = Compile(spec["date"]);
            return doc =>
            {
                var v = date(doc);
                if (IsNullish(v))
                {
                    return BsonNull.Value;
                }
                if (!v!.IsBsonDateTime)
                {
                    throw new CommandException(16006, "Location16006", $"can't convert from BSON type {v.BsonType} to Date");
                }
                var t = DateTimeOffset.FromUnixTimeMilliseconds(v.AsBsonDateTime.MillisecondsSinceEpoch).UtcDateTime;
                var text = new StringBuilder();
                for (var i = 0; i < format.Length; i++)
                {
                    if (format[i] != '%')
                    {
                        text.Append(format[i]);
                        continue;
                    }
                    text.Append(format[++i] switch
                    {
                        'Y' => t.Year.ToString("D4", CultureInfo.InvariantCulture),
                        'm' => t.Month.ToString("D2", CultureInfo.InvariantCulture),
                        'd' => t.Day.ToString("D2", CultureInfo.InvariantCulture),
                        'H' => t.Hour.ToString("D2", CultureInfo.InvariantCulture),
                        _ => "%",
                    });
                }
                return new BsonString(text.ToString());
            };
        }
    }
}
