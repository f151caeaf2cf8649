/*
 * Keeps one SQLite file per company and user, opened under the given or default folder, holding an
 * append-only list of record versions plus drafts, rejections, a sync cursor, the role last seen
 * and a capped sync log. Every version lives in changes, and its seq column gives its state: 0 is
 * waiting to be sent, -1 is accepted by the office but not yet returned, and a positive value is
 * the office's own sequence number. Save queues versions, PendingChanges and SyncQueue read them
 * out, and Apply or ApplyBatch, or Reject, mark the outcome and store the office's records. All
 * calls share one connection, and multi-step writes go through Transaction.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenteRo.External
{
    internal sealed class RegisterStorage : IDisposable
    {
        /// <summary>
        /// db is the open connection handle; it is IntPtr.Zero before a successful open and again
        /// after Dispose. User is stamped as the actor on every saved version.
        /// </summary>
        const string Native = "winsqlite3.dll"; IntPtr db; public readonly long User;
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern int sqlite3_open16(string path, out IntPtr db);
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int bytes, out IntPtr statement, IntPtr tail);
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern int sqlite3_bind_text16(IntPtr statement, int index, string value, int bytes, IntPtr destructor);
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr statement);
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr statement);
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text16(IntPtr statement, int column);
        [DllImport(Native, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_busy_timeout(IntPtr db, int ms);

        /// <summary>
        /// Role checks go against a fixed list, and a non-positive company or user is refused with
        /// the same error. Any failure after the open closes the handle before the exception is
        /// rethrown.
        /// </summary>
        public RegisterStorage(long company, long user, string role, string directory = null)
        {
            User = user;
            string folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALROLIA", "RenteRo", "Registers");
            Directory.CreateDirectory(folder);
            if (company <= 0 || user <= 0 || !new[] { "CEO", "Manager", "Supervisor", "Cashier", "Staff" }.Contains(role)) throw new PortalError("unauthorized");
            string path = Path.Combine(folder, $"{company}-{user}.sqlite3");
            try
            {
                if (sqlite3_open16(path, out db) != 0) throw new IOException("SQLite open");
                // Other connections to the same file wait up to 5000 ms for a lock before a
                // statement fails as busy.
                sqlite3_busy_timeout(db, 5000);
                Query("PRAGMA journal_mode=WAL");
                Query("CREATE TABLE IF NOT EXISTS changes(id TEXT PRIMARY KEY, entity TEXT NOT NULL, kind TEXT NOT NULL, seq INTEGER NOT NULL, doc TEXT NOT NULL)");
                Query("CREATE TABLE IF NOT EXISTS drafts(name TEXT PRIMARY KEY, value TEXT NOT NULL)");
                Query("CREATE TABLE IF NOT EXISTS rejected(id TEXT PRIMARY KEY, code TEXT NOT NULL)");
                Query("CREATE INDEX IF NOT EXISTS changes_entity ON changes(entity,seq)");
                // This partial index covers only rows with seq=0, which is the outbox filter used
                // by PendingCount, PendingChanges and SyncQueue.
                Query("CREATE INDEX IF NOT EXISTS changes_pending ON changes(seq) WHERE seq=0");
                Query("CREATE TABLE IF NOT EXISTS progress(singleton INTEGER PRIMARY KEY CHECK(singleton=1), cursor INTEGER NOT NULL)");
                // The CHECK on singleton allows only row 1, so the OR IGNORE insert seeds the
                // cursor at 0 on first use and leaves it alone afterwards.
                Query("INSERT OR IGNORE INTO progress VALUES(1,0)");
                Query("CREATE TABLE IF NOT EXISTS profile(singleton INTEGER PRIMARY KEY CHECK(singleton=1), role TEXT NOT NULL)");
                Query("CREATE TABLE IF NOT EXISTS sync_log(event_id INTEGER PRIMARY KEY, doc TEXT NOT NULL)");
                Transaction(() =>
                {
                    string previous = Query("SELECT role FROM profile").FirstOrDefault();
                    // When the role differs from the one stored last time, every version that came
                    // from or was accepted by the office is dropped, along with the cursor and the
                    // log, so the next sync fetches again from zero. Unsent versions with seq=0
                    // are kept.
                    if (previous != null && previous != role)
                    {
                        Query("DELETE FROM changes WHERE seq<>0");
                        Query("UPDATE progress SET cursor=0");
                        Query("DELETE FROM sync_log");
                    }
                    Query("INSERT OR REPLACE INTO profile VALUES(1,?)", role);
                });
            }
            catch { Dispose(); throw; }
        }
        public void Dispose()
        {
            if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
        }
        /// <summary>
        /// Binds every value as text and returns column 0 of each row as a string. A NULL column
        /// comes back as null. Codes 100 and 101 are SQLite's row and done results, and any other
        /// result throws. The -1 destructor tells SQLite to copy each bound string.
        /// </summary>
        List<string> Query(string sql, params string[] values)
        {
            if (sqlite3_prepare16_v2(db, sql, -1, out IntPtr statement, IntPtr.Zero) != 0) throw new IOException("SQLite query");
            try
            {
                for (int i = 0; i < values.Length; i++) if (sqlite3_bind_text16(statement, i + 1, values[i], -1, new IntPtr(-1)) != 0) throw new IOException("SQLite bind");
                var rows = new List<string>();
                int result;
                while ((result = sqlite3_step(statement)) == 100) rows.Add(Marshal.PtrToStringUni(sqlite3_column_text16(statement, 0)));
                if (result != 101) throw new IOException("SQLite write/read failed: " + result);
                return rows;
            }
            finally { sqlite3_finalize(statement); }
        }
        void Transaction(Action action)
        {
            // IMMEDIATE takes the write lock at the start, so checks made inside the action still
            // hold when its writes commit. Any exception rolls back and is rethrown.
            Query("BEGIN IMMEDIATE");
            try { action(); Query("COMMIT"); } catch { Query("ROLLBACK"); throw; }
        }
        public long Cursor => long.Parse(Query("SELECT cursor FROM progress").Single(), CultureInfo.InvariantCulture);
        /// <summary>
        /// An in-memory counter that starts at 0 for each instance and goes up after every
        /// committed write. It lets callers notice that the stored data has changed.
        /// </summary>
        public long RecordRevision { get; private set; }
        /// <summary>
        /// Raised only after Save and Retry, the two calls that add to or restore the outbox. It is
        /// not raised after Apply, Reject or a sync error.
        /// </summary>
        internal event Action OutboxChanged;
        public int PendingCount => int.Parse(Query("SELECT count(*) FROM changes WHERE seq=0 AND id NOT IN (SELECT id FROM rejected)").Single(), CultureInfo.InvariantCulture);
        internal bool HasPendingChanges => Query("SELECT EXISTS(SELECT 1 FROM changes WHERE seq=0 AND id NOT IN (SELECT id FROM rejected))").Single() == "1";
        public int RejectedCount => int.Parse(Query("SELECT count(*) FROM rejected").Single(), CultureInfo.InvariantCulture);
        public JObject Next() => PendingChanges(1).FirstOrDefault();
        /// <summary>
        /// Returns the oldest waiting versions first, in rowid (insertion) order, and skips any
        /// that are marked rejected.
        /// </summary>
        internal IEnumerable<JObject> PendingChanges(int limit) => Query("SELECT doc FROM changes WHERE seq=0 AND id NOT IN (SELECT id FROM rejected) ORDER BY rowid LIMIT ?", limit.ToString(CultureInfo.InvariantCulture)).Select(JObject.Parse);
        public List<JObject> Records(params string[] kinds)
        {
            if (kinds.Length == 0) return new List<JObject>();
            // A version is hidden when a newer non-rejected version of the same entity exists. Any
            // local version (seq<=0) beats every office version, a later rowid wins between local
            // ones, and a higher seq wins between office ones. For example, with office versions
            // at seq 5 and 9 and a pending edit, only the edit is returned. Local versions come
            // first in the result, then office versions by seq, newest first.
            string sql = "SELECT a.doc FROM changes a WHERE a.id NOT IN (SELECT id FROM rejected) AND kind IN (" + string.Join(",", kinds.Select(_ => "?")) + ") AND NOT EXISTS (SELECT 1 FROM changes n WHERE n.entity=a.entity AND n.id NOT IN (SELECT id FROM rejected) AND ((n.seq<=0 AND a.seq>0) OR (n.seq<=0 AND a.seq<=0 AND n.rowid>a.rowid) OR (n.seq>0 AND a.seq>0 AND n.seq>a.seq))) ORDER BY CASE WHEN a.seq<=0 THEN 1 ELSE 0 END DESC,a.seq DESC,a.rowid DESC";
            return Query(sql, kinds).Select(JObject.Parse).ToList();
        }
        /// <summary>
        /// Returns null when no draft has that name.
        /// </summary>
        public JObject Draft(string name) { string v = Query("SELECT value FROM drafts WHERE name=?", name).FirstOrDefault(); return v == null ? null : JObject.Parse(v); }
        public JObject LatestPublished(string kind)
        {
            // The highest positive seq wins, so local and accepted-but-unreturned versions are
            // never returned here.
            string value = Query("SELECT doc FROM changes WHERE kind=? AND seq>0 ORDER BY seq DESC LIMIT 1", kind).FirstOrDefault();
            return value == null ? null : JObject.Parse(value);
        }
        public JObject RecordVersion(string kind, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // id is the primary key, so at most one row can match. A rejected version reads as
            // missing.
            string value = Query("SELECT doc FROM changes WHERE kind=? AND id=? AND id NOT IN (SELECT id FROM rejected)", kind, id).SingleOrDefault();
            return value == null ? null : JObject.Parse(value);
        }
        internal List<JObject> SaleReturnVersions(string entity)
        {
            // Office-numbered versions come first in seq order, then local ones in insertion
            // order, which gives oldest to newest for one entity.
            return Query("SELECT doc FROM changes WHERE entity=? AND kind='saleReturn' AND id NOT IN (SELECT id FROM rejected) ORDER BY CASE WHEN seq<=0 THEN 1 ELSE 0 END,CASE WHEN seq<=0 THEN rowid ELSE seq END", entity)
                .Select(JObject.Parse).ToList();
        }
        internal List<JObject> SyncedSaleReturns()
        {
            // Takes accepted (-1) and office-numbered versions of every entity, with office ones
            // ordered by seq first and accepted-but-unreturned ones after them by rowid.
            return Query("SELECT doc FROM changes WHERE kind='saleReturn' AND seq<>0 ORDER BY CASE WHEN seq<0 THEN 1 ELSE 0 END,CASE WHEN seq<0 THEN rowid ELSE seq END")
                .Select(JObject.Parse).ToList();
        }
        internal Dictionary<string, JObject> ProductVersions(IEnumerable<string> ids)
        {
            // Null, empty and repeated ids are dropped, so each id is queried once and Add cannot
            // meet a duplicate key.
            var requested = ids.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToArray();
            var versions = new Dictionary<string, JObject>();
            // Each batch binds at most 200 ids, so the number of placeholders in one statement
            // stays bounded whatever the input size. For example, 450 ids run as batches of 200,
            // 200 and 50.
            for (int i = 0; i < requested.Length; i += 200)
            {
                var batch = requested.Skip(i).Take(200).ToArray();
                string sql = "SELECT doc FROM changes WHERE kind='product' AND id IN (" + string.Join(",", batch.Select(_ => "?")) + ") AND id NOT IN (SELECT id FROM rejected)";
                foreach (string value in Query(sql, batch))
                {
                    var row = JObject.Parse(value);
                    versions.Add((string)row["id"], row);
                }
            }
            return versions;
        }

        public Dictionary<string, JToken> RegistrationTimes(string kind)
        {
            // Only an entity's first version has id equal to entity, because Save reuses the new
            // id as the entity when there is no prior version. The map therefore gives each
            // entity's creation time from body.at, or null if that field is missing.
            return Query("SELECT doc FROM changes WHERE kind=? AND id=entity AND id NOT IN (SELECT id FROM rejected)", kind)
                .Select(JObject.Parse)
                .ToDictionary(row => (string)row["entity"], row => row["body"]?["at"]);
        }
        /// <summary>
        /// Saves a request for the CEO as a new invoiceRequest record, the kind the request list
        /// reads, in state requested and owned by User. An invoiceReturn request takes the action
        /// requestReturn; other requests carry their own action.
        /// </summary>
        public JObject Request(string kind, JObject body)
        {
            var request = new JObject(body) { ["state"] = "requested", ["owner"] = User };
            if (kind == "invoiceReturn") request["action"] = "requestReturn";
            return Save("invoiceRequest", request);
        }
        /// <summary>
        /// Moves a request to another state by saving a new version of it; a request that is no
        /// longer current is refused with record_conflict, as Save refuses a stale prior.
        /// </summary>
        public JObject Request(string kind, JObject record, string state) => Save(kind, new JObject((JObject)record["body"]) { ["state"] = state }, record);
        public void UpdateDraft(string name, JObject data) => Query("INSERT OR REPLACE INTO drafts VALUES(?,?)", name, data.ToString(Formatting.None));
        public JObject Save(string kind, JObject body, JObject prior = null, string closeDraft = null)
        {
            string id = Guid.NewGuid().ToString("N");
            // An edit inherits the entity of the prior version and links to it through previous. A
            // new record starts its own entity and has an empty previous.
            var row = new JObject { ["id"] = id, ["entity"] = prior?.Value<string>("entity") ?? id, ["previous"] = prior?.Value<string>("id") ?? "", ["actor"] = User, ["kind"] = kind, ["body"] = body };
            // The timestamp is UTC in whole seconds, in the form yyyy-MM-ddTHH:mm:ssZ.
            body["at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            Transaction(() =>
            {
                // Checked under the write lock: if prior is no longer the current version of its
                // entity, for example because a newer local edit or office copy replaced it, the
                // save is refused with record_conflict. A draft named to be closed that has
                // already gone is refused the same way.
                if (prior != null && !Records(kind).Any(r => (string)r["id"] == (string)prior["id"])) throw new PortalError("record_conflict");
                if (closeDraft != null && Query("SELECT value FROM drafts WHERE name=?", closeDraft).Count == 0) throw new PortalError("record_conflict");
                // New versions always enter the outbox with seq 0. The draft is deleted in the
                // same transaction, so both changes commit together or neither does.
                Query("INSERT INTO changes VALUES(?,?,?,0,?)", id, (string)row["entity"], kind, row.ToString(Formatting.None));
                if (closeDraft != null) Query("DELETE FROM drafts WHERE name=?", closeDraft);
            });
            RecordRevision++;
            OutboxChanged?.Invoke();
            return row;
        }
        public List<JObject> Rejected()
        {
            var result = new List<JObject>();
            // Each rejected id costs two more lookups. The stored code is attached as issue.
            // REPLACE in Reject reinserts the row, so an item rejected again moves to the end of
            // the list.
            foreach (string id in Query("SELECT id FROM rejected ORDER BY rowid")) { var doc = JObject.Parse(Query("SELECT doc FROM changes WHERE id=?", id).Single()); doc["issue"] = Query("SELECT code FROM rejected WHERE id=?", id).Single(); result.Add(doc); }
            return result;
        }
        public void Reject(JObject sent, string code)
        {
            // The rejection, its log entry and the trim commit together. The version stays at seq
            // 0 but drops out of the pending queries until Retry clears it.
            Transaction(() => { Query("INSERT OR REPLACE INTO rejected VALUES(?,?)", (string)sent["id"], code); LogSync(sent, "syncDirectionSend", "saleSyncReview", code); TrimSyncLog(); });
            RecordRevision++;
        }
        /// <summary>
        /// A null record, as from a connection error, gives an event with null id, entity, kind and
        /// label. Sales and returns take their label from SalesInvoiceRecord.DisplayNumber.
        /// Products, categories and myKasihProduct fall back to their name when they have no
        /// reference.
        /// </summary>
        static JObject SyncMetadata(JToken record, string direction, string status, string code, string at)
        {
            var body = record?["body"]; string kind = (string)record?["kind"];
            string reference = (string)body?["reference"];
            if (kind == "sale") reference = SalesInvoiceRecord.DisplayNumber(reference, (string)record["entity"]);
            if (kind == "saleReturn") reference = SalesInvoiceRecord.DisplayNumber(null, (string)body?["receipt"]);
            if (string.IsNullOrWhiteSpace(reference) && (kind == "product" || kind == "category" || kind == "myKasihProduct")) reference = (string)body?["name"];
            return new JObject { ["at"] = at, ["direction"] = direction, ["status"] = status, ["code"] = code,
                ["id"] = (string)record?["id"], ["entity"] = (string)record?["entity"], ["kind"] = kind, ["label"] = reference };
        }
        void LogSync(JToken record, string direction, string status, string code = null, string reference = null)
        {
            var row = SyncMetadata(record, direction, status, code, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            // A reference passed in replaces the derived label.
            if (!string.IsNullOrEmpty(reference)) row["label"] = reference;
            Query("INSERT INTO sync_log(doc) VALUES(?)", row.ToString(Formatting.None));
        }
        /// <summary>
        /// Keeps the 2000 newest events. If the highest event_id is 2500, ids up to 500 are deleted
        /// and 501 to 2500 remain. On an empty log max is NULL, so nothing is deleted.
        /// </summary>
        void TrimSyncLog() => Query("DELETE FROM sync_log WHERE event_id <= (SELECT max(event_id)-2000 FROM sync_log)");
        internal void LogSyncError(string code, string reference = null)
        {
            Transaction(() => { LogSync(null, "syncDirectionConnection", "saleSyncReview", code, reference); TrimSyncLog(); });
            RecordRevision++;
        }
        internal List<JObject> SyncHistory()
        {
            var result = Query("SELECT doc FROM sync_log ORDER BY event_id DESC").Select(JObject.Parse).ToList();
            // When the log is empty, as after a role change or on an older file, up to 100 synced
            // versions are shown as history instead, each with a null time.
            if (result.Count == 0) result.AddRange(Query("SELECT doc FROM changes WHERE seq<>0 ORDER BY seq DESC LIMIT 100").Select(JObject.Parse).Select(row => SyncMetadata(row, "syncDirectionExisting", "saleSyncComplete", null, null)));
            return result;
        }
        internal IEnumerable<(JObject Record, JObject Event)> SyncQueue()
        {
            // The rejection code and the document are joined by char(31) and split at its first
            // occurrence below. Rejected items come first, then the newest, and at most 500 rows
            // are read. All rows are fetched when enumeration starts.
            foreach (string value in Query("SELECT COALESCE(r.code,'') || char(31) || a.doc FROM changes a LEFT JOIN rejected r ON r.id=a.id WHERE a.seq=0 ORDER BY r.code IS NOT NULL DESC,a.rowid DESC LIMIT 500"))
            {
                int i = value.IndexOf('\x1F'); string code = value.Substring(0, i); var record = JObject.Parse(value.Substring(i + 1));
                var ev = SyncMetadata(record, "syncDirectionSend", code.Length == 0 ? "saleSyncPending" : "saleSyncReview", code, (string)record["body"]["at"]);
                yield return (record, ev);
            }
        }
        public void Retry(JObject doc, JObject corrected = null, string previous = null)
        {
            string id = (string)doc["id"];
            Transaction(() =>
            {
                // Single throws unless the version exists and is still unsent, so an accepted or
                // office version cannot be retried.
                var current = JObject.Parse(Query("SELECT doc FROM changes WHERE id=? AND seq=0", id).Single());
                if (corrected != null) current["body"] = corrected;
                if (previous != null) current["previous"] = previous;
                Query("UPDATE changes SET doc=? WHERE id=?", current.ToString(Formatting.None), id);
                // Clearing the rejection returns the version to the pending queries with its
                // original rowid, so it keeps its place in sending order.
                Query("DELETE FROM rejected WHERE id=?", id);
            });
            RecordRevision++;
            OutboxChanged?.Invoke();
        }
        public string SyncState(string id) => Query("SELECT CASE WHEN EXISTS(SELECT 1 FROM rejected WHERE rejected.id=changes.id) THEN 'saleSyncReview' WHEN seq=0 THEN 'saleSyncPending' ELSE 'saleSyncComplete' END FROM changes WHERE id=?", id).SingleOrDefault();
        /// <summary>
        /// A single sent version counts as accepted with no error. With sent null, only the
        /// returned records are stored.
        /// </summary>
        public void Apply(JObject result, JObject sent) => ApplyChanges(result, sent == null ? Array.Empty<(string, string)>() : new[] { ((string)sent["id"], (string)null) });
        internal void ApplyBatch(JObject result, JArray sent)
        {
            var results = result["results"] as JArray;
            // Results must line up with sent by position. Each item must repeat the id and carry
            // an error key that is null or a string, and any mismatch throws before anything is
            // written.
            if (results == null || results.Count != sent.Count) throw new IOException("Invalid register batch response");
            var changes = new (string Id, string Error)[sent.Count];
            for (int i = 0; i < sent.Count; i++)
            {
                string id = (string)sent[i]["id"];
                var item = results[i] as JObject;
                if (item == null || (string)item["id"] != id || (item["error"]?.Type != JTokenType.Null && item["error"]?.Type != JTokenType.String)) throw new IOException("Invalid register batch result");
                changes[i] = (id, (string)item["error"]);
            }
            ApplyChanges(result, changes);
        }
        void ApplyChanges(JObject result, (string Id, string Error)[] changes)
        {
            // result must carry a records array, since it is read both inside the transaction and
            // after it.
            var records = (JArray)result["records"];
            Transaction(() =>
            {
                foreach (var change in changes)
                {
                    string sentValue = Query("SELECT doc FROM changes WHERE id=? AND seq=0", change.Id).FirstOrDefault();
                    // Success moves a pending version to -1, so it stays the current local version
                    // until the office copy arrives. An error records the code even if the version
                    // is no longer pending, but a log entry is written only when the pending
                    // version was found.
                    if (change.Error == null) Query("UPDATE changes SET seq=-1 WHERE id=? AND seq=0", change.Id); else Query("INSERT OR REPLACE INTO rejected VALUES(?,?)", change.Id, change.Error);
                    if (sentValue != null) LogSync(JObject.Parse(sentValue), "syncDirectionSend", change.Error == null ? "saleSyncComplete" : "saleSyncReview", change.Error);
                }
                foreach (var record in records)
                {
                    string id = (string)record["id"]; string seq = record["seq"].ToString();
                    bool materialized = Query("SELECT id FROM changes WHERE id=?", id).Count != 0;
                    // Only records not already stored are logged as received, so a returned copy
                    // of a version this register sent is not logged again.
                    if (!materialized) LogSync(record, "syncDirectionReceive", "saleSyncComplete");
                    Query("INSERT OR IGNORE INTO changes VALUES(?,?,?,?,?)", id, (string)record["entity"], (string)record["kind"], seq, record.ToString(Formatting.None));
                    // Together these two statements insert or overwrite the row, so a version at
                    // -1 takes the office's seq and document.
                    Query("UPDATE changes SET seq=?,doc=? WHERE id=?", seq, record.ToString(Formatting.None), id);
                    // The cursor only moves forward. From 40, records with seq 41 and 43 leave it
                    // at 43, and a later record with seq 12 leaves it unchanged.
                    Query("UPDATE progress SET cursor=max(cursor,CAST(? AS INTEGER)) WHERE singleton=1", seq);
                }
                if (changes.Length != 0 || records.Count > 0) TrimSyncLog();
            });
            if (changes.Length != 0 || records.Count > 0) RecordRevision++;
        }
    }
}
