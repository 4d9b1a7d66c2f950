/*
 * Chooses a mode from the command line before any window exists: running as the tunnel service,
 * uninstall cleanup, two diagnostic probes, or the normal WPF window. Each probe writes a JSON
 * report to the file named in its arguments. The probes call the same Api, Nalog and Servis
 * methods as the window, so they exercise sign-in and the real tunnel without UI. ProbaVeza
 * removes the tunnel and writes its report in finally, even when a step throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace CyleMex
{
    public partial class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The service process itself; it returns before any WPF object is created.
            if (args.Length == 2 && args[0] == "/service")
            {
                Servis.Pokreni(args[1]);
                return;
            }

            if (args.Length == 1 && args[0] == "--ukloni")
            {
                // Stops the tunnel and then deletes the data folder, including the saved account;
                // each step ignores its own failure so the other still runs.
                try { Servis.Prekini(true); } catch { }
                try { Directory.Delete(Servis.Folder, recursive: true); } catch { }
                return;
            }

            // Arguments are email, a file holding the password, and the report file, so the
            // password is read from disk rather than passed as an argument.
            if (args.Length == 4 && args[0] == "--proba-api")
            {
                ProbaApi(args[1], args[2], args[3]).GetAwaiter().GetResult();
                return;
            }

            if (args.Length == 3 && args[0] == "--proba-veza")
            {
                ProbaVeza(args[1], args[2]).GetAwaiter().GetResult();
                return;
            }

            var app = new App();
            app.InitializeComponent();
            // Any other arguments go to MainWindow, which acts only on "--prikaz <view>".
            app.Run(new MainWindow(args));
        }

        private static void Upisi(string izlaz, object o)
        {
            File.WriteAllText(izlaz, JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static async System.Threading.Tasks.Task ProbaApi(string email, string lozinkaFajl, string izlaz)
        {
            try
            {
                var lozinka = File.ReadAllText(lozinkaFajl).Trim();
                // A fresh key pair for the probe; the session is signed out right after sign-in
                // succeeds.
                var k = Tunnel.Keypair.Generate();
                try
                {
                    var (wg, token) = await Api.Prijava(email, lozinka, "proba-windows-" + Environment.MachineName.ToLowerInvariant(), k.Public);
                    await Api.Odjava(token);
                    var n = new Nalog { Email = email, PrivatniKljuc = k.Private, Wg = wg };
                    // The report holds the decoded public key length (32 for a valid key), the
                    // received settings, and the generated config with the private key text
                    // replaced by a placeholder.
                    Upisi(izlaz, new
                    {
                        ok = true,
                        javni_kljuc_bajtova = Convert.FromBase64String(k.Public).Length,
                        wg.Adresa,
                        wg.Endpoint,
                        wg.Dns,
                        wg.Mtu,
                        wg.Dozvoljeno,
                        conf = n.WgQuick().Replace(k.Private, "<privatni>"),
                    });
                }
                catch (ApiGreska e)
                {
                    // Server or network errors report Kod and the user message; other failures,
                    // such as an unreadable password file, fall to the outer catch with the
                    // exception type name.
                    Upisi(izlaz, new { ok = false, e.Kod, e.Message });
                }
            }
            catch (Exception e)
            {
                Upisi(izlaz, new { ok = false, greska = e.GetType().Name, e.Message });
            }
        }

        private static async System.Threading.Tasks.Task ProbaVeza(string conf, string izlaz)
        {
            var r = new System.Collections.Generic.Dictionary<string, object?>();
            try
            {
                r["pre"] = await Api.JavnaAdresa();
                Servis.UpisiKonfiguraciju(File.ReadAllText(conf));
                Servis.Povezi();
                // Polls at most 40 times 500 ms, so about 20 seconds, while the service is still
                // starting.
                for (int i = 0; i < 40 && Servis.Stanje() == Tunnel.Win32.ServiceState.StartPending; i++)
                    System.Threading.Thread.Sleep(500);

                r["servis"] = Servis.Stanje().ToString();
                // Waits another 3 seconds so the second public address lookup runs over the
                // established tunnel.
                System.Threading.Thread.Sleep(3000);
                r["posle"] = await Api.JavnaAdresa();

                foreach (var (h, p) in new[] { ("192.168.102.200", 443), ("192.168.102.1", 22), ("192.168.102.108", 993) })
                {
                    try
                    {
                        using var c = new TcpClient();
                        var pov = c.ConnectAsync(h, p);
                        // A timeout makes Wait return false; a refused connection makes Wait throw
                        // AggregateException, which is why the catch reads InnerException.
                        r[$"lan_{h}_{p}"] = pov.Wait(3000) && c.Connected ? "OTVOREN" : "zatvoren";
                    }
                    catch (Exception ex) { r[$"lan_{h}_{p}"] = "zatvoren (" + (ex.InnerException ?? ex).Message + ")"; }
                }

                try { r["dns_www_midenor_rs"] = string.Join(",", System.Net.Dns.GetHostAddresses("www.firma.example")); }
                catch (Exception ex) { r["dns_www_midenor_rs"] = "greska " + ex.Message; }
            }
            catch (Exception ex) { r["izuzetak"] = ex.GetType().Name + ": " + ex.Message; }
            finally
            {
                // Runs whatever failed above: removes the service and config, then records state
                // and public address again to show traffic no longer goes through the tunnel.
                try { Servis.Prekini(true); } catch { }
                try { File.Delete(Servis.Konfiguracija); } catch { }
                r["servis_posle_uklanjanja"] = Servis.Stanje().ToString();
                r["javna_posle_uklanjanja"] = await Api.JavnaAdresa();
                Upisi(izlaz, r);
            }
        }
    }
}
