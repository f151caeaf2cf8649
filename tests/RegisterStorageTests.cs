/*
 * Checks the local register of versioned records that is kept on disk and synced with the office.
 * Each test opens a register in its own temporary folder, and saves queue new versions in an
 * outbox. Apply and ApplyBatch take an office reply, clear or reject what was sent, and store
 * office records behind a forward-only cursor. Request stores requests as new versions. Reopening
 * the same folder shows what persists, and reopening under another role shows what is dropped.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RenteRo.External;
using Xunit;

namespace RenteRo.Tests
{
    public sealed class RegisterStorageTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance, so registers from different tests do not share
        /// files. Dispose removes it and ignores a folder still in use.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "register-tests-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// The second number, 3, is the actor stamped on every saved version.
        /// </summary>
        RegisterStorage Open(string role = "CEO") => new RegisterStorage(7, 3, role, folder);

        /// <summary>
        /// Builds a record as the office returns it, with its own id, an empty previous and the
        /// given seq, which Apply compares with the cursor.
        /// </summary>
        static JObject Office(long seq, string kind, string entity, JObject body) =>
            new JObject { ["id"] = "office-" + seq, ["entity"] = entity, ["previous"] = "", ["actor"] = 1, ["kind"] = kind, ["seq"] = seq, ["body"] = body };

        [Fact]
        public void SaveQueuesAVersionThatThePendingQueriesRead()
        {
            using (var register = Open())
            {
                var saved = register.Save("customer", new JObject { ["name"] = "Ali" });
                // A first version opens a new entity whose entity id is the version's own id.
                Assert.Equal(saved["id"], saved["entity"]);
                Assert.Equal(3L, (long)saved["actor"]);
                // Save stamps the body with a time.
                Assert.NotNull((string)saved["body"]["at"]);
                Assert.Equal(1, register.PendingCount);
                // Next hands out the queued version for sending.
                Assert.Equal((string)saved["id"], (string)register.Next()["id"]);
                var queued = register.SyncQueue().Single();
                Assert.Equal("saleSyncPending", (string)queued.Event["status"]);
                Assert.Equal("saleSyncPending", register.SyncState((string)saved["id"]));
                // An edit of the saved version replaces it in Records; an edit of a stale version is refused.
                var edit = register.Save("customer", new JObject { ["name"] = "Ali Bin Abu" }, saved);
                Assert.Equal(saved["entity"], edit["entity"]);
                Assert.Equal("Ali Bin Abu", (string)register.Records("customer").Single()["body"]["name"]);
                // saved is no longer the current version of its entity, so naming it as previous
                // is refused with record_conflict.
                Assert.Equal("record_conflict", Assert.Throws<PortalError>(() => register.Save("customer", new JObject(), saved)).Message);
            }
        }

        [Fact]
        public void ApplyStoresTheOfficeRecordsAndMovesTheCursorForwardOnly()
        {
            using (var register = Open())
            {
                var sent = register.Save("product", new JObject { ["name"] = "Gula" });
                // An empty record list together with the sent version takes it out of the outbox
                // and marks it complete.
                register.Apply(new JObject { ["records"] = new JArray() }, sent);
                Assert.Equal(0, register.PendingCount);
                Assert.Equal("saleSyncComplete", register.SyncState((string)sent["id"]));
                // The office returns the same version at seq 43 along with another product at 41;
                // the cursor takes the highest, 43.
                var returned = (JObject)sent.DeepClone(); returned["seq"] = 43;
                register.Apply(new JObject { ["records"] = new JArray(returned, Office(41, "product", "p2", new JObject { ["name"] = "Kopi" })) }, null);
                Assert.Equal(43, register.Cursor);
                // A record at seq 12 is still stored, but the cursor stays at 43.
                register.Apply(new JObject { ["records"] = new JArray(Office(12, "product", "p3", new JObject { ["name"] = "Teh" })) }, null);
                Assert.Equal(43, register.Cursor);
                Assert.Equal(3, register.Records("product").Count);
                // Gula, which came back at seq 43, is the latest published product.
                Assert.Equal("Gula", (string)register.LatestPublished("product")["body"]["name"]);
            }
        }

        [Fact]
        public void ApplyBatchMatchesResultsBySendOrderAndRejectsRecordTheCode()
        {
            using (var register = Open())
            {
                var first = register.Save("sale", new JObject { ["total"] = 100 });
                var second = register.Save("sale", new JObject { ["total"] = 200 });
                var sent = new JArray(first, second);
                // One result for two sent versions is refused with an IOException, because results
                // are paired with the sent versions by position.
                Assert.Throws<IOException>(() => register.ApplyBatch(new JObject { ["records"] = new JArray(), ["results"] = new JArray(new JObject { ["id"] = first["id"], ["error"] = null }) }, sent));
                // Both versions leave the outbox. The one with an error moves to the rejected
                // list, with its code kept as the issue.
                register.ApplyBatch(new JObject
                {
                    ["records"] = new JArray(),
                    ["results"] = new JArray(new JObject { ["id"] = first["id"], ["error"] = null }, new JObject { ["id"] = second["id"], ["error"] = "invalid_total" })
                }, sent);
                Assert.Equal(0, register.PendingCount);
                Assert.Equal(1, register.RejectedCount);
                Assert.Equal("invalid_total", (string)register.Rejected().Single()["issue"]);
                // A rejected version reads as saleSyncReview.
                Assert.Equal("saleSyncReview", register.SyncState((string)second["id"]));
                // Retry puts the rejected version back in the outbox.
                register.Retry(second);
                Assert.Equal(1, register.PendingCount);
                var third = register.Save("sale", new JObject { ["total"] = 300 });
                // Reject marks a queued version by hand with a code, and that code then shows in
                // the sync queue.
                register.Reject(third, "member_required");
                Assert.Equal("member_required", register.SyncQueue().First().Event["code"].ToString());
            }
        }

        [Fact]
        public void RequestsAreSavedUnderTheKindTheRequestListReadsAndMovedByNewVersions()
        {
            using (var register = Open("Cashier"))
            {
                var body = new JObject { ["receipt"] = "abc", ["action"] = "changeMethod" };
                // A request under invoiceReturn is stored as an invoiceRequest with state
                // requested, the actor as owner and the action requestReturn.
                var returned = register.Request("invoiceReturn", new JObject { ["receipt"] = "abc" });
                Assert.Equal(("invoiceRequest", "requested", 3L, "requestReturn"), ((string)returned["kind"], (string)returned["body"]["state"], (long)returned["body"]["owner"], (string)returned["body"]["action"]));
                var change = register.Request("invoiceRequest", body);
                Assert.Equal("changeMethod", (string)change["body"]["action"]);
                // Request leaves the caller's body without a state.
                Assert.Null(body["state"]);
                Assert.Equal(2, register.Records("invoiceRequest").Count);
                // Passing an existing request with a new state saves a new version of the same
                // entity that points back to it.
                var rejected = register.Request("invoiceRequest", change, "rejected");
                Assert.Equal((change["entity"], (string)change["id"]), (rejected["entity"], (string)rejected["previous"]));
                Assert.Equal("rejected", (string)register.Records("invoiceRequest").Single(row => (string)row["entity"] == (string)change["entity"])["body"]["state"]);
                // A request that is no longer current, or named under another kind, is refused.
                Assert.Equal("record_conflict", Assert.Throws<PortalError>(() => register.Request("invoiceRequest", change, "approved")).Message);
                Assert.Equal("record_conflict", Assert.Throws<PortalError>(() => register.Request("loan", rejected, "approved")).Message);
            }
        }

        [Fact]
        public void DraftsAreKeptUntilASaveClosesThem()
        {
            using (var register = Open())
            {
                // No draft exists until one is written.
                Assert.Null(register.Draft("sale"));
                register.UpdateDraft("sale", new JObject { ["lines"] = new JArray(1, 2) });
                Assert.Equal(2, ((JArray)register.Draft("sale")["lines"]).Count);
                // Saving with the draft name sale closes that draft.
                register.Save("sale", new JObject(), null, "sale");
                Assert.Null(register.Draft("sale"));
                // Once the draft is closed, a second save that names it is refused.
                Assert.Equal("record_conflict", Assert.Throws<PortalError>(() => register.Save("sale", new JObject(), null, "sale")).Message);
            }
        }

        [Fact]
        public void ARoleChangeDropsSyncedVersionsButKeepsUnsentOnes()
        {
            using (var register = Open("CEO"))
            {
                // An office record at seq 5 moves the cursor to 5, and the local save stays
                // unsent.
                register.Apply(new JObject { ["records"] = new JArray(Office(5, "product", "p1", new JObject { ["name"] = "Gula" })) }, null);
                register.Save("customer", new JObject { ["name"] = "Ali" });
            }
            using (var register = Open("CEO"))
                Assert.Equal(5, register.Cursor);
            using (var register = Open("Cashier"))
            {
                // Under another role the cursor resets and the office records are gone, but the
                // unsent save is still pending.
                Assert.Equal(0, register.Cursor);
                Assert.Empty(register.Records("product"));
                Assert.Equal(1, register.PendingCount);
            }
        }

        [Fact]
        public void ABadRoleOrIdIsRefused()
        {
            // An unknown role, a first number of 0 and a second number of -1 are each refused with
            // unauthorized.
            Assert.Equal("unauthorized", Assert.Throws<PortalError>(() => new RegisterStorage(7, 3, "Owner", folder)).Message);
            Assert.Equal("unauthorized", Assert.Throws<PortalError>(() => new RegisterStorage(0, 3, "CEO", folder)).Message);
            Assert.Equal("unauthorized", Assert.Throws<PortalError>(() => new RegisterStorage(7, -1, "CEO", folder)).Message);
        }
    }
}
