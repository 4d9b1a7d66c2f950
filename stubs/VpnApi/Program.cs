// Zamena (stand-in) za firmin VPN API (/vpn-api/prijava, /vpn-api/odjava) i servis javne adrese (/ip).
using System.Security.Cryptography;
using System.Text.Json;

var nalozi = JsonSerializer.Deserialize<Dictionary<string, string>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nalozi.json")))!;
// The stand-in server's own tunnel key, new at every start.
var serverKljuc = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
var adrese = new Dictionary<string, int>();   // device id -> last octet of its tunnel address
var tokeni = new HashSet<string>();
var brava = new object();

var app = WebApplication.Create(args);

app.MapPost("/vpn-api/prijava", (Prijava p) =>
{
    if (!nalozi.TryGetValue(p.email ?? "", out var lozinka) || lozinka != p.lozinka)
        return Results.Json(new { ok = false, poruka = "Pogrešna adresa ili šifra. Koristite isti nalog kao za www.firma.example." }, statusCode: 401);

    var kljuc = new byte[32];
    if (!Convert.TryFromBase64String(p.javni_kljuc ?? "", kljuc, out var n) || n != 32)
        return Results.Json(new { ok = false, poruka = "Neispravan javni ključ uređaja." }, statusCode: 400);

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    var id = p.uredjaj?.id ?? "";
    int oktet;
    lock (brava)
    {
        // Each device keeps its address; a new device gets the next free one from 10.66.0.2.
        if (!adrese.TryGetValue(id, out oktet))
            adrese[id] = oktet = adrese.Count + 2;
        tokeni.Add(token);
    }

    return Results.Json(new
    {
        ok = true,
        token,
        istice = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
        wireguard = new
        {
            adresa = $"10.66.0.{oktet}/32",
            dns = "10.66.0.1",
            mtu = 1380,
            server_kljuc = serverKljuc,
            endpoint = "vpn.firma.example:51820",
            dozvoljeno = "0.0.0.0/0, ::/0",
        },
    });
});

app.MapPost("/vpn-api/odjava", (Odjava o) =>
{
    lock (brava) tokeni.Remove(o.token ?? "");
    return Results.Json(new { ok = true });
});

app.MapGet("/ip", (HttpContext c) =>
{
    var a = c.Connection.RemoteIpAddress;
    return (a != null && a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a)?.ToString() ?? "";
});

app.Run();

record Uredjaj(string? id, string? naziv, string? tip);
record Prijava(string? email, string? lozinka, string? javni_kljuc, Uredjaj? uredjaj);
record Odjava(string? token);
