/*
 * ApiStandIn: a stand-in for the maker's account API and business API, the two services that
 * RenteRo Perniagaan reaches through StaffPortal.Request. It listens on http://127.0.0.1:5080 and
 * takes the route from ?route= on /account (auth/...) and /business (everything else), as the
 * program's App.config names them. Its accounts, company, jobs and members come from seed.json
 * beside this file; all state lives in memory and is lost when it stops. Every answer is computed
 * from that state and the request.
 *
 * What it does not do:
 * - no real payment: a company's subscription is the flag subscription_active in seed.json, new
 *   companies start active;
 * - no e-mail: sign-in codes (OTP) and invitations are printed on this console instead;
 * - no Google: auth/google/gaming/start answers an address on accounts.google.com as the program
 *   requires, but Google is never contacted and would not know this stand-in. The only way to get
 *   a code that auth/google/exchange accepts is the stand-in's own redirect, opened by hand:
 *   /account/google/return?state=<state of that address>&email=<an account with "google": true>;
 * - no statutory payroll rules: EPF/SOCSO shares are taken as typed, no minimum wage or schedule is
 *   applied; a payslip only adds up base, overtime from the punch card, lines and loan repayment;
 * - no phone attendance page: the QR's page lives elsewhere, so a phone check-in is confirmed by
 *   POSTing {"code"} to /business?route=attendance/phone/confirm with the staff member's token.
 * Since nothing is kept, a program whose local register has synced with an earlier run should start
 * from a fresh register folder after the stand-in restarts.
 *
 * Start: dotnet run --project stubs/ApiStandIn
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(StandIn.Address);
var app = builder.Build();
var api = new StandIn(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))).AsObject());
app.MapMethods("/account", new[] { "GET", "POST" }, context => api.Serve(context, true));
app.MapMethods("/business", new[] { "GET", "POST" }, context => api.Serve(context, false));
app.MapGet("/account/google/return", api.GoogleReturn);
app.Lifetime.ApplicationStarted.Register(api.Greet);
app.Run();

/// <summary>An answer other than success: HTTP status and the error code the program reads.</summary>
sealed class Fail(int status, string code) : Exception(code) { public readonly int Status = status; }

sealed class StandIn(JsonObject seed)
{
    public const string Address = "http://127.0.0.1:5080";
    const int PageSize = 50, BatchLimit = 50, RegisterBytes = 320_000, OtherBytes = 64 * 1024;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly TimeSpan Malaysia = TimeSpan.FromHours(8);
    /// <summary>Every permission key a job may hold (the program's JobPermissionSections).</summary>
    static readonly string[] PermissionKeys = {
        "cashiering", "cashierPrice", "quotations", "invoiceView", "invoicePrint", "deliveryOrder", "invoiceRequest",
        "invoiceReturn", "productView", "productAdd", "productEdit", "categoryView", "categoryAdd", "categoryEdit",
        "myKasihView", "myKasihAdd", "myKasihEdit", "customerView", "customerEdit", "customerDebtView", "customerDebtPay",
        "customerPricing", "supplierView", "supplierEdit", "stockView", "stockAdd", "stockEdit", "stockReturn", "stockPay",
        "stockBookView", "settlementView", "settlementClose", "profitLossView", "syncView", "syncManage", "attendanceUse",
        "staffInfo", "deviceSettings", "storeSettings", "loyaltyManage", "accountSettingsView" };

    static readonly HashSet<string> BusinessRoutes = new() {
        "overview", "accept", "decline", "cancel", "company", "attendance/phone/status", "attendance/phone/cancel",
        "attendance/phone/confirm", "register", "staff", "search", "invite", "employment", "jobs/list",
        "jobs/add", "attendance/counter/scan", "attendance/phone/start", "attendance/history", "payroll/read",
        "payroll/calculate", "payroll/generate", "payroll/save", "payroll/confirm", "payroll/create", "payroll/history",
        "payroll/loan-payments", "profit-loss" };

    sealed class Shop
    {
        public JsonObject Company;
        public readonly List<JsonObject> Records = new();
        public readonly Dictionary<string, JsonObject> ById = new();
        public readonly Dictionary<string, string> Head = new();
        public long Seq;
        public readonly List<(long Staff, string Action, DateTimeOffset At)> Punches = new();
        public readonly List<(long Staff, string Key, long Amount, string Note, DateTimeOffset At)> Repayments = new();
        public readonly List<(long Staff, string Period, string Key, JsonObject Slip)> Slips = new();
        public readonly Dictionary<long, (string Token, string Key, long Staff, string Period, bool Attendance, JsonObject Slip)> Drafts = new();
        public readonly Dictionary<(long, string), long> NormalMinutes = new();
        public readonly List<Expense> Expenses = new();
        public JsonArray Members => Company["members"].AsArray();
        public JsonArray Jobs => Company["jobs"].AsArray();
    }
    sealed class Expense { public string Key, Date, Description; public long Amount; public bool Voided; }
    sealed class Invite { public long Id, Company, Job; public string Email, Name, Salary, Ot, Kwsp, Perkeso; }
    sealed class Phone { public string Code, State = "pending", Action; public Shop Shop; public DateTimeOffset Expires; }
    sealed class Otp { public long Account; public string Code; public DateTimeOffset Expires; public int Tries; }

    readonly object gate = new();
    readonly JsonArray accounts = seed["accounts"].AsArray();
    readonly List<Shop> shops = seed["companies"].AsArray().Select(c => new Shop { Company = c.AsObject() }).ToList();
    readonly List<Invite> invites = new();
    readonly Dictionary<string, (long Account, DateTimeOffset Expires)> sessions = new();
    readonly Dictionary<string, Otp> challenges = new();
    readonly Dictionary<string, (string ReturnUri, string Challenge, string State, DateTimeOffset Expires)> googleAttempts = new();
    readonly Dictionary<string, (long Account, string Challenge, DateTimeOffset Expires)> googleCodes = new();
    readonly Dictionary<string, Phone> phones = new();
    long nextId = 5000;

    public void Greet()
    {
        Console.WriteLine($"Account and business API stand-in on {Address} (/account?route=..., /business?route=...)");
        foreach (var account in accounts)
            Console.WriteLine($"  {S(account, "email")} / {S(account, "password")}" + (B(account, "otp") ? " (code printed here)" : "")
                + (B(account, "google") ? ", Google stand-in" : "") + $", badge {S(account, "badge")}");
        Console.WriteLine("State is kept in memory only. Ctrl+C stops it.");
    }

    // ---------------------------------------------------------------- transport

    public async Task Serve(HttpContext context, bool account)
    {
        string route = context.Request.Query["route"].ToString();
        bool get = HttpMethods.IsGet(context.Request.Method);
        int status = 200;
        JsonNode reply;
        try
        {
            var body = new JsonObject();
            if (!get)
            {
                int limit = route == "register" ? RegisterBytes : OtherBytes;
                if (context.Request.ContentLength > limit) throw new Fail(413, "request_too_large");
                string text = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
                if (Encoding.UTF8.GetByteCount(text) > limit) throw new Fail(413, "request_too_large");
                try { body = JsonNode.Parse(text) as JsonObject ?? throw new Fail(400, "invalid"); }
                catch (JsonException) { throw new Fail(400, "invalid"); }
            }
            string header = context.Request.Headers.Authorization.ToString();
            string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : null;
            lock (gate) reply = account ? AccountRoute(route, body, token, get) : BusinessRoute(route, body, token, get);
        }
        catch (Fail fail)
        {
            status = fail.Status;
            reply = new JsonObject { ["error"] = new JsonObject { ["code"] = fail.Message } };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Console.WriteLine(error);
            status = 500;
            reply = new JsonObject { ["error"] = new JsonObject { ["code"] = "error" } };
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} /{(account ? "account" : "business")} {route} -> {status}"
            + (status >= 400 ? " " + reply["error"]?["code"] : ""));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(reply.ToJsonString(Json));
    }

    // ---------------------------------------------------------------- account API (auth/...)

    JsonNode AccountRoute(string route, JsonObject body, string token, bool get)
    {
        if (get) throw new Fail(405, "method_not_allowed");
        DateTimeOffset now = DateTimeOffset.UtcNow;
        switch (route)
        {
            case "auth/login":
            {
                var account = AccountByEmail(S(body, "email"));
                string password = (S(body, "password") ?? "").Normalize(NormalizationForm.FormKC);
                if (account == null || password != (S(account, "password") ?? "").Normalize(NormalizationForm.FormKC))
                    throw new Fail(401, "invalid_credentials");
                return B(account, "otp") ? Challenge(L(account, "id").Value, null) : Session(L(account, "id").Value);
            }
            case "auth/otp/verify":
            {
                string id = S(body, "challengeId") ?? "";
                if (!challenges.TryGetValue(id, out var otp) || otp.Expires <= now) { challenges.Remove(id); throw new Fail(400, "invalid_otp"); }
                if (S(body, "code")?.Trim() != otp.Code)
                {
                    if (++otp.Tries >= 5) challenges.Remove(id);
                    throw new Fail(400, "invalid_otp");
                }
                challenges.Remove(id);
                return Session(otp.Account);
            }
            case "auth/otp/resend":
            {
                string id = S(body, "challengeId") ?? "";
                if (!challenges.Remove(id, out var otp) || otp.Expires <= now) throw new Fail(400, "invalid_otp");
                return Challenge(otp.Account, S(body, "language"));
            }
            case "auth/logout":
                Caller(token);
                sessions.Remove(token);
                return new JsonObject { ["status"] = "signed_out" };
            case "auth/google/gaming/start":
            {
                string returnUri = S(body, "returnUri") ?? "", challenge = S(body, "challenge") ?? "", state = S(body, "clientState") ?? "";
                if (!Regex.IsMatch(returnUri, @"\Ahttp://127\.0\.0\.1:[0-9]{1,5}/dusungaming/oauth\z")
                    || !Regex.IsMatch(challenge, @"\A[A-Za-z0-9_-]{43}\z") || !Regex.IsMatch(state, @"\A[a-f0-9]{64}\z"))
                    throw new Fail(400, "google_failed");
                string attempt = Hex(16);
                googleAttempts[attempt] = (returnUri, challenge, state, now.AddMinutes(10));
                Console.WriteLine($"Google sign-in started. Google cannot be stood in for: to finish it, open {Address}/account/google/return?state={attempt}&email=<e-mail of an account with \"google\": true>");
                return new JsonObject { ["authorizationUrl"] = "https://accounts.google.com/o/oauth2/v2/auth?response_type=code&scope=openid%20email"
                    + "&client_id=" + Uri.EscapeDataString(S(seed, "google_client_id") ?? "")
                    + "&redirect_uri=" + Uri.EscapeDataString(Address + "/account/google/return")
                    + "&state=" + attempt + "&hl=" + Uri.EscapeDataString(S(body, "language") ?? "en") };
            }
            case "auth/google/exchange":
            {
                string code = S(body, "code") ?? "";
                if (!googleCodes.Remove(code, out var issued) || issued.Expires <= now
                    || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(S(body, "verifier") ?? ""))) != issued.Challenge)
                    throw new Fail(400, "google_failed");
                return Session(issued.Account);
            }
            default: throw new Fail(404, "route_not_found");
        }
    }

    JsonObject Challenge(long account, string language)
    {
        var otp = new Otp { Account = account, Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", Invariant), Expires = DateTimeOffset.UtcNow.AddMinutes(10) };
        string id = Hex(16);
        challenges[id] = otp;
        Console.WriteLine($"Sign-in code for {S(AccountById(account), "email")}: {otp.Code} (challenge {id}, 10 minutes{(language == null ? "" : ", language " + language)}; no e-mail is sent)");
        return new JsonObject { ["status"] = "otp_required", ["challengeId"] = id };
    }

    JsonObject Session(long account)
    {
        string token = Hex(32);
        var expires = DateTimeOffset.UtcNow.AddHours(L(seed, "session_hours") ?? 12);
        sessions[token] = (account, expires);
        var user = AccountById(account);
        return new JsonObject { ["token"] = token, ["expiresAt"] = Iso(expires), ["user"] = new JsonObject { ["name"] = S(user, "name"), ["email"] = S(user, "email") } };
    }

    JsonObject Caller(string token)
    {
        if (token == null || !sessions.TryGetValue(token, out var session)) throw new Fail(401, "unauthorized");
        if (session.Expires <= DateTimeOffset.UtcNow) { sessions.Remove(token); throw new Fail(401, "unauthorized"); }
        return AccountById(session.Account);
    }

    /// <summary>The stand-in's own return from "Google": a code for the attempt, sent back to the program.</summary>
    public IResult GoogleReturn(string state, string email)
    {
        lock (gate)
        {
            if (state == null || !googleAttempts.TryGetValue(state, out var attempt) || attempt.Expires <= DateTimeOffset.UtcNow)
                return Results.NotFound("Unknown or expired sign-in attempt.");
            if (string.IsNullOrWhiteSpace(email))
                return Results.BadRequest("Add &email=<e-mail of an account with \"google\": true in seed.json>.");
            googleAttempts.Remove(state);
            var account = AccountByEmail(email);
            if (account == null || !B(account, "google"))
                return Results.Redirect(attempt.ReturnUri + "?error=google_link_required&state=" + attempt.State);
            string code = Hex(32);
            googleCodes[code] = (L(account, "id").Value, attempt.Challenge, DateTimeOffset.UtcNow.AddMinutes(5));
            return Results.Redirect(attempt.ReturnUri + "?code=" + code + "&state=" + attempt.State);
        }
    }

    // ---------------------------------------------------------------- business API

    JsonNode BusinessRoute(string route, JsonObject body, string token, bool get)
    {
        var me = Caller(token);
        long myId = L(me, "id").Value;
        if (!BusinessRoutes.Contains(route)) throw new Fail(404, "route_not_found");
        if (get != (route == "overview")) throw new Fail(405, "method_not_allowed");
        switch (route)
        {
            case "overview": return Overview(myId);
            case "accept": case "decline": case "cancel": return Decide(route, body, myId);
            case "company": return SaveCompany(body, myId);
            case "attendance/phone/status": case "attendance/phone/cancel": case "attendance/phone/confirm": return PhoneSession(route, body, myId);
        }
        var shop = shops.FirstOrDefault(s => L(s.Company, "id") == L(body, "company_id"));
        var member = shop == null ? null : MemberOf(shop, myId);
        if (member == null || L(member, "enabled") == 0) throw new Fail(403, "member_required");
        switch (route)
        {
            case "register": return Register(shop, member, body);
            case "staff": return StaffList(shop, member);
            case "search": case "invite": return Invitations(route, shop, member, body);
            case "employment": return Employment(shop, member, body);
            case "jobs/list": RequireCeo(shop, member); return new JsonObject { ["jobs"] = Jobs(shop) };
            case "jobs/add": return AddJob(shop, member, body);
            case "attendance/counter/scan": case "attendance/phone/start": case "attendance/history":
                return Attendance(route, shop, member, body);
            case "payroll/read": case "payroll/calculate": case "payroll/generate": case "payroll/save":
            case "payroll/confirm": case "payroll/create": case "payroll/history": case "payroll/loan-payments":
                return Payroll(route, shop, member, body);
            case "profit-loss": return ProfitLoss(shop, member, body);
            default: throw new Fail(404, "route_not_found");
        }
    }

    JsonObject Overview(long myId)
    {
        var companies = new JsonArray();
        foreach (var shop in shops)
        {
            var member = MemberOf(shop, myId);
            if (member == null || L(member, "enabled") == 0) continue;
            var row = Copy(shop.Company, new JsonObject(), "id", "store_name", "registration_no", "address1", "address2", "phone", "opens", "closes");
            row["ot_hourly"] = S(member, "ot_hourly") ?? S(shop.Company, "ot_hourly");
            row["position"] = Role(shop, member);
            row["job_title"] = JobTitle(shop, member);
            Copy(member, row, "staff_acc_id", "job_id", "monthly_salary", "kwsp", "perkeso");
            companies.Add(row);
        }
        return new JsonObject { ["companies"] = companies, ["invitations"] = new JsonArray(invites.Where(i => Mine(i, myId)).Select(View).ToArray()) };
    }

    JsonObject Decide(string route, JsonObject body, long myId)
    {
        var invite = invites.FirstOrDefault(i => i.Id == L(body, "id")) ?? throw new Fail(404, "invite_not_found");
        var shop = ShopById(invite.Company);
        if (route == "cancel") { RequireCeo(shop, MemberOf(shop, myId)); invites.Remove(invite); return new JsonObject { ["status"] = "cancelled" }; }
        if (!Mine(invite, myId)) throw new Fail(404, "invite_not_found");
        invites.Remove(invite);
        if (route == "decline") return new JsonObject { ["status"] = "declined" };
        var member = MemberOf(shop, myId);
        if (member != null && L(member, "enabled") != 0) throw new Fail(409, "already_member");
        if (member != null) shop.Members.Remove(member);
        shop.Members.Add(new JsonObject { ["staff_acc_id"] = nextId++, ["account_id"] = myId, ["job_id"] = invite.Job, ["enabled"] = 1,
            ["monthly_salary"] = invite.Salary, ["ot_hourly"] = invite.Ot, ["kwsp"] = invite.Kwsp, ["perkeso"] = invite.Perkeso });
        return new JsonObject { ["status"] = "accepted", ["company_id"] = invite.Company };
    }

    JsonObject SaveCompany(JsonObject body, long myId)
    {
        var values = new JsonObject
        {
            ["store_name"] = Text(body, "store_name", 1, 160, "invalid"), ["registration_no"] = Text(body, "registration_no", 0, 60, "invalid"),
            ["address1"] = Text(body, "address1", 0, 200, "invalid"), ["address2"] = Text(body, "address2", 0, 200, "invalid"),
            ["phone"] = Text(body, "phone", 0, 40, "invalid"), ["opens"] = Clock(body, "opens"), ["closes"] = Clock(body, "closes"),
            ["ot_hourly"] = Money(body, "ot_hourly")
        };
        if (body["company_id"] != null)
        {
            var shop = shops.FirstOrDefault(s => L(s.Company, "id") == L(body, "company_id"));
            var member = shop == null ? null : MemberOf(shop, myId);
            if (member == null || L(member, "enabled") == 0) throw new Fail(403, "member_required");
            Allow(shop, member, "storeSettings");
            Copy(values, shop.Company);
            return new JsonObject { ["company_id"] = L(shop.Company, "id") };
        }
        long id = nextId++;
        values["id"] = id;
        values["subscription_active"] = true;
        values["jobs"] = new JsonArray();
        values["members"] = new JsonArray(new JsonObject { ["staff_acc_id"] = nextId++, ["account_id"] = myId, ["position"] = "CEO", ["enabled"] = 1 });
        shops.Add(new Shop { Company = values });
        return new JsonObject { ["company_id"] = id };
    }

    // ---------------------------------------------------------------- register (sync contract)

    JsonObject Register(Shop shop, JsonObject member, JsonObject body)
    {
        if (!B(shop.Company, "subscription_active")) throw new Fail(402, "subscription_required");
        long account = L(member, "account_id").Value;
        long cursor = L(body, "cursor") ?? throw new Fail(400, "invalid");
        var reply = new JsonObject();
        if (body["changes"] is JsonArray changes)
        {
            if (changes.Count > BatchLimit) throw new Fail(413, "request_too_large");
            var results = new JsonArray();
            foreach (var change in changes)
            {
                string error = null;
                try { Accept(shop, member, account, change); } catch (Fail fail) { error = fail.Message; }
                results.Add(new JsonObject { ["id"] = S(change, "id"), ["error"] = error });
            }
            reply["results"] = results;
        }
        else if (body["change"] is JsonNode change) Accept(shop, member, account, change);
        var page = shop.Records.Where(r => L(r, "seq") > cursor).Take(PageSize + 1).ToList();
        reply["role"] = Role(shop, member);
        reply["account_id"] = account;
        reply["job_title"] = JobTitle(shop, member);
        reply["detailed_permissions"] = new JsonArray(Permissions(shop, member).Select(p => (JsonNode)p).ToArray());
        Copy(seed["features"].AsObject(), reply);
        reply["records"] = new JsonArray(page.Take(PageSize).Select(r => r.DeepClone()).ToArray());
        reply["more"] = page.Count > PageSize;
        return reply;
    }

    /// <summary>
    /// Takes one version: a new entity starts with previous "" and entity = id; an edit names the
    /// entity's current version as previous. A version already taken (a resend) is accepted again.
    /// </summary>
    void Accept(Shop shop, JsonObject member, long account, JsonNode node)
    {
        if (node is not JsonObject doc) throw new Fail(422, "invalid_record");
        string id = S(doc, "id"), entity = S(doc, "entity"), previous = S(doc, "previous"), kind = S(doc, "kind");
        if (!IsKey(id) || !IsKey(entity) || previous == null || previous != "" && !IsKey(previous) || string.IsNullOrEmpty(kind)
            || kind.Length > 64 || doc["body"] is not JsonObject body || L(doc, "actor") != account)
            throw new Fail(422, "invalid_record");
        if (shop.ById.TryGetValue(id, out var known))
        {
            if (S(known, "entity") != entity) throw new Fail(422, "invalid_record");
            return;
        }
        shop.Head.TryGetValue(entity, out var head);
        if (previous == "") { if (entity != id) throw new Fail(422, "invalid_record"); }
        else if (!shop.ById.TryGetValue(previous, out var prior) || S(prior, "entity") != entity) throw new Fail(409, "missing_reference");
        else if (head != previous) throw new Fail(409, "record_conflict");
        else if (S(prior, "kind") != kind) throw new Fail(422, "invalid_record");
        if (kind == "loan")
        {
            // Staff ask for their own loans; only the CEO moves a loan to another state.
            string state = S(body, "state");
            if (Role(shop, member) != "CEO" && (previous != "" || state != "requested" || L(body, "owner") != account)) throw new Fail(403, "ceo_required");
            if (state == "rejected" && (S(body, "rejection_reason") ?? "").Trim().Length is 0 or > 400) throw new Fail(422, "invalid_rejection_reason");
            if (!(L(body, "total") > 0)) throw new Fail(422, "invalid_amount");
        }
        if (kind is "product" or "category")
        {
            // A barcode or category name (trimmed, case ignored) that the current version of another entity holds is refused.
            string field = kind == "product" ? "barcode" : "name", value = S(body, field)?.Trim();
            if (!string.IsNullOrEmpty(value) && shop.Head.Any(h => h.Key != entity && S(shop.ById[h.Value], "kind") == kind
                && string.Equals(S(shop.ById[h.Value]["body"], field)?.Trim(), value, StringComparison.OrdinalIgnoreCase)))
                throw new Fail(409, kind == "product" ? "barcode_used" : "category_exists");
        }
        var record = doc.DeepClone().AsObject();
        record["seq"] = ++shop.Seq;
        shop.Records.Add(record);
        shop.ById[id] = record;
        shop.Head[entity] = id;
        if (kind == "invoiceAdjustment") Adjust(shop, account, body);
    }

    /// <summary>
    /// Applies an invoice adjustment as the office does: a new version of the sale it names, voided
    /// (deactivateInvoice) or with its payment method and customer replaced (changeMethod).
    /// </summary>
    void Adjust(Shop shop, long account, JsonObject adjustment)
    {
        string receipt = S(adjustment, "receipt") ?? "", action = S(adjustment, "action");
        if (!shop.Head.TryGetValue(receipt, out var head) || S(shop.ById[head], "kind") != "sale") return;
        var sale = shop.ById[head]["body"].DeepClone().AsObject();
        if (action == "deactivateInvoice") sale["voided"] = true;
        else if (action == "changeMethod" && S(adjustment, "method") is string method)
        {
            sale["method"] = method;
            if (S(adjustment, "party") is string party && shop.Head.TryGetValue(party, out var customer))
                (sale["party"], sale["partyName"]) = (party, S(shop.ById[customer]["body"], "name"));
        }
        else return;
        string id = Hex(16);
        var version = new JsonObject { ["id"] = id, ["entity"] = receipt, ["previous"] = head, ["actor"] = account, ["kind"] = "sale", ["body"] = sale, ["seq"] = ++shop.Seq };
        shop.Records.Add(version);
        shop.ById[id] = version;
        shop.Head[receipt] = id;
    }

    // ---------------------------------------------------------------- staff, invitations, jobs

    JsonObject StaffList(Shop shop, JsonObject member)
    {
        bool ceo = Role(shop, member) == "CEO";
        if (!ceo && !Can(shop, member, "attendanceUse") && !Can(shop, member, "staffInfo")) throw new Fail(403, "role_required");
        var reply = new JsonObject
        {
            ["active"] = new JsonArray(shop.Members.Select(m => (JsonNode)MemberView(shop, m.AsObject(), ceo)).ToArray()),
            ["pending"] = new JsonArray(ceo ? invites.Where(i => i.Company == L(shop.Company, "id")).Select(View).ToArray() : Array.Empty<JsonNode>()),
            ["jobs"] = ceo ? Jobs(shop) : new JsonArray()
        };
        return Copy(seed["features"].AsObject(), reply, "ceo_payroll_supported", "loan_payments_supported", "staff_history_supported");
    }

    JsonObject MemberView(Shop shop, JsonObject member, bool full)
    {
        var account = AccountById(L(member, "account_id").Value);
        long staff = L(member, "staff_acc_id").Value;
        var today = Local(DateTimeOffset.UtcNow).Date;
        var last = shop.Punches.LastOrDefault(p => p.Staff == staff && Local(p.At).Date == today);
        var view = new JsonObject
        {
            ["staff_acc_id"] = staff, ["account_id"] = L(account, "id"), ["name"] = S(account, "name"), ["email"] = S(account, "email"),
            ["position"] = Role(shop, member), ["job_title"] = JobTitle(shop, member), ["registered"] = true,
            ["enabled"] = L(member, "enabled") ?? 1,
            ["attendance"] = last.Action == null ? null : new JsonObject { ["action"] = last.Action, ["time"] = Iso(last.At) }
        };
        if (full) { Copy(member, view, "job_id", "monthly_salary", "ot_hourly", "kwsp", "perkeso"); view["debt"] = Debt(shop, member); }
        return view;
    }

    JsonObject Invitations(string route, Shop shop, JsonObject member, JsonObject body)
    {
        RequireCeo(shop, member);
        long company = L(shop.Company, "id").Value;
        string email = S(body, "email")?.Trim() ?? "";
        var pending = invites.FirstOrDefault(i => i.Company == company && string.Equals(i.Email, email, StringComparison.OrdinalIgnoreCase));
        var account = AccountByEmail(email);
        if (account == null) throw new Fail(404, "account_not_found");
        var existing = account == null ? null : MemberOf(shop, L(account, "id").Value);
        if (existing != null && L(existing, "enabled") != 0) throw new Fail(409, "already_member");
        if (pending != null) throw new Fail(409, "invite_pending");
        if (route == "search") return new JsonObject { ["account_id"] = L(account, "id"), ["name"] = S(account, "name"), ["email"] = S(account, "email") };
        var job = Job(shop, L(body, "job_id")) ?? throw new Fail(400, "job_required");
        var invite = new Invite { Id = nextId++, Company = company, Job = L(job, "id").Value, Email = S(account, "email") ?? email };
        if (route == "invite")
        {
            (invite.Salary, invite.Ot, invite.Kwsp, invite.Perkeso) = (Money(body, "monthly_salary"), Money(body, "ot_hourly"), Scheme(body, "kwsp"), Scheme(body, "perkeso"));
            invite.Name = S(account, "name");
        }
        invites.Add(invite);
        Console.WriteLine($"Invitation {invite.Id} to {invite.Email} for {S(shop.Company, "store_name")} (no e-mail is sent)");
        return new JsonObject { ["email_status"] = "not_sent", ["id"] = invite.Id };
    }

    JsonObject Employment(Shop shop, JsonObject member, JsonObject body)
    {
        RequireCeo(shop, member);
        bool self = B(body, "payroll_self");
        var target = self ? member : shop.Members.Select(m => m.AsObject()).FirstOrDefault(m => L(m, "staff_acc_id") == L(body, "staff_id")) ?? throw new Fail(404, "invalid");
        var terms = new JsonObject { ["monthly_salary"] = Money(body, "monthly_salary"), ["ot_hourly"] = Money(body, "ot_hourly"), ["kwsp"] = Scheme(body, "kwsp", true) ?? S(target, "kwsp"), ["perkeso"] = Scheme(body, "perkeso", true) ?? S(target, "perkeso") };
        if (Role(shop, target) != "CEO")
        {
            terms["job_id"] = L(Job(shop, L(body, "job_id")) ?? throw new Fail(400, "job_required"), "id");
            terms["enabled"] = B(body, "enabled") ? 1 : 0;
        }
        Copy(terms, target);
        return new JsonObject { ["member"] = MemberView(shop, target, true) };
    }

    JsonObject AddJob(Shop shop, JsonObject member, JsonObject body)
    {
        RequireCeo(shop, member);
        var keys = (body["permissions"] as JsonArray ?? throw new Fail(400, "invalid_job_permissions")).Select(p => p?.GetValueKind() == JsonValueKind.String ? p.GetValue<string>() : null).ToList();
        if (L(body, "permission_model") != 2 || keys.Any(k => !PermissionKeys.Contains(k))) throw new Fail(400, "invalid_job_permissions");
        var permissions = new JsonArray(keys.Distinct().Select(k => (JsonNode)k).ToArray());
        if (body["job_id"] != null)
        {
            var job = Job(shop, L(body, "job_id")) ?? throw new Fail(404, "job_required");
            job["detailed_permissions"] = permissions;
        }
        else
        {
            string title = Text(body, "title", 1, 80, "invalid");
            if (shop.Jobs.Any(j => string.Equals(S(j, "title"), title, StringComparison.CurrentCultureIgnoreCase))) throw new Fail(409, "job_exists");
            shop.Jobs.Add(new JsonObject { ["id"] = nextId++, ["title"] = title, ["access_role"] = "Staff", ["detailed_permissions"] = permissions });
        }
        return new JsonObject { ["jobs"] = Jobs(shop) };
    }

    JsonArray Jobs(Shop shop) => new(shop.Jobs.Select(j =>
    {
        var job = j.DeepClone().AsObject();
        job["pos_cur_precision"] = 2;
        job["pos_min_whole_unit"] = 1;
        return (JsonNode)job;
    }).ToArray());

    // ---------------------------------------------------------------- attendance

    JsonObject Attendance(string route, Shop shop, JsonObject member, JsonObject body)
    {
        var now = DateTimeOffset.UtcNow;
        if (route == "attendance/counter/scan")
        {
            Allow(shop, member, "attendanceUse");
            string code = S(body, "code")?.Trim() ?? "";
            var account = accounts.FirstOrDefault(a => S(a, "badge") == code && code.Length > 0);
            var staff = account == null ? null : MemberOf(shop, L(account, "id").Value);
            if (staff == null || L(staff, "enabled") == 0) throw new Fail(400, "invalid_scan_code");
            return new JsonObject { ["action"] = Punch(shop, staff, now), ["name"] = S(account, "name") };
        }
        if (route == "attendance/phone/start")
        {
            Allow(shop, member, "attendanceUse");
            var phone = new Phone { Code = Hex(16), Shop = shop, Expires = now.AddSeconds(30) };
            phones[phone.Code] = phone;
            Console.WriteLine($"Phone attendance code {phone.Code} (30 s). The phone page is not stood in for: confirm it as the staff member with POST {Address}/business?route=attendance%2Fphone%2Fconfirm {{\"code\":\"{phone.Code}\"}}");
            return new JsonObject { ["code"] = phone.Code, ["expiresIn"] = 30 };
        }
        RequireCeo(shop, member);
        var target = shop.Members.Select(m => m.AsObject()).FirstOrDefault(m => L(m, "staff_acc_id") == L(body, "staff_id")) ?? throw new Fail(404, "invalid");
        long id = L(target, "staff_acc_id").Value;
        if (!DateTime.TryParseExact(S(body, "date"), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var day)) throw new Fail(400, "invalid_date");
        return new JsonObject { ["history"] = Punches(shop, id, p => Local(p.At).Date == day) };
    }

    JsonObject PhoneSession(string route, JsonObject body, long myId)
    {
        if (!phones.TryGetValue(S(body, "code") ?? "", out var phone) || MemberOf(phone.Shop, myId) is not JsonObject member || L(member, "enabled") == 0)
            throw new Fail(404, "invalid_scan_code");
        var now = DateTimeOffset.UtcNow;
        if (phone.State == "pending" && phone.Expires <= now) phone.State = "expired";
        if (route == "attendance/phone/cancel" && phone.State == "pending") phone.State = "cancelled";
        if (route == "attendance/phone/confirm")
        {
            if (phone.State != "pending") throw new Fail(400, "invalid_scan_code");
            phone.Action = Punch(phone.Shop, member, now);
            phone.State = "confirmed";
        }
        return new JsonObject { ["state"] = phone.State, ["action"] = phone.Action };
    }

    /// <summary>
    /// Records the member's next attendance action: in after out (or after a shift left open on an
    /// earlier day), the end of a break or outing, otherwise out.
    /// </summary>
    static string Punch(Shop shop, JsonObject member, DateTimeOffset now)
    {
        long staff = L(member, "staff_acc_id").Value;
        var last = shop.Punches.LastOrDefault(p => p.Staff == staff);
        string action = last.Action == null || last.Action == "clockOut" || Local(last.At).Date != Local(now).Date ? "clockIn"
            : last.Action == "breakStart" ? "breakEnd" : last.Action == "outsideStart" ? "outsideEnd" : "clockOut";
        shop.Punches.Add((staff, action, now));
        return action;
    }

    static JsonArray Punches(Shop shop, long staff, Func<(long Staff, string Action, DateTimeOffset At), bool> which) =>
        new(shop.Punches.Where(p => p.Staff == staff && which(p)).Select(p => (JsonNode)new JsonObject { ["action"] = p.Action, ["time"] = Iso(p.At) }).ToArray());

    /// <summary>
    /// Overtime of a pay month from the punch card: each completed shift (in to out, less breaks)
    /// counts on the day it started; a day's minutes past normal are overtime. A shift with no
    /// out is incomplete.
    /// </summary>
    static (long Overtime, long Incomplete) Overtime(Shop shop, long staff, string period, long normal)
    {
        var worked = new Dictionary<DateTime, double>();
        DateTimeOffset? start = null, breakAt = null;
        double breaks = 0;
        long incomplete = 0;
        foreach (var punch in shop.Punches.Where(p => p.Staff == staff && Local(p.At).ToString("yyyy-MM", Invariant) == period).OrderBy(p => p.At))
        {
            switch (punch.Action)
            {
                case "clockIn": if (start != null) incomplete++; (start, breakAt, breaks) = (punch.At, null, 0); break;
                case "breakStart": if (start != null) breakAt = punch.At; break;
                case "breakEnd": if (breakAt != null) breaks += (punch.At - breakAt.Value).TotalMinutes; breakAt = null; break;
                case "clockOut":
                    if (start == null) break;
                    if (breakAt != null) breaks += (punch.At - breakAt.Value).TotalMinutes;
                    var day = Local(start.Value).Date;
                    worked[day] = worked.GetValueOrDefault(day) + Math.Max(0, (punch.At - start.Value).TotalMinutes - breaks);
                    (start, breakAt) = (null, null);
                    break;
            }
        }
        if (start != null) incomplete++;
        return (worked.Values.Sum(minutes => Math.Max(0, (long)minutes - normal)), incomplete);
    }

    // ---------------------------------------------------------------- payroll

    JsonObject Payroll(string route, Shop shop, JsonObject member, JsonObject body)
    {
        RequireCeo(shop, member);
        var target = shop.Members.Select(m => m.AsObject()).FirstOrDefault(m => L(m, "staff_acc_id") == L(body, "staff_id")) ?? throw new Fail(404, "invalid");
        long staff = L(target, "staff_acc_id").Value;
        var features = seed["features"].AsObject();
        if (route == "payroll/history")
            return new JsonObject { ["slips"] = new JsonArray(shop.Slips.Where(s => s.Staff == staff).OrderBy(s => s.Period, StringComparer.Ordinal).Select(s => s.Slip.DeepClone()).ToArray()) };
        if (route == "payroll/loan-payments") return LoanPayments(shop, target, body);
        if (route is "payroll/confirm" or "payroll/create") return Finalize(route, shop, target, body);
        string period = Period(body, "period");
        var done = shop.Slips.FirstOrDefault(s => s.Staff == staff && s.Period == period).Slip;
        if (route is "payroll/read" or "payroll/calculate" && done != null) return new JsonObject { ["slip"] = done.DeepClone() };
        long? salary = Cents(S(target, "monthly_salary"));
        long rate = Cents(S(target, "ot_hourly") ?? S(shop.Company, "ot_hourly")) ?? 0;
        if (route == "payroll/calculate") shop.NormalMinutes[(staff, period)] = Range(body, "normal_minutes", 1, 1440, "invalid");
        shop.NormalMinutes.TryGetValue((staff, period), out long normal);
        var (overtime, incomplete) = Overtime(shop, staff, period, normal);
        if (route is "payroll/read" or "payroll/calculate")
        {
            var reply = new JsonObject
            {
                ["salary"] = salary, ["enabled"] = L(target, "enabled") != 0, ["debt"] = Debt(shop, target), ["ot_rate"] = rate,
                ["ot_minutes"] = normal == 0 ? null : (long?)overtime, ["normal_minutes"] = normal == 0 ? null : (long?)normal, ["incomplete_shifts"] = incomplete,
                ["kwsp"] = S(target, "kwsp") ?? "not_applicable", ["perkeso"] = S(target, "perkeso") ?? "not_applicable",
                ["identity_no"] = S(target, "identity_no"), ["phone"] = S(target, "phone")
            };
            return Copy(features, reply, "payroll_details_supported", "payroll_attendance_supported");
        }
        // payroll/generate (with the punch card) or payroll/save (overtime hours typed): a preview.
        bool attendance = route == "payroll/generate";
        if (done != null) throw new Fail(409, "payslip_exists");
        if (salary == null || L(target, "enabled") == 0) throw new Fail(400, "payroll_salary_missing");
        if (L(body, "expected_base") != salary || body["expected_ot_rate"] != null && L(body, "expected_ot_rate") != rate) throw new Fail(409, "payroll_salary_changed");
        long debt = Debt(shop, target), loan = Range(body, "loan_payment", 0, long.MaxValue, "invalid_amount");
        if (loan > debt) throw new Fail(409, "payroll_debt_changed");
        var bonuses = Lines(body, "bonuses");
        var deductions = Lines(body, "deductions");
        long epf = Range(body, "epf", 0, long.MaxValue, "invalid_amount", 0), socso = Range(body, "socso", 0, long.MaxValue, "invalid_amount", 0);
        var slip = Copy(shop.Company, new JsonObject(), "store_name", "registration_no", "address1", "address2");
        slip["company"] = slip["store_name"]?.DeepClone();
        slip["company_phone"] = S(shop.Company, "phone");
        slip["period"] = period;
        slip["staff"] = S(AccountById(L(target, "account_id").Value), "name");
        slip["position"] = JobTitle(shop, target) ?? Role(shop, target);
        slip["identity_no"] = Text(body, "identity_no", attendance ? 1 : 0, 32, "invalid_identity_no");
        slip["phone"] = Text(body, "phone", 0, 40, "invalid");
        slip["base"] = salary;
        slip["ot_rate"] = rate;
        long otPay;
        if (attendance)
        {
            if (Range(body, "normal_minutes", 1, 1440, "invalid") != normal || L(body, "expected_ot_minutes") != overtime) throw new Fail(409, "payroll_attendance_changed");
            if (!DateTime.TryParseExact(S(body, "paid_on"), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out _)) throw new Fail(400, "invalid_date");
            string method = S(body, "payment_method");
            if (method is not ("transfer" or "cash")) throw new Fail(400, "invalid_method");
            slip["paid_on"] = S(body, "paid_on");
            slip["payment_method"] = method;
            slip["payment_reference"] = Text(body, "payment_reference", 0, 100, "invalid");
            slip["ot_minutes"] = overtime;
            slip["ot_hours"] = (overtime * 100 + 30) / 60;
            otPay = (rate * overtime + 30) / 60;
        }
        else
        {
            long hours = Range(body, "ot_hours", 0, 74400, "invalid", 0);
            slip["ot_hours"] = hours;
            otPay = (rate * hours + 50) / 100;
        }
        long gross = salary.Value + otPay + bonuses.Sum(b => L(b, "amount").Value);
        long net = gross - deductions.Sum(d => L(d, "amount").Value) - epf - socso - loan;
        if (net < 0) throw new Fail(400, "payroll_net_negative");
        slip["ot_pay"] = otPay;
        slip["bonuses"] = bonuses;
        slip["gross"] = gross;
        slip["epf"] = epf;
        slip["socso"] = socso;
        slip["deductions"] = deductions;
        slip["loan_payment"] = loan;
        slip["net"] = net;
        slip["loan_balance"] = debt - loan;
        long payrollId = nextId++;
        string token = Hex(16);
        shop.Drafts[payrollId] = (token, S(body, "request_key"), staff, period, attendance, slip);
        var preview = slip.DeepClone().AsObject();
        preview["preview_token"] = token;
        return new JsonObject { ["payroll_id"] = payrollId, ["slip"] = preview };
    }

    /// <summary>payroll/confirm or payroll/create: makes a previewed slip final, once per request_key.</summary>
    JsonObject Finalize(string route, Shop shop, JsonObject target, JsonObject body)
    {
        long staff = L(target, "staff_acc_id").Value;
        string key = S(body, "request_key");
        var again = shop.Slips.FirstOrDefault(s => s.Staff == staff && key != null && s.Key == key).Slip;
        if (again != null) return new JsonObject { ["slip"] = again.DeepClone() };
        if (!B(body, "confirmed") || !shop.Drafts.TryGetValue(L(body, "payroll_id") ?? 0, out var draft) || draft.Token != S(body, "preview_token")
            || draft.Staff != staff || draft.Key != key || draft.Attendance != (route == "payroll/confirm"))
            throw new Fail(400, "invalid");
        if (shop.Slips.Any(s => s.Staff == staff && s.Period == draft.Period)) throw new Fail(409, "payslip_exists");
        if (Cents(S(target, "monthly_salary")) != L(draft.Slip, "base")) throw new Fail(409, "payroll_salary_changed");
        long debt = Debt(shop, target), loan = L(draft.Slip, "loan_payment").Value;
        if (loan > debt) throw new Fail(409, "payroll_debt_changed");
        var slip = draft.Slip.DeepClone().AsObject();
        slip["finalized_at"] = Iso(DateTimeOffset.UtcNow);
        slip["loan_balance"] = debt - loan;
        shop.Drafts.Remove(L(body, "payroll_id").Value);
        shop.Slips.Add((staff, draft.Period, key, slip));
        if (!string.IsNullOrEmpty(S(slip, "identity_no"))) target["identity_no"] = S(slip, "identity_no");
        if (!string.IsNullOrEmpty(S(slip, "phone"))) target["phone"] = S(slip, "phone");
        return new JsonObject { ["slip"] = slip.DeepClone() };
    }

    JsonObject LoanPayments(Shop shop, JsonObject target, JsonObject body)
    {
        long staff = L(target, "staff_acc_id").Value;
        string key = S(body, "request_key");
        if (key != null && !shop.Repayments.Any(r => r.Staff == staff && r.Key == key))
        {
            long amount = Range(body, "amount", 1, long.MaxValue, "invalid_amount");
            if (amount > Debt(shop, target)) throw new Fail(409, "balance_changed");
            shop.Repayments.Add((staff, key, amount, Text(body, "note", 0, 400, "invalid"), DateTimeOffset.UtcNow));
        }
        var payments = shop.Repayments.Where(r => r.Staff == staff).Select(r => (r.At, r.Amount, r.Note))
            .Concat(shop.Slips.Where(s => s.Staff == staff && L(s.Slip, "loan_payment") > 0)
                .Select(s => (DateTimeOffset.Parse(S(s.Slip, "finalized_at"), Invariant), L(s.Slip, "loan_payment").Value, "Payslip " + s.Period)))
            .OrderByDescending(p => p.Item1)
            .Select(p => (JsonNode)new JsonObject { ["paid_at"] = Local(p.Item1).ToString("yyyy-MM-dd HH:mm", Invariant), ["amount"] = p.Item2, ["note"] = p.Item3 });
        return new JsonObject { ["debt"] = Debt(shop, target), ["payments"] = new JsonArray(payments.ToArray()) };
    }

    /// <summary>Opening debt, plus disbursed loans from the register, less repayments and payslip deductions.</summary>
    long Debt(Shop shop, JsonObject member)
    {
        long account = L(member, "account_id").Value, staff = L(member, "staff_acc_id").Value;
        long loans = shop.Head.Values.Select(id => shop.ById[id]).Where(r => S(r, "kind") == "loan" && S(r["body"], "state") == "disbursed" && L(r["body"], "owner") == account)
            .Sum(r => L(r["body"], "total") ?? 0);
        return (L(member, "opening_debt") ?? 0) + loans - shop.Repayments.Where(r => r.Staff == staff).Sum(r => r.Amount)
            - shop.Slips.Where(s => s.Staff == staff).Sum(s => L(s.Slip, "loan_payment") ?? 0);
    }

    static JsonArray Lines(JsonObject body, string key) => new((body[key] as JsonArray ?? new JsonArray()).Select(line =>
        (JsonNode)new JsonObject { ["reason"] = Text(line, "reason", 1, 160, "payroll_line_reason"), ["amount"] = Range(line, "amount", 1, 99999999999L, "invalid_amount") }).ToArray());

    // ---------------------------------------------------------------- profit and loss

    JsonObject ProfitLoss(Shop shop, JsonObject member, JsonObject body)
    {
        Allow(shop, member, "profitLossView");
        string period = Period(body, "period"), action = S(body, "action");
        if (action != null)
        {
            RequireCeo(shop, member);
            string key = Text(body, "expense_key", 1, 64, "invalid");
            var expense = shop.Expenses.FirstOrDefault(e => e.Key == key);
            if (action == "void") (expense ?? throw new Fail(404, "invalid")).Voided = true;
            else if (action != "add") throw new Fail(400, "invalid");
            else if (expense == null)
            {
                string description = Text(body, "description", 1, 250, "invalid_description");
                if (!DateTime.TryParseExact(S(body, "expense_date"), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var date)) throw new Fail(400, "invalid_date");
                if (date > Local(DateTimeOffset.UtcNow).Date) throw new Fail(400, "future_date_not_allowed");
                shop.Expenses.Add(new Expense { Key = key, Date = S(body, "expense_date"), Description = description, Amount = Range(body, "amount", 1, 99999999999L, "invalid_amount") });
            }
        }
        var slips = shop.Slips.Where(s => s.Period == period).ToList();
        return new JsonObject
        {
            ["expenses"] = new JsonArray(shop.Expenses.Where(e => !e.Voided && e.Date.StartsWith(period + "-", StringComparison.Ordinal)).OrderBy(e => e.Date, StringComparer.Ordinal)
                .Select(e => (JsonNode)new JsonObject { ["expense_key"] = e.Key, ["expense_date"] = e.Date, ["description"] = e.Description, ["amount"] = e.Amount }).ToArray()),
            ["payroll"] = slips.Sum(s => L(s.Slip, "gross") ?? 0),
            ["payroll_count"] = slips.Count
        };
    }

    // ---------------------------------------------------------------- state helpers

    JsonObject AccountById(long id) => accounts.First(a => L(a, "id") == id).AsObject();
    JsonObject AccountByEmail(string email) => string.IsNullOrWhiteSpace(email) ? null
        : accounts.FirstOrDefault(a => string.Equals(S(a, "email"), email.Trim(), StringComparison.OrdinalIgnoreCase))?.AsObject();
    Shop ShopById(long id) => shops.First(s => L(s.Company, "id") == id);
    static JsonObject MemberOf(Shop shop, long account) => shop.Members.FirstOrDefault(m => L(m, "account_id") == account)?.AsObject();
    static JsonObject Job(Shop shop, long? id) => id == null ? null : shop.Jobs.FirstOrDefault(j => L(j, "id") == id)?.AsObject();
    static string Role(Shop shop, JsonObject member) => S(member, "position") ?? S(Job(shop, L(member, "job_id")), "access_role") ?? "Staff";
    static string JobTitle(Shop shop, JsonObject member) => S(Job(shop, L(member, "job_id")), "title");
    static IEnumerable<string> Permissions(Shop shop, JsonObject member) => Role(shop, member) == "CEO" ? PermissionKeys
        : (Job(shop, L(member, "job_id"))?["detailed_permissions"] as JsonArray ?? new JsonArray()).Select(p => p.GetValue<string>());
    static bool Can(Shop shop, JsonObject member, string permission) => Permissions(shop, member).Contains(permission);
    static void Allow(Shop shop, JsonObject member, string permission) { if (!Can(shop, member, permission)) throw new Fail(403, "role_required"); }
    static void RequireCeo(Shop shop, JsonObject member) { if (member == null || Role(shop, member) != "CEO" || L(member, "enabled") == 0) throw new Fail(403, "ceo_required"); }
    bool Mine(Invite invite, long account) => string.Equals(invite.Email, S(AccountById(account), "email"), StringComparison.OrdinalIgnoreCase);

    JsonNode View(Invite invite)
    {
        var shop = ShopById(invite.Company);
        var job = Job(shop, invite.Job);
        var view = new JsonObject
        {
            ["id"] = invite.Id, ["company_id"] = invite.Company, ["store_name"] = S(shop.Company, "store_name"), ["name"] = invite.Name,
            ["email"] = invite.Email, ["staff_email"] = invite.Email, ["job_id"] = invite.Job, ["job_title"] = S(job, "title"),
            ["position"] = S(job, "access_role"), ["monthly_salary"] = invite.Salary, ["ot_hourly"] = invite.Ot,
            ["kwsp"] = invite.Kwsp, ["perkeso"] = invite.Perkeso
        };
        return view;
    }

    // ---------------------------------------------------------------- JSON and value helpers

    static string S(JsonNode node, string key) => node?[key] is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;
    static bool B(JsonNode node, string key) => node?[key] is JsonValue value && value.GetValueKind() == JsonValueKind.True;
    static long? L(JsonNode node, string key) => node?[key] is JsonValue value
        && long.TryParse(value.ToJsonString().Trim('"'), NumberStyles.AllowLeadingSign, Invariant, out long number) ? number : null;
    static long Range(JsonNode node, string key, long min, long max, string code, long? absent = null)
    {
        long number = L(node, key) ?? absent ?? throw new Fail(400, code);
        return number < min || number > max ? throw new Fail(400, code) : number;
    }
    static string Text(JsonNode node, string key, int min, int max, string code)
    {
        string text = (S(node, key) ?? "").Trim();
        return text.Length < min || text.Length > max ? throw new Fail(400, code) : text;
    }
    static string Period(JsonNode node, string key) => Regex.IsMatch(S(node, key) ?? "", @"\A[0-9]{4}-(0[1-9]|1[0-2])\z") ? S(node, key) : throw new Fail(400, "invalid_period");
    static string Clock(JsonNode node, string key) => DateTime.TryParseExact(S(node, key)?.Trim(), "HH:mm", Invariant, DateTimeStyles.None, out _) ? S(node, key).Trim() : throw new Fail(400, "invalid");
    static string Scheme(JsonNode node, string key, bool optional = false) => S(node, key) is "statutory_schedule" or "not_applicable" ? S(node, key)
        : optional && node?[key] == null ? null : throw new Fail(400, "invalid");
    /// <summary>Ringgit text with at most two decimals ("1800", "12.50") as cents; null when it is not one.</summary>
    static long? Cents(string money) => decimal.TryParse(money?.Trim(), NumberStyles.AllowDecimalPoint, Invariant, out decimal value)
        && decimal.Round(value, 2) == value && value < 1_000_000_000m ? (long)(value * 100) : null;
    static string Money(JsonNode node, string key) => ((Cents(S(node, key)) ?? throw new Fail(400, "invalid_amount")) / 100m).ToString("0.00", Invariant);
    static bool IsKey(string text) => text != null && Regex.IsMatch(text, @"\A[a-f0-9]{32}\z");
    static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Invariant);
    static DateTime Local(DateTimeOffset at) => at.ToOffset(Malaysia).DateTime;
    /// <summary>Copies the named properties (all when none are named) from one object to another.</summary>
    static JsonObject Copy(JsonObject from, JsonObject to, params string[] keys)
    {
        foreach (var key in keys.Length == 0 ? from.Select(p => p.Key).ToArray() : keys) to[key] = from[key]?.DeepClone();
        return to;
    }
}
