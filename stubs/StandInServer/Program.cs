// Stand-in for the loyalty service (api.dev.loyalty.example) and the iikoCard POS server: not reachable here; stores what the plugin sends.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

const string Host = "api.dev.loyalty.example";
var home = Home();
var data = Directory.CreateDirectory(Path.Combine(home, "data")).FullName;
var path = Path.GetFullPath(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("STANDIN_STATE") ?? Path.Combine(data, "state.json"));
Directory.CreateDirectory(Path.GetDirectoryName(path));
if (!File.Exists(path)) File.Copy(Path.Combine(home, "seed.json"), path);
var S = JsonNode.Parse(File.ReadAllText(path), null, new() { CommentHandling = JsonCommentHandling.Skip }).AsObject();
var jo = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var token = (string)S["token"];
var login = R("restaurant")["credentials"];
var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login["login"]}:{login["password"]}"));
var posPort = (int)R("restaurant")["pos_port"];

// Самоподписанный сертификат (он же CA): создаётся один раз, лежит в data/
var pfx = Path.Combine(data, "standin.pfx");
if (!File.Exists(pfx))
{
    using var rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=" + Host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName(Host);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
    File.WriteAllText(Path.ChangeExtension(pfx, ".crt"), made.ExportCertificatePem());
}
var cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert));
    k.Listen(IPAddress.Loopback, posPort);
});
var app = builder.Build();
app.UseWebSockets();

// API сервиса лояльности: https://api.dev.loyalty.example, токен в заголовке Bearer
var api = app.MapGroup("/api").AddEndpointFilter(async (c, next) =>
    c.HttpContext.Connection.LocalPort != 443 ? Results.NotFound()
    : c.HttpContext.Request.Headers.Authorization != "Bearer " + token ? Results.StatusCode(401)
    : await next(c));
api.MapPost("/connect", (JsonObject b) => Change(() =>
{
    b["at"] = Now();
    A("connects").Add(b);
    var reply = R("restaurant").DeepClone().AsObject();
    reply["is_success"] = true;
    reply["wallet_id"] = R("program")["wallet_id"].DeepClone();
    return reply;
}));
api.MapPost("/disconnect", (JsonObject b) => Change(() =>
{
    b["at"] = Now();
    A("disconnects").Add(b);
    return new JsonObject();
}));
api.MapPost("/orders", (JsonObject b) => Change(() => Store(b)));
api.MapPost("/orders/groups", (JsonObject b) => Change(() =>
{
    var ids = new JsonArray(b["orders"].AsArray().Select(o => Store(o)["id"].DeepClone()).ToArray());
    A("order_groups").Add(new JsonObject { ["at"] = Now(), ["is_deleted"] = b["is_deleted"]?.DeepClone(), ["is_actual"] = b["is_actual"]?.DeepClone(), ["orders"] = ids });
    return new JsonObject { ["count"] = ids.Count };
}));
api.MapPost("/orders/{id:guid}/guest", (Guid id, JsonObject b) => Change(() => Set(id, "guest", b["phone"])));
api.MapPost("/orders/{id:guid}/bonus_limit", (Guid id, JsonObject b) => Change(() => Set(id, "bonus_limit", b["max_sum"])));
api.MapDelete("/orders/{id:guid}", (Guid id) => Change(() => Set(id, "deleted_at", Now())));
api.MapGet("/state", () => { lock (S) return Results.Json(S.DeepClone(), jo); });
api.MapGet("/orders/{id:guid}", (Guid id) => { lock (S) return R("orders")[id.ToString()] is { } o ? Results.Json(o.DeepClone(), jo) : Results.NotFound(); });

// Веб-сокет: плагин подключается к wss://api.dev.loyalty.example/ws/plugin?token=...
WebSocket socket = null;
var waits = new ConcurrentDictionary<string, TaskCompletionSource<JsonNode>>();
var sending = new SemaphoreSlim(1);
app.Map("/ws/plugin", async (HttpContext c) =>
{
    if (c.Connection.LocalPort != 443 || c.Request.Query["token"] != token) { c.Response.StatusCode = 401; return; }
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    var s = socket = await c.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[1 << 16];
    var message = new MemoryStream();
    try
    {
        while (true)
        {
            var r = await s.ReceiveAsync(buffer.AsMemory(), c.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) { await s.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default); break; }
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var answer = JsonNode.Parse(message.ToArray());
            message.SetLength(0);
            if (waits.TryRemove((string)answer?["id"] ?? "", out var wait)) wait.TrySetResult(answer);
        }
    }
    catch (Exception e) { app.Logger.LogWarning("Plugin socket closed: {Error}", e.Message); }
});
api.MapPost("/ws/send", async (JsonObject b) =>
{
    var s = socket;
    if (s is not { State: WebSocketState.Open }) return Results.Json(new { error = "no plugin socket" }, statusCode: 503);
    var id = Guid.NewGuid().ToString();
    var wait = waits[id] = new(TaskCreationOptions.RunContinuationsAsynchronously);
    var request = new JsonObject { ["id"] = id, ["route"] = b["route"]?.DeepClone(), ["params"] = b["params"]?.DeepClone() };
    await sending.WaitAsync();
    try { await s.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()).AsMemory(), WebSocketMessageType.Text, true, default); }
    finally { sending.Release(); }
    if (await Task.WhenAny(wait.Task, Task.Delay(30000)) != wait.Task)
    {
        waits.TryRemove(id, out _);
        return Results.Json(new { error = "no answer in 30 s" }, statusCode: 504);
    }
    var reply = new JsonObject { ["status"] = wait.Task.Result["status"]?.DeepClone(), ["body"] = wait.Task.Result["body"]?.DeepClone() };
    return Change(() =>
    {
        A("ws").Add(new JsonObject { ["at"] = Now(), ["request"] = request, ["answer"] = reply.DeepClone() });
        return reply;
    });
});

// API POS-сервера iikoCard: http://127.0.0.1:<pos_port>, Basic-учётка из ответа на подключение
var pos = app.MapGroup("/pos").AddEndpointFilter(async (c, next) =>
    c.HttpContext.Connection.LocalPort != posPort ? Results.NotFound()
    : c.HttpContext.Request.Headers.Authorization != basic ? Results.StatusCode(401) : await next(c));
pos.MapGet("/orders/{id:guid}/payments", (Guid id) =>
{
    lock (S)
    {
        var p = R("program");
        var info = new JsonObject { ["wallet_id"] = p["wallet_id"].DeepClone(), ["program_name"] = p["name"].DeepClone(), ["payment_limit"] = p["payment_limit"].DeepClone() };
        return Results.Json(new JsonObject { ["order_id"] = id, ["infos"] = new JsonArray(info) }, jo);
    }
});
pos.MapGet("/guests/wallets", (string phone) =>
{
    lock (S)
    {
        var guest = A("guests").FirstOrDefault(g => Digits((string)g["phone"]) == Digits(phone));
        if (guest is null) return Results.Json(new { error = "guest not found" }, statusCode: 404);
        // кошельки гостя, если они заданы, иначе кошелёк программы с его балансом
        var wallet = new JsonObject { ["name"] = R("program")["name"].DeepClone(), ["balance"] = guest["balance"]?.DeepClone() };
        return Results.Json(new JsonObject { ["wallets"] = guest["wallets"]?.DeepClone() ?? new JsonArray(wallet) }, jo);
    }
});

app.Logger.LogInformation("State {Path}; loyalty https://{Host}:443; POS http://127.0.0.1:{Port}", path, Host, posPort);
app.Run();

JsonObject R(string key) => S[key].AsObject();
JsonArray A(string key) => S[key].AsArray();
string Now() => DateTime.Now.ToString("o");
string Digits(string s) => new(s.Where(char.IsDigit).ToArray());
JsonObject Rec(Guid id) => (R("orders")[id.ToString()] ??= new JsonObject { ["id"] = id.ToString() }).AsObject();

// Заказ хранится по id; более старая ревизия не затирает новую
JsonObject Store(JsonNode order)
{
    var rec = Rec(Guid.Parse((string)order["id"]));
    var revision = (int)order["revision"];
    if ((int?)rec["revision"] <= revision || rec["revision"] is null)
    {
        rec["revision"] = revision;
        rec["order"] = order.DeepClone();
        rec["updated_at"] = Now();
    }
    return rec;
}

JsonObject Set(Guid id, string key, JsonNode value)
{
    var rec = Rec(id);
    rec[key] = value?.DeepClone();
    return rec;
}

// Изменение под замком и сохранение файла; ошибка разбора запроса — 400
IResult Change(Func<JsonNode> change)
{
    lock (S)
    {
        try
        {
            var reply = change().DeepClone();
            File.WriteAllText(path, S.ToJsonString(jo));
            return Results.Json(reply, jo);
        }
        catch (Exception e) when (e is not IOException)
        {
            return Results.Json(new { error = e.Message }, statusCode: 400);
        }
    }
}

static string Home([CallerFilePath] string file = "") => Path.GetDirectoryName(file);
