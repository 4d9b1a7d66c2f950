/*
 * A single window holds two panels, sign-in and main, and one large button that starts or stops
 * the tunnel service. The field veza mirrors the service state: a 2-second timer calls
 * OsveziStanje, which reads Servis.Stanje and repaints through Osvezi. While Povezi or Prekini
 * runs, radi is true, so polling does not overwrite the state the user action set. Sign-in saves
 * the account through Nalog and connects immediately. A 401 or 403 during a later connect signs
 * the user out and returns to the sign-in panel. The public address is looked up once per
 * connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleMex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path data for a 24-unit box: a power symbol while disconnected and a padlock while
        /// connected.
        /// </summary>
        private static readonly Geometry IkonaPower =
            Geometry.Parse("M12,2 L12,11 M6.3,5.6 A8.5,8.5 0 1 0 17.7,5.6");
        private static readonly Geometry IkonaBrava =
            Geometry.Parse("M7,11 L7,8 A5,5 0 0 1 17,8 L17,11 " +
                           "M5,11 L19,11 L19,21 L5,21 Z");

        private enum Veza { Iskljuceno, Povezivanje, Povezano, Prekidanje }
        /// <summary>
        /// Saved tunnel settings older than this are fetched again before connecting.
        /// </summary>
        private static readonly TimeSpan RokOsvezavanja = TimeSpan.FromHours(24);

        private Nalog? nalog;
        private Veza veza = Veza.Iskljuceno;
        /// <summary>
        /// True while Povezi or Prekini runs; Osvezi disables the button and OsveziStanje skips
        /// polling while it is set.
        /// </summary>
        private bool radi;
        /// <summary>
        /// Public address shown when connected; null means it still has to be looked up.
        /// </summary>
        private string? javna;
        private readonly DispatcherTimer tajmer = new() { Interval = TimeSpan.FromSeconds(2) };

        public MainWindow(string[] args)
        {
            InitializeComponent();
            Email.TextChanged += (_, _) =>
                EmailNagovestaj.Visibility = Email.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            // "--prikaz <view>" shows a static layout and returns before the account loads or the
            // timer starts, so real service state never overwrites it.
            if (args.Length == 2 && args[0] == "--prikaz") { Prikaz(args[1]); return; }

            nalog = Nalog.Ucitaj();

            // Only an account with saved tunnel settings opens the main panel; a missing or
            // unreadable account file gives null and shows sign-in.
            if (nalog?.Wg != null) PrikaziGlavni();
            else { PrikaziPrijavu(); }

            tajmer.Tick += async (_, _) => await OsveziStanje();
            tajmer.Start();
            // The first poll runs at once instead of waiting for the first 2-second tick.
            _ = OsveziStanje();
        }

        // Za pregled izgleda: CyleMex.exe --prikaz prijava | greska | glavni | povezano
        private void Prikaz(string p)
        {
            EmailPrikaz.Text = "korisnik@firma.example";
            if (p == "prijava" || p == "greska")
            {
                PrikaziPrijavu();
                if (p == "greska") PrikaziGreskuPrijave("Pogrešna adresa ili šifra. Koristite isti nalog kao za www.firma.example.");
            }
            else
            {
                Prijava.Visibility = Visibility.Collapsed;
                Glavni.Visibility = Visibility.Visible;
                veza = p == "povezano" ? Veza.Povezano : Veza.Iskljuceno;
                // A sample address so the connected layout has a value to show.
                javna = p == "povezano" ? "203.0.113.10" : null;
                Osvezi();
            }
        }

        // ------------------------------------------------------------ prikaz --

        private void PrikaziPrijavu()
        {
            Glavni.Visibility = Visibility.Collapsed;
            Prijava.Visibility = Visibility.Visible;
            // Without an account the typed text stays; after OdjaviSe, nalog is null, so the email
            // it put back is kept.
            Email.Text = nalog?.Email ?? Email.Text;
        }

        private void PrikaziGlavni()
        {
            Prijava.Visibility = Visibility.Collapsed;
            Glavni.Visibility = Visibility.Visible;
            EmailPrikaz.Text = nalog?.Email ?? "";
            Osvezi();
        }

        private void PrikaziGreskuPrijave(string? t)
        {
            GreskaPrijave.Text = t ?? "";
            // Null or empty hides the label, which is how PrikaziGreskuPrijave(null) clears an
            // earlier error.
            GreskaPrijave.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PrikaziGreskuVeze(string? t)
        {
            GreskaVeze.Text = t ?? "";
            GreskaVeze.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Velika ikona jeste dugme: isti klik uključuje i isključuje.
        private void Osvezi()
        {
            bool sada = veza == Veza.Povezano;
            VelikoDugme.Tag = sada ? "povezano" : "";
            Ikona.Data = sada ? IkonaBrava : IkonaPower;
            // "Poveži" appears only when disconnected with no action running; any transition, such
            // as Povezivanje or Prekidanje, shows "Sačekajte".
            DugmeTekst.Text = sada ? "Povezano"
                : veza == Veza.Iskljuceno && !radi ? "Poveži" : "Sačekajte";
            // While a poll reports Povezivanje and radi is false the button stays enabled, and
            // Dugme_Click then stops the starting tunnel.
            VelikoDugme.IsEnabled = !radi && veza != Veza.Prekidanje;

            switch (veza)
            {
                case Veza.Povezano:
                    Naslov.Text = "Srpska IP adresa";
                    Naslov.FontSize = 15;
                    Naslov.Foreground = new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
                    Adresa.Text = javna ?? "…";
                    Adresa.Visibility = Visibility.Visible;
                    Podnaslov.Text = "Beograd, Srbija";
                    break;
                case Veza.Povezivanje:
                    Naslov.Text = "Povezivanje…";
                    Naslov.FontSize = 20;
                    Naslov.Foreground = Brushes.White;
                    Adresa.Visibility = Visibility.Collapsed;
                    Podnaslov.Text = "";
                    break;
                case Veza.Prekidanje:
                    Naslov.Text = "Prekidanje…";
                    Naslov.FontSize = 20;
                    Naslov.Foreground = Brushes.White;
                    Adresa.Visibility = Visibility.Collapsed;
                    Podnaslov.Text = "";
                    break;
                default:
                    Naslov.Text = "Niste povezani";
                    Naslov.FontSize = 22;
                    Naslov.Foreground = Brushes.White;
                    Adresa.Visibility = Visibility.Collapsed;
                    Podnaslov.Text = "Kliknite dugme da dobijete srpsku IP adresu.";
                    break;
            }
        }

        private async System.Threading.Tasks.Task OsveziStanje()
        {
            // Skipped during a user action, so a transient service state cannot replace the
            // Povezivanje or Prekidanje that Povezi or Prekini set.
            if (radi) return;
            var s = Servis.Stanje();
            var staro = veza;
            // Every service state other than the three named ones counts as disconnected.
            veza = s switch
            {
                Tunnel.Win32.ServiceState.Running => Veza.Povezano,
                Tunnel.Win32.ServiceState.StartPending => Veza.Povezivanje,
                Tunnel.Win32.ServiceState.StopPending => Veza.Prekidanje,
                _ => Veza.Iskljuceno,
            };

            // Javna adresa se traži jednom po uspostavljenoj vezi — ne pri svakom
            // tiku tajmera.
            if (veza == Veza.Povezano && (staro != Veza.Povezano || javna == null))
            {
                // Repaints before the lookup, so the connected view shows "…" while javna is still
                // null.
                Osvezi();
                javna = await Api.JavnaAdresa();
            }
            // Clearing the address on any other state makes the next connection fetch a fresh one.
            if (veza != Veza.Povezano) javna = null;

            // Only the main panel shows connection state, so the sign-in panel is left alone.
            if (Glavni.Visibility == Visibility.Visible) Osvezi();
        }

        // ------------------------------------------------------------ prijava --

        private static bool IspravnaAdresa(string e)
            => e.EndsWith("@firma.example", StringComparison.Ordinal) && e.Length > 14 && !e.Contains(' ');

        /// <summary>
        /// async void because WPF event handlers must return void.
        /// </summary>
        private async void Prijava_Click(object sender, RoutedEventArgs e) => await Prijavi();

        private void Polje_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter in the email box moves focus to the password; Enter in the password box
            // submits.
            if (sender == Email) { Lozinka.Focus(); return; }
            _ = Prijavi();
        }

        private async System.Threading.Tasks.Task Prijavi()
        {
            // Email is trimmed and lower-cased before the check, so the same form is validated,
            // sent and saved.
            var email = Email.Text.Trim().ToLowerInvariant();
            var loz = Lozinka.Password;
            PrikaziGreskuPrijave(null);

            if (!IspravnaAdresa(email)) { PrikaziGreskuPrijave("Prijava ide samo sa adresom ime@firma.example."); return; }
            if (loz.Length == 0) { PrikaziGreskuPrijave("Upišite šifru."); return; }

            // The button is disabled and relabelled for the request; finally restores it on every
            // path.
            DugmePrijava.IsEnabled = false;
            DugmePrijava.Content = "Prijava…";
            try
            {
                // Novi ključ pri svakoj prijavi.
                var k = Tunnel.Keypair.Generate();
                // The saved device id is reused so the server sees the same device on each
                // sign-in; a new GUID is made only when no id is saved, for example after
                // sign-out.
                var uid = nalog?.UredjajId is { Length: > 0 } ? nalog.UredjajId : Guid.NewGuid().ToString("N");
                var (wg, token) = await Api.Prijava(email, loz, uid, k.Public);

                // The account is saved only after the server accepted the sign-in; Osvezeno starts
                // the 24-hour refresh period.
                nalog = new Nalog
                {
                    Email = email,
                    Lozinka = loz,
                    UredjajId = uid,
                    PrivatniKljuc = k.Private,
                    JavniKljuc = k.Public,
                    Token = token,
                    Wg = wg,
                    Osvezeno = DateTime.UtcNow,
                };
                nalog.Sacuvaj();
                Lozinka.Clear();
                PrikaziGlavni();

                // Odmah posle prijave tunel se uspostavlja, bez posebnog korisnikovog koraka.
                await Povezi();
            }
            catch (ApiGreska e) { PrikaziGreskuPrijave(e.Message); }
            catch (Exception) { PrikaziGreskuPrijave("Prijava trenutno ne radi. Pokušajte ponovo za minut."); }
            finally
            {
                DugmePrijava.IsEnabled = true;
                DugmePrijava.Content = "Prijava i povezivanje";
            }
        }

        // -------------------------------------------------------------- veza --

        private async void Dugme_Click(object sender, RoutedEventArgs e)
        {
            // A click while connected or still starting stops the tunnel; any other state starts
            // it.
            if (veza == Veza.Povezano || veza == Veza.Povezivanje) await Prekini();
            else await Povezi();
        }

        private async System.Threading.Tasks.Task Povezi()
        {
            // radi is set before repainting, so the button stays disabled for the whole attempt.
            radi = true; veza = Veza.Povezivanje; PrikaziGreskuVeze(null); Osvezi();
            try
            {
                // Settings older than RokOsvezavanja are fetched again with the saved key; a new
                // key is made only at sign-in.
                if (DateTime.UtcNow - nalog!.Osvezeno > RokOsvezavanja)
                {
                    // Signs in again with the saved public key, so the private key already on the
                    // device stays valid.
                    var (wg, token) = await Api.Prijava(nalog.Email, nalog.Lozinka, nalog.UredjajId, nalog.JavniKljuc);
                    nalog.Wg = wg;
                    nalog.Token = token;
                    nalog.Osvezeno = DateTime.UtcNow;
                    nalog.Sacuvaj();
                }
                // The config is written before the service starts, and Servis.Povezi runs on the
                // thread pool so the UI thread stays responsive.
                Servis.UpisiKonfiguraciju(nalog.WgQuick());
                await System.Threading.Tasks.Task.Run(Servis.Povezi);
            }
            // The server no longer accepts the saved account, so the user signs in again.
            catch (ApiGreska e) when (e.Kod == 401 || e.Kod == 403) { await OdjaviSe(e.Message); }
            catch (ApiGreska e) { PrikaziGreskuVeze(e.Message); }
            catch (Exception) { PrikaziGreskuVeze("Povezivanje nije uspelo. Pokušajte ponovo za minut."); }
            // Reached after every catch, so radi is always cleared and the final state comes from
            // the service rather than staying Povezivanje.
            radi = false;
            await OsveziStanje();
        }

        private async System.Threading.Tasks.Task Prekini()
        {
            radi = true; veza = Veza.Prekidanje; Osvezi();
            // Stopping runs off the UI thread; Prekidanje stays shown until it returns.
            await System.Threading.Tasks.Task.Run(() => Servis.Prekini(true));
            radi = false;
            await OsveziStanje();
        }

        // ------------------------------------------------------ posle prijave --

        private async void Odjava_Click(object sender, RoutedEventArgs e) => await OdjaviSe(null);

        /// <summary>
        /// Stops the tunnel, sends the token to the server, and deletes the config, the log and the
        /// saved account. It then shows sign-in with the email filled in and poruka as the error;
        /// null clears the error.
        /// </summary>
        private async System.Threading.Tasks.Task OdjaviSe(string? poruka)
        {
            await Prekini();
            if (nalog != null && nalog.Token.Length > 0) await Api.Odjava(nalog.Token);
            try { File.Delete(Servis.Konfiguracija); } catch { }
            try { File.Delete(Path.Combine(Servis.Folder, "log.bin")); } catch { }
            // The email is read before nalog is cleared so it can be put back in the field.
            var e = nalog?.Email;
            Nalog.Obrisi();
            nalog = null;
            Email.Text = e ?? "";
            PrikaziPrijavu();
            PrikaziGreskuPrijave(poruka);
        }

        private void Veza_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute opens the link in the default browser; failures are ignored, and
            // Handled stops the hyperlink from navigating by itself.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
            e.Handled = true;
        }
    }
}
