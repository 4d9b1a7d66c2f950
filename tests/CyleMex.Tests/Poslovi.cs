/*
 * Exercises the jobs against the stubs. A login returns tunnel settings and a token, and these are
 * turned into a wg-quick config and written to disk through Servis. A rejected login must surface
 * the server's status code and message. WgQuick's address rules are checked without any server.
 * The public-address lookup must return the address the stub sees.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>
    /// The jobs' WPF-free parts against the stand-ins in stubs/, which test.sh starts and points
    /// CYLEMEX_API, CYLEMEX_IP and the library path at.
    /// </summary>
    public class Poslovi
    {
        [Fact]
        public async Task Prijava_daje_konfiguraciju_koju_Servis_upisuje()
        {
            var k = Tunnel.Keypair.Generate();
            var (wg, token) = await Api.Prijava("ana@firma.example", "ana-lozinka-1", "test-uredjaj", k.Public);
            var conf = new Nalog { Email = "ana@firma.example", PrivatniKljuc = k.Private, Wg = wg, Token = token }.WgQuick();

            Assert.Contains($"PrivateKey = {k.Private}", conf);
            Assert.Contains($"Address = {wg.Adresa}", conf);
            Assert.Contains($"PublicKey = {wg.ServerKljuc}", conf);
            Assert.Contains($"Endpoint = {wg.Endpoint}", conf);

            Servis.UpisiKonfiguraciju(conf);
            Assert.Equal(conf, File.ReadAllText(Servis.Konfiguracija));
        }

        [Fact]
        public async Task Odbijena_prijava_daje_poruku_servera_i_kod()
        {
            var e = await Assert.ThrowsAsync<ApiGreska>(() =>
                Api.Prijava("ana@firma.example", "pogresna", "test-uredjaj", Tunnel.Keypair.Generate().Public));
            // The stub answers a bad password with 401 and its own message text, so the error
            // carries both.
            Assert.Equal(401, e.Kod);
            Assert.StartsWith("Pogrešna adresa ili šifra.", e.Message);
        }

        [Fact]
        public void WgQuick_pravila()
        {
            var wg = new WgPodesavanje { Adresa = "10.66.1.20/32", Dozvoljeno = "0.0.0.0/0, ::/0" };
            // The IPv6 address repeats the last two IPv4 octets in hex, so 1 and 20 become 1:14.
            Assert.Contains("Address = 10.66.1.20/32, fd66::1:14/128", new Nalog { Wg = wg }.WgQuick());

            wg.Dozvoljeno = "0.0.0.0/0";
            // Without ::/0 among the allowed routes, no IPv6 address is added.
            Assert.DoesNotContain("fd66", new Nalog { Wg = wg }.WgQuick());

            // A Nalog with no settings cannot produce a config.
            Assert.Throws<InvalidOperationException>(() => new Nalog().WgQuick());
        }

        /// <summary>
        /// The stub's /ip maps IPv4-mapped IPv6 back to IPv4, so a local caller reads 127.0.0.1.
        /// </summary>
        [Fact]
        public async Task JavnaAdresa_je_adresa_koju_vidi_servis()
            => Assert.Equal("127.0.0.1", await Api.JavnaAdresa());
    }
}
