// Stand-in for the ZALROVO Mesh engine, the daemon that MeshService starts: the real engine can't be had
// here. Started as `meshd --state-dir DIR --api 127.0.0.1:PORT`, it serves the engine's local API on that
// address (GET /status, POST /login, /login/cancel, /logout, /connect, /disconnect, /prefs) and keeps its
// state in DIR: device.json while signed in, prefs.json, and peers.json, which stands in for the control
// server's device list. Its own login url, opened in a browser, signs the device in. It runs no tunnel and
// no SOCKS5 proxy.
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuataRa;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

if (Arg("--state-dir") is not { } dir || Arg("--api") is not { } api)
{
    Console.Error.WriteLine("usage: meshd --state-dir DIR --api 127.0.0.1:PORT");
    return 2;
}

var engine = new Engine(dir, $"http://{api}");
var listener = new HttpListener();
listener.Prefixes.Add($"http://{api}/");
listener.Start();
while (true)
{
    var ctx = listener.GetContext();
    try
    {
        var (code, type, body) = engine.Handle(ctx.Request);
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }
    catch (Exception ex) { Console.Error.WriteLine(ex); }
    finally { ctx.Response.Close(); }
}

sealed class Engine
{
    static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IgnoreReadOnlyProperties = true, // leaves out what MeshStatus and PeerInfo derive
    };

    readonly string dir, baseUrl;
    readonly Prefs prefs;
    long version = 1;
    string state;
    string? token, code;

    public Engine(string dir, string baseUrl)
    {
        this.dir = dir;
        this.baseUrl = baseUrl;
        Directory.CreateDirectory(dir);
        prefs = Read<Prefs>("prefs.json") ?? new Prefs();
        state = Device == null ? "signed-out" : prefs.ConnectOnStart ? "connected" : "disconnected";
    }

    bool SignedIn => state is "connected" or "disconnected";
    SelfInfo? Device => Read<SelfInfo>("device.json");

    T? Read<T>(string name)
    {
        var path = Path.Combine(dir, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    }

    void Write(string name, object value) => File.WriteAllText(Path.Combine(dir, name), JsonSerializer.Serialize(value, Json));

    public (int, string, string) Handle(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        return (req.HttpMethod, path) switch
        {
            ("GET", "/status") => Snapshot(),
            ("POST", "/login") => SignedIn ? Refuse("already signed in") : StartLogin(),
            ("POST", "/login/cancel") => state != "signing-in" ? Refuse("no sign-in under way") : Change("signed-out"),
            ("GET", _) when path.StartsWith("/login/") => FinishLogin(path["/login/".Length..]),
            ("POST", "/logout") => !SignedIn ? Refuse("not signed in") : Logout(),
            ("POST", "/connect") => !SignedIn ? Refuse("not signed in") : Change("connected"),
            ("POST", "/disconnect") => !SignedIn ? Refuse("not signed in") : Change("disconnected"),
            ("POST", "/prefs") => SavePrefs(req),
            ("GET", _) when path == "/dashboard" || path.StartsWith("/dashboard/") => Dashboard(),
            _ => (404, "text/plain", "not found"),
        };
    }

    static (int, string, string) Refuse(string reason) => (409, "text/plain", reason);

    (int, string, string) Snapshot()
    {
        var status = new MeshStatus(
            version, state,
            state == "signing-in" ? new LoginInfo($"{baseUrl}/login/{token}", code) : null,
            SignedIn ? Device : null,
            SignedIn ? Read<List<PeerInfo>>("peers.json") ?? [] : null,
            null!, prefs, prefs.Socks, null,
            state == "connected" ? $"{baseUrl}/dashboard" : "",
            Assembly.GetExecutingAssembly().GetName().Version?.ToString());
        return (200, "application/json", JsonSerializer.Serialize(status, Json));
    }

    (int, string, string) Change(string to)
    {
        if (state != to)
        {
            state = to;
            version++;
        }
        return Snapshot();
    }

    (int, string, string) StartLogin()
    {
        token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        state = "signing-in";
        version++;
        return Snapshot();
    }

    // What the user's browser does with the login url.
    (int, string, string) FinishLogin(string given)
    {
        if (state != "signing-in" || given != token) return (404, "text/plain", "no such sign-in");
        var b = RandomNumberGenerator.GetBytes(6);
        Write("device.json", new SelfInfo(
            "n" + Convert.ToHexString(b).ToLowerInvariant(),
            Environment.MachineName,
            [$"100.{64 + b[0] % 64}.{b[1]}.{b[2]}", $"fd7d:{b[3]:x2}{b[4]:x2}::{b[5]:x}"]));
        Change("connected");
        return (200, "text/plain", "Signed in. You can close this page.");
    }

    (int, string, string) Logout()
    {
        File.Delete(Path.Combine(dir, "device.json"));
        return Change("signed-out");
    }

    (int, string, string) SavePrefs(HttpListenerRequest req)
    {
        Prefs? given;
        try { given = JsonSerializer.Deserialize<Prefs>(req.InputStream); }
        catch (JsonException) { given = null; }
        if (given == null) return (400, "text/plain", "the body is not a Prefs object");
        prefs.ConnectOnStart = given.ConnectOnStart;
        prefs.Socks = given.Socks;
        Write("prefs.json", prefs);
        version++;
        return Snapshot();
    }

    (int, string, string) Dashboard()
    {
        if (state != "connected") return (404, "text/plain", "the dashboard is there only while connected");
        var page = new StringBuilder("ZALROVO Mesh dashboard\n\n");
        if (Device is { } self) page.AppendLine($"This device: {self.Name} {string.Join(" ", self.Addresses ?? [])}");
        foreach (var p in Read<List<PeerInfo>>("peers.json") ?? [])
            page.AppendLine($"{p.Name} ({p.Os}) {p.Address} {(p.Online ? "online" : "offline")}");
        return (200, "text/plain", page.ToString());
    }
}
