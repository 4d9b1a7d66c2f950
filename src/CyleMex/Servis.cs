using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Tunnel;

namespace CyleMex
{
    /// <summary>
    /// Tunel radi kao Windows servis WireGuardTunnel$CyleMex: isti exe sa /service, u kome ga
    /// vodi tunnel.dll.
    /// </summary>
    public static class Servis
    {
        [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WireGuardTunnelService([MarshalAs(UnmanagedType.LPWStr)] string confPath);

        /// <summary>Also holds Nalog's file, so --ukloni leaves nothing behind.</summary>
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleMex");

        /// <summary>tunnel.dll names the service after the config file and writes log.bin beside it.</summary>
        public static string Konfiguracija => Path.Combine(Folder, "CyleMex.conf");

        private static string Ime => "WireGuardTunnel$" + Path.GetFileNameWithoutExtension(Konfiguracija);

        public static void UpisiKonfiguraciju(string tekst)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Konfiguracija, tekst);
        }

        /// <summary>Proces servisa: tunnel.dll se sam javlja menadžeru servisa i vraća se kad tunel stane.</summary>
        public static void Pokreni(string conf) => WireGuardTunnelService(conf);

        public static void Povezi()
        {
            // A leftover service of the same name would make CreateService fail.
            Prekini(true);

            var scm = Win32.OpenSCManager(null, null, Win32.ScManagerConnect | Win32.ScManagerCreateService);
            if (scm == IntPtr.Zero) throw new Win32Exception();
            try
            {
                var s = Win32.CreateService(scm, Ime, "CyleMex", Win32.ServiceStart | Win32.ServiceChangeConfig,
                    Win32.ServiceWin32OwnProcess, Win32.ServiceDemandStart, Win32.ServiceErrorNormal,
                    $"\"{Environment.ProcessPath}\" /service \"{Konfiguracija}\"", null, IntPtr.Zero, "Nsi\0TcpIp\0", null, null);
                if (s == IntPtr.Zero) throw new Win32Exception();
                try
                {
                    // tunnel.dll requires an unrestricted service SID.
                    var sid = new Win32.ServiceSidInfo { ServiceSidType = Win32.ServiceSidTypeUnrestricted };
                    if (!Win32.ChangeServiceConfig2(s, Win32.ServiceConfigServiceSidInfo, ref sid)
                        || !Win32.StartService(s, 0, IntPtr.Zero))
                        throw new Win32Exception();
                }
                finally { Win32.CloseServiceHandle(s); }
            }
            finally { Win32.CloseServiceHandle(scm); }
        }

        /// <summary>
        /// A missing service, or a service manager that cannot be opened, counts as Stopped: the calls
        /// below fail on a zero handle.
        /// </summary>
        public static Win32.ServiceState Stanje()
        {
            var scm = Win32.OpenSCManager(null, null, Win32.ScManagerConnect);
            var s = Win32.OpenService(scm, Ime, Win32.ServiceQueryStatus);
            var st = new Win32.ServiceStatus();
            var ok = Win32.QueryServiceStatus(s, ref st);
            Win32.CloseServiceHandle(s);
            Win32.CloseServiceHandle(scm);
            return ok ? st.CurrentState : Win32.ServiceState.Stopped;
        }

        /// <summary>Zaustavlja i briše servis; bez servisa ne radi ništa i ne baca grešku.</summary>
        public static void Prekini(bool cekaj)
        {
            var scm = Win32.OpenSCManager(null, null, Win32.ScManagerConnect);
            var s = Win32.OpenService(scm, Ime, Win32.ServiceStop | Win32.ServiceQueryStatus | Win32.Delete);
            if (s != IntPtr.Zero)
            {
                // A service that is already stopped refuses the stop control; it is deleted all the same.
                var st = new Win32.ServiceStatus();
                Win32.ControlService(s, Win32.ServiceControlStop, ref st);
                while (cekaj && Win32.QueryServiceStatus(s, ref st) && st.CurrentState != Win32.ServiceState.Stopped)
                    Thread.Sleep(250);
                Win32.DeleteService(s);
                Win32.CloseServiceHandle(s);
            }
            Win32.CloseServiceHandle(scm);
        }
    }
}
