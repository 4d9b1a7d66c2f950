/*
 * Wraps the VPN server's HTTP API. A single HttpClient is built once in the static constructor and
 * posts the sign-in and sign-out requests as JSON. A separate short-lived client asks a public
 * service which address the machine appears from. Sign-in turns every failure into an ApiGreska:
 * no network, a bad status, an unreadable body or an incomplete answer. Its message is shown to
 * the user, and Kod carries the HTTP status, or 0 when no response arrived. Odjava and JavnaAdresa
 * swallow all errors, so callers never wrap them in try.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace CyleMex
{
    /// <summary>Javna greška poruka koju vidi korisnik.</summary>
    public sealed class ApiGreska : Exception
    {
        /// <summary>
        /// HTTP status of the failed response, or 0 when the request never got one; MainWindow
        /// treats 401 and 403 as a reason to sign the user out.
        /// </summary>
        public int Kod { get; }
        public ApiGreska(string poruka, int kod) : base(poruka) { Kod = kod; }
    }

    public sealed class WgPodesavanje
    {
        [JsonPropertyName("adresa")] public string Adresa { get; set; } = "";
        [JsonPropertyName("dns")] public string Dns { get; set; } = "";
        /// <summary>
        /// The default of 1380 stays in place when the server's answer has no "mtu" key.
        /// </summary>
        [JsonPropertyName("mtu")] public int Mtu { get; set; } = 1380;
        [JsonPropertyName("server_kljuc")] public string ServerKljuc { get; set; } = "";
        [JsonPropertyName("endpoint")] public string Endpoint { get; set; } = "";
        [JsonPropertyName("dozvoljeno")] public string Dozvoljeno { get; set; } = "";
    }

    /// <summary>
    /// Body of the sign-in answer; Prijava accepts it only when Ok is true, Wireguard is present
    /// and Token is non-empty.
    /// </summary>
    internal sealed class Odgovor
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("wireguard")] public WgPodesavanje? Wireguard { get; set; }
        [JsonPropertyName("istice")] public long Istice { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("poruka")] public string? Poruka { get; set; }
    }

    public static class Api
    {
        private static readonly HttpClient Klijent;

        static Api()
        {
            // The CYLEMEX_API environment variable can replace the base address; relative paths
            // such as "prijava" resolve against it, so the trailing slash keeps its last path
            // segment.
            Klijent = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("CYLEMEX_API") ?? "https://www.firma.example/vpn-api/"),
                Timeout = TimeSpan.FromSeconds(30),
            };
            Klijent.DefaultRequestHeaders.UserAgent.ParseAdd("CyleMex/1.0 (windows)");
        }

        public static async Task<(WgPodesavanje Wg, string Token)> Prijava(string email, string lozinka,
                                                                           string uredjajId, string javniKljuc)
        {
            HttpResponseMessage r;
            try
            {
                r = await Klijent.PostAsJsonAsync("prijava",
                    new { email, lozinka, javni_kljuc = javniKljuc,
                          uredjaj = new { id = uredjajId, naziv = Environment.MachineName, tip = "windows" } });
            }
            catch (Exception)
            {
                // Any send failure, including the 30-second timeout, ends here with code 0.
                throw new ApiGreska("Nema veze sa internetom. Proverite mrežu i pokušajte ponovo.", 0);
            }

            Odgovor? o = null;
            // An empty or non-JSON body leaves o null instead of throwing, so an error status
            // still reaches the check below and uses the server's message if one was parsed.
            try { o = await r.Content.ReadFromJsonAsync<Odgovor>(); } catch { }

            if (!r.IsSuccessStatusCode || o == null || !o.Ok || o.Wireguard == null || string.IsNullOrEmpty(o.Token))
                throw new ApiGreska(o?.Poruka ?? "Prijava trenutno ne radi. Pokušajte ponovo za minut.", (int)r.StatusCode);

            return (o.Wireguard, o.Token);
        }

        /// <summary>Odjava pred serverom. Greška ovde ne sme da sprečava odjavu sa mašine.</summary>
        public static async Task Odjava(string token)
        {
            try { await Klijent.PostAsJsonAsync("odjava", new { token }); } catch { }
        }

        /// <summary>Javna adresa sa koje server vidi korisnika (pregled da je VPN zaista ispred).</summary>
        public static async Task<string?> JavnaAdresa()
        {
            try
            {
                using var k = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var s = (await k.GetStringAsync(Environment.GetEnvironmentVariable("CYLEMEX_IP") ?? "https://api.ipify.org")).Trim();
                // Longer answers are rejected, since 45 characters fits the longest textual IP
                // address.
                return s.Length <= 45 ? s : null;
            }
            catch { return null; }
        }
    }
}
