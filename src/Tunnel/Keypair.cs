/*
 * Makes a WireGuard key pair through the native tunnel.dll and keeps both 32-byte keys as Base64
 * strings, the form used in wg-quick config text and in the sign-in request.
 */
using System;
using System.Runtime.InteropServices;

namespace Tunnel
{
    public class Keypair
    {
        /// <summary>
        /// The native function fills both caller-supplied arrays, which is why Generate allocates
        /// 32 bytes for each key.
        /// </summary>
        [DllImport("tunnel.dll", EntryPoint = "WireGuardGenerateKeypair", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);

        public readonly string Public; 
        public readonly string Private;

        public Keypair(string pub, string priv) { Public = pub; Private = priv; }

        public static Keypair Generate()
        {
            byte[] publicKey = new byte[32];
            byte[] privateKey = new byte[32];

            // Generate a key pair
            WireGuardGenerateKeypair(publicKey, privateKey);

            // Base64 encode the keys
            return new Keypair(Convert.ToBase64String(publicKey), Convert.ToBase64String(privateKey));
        }
    }
}
