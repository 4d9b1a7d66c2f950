/*
 * Holds the signed-in account and tunnel settings, kept on disk as JSON encrypted with DPAPI in
 * the service folder and turned into wg-quick config text. Ucitaj returns null on any failure. A
 * missing file, a damaged file and one encrypted for another user therefore all look like no
 * account. Sacuvaj overwrites the whole file on each call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleMex
{
    /// <summary>
    /// Nalog i privatni ključ tunela se čuvaju zašifrovani (DPAPI, vezani za ovog
    /// korisnika na ovom računaru). Privatni WireGuard ključ nikad ne izlazi sa uređaja.
    /// </summary>
    public sealed class Nalog
    {
        /// <summary>
        /// Extra entropy for DPAPI; Protect and Unprotect must get the same bytes, or decryption
        /// fails.
        /// </summary>
        private static readonly byte[] Dodatak = Encoding.UTF8.GetBytes("rs.midenor.vpn");

        private static string Putanja => Path.Combine(Servis.Folder, "nalog.dat");

        public string Email { get; set; } = "";
        public string Lozinka { get; set; } = "";
        public string UredjajId { get; set; } = "";
        public string PrivatniKljuc { get; set; } = "";
        public string JavniKljuc { get; set; } = "";
        public string Token { get; set; } = "";
        public WgPodesavanje? Wg { get; set; }
        public DateTime Osvezeno { get; set; }

        public static Nalog? Ucitaj()
        {
            try
            {
                if (!File.Exists(Putanja)) return null;
                // CurrentUser scope means only the same Windows user can decrypt the file.
                var p = ProtectedData.Unprotect(File.ReadAllBytes(Putanja), Dodatak, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<Nalog>(p);
            }
            catch { return null; }
        }

        public void Sacuvaj()
        {
            // The folder may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(Putanja)!);
            var p = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(this), Dodatak, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Putanja, p);
        }

        public static void Obrisi() { try { File.Delete(Putanja); } catch { } }

        /// <summary>WireGuard konfiguracija u wg-quick obliku.</summary>
        public string WgQuick()
        {
            // Settings exist only after a successful sign-in, so the config cannot be built before
            // one.
            if (Wg == null) throw new InvalidOperationException("nema podešavanja");

            var adresa = Wg.Adresa;

            // Uz IPv6 rutu dodaje se i ULA adresa izvedena iz poslednja dva okteta IPv4 adrese.
            if (Wg.Dozvoljeno.Contains("::/0"))
            {
                // Example: third and fourth octets 10 and 255 add fd66::a:ff/128; if the address
                // does not split into four numeric octets, only the IPv4 address is used.
                var okteti = Wg.Adresa.Split('/')[0].Split('.');
                if (okteti.Length == 4 && int.TryParse(okteti[2], out var treci) && int.TryParse(okteti[3], out var cetvrti))
                    adresa += $", fd66::{treci:x}:{cetvrti:x}/128";
            }

            var sb = new StringBuilder();
            sb.AppendLine("[Interface]");
            sb.AppendLine($"PrivateKey = {PrivatniKljuc}");
            sb.AppendLine($"Address = {adresa}");
            sb.AppendLine($"DNS = {Wg.Dns}");
            sb.AppendLine($"MTU = {Wg.Mtu}");

            sb.AppendLine();
            sb.AppendLine("[Peer]");
            sb.AppendLine($"PublicKey = {Wg.ServerKljuc}");
            sb.AppendLine($"AllowedIPs = {Wg.Dozvoljeno}");
            sb.AppendLine($"Endpoint = {Wg.Endpoint}");
            // Sends a keepalive every 25 seconds so idle NAT mappings toward the endpoint stay
            // open.
            sb.AppendLine("PersistentKeepalive = 25");

            return sb.ToString();
        }
    }

}
