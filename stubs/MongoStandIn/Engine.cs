// Stands in for a MongoDB server for RENRILIO.CoreLib's tests and example: in-memory storage, transactions, cursors and commands.
using MongoDB.Bson;

namespace MongoStandIn
{
    /// <summary>
    /// Databases kept in memory (database, then collection, then an ordered list of documents) and
    /// the commands the driver sends for RENRILIO.CoreLib. One lock serialises every command.
    /// </summary>
    internal sealed class Engine(string host)
    {
        private const int MaxBsonSize = 16 * 1024 * 1024;
        private const int DefaultBatchSize = 101;
        private static readonly bool Log = Environment.GetEnvironmentVariable("MONGO_STANDIN_LOG") is "1" or "true";

        private readonly object _lock = new();
        private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _databases = new();
        /// <summary>
        /// Transactions stay open here until commit, abort, a write error or endSessions. MongoDB
        /// also aborts a transaction that runs longer than its lifetime limit, which is 60 seconds
        /// by default.
        /// </summary>
        private readonly Dictionary<string, Transaction> _transactions = new();
        private readonly Dictionary<string, long> _committed = new();
        /// <summary>
        /// Cursors stay open here until they are exhausted or killed. MongoDB also closes a cursor
        /// that has been idle for ten minutes by default.
        /// </summary>
        private readonly Dictionary<long, Cursor> _cursors = new();
        private long _lastCursorId;

        // A transaction's private copies of the collections it touched, each with the list it started from.
        private sealed class Transaction(long number)
        {
            public long Number { get; } = number;
            public Dictionary<(string Db, string Coll), (List<BsonDocument> Before, List<BsonDocument> View)> Views { get; } = new();
        }

        private sealed class Cursor(string ns, List<BsonDocument> docs)
        {
            public string Ns { get; } = ns;
            private int _position;

            public bool Exhausted => _position >= docs.Count;

            // Up to max documents, and no more than fits in one reply (but at least one).
            public BsonArray Next(int max)
            {
                var batch = new BsonArray();
                var size = 0;
                while (_position < docs.Count && batch.Count < max)
                {
                    size += docs[_position].ToBson().Length;
                    if (batch.Count > 0 && size > MaxBsonSize - 64 * 1024)
                    {
                        break;
                    }
                    batch.Add(docs[_position++]);
                }
                return batch;
            }
        }

        /// <summary>Runs one command and returns its reply; failures become {ok:0, errmsg, code, codeName}.</summary>
        public BsonDocument Run(BsonDocument command, int connectionId)
        {
            var name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
            var db = command.GetValue("$db", "admin").AsString;
            if (Log)
            {
                Console.Error.WriteLine($"[mongo-stand-in] conn{connectionId} <- {command.ToJson()}");
            }
            BsonDocument reply;
            try
            {
                lock (_lock)
                {
                    reply = Dispatch(name, db, command, connectionId);
                }
            }
            catch (CommandException e)
            {
                reply = new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code }, { "codeName", e.CodeName } };
            }
            catch (Exception e)
            {
                reply = new BsonDocument { { "ok", 0.0 }, { "errmsg", $"{e.GetType().Name}: {e.Message}" }, { "code", 1 }, { "codeName", "InternalError" } };
            }
            if (Log)
            {
                Console.Error.WriteLine($"[mongo-stand-in] conn{connectionId} -> {reply.ToJson()}");
            }
            return reply;
        }

        private BsonDocument Dispatch(string name, string db, BsonDocument cmd, int connectionId)
        {
            switch (name)
            {
                case "hello":
                case "isMaster":
                    return Hello(connectionId);
                case "endSessions":
                    EndSessions(cmd);
                    return Ok();
                case "insert":
                    return Insert(db, cmd);
                case "update":
                    return Update(db, cmd);
                case "delete":
                    return Delete(db, cmd);
                case "find":
                    return Find(db, cmd);
                case "aggregate":
                    return Aggregate(db, cmd);
                case "getMore":
                    return GetMore(cmd);
                case "killCursors":
                    return KillCursors(cmd);
                case "createIndexes":
                    return CreateIndexes(db, cmd);
                case "commitTransaction":
                    return CommitTransaction(cmd);
                case "abortTransaction":
                    // In this stub, abort always replies ok and drops whatever transaction the
                    // session holds, whatever its txnNumber. MongoDB answers NoSuchTransaction
                    // when that transaction is not open.
                    _transactions.Remove(SessionKey(cmd));
                    return Ok();
                default:
                    throw new CommandException(59, "CommandNotFound", $"no such command: '{name}'");
            }
        }

        private static BsonDocument Ok(BsonDocument? fields = null)
        {
            var reply = fields ?? new BsonDocument();
            reply.Add("ok", 1.0);
            return reply;
        }

        // The primary of a one-member replica set, so the driver allows sessions and transactions.
        private BsonDocument Hello(int connectionId) => Ok(new BsonDocument
        {
            { "helloOk", true },
            { "isWritablePrimary", true },
            { "ismaster", true },
            { "secondary", false },
            { "setName", "rs0" },
            { "setVersion", 1 },
            { "electionId", new ObjectId("7fffffff0000000000000001") },
            { "hosts", new BsonArray { host } },
            { "primary", host },
            { "me", host },
            { "maxBsonObjectSize", MaxBsonSize },
            { "maxMessageSizeBytes", 48_000_000 },
            { "maxWriteBatchSize", 100_000 },
            { "localTime", new BsonDateTime(DateTime.UtcNow) },
            { "logicalSessionTimeoutMinutes", 30 },
            { "connectionId", connectionId },
            { "minWireVersion", 0 },
            { "maxWireVersion", 21 },
            { "readOnly", false },
        });

        // --- storage and transactions ---

        private List<BsonDocument>? Stored(string db, string coll, bool create)
        {
            if (!_databases.TryGetValue(db, out var collections))
            {
                if (!create)
                {
                    return null;
                }
                _databases[db] = collections = new Dictionary<string, List<BsonDocument>>();
            }
            if (!collections.TryGetValue(coll, out var docs) && create)
            {
                collections[coll] = docs = new List<BsonDocument>();
            }
            return docs;
        }

        // The documents a command sees: the transaction's own copy (taken on first use) or the stored list.
        private List<BsonDocument> Documents(string db, string coll, Transaction? txn, bool forWrite)
        {
            if (txn == null)
            {
                return Stored(db, coll, forWrite) ?? new List<BsonDocument>();
            }
            if (!txn.Views.TryGetValue((db, coll), out var view))
            {
                var stored = Stored(db, coll, false) ?? new List<BsonDocument>();
                txn.Views[(db, coll)] = view = (new List<BsonDocument>(stored), new List<BsonDocument>(stored));
            }
            return view.View;
        }

        private static string SessionKey(BsonDocument cmd) =>
            cmd.TryGetValue("lsid", out var lsid) ? Convert.ToHexString(lsid["id"].AsBsonBinaryData.Bytes) : throw CommandException.BadValue("a transaction command needs an lsid");

        // The transaction a command runs in: writes and reads with autocommit:false belong to (lsid, txnNumber).
        private Transaction? TransactionOf(BsonDocument cmd)
        {
            if (!cmd.TryGetValue("autocommit", out var autocommit) || autocommit.ToBoolean())
            {
                return null;
            }
            var key = SessionKey(cmd);
            var number = cmd["txnNumber"].ToInt64();
            if (cmd.GetValue("startTransaction", false).ToBoolean())
            {
                return _transactions[key] = new Transaction(number);
            }
            if (_transactions.TryGetValue(key, out var txn) && txn.Number == number)
            {
                return txn;
            }
            throw new CommandException(251, "NoSuchTransaction", $"Transaction with {{ txnNumber: {number} }} has been aborted.");
        }

        private BsonDocument CommitTransaction(BsonDocument cmd)
        {
            var key = SessionKey(cmd);
            var number = cmd["txnNumber"].ToInt64();
            if (_transactions.TryGetValue(key, out var txn) && txn.Number == number)
            {
                _transactions.Remove(key);
                foreach (var ((db, coll), (before, view)) in txn.Views)
                {
                    Apply(db, coll, before, view);
                }
                _committed[key] = number;
                return Ok();
            }
            if (_committed.TryGetValue(key, out var last) && last == number)
            {
                return Ok(); // a retried commit
            }
            throw new CommandException(251, "NoSuchTransaction", $"Transaction with {{ txnNumber: {number} }} has been aborted.");
        }

        // Applies what a transaction changed: documents it removed go, new or updated ones replace by _id or are appended.
        private void Apply(string db, string coll, List<BsonDocument> before, List<BsonDocument> view)
        {
            // If two transactions change the same document, both commit here, and the one
            // committed last wins by _id. MongoDB instead fails one of them with a WriteConflict
            // error.
            var beforeSet = new HashSet<BsonDocument>(before, ReferenceEqualityComparer.Instance);
            var viewSet = new HashSet<BsonDocument>(view, ReferenceEqualityComparer.Instance);
            var added = view.Where(d => !beforeSet.Contains(d)).ToList();
            var addedIds = new HashSet<BsonValue>(added.Select(d => d["_id"]), BsonOrder.KeyComparer);
            var removedIds = new HashSet<BsonValue>(before.Where(d => !viewSet.Contains(d) && !addedIds.Contains(d["_id"])).Select(d => d["_id"]), BsonOrder.KeyComparer);
            if (added.Count == 0 && removedIds.Count == 0)
            {
                return;
            }
            var stored = Stored(db, coll, true)!;
            stored.RemoveAll(d => removedIds.Contains(d["_id"]));
            var positions = new Dictionary<BsonValue, int>(BsonOrder.KeyComparer);
            for (var i = 0; i < stored.Count; i++)
            {
                positions[stored[i]["_id"]] = i;
            }
            foreach (var doc in added)
            {
                if (positions.TryGetValue(doc["_id"], out var i))
                {
                    stored[i] = doc;
                }
                else
                {
                    positions[doc["_id"]] = stored.Count;
                    stored.Add(doc);
                }
            }
        }

        private void EndSessions(BsonDocument cmd)
        {
            foreach (var lsid in cmd["endSessions"].AsBsonArray)
            {
                var key = Convert.ToHexString(lsid["id"].AsBsonBinaryData.Bytes);
                _transactions.Remove(key);
                _committed.Remove(key);
            }
        }

        // --- writes ---

        private BsonDocument Insert(string db, BsonDocument cmd)
        {
            var coll = cmd["insert"].AsString;
            var txn = TransactionOf(cmd);
            var target = Documents(db, coll, txn, true);
            var ordered = cmd.GetValue("ordered", true).ToBoolean();
            var ids = new HashSet<BsonValue>(target.Select(d => d["_id"]), BsonOrder.KeyComparer);
            var errors = new BsonArray();
            var n = 0;
            var docs = cmd.GetValue("documents", new BsonArray()).AsBsonArray;
            for (var i = 0; i < docs.Count; i++)
            {
                var doc = docs[i].AsBsonDocument;
                // _id always comes first, generated when the client sent none.
                if (!doc.TryGetValue("_id", out var id))
                {
                    doc.InsertAt(0, new BsonElement("_id", id = ObjectId.GenerateNewId()));
                }
                else if (doc.IndexOfName("_id") != 0)
                {
                    doc.Remove("_id");
                    doc.InsertAt(0, new BsonElement("_id", id));
                }
                if (!ids.Add(id))
                {
                    errors.Add(new BsonDocument
                    {
                        { "index", i },
                        { "code", 11000 },
                        { "errmsg", $"E11000 duplicate key error collection: {db}.{coll} index: _id_ dup key: {{ _id: {id.ToJson()} }}" },
                        { "keyPattern", new BsonDocument("_id", 1) },
                        { "keyValue", new BsonDocument("_id", id) },
                    });
                    if (ordered)
                    {
                        break;
                    }
                    continue;
                }
                target.Add(doc);
                n++;
            }
            return WriteReply(cmd, txn, new BsonDocument("n", n), errors);
        }

        private BsonDocument Update(string db, BsonDocument cmd)
        {
            var txn = TransactionOf(cmd);
            var target = Documents(db, cmd["update"].AsString, txn, true);
            long matched = 0, modified = 0;
            foreach (var statement in cmd["updates"].AsBsonArray.Select(s => s.AsBsonDocument))
            {
                // Three forms of statement make the whole command fail with BadValue here: upsert,
                // arrayFilters, and any update document other than a single top-level $set.
                // Statements earlier in the same command have already changed the documents by
                // then. MongoDB supports all of these forms.
                if (statement.GetValue("upsert", false).ToBoolean() || statement.Contains("arrayFilters"))
                {
                    throw CommandException.Unsupported($"the update {statement.ToJson()}");
                }
                if (statement["u"] is not BsonDocument u || u.ElementCount != 1 || u.GetElement(0).Name != "$set")
                {
                    throw CommandException.Unsupported($"the update {statement["u"].ToJson()} (only $set)");
                }
                var set = u["$set"].AsBsonDocument;
                if (set.Names.Any(n => n.Contains('.') || n.StartsWith('$') || n == "_id"))
                {
                    throw CommandException.Unsupported($"the $set {set.ToJson()} (top-level fields other than _id only)");
                }
                var test = Query.Compile(statement.GetValue("q", new BsonDocument()).AsBsonDocument);
                var multi = statement.GetValue("multi", false).ToBoolean();
                for (var i = 0; i < target.Count; i++)
                {
                    if (!test(target[i]))
                    {
                        continue;
                    }
                    matched++;
                    // Stored documents are never changed in place: an update stores a changed copy.
                    var copy = target[i].DeepClone().AsBsonDocument;
                    foreach (var e in set)
                    {
                        copy.Set(e.Name, e.Value);
                    }
                    if (!copy.Equals(target[i]))
                    {
                        target[i] = copy;
                        modified++;
                    }
                    if (!multi)
                    {
                        break;
                    }
                }
            }
            return WriteReply(cmd, txn, new BsonDocument { { "n", (int)matched }, { "nModified", (int)modified } }, new BsonArray());
        }

        private BsonDocument Delete(string db, BsonDocument cmd)
        {
            var txn = TransactionOf(cmd);
            var target = Documents(db, cmd["delete"].AsString, txn, true);
            var n = 0;
            foreach (var statement in cmd["deletes"].AsBsonArray.Select(s => s.AsBsonDocument))
            {
                var test = Query.Compile(statement.GetValue("q", new BsonDocument()).AsBsonDocument);
                // Here any limit other than 0 deletes one matching document. MongoDB accepts only
                // 0 or 1 and rejects other values.
                if (statement.GetValue("limit", 0).ToInt32() == 0)
                {
                    n += target.RemoveAll(d => test(d));
                }
                else
                {
                    var i = target.FindIndex(d => test(d));
                    if (i >= 0)
                    {
                        target.RemoveAt(i);
                        n++;
                    }
                }
            }
            return WriteReply(cmd, txn, new BsonDocument("n", n), new BsonArray());
        }

        // A write error inside a transaction aborts it, as in MongoDB.
        private BsonDocument WriteReply(BsonDocument cmd, Transaction? txn, BsonDocument reply, BsonArray errors)
        {
            if (errors.Count > 0)
            {
                reply.Add("writeErrors", errors);
                if (txn != null)
                {
                    _transactions.Remove(SessionKey(cmd));
                }
            }
            return Ok(reply);
        }

        // --- reads ---

        private BsonDocument Find(string db, BsonDocument cmd)
        {
            var coll = cmd["find"].AsString;
            var txn = TransactionOf(cmd);
            var test = Query.Compile(cmd.GetValue("filter", new BsonDocument()).AsBsonDocument);
            var projection = cmd.TryGetValue("projection", out var p) && p.AsBsonDocument.ElementCount > 0 ? Query.Projection(p.AsBsonDocument) : null;
            IEnumerable<BsonDocument> docs = Documents(db, coll, txn, false).Where(test).ToList();
            if (cmd.TryGetValue("sort", out var sort) && sort.AsBsonDocument.ElementCount > 0)
            {
                docs = Query.Sort(docs, sort.AsBsonDocument);
            }
            var skip = cmd.GetValue("skip", 0).ToInt64();
            var limit = cmd.GetValue("limit", 0).ToInt64();
            var singleBatch = cmd.GetValue("singleBatch", false).ToBoolean();
            if (skip < 0)
            {
                throw CommandException.BadValue("skip must be non-negative");
            }
            if (limit < 0)
            {
                (limit, singleBatch) = (-limit, true);
            }
            docs = docs.Skip((int)Math.Min(skip, int.MaxValue));
            if (limit > 0)
            {
                docs = docs.Take((int)Math.Min(limit, int.MaxValue));
            }
            if (projection != null)
            {
                docs = docs.Select(projection);
            }
            int? batchSize = cmd.TryGetValue("batchSize", out var b) ? b.ToInt32() : null;
            return FirstBatch($"{db}.{coll}", docs.ToList(), batchSize, singleBatch);
        }

        private BsonDocument Aggregate(string db, BsonDocument cmd)
        {
            if (!cmd["aggregate"].IsString)
            {
                throw CommandException.Unsupported("database-level aggregate");
            }
            var coll = cmd["aggregate"].AsString;
            var txn = TransactionOf(cmd);
            if (!cmd.TryGetValue("cursor", out var cursor) || !cursor.IsBsonDocument)
            {
                throw new CommandException(9, "FailedToParse", "The 'cursor' option is required");
            }
            var docs = Pipeline.Run(Documents(db, coll, txn, false), cmd["pipeline"].AsBsonArray, other => Documents(db, other, txn, false));
            int? batchSize = cursor.AsBsonDocument.TryGetValue("batchSize", out var b) ? b.ToInt32() : null;
            return FirstBatch($"{db}.{coll}", docs, batchSize, false);
        }

        private BsonDocument FirstBatch(string ns, List<BsonDocument> docs, int? batchSize, bool singleBatch)
        {
            var cursor = new Cursor(ns, docs);
            // Here a negative batchSize falls back to 101, where MongoDB rejects it. A batchSize
            // of 0 gives an empty first batch and an open cursor, as in MongoDB.
            var batch = cursor.Next(batchSize is > 0 ? batchSize.Value : batchSize == 0 ? 0 : DefaultBatchSize);
            long id = 0;
            if (!cursor.Exhausted && !singleBatch)
            {
                id = ++_lastCursorId;
                _cursors[id] = cursor;
            }
            return Ok(new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", new BsonInt64(id) }, { "ns", ns } }));
        }

        private BsonDocument GetMore(BsonDocument cmd)
        {
            var id = cmd["getMore"].ToInt64();
            if (!_cursors.TryGetValue(id, out var cursor))
            {
                throw new CommandException(43, "CursorNotFound", $"cursor id {id} not found");
            }
            var batchSize = cmd.TryGetValue("batchSize", out var b) && b.ToInt32() > 0 ? b.ToInt32() : int.MaxValue;
            var batch = cursor.Next(batchSize);
            if (cursor.Exhausted)
            {
                _cursors.Remove(id);
                id = 0;
            }
            return Ok(new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", new BsonInt64(id) }, { "ns", cursor.Ns } }));
        }

        private BsonDocument KillCursors(BsonDocument cmd)
        {
            BsonArray killed = new(), notFound = new();
            foreach (var id in cmd["cursors"].AsBsonArray)
            {
                (_cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
            }
            return Ok(new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() } });
        }

        // Indexes are accepted but not kept: every query scans.
        private BsonDocument CreateIndexes(string db, BsonDocument cmd)
        {
            var created = Stored(db, cmd["createIndexes"].AsString, false) == null;
            Stored(db, cmd["createIndexes"].AsString, true);
            var count = cmd["indexes"].AsBsonArray.Count;
            // numIndexesBefore is fixed at 1 here, and every requested index counts as new, even
            // one asked for before. MongoDB reports the indexes that actually exist and does not
            // count one it already has.
            return Ok(new BsonDocument { { "numIndexesBefore", 1 }, { "numIndexesAfter", 1 + count }, { "createdCollectionAutomatically", created } });
        }
    }
}
