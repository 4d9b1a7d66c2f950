/* Zamena (stand-in) za tunnel.dll na Linuxu: samo WireGuardGenerateKeypair, pravi X25519 par ključeva preko OpenSSL-a. */
#include <stddef.h>
#include <openssl/evp.h>

/* Fills both 32-byte buffers with a new Curve25519 pair; returns a Windows BOOL, as Keypair.cs declares it. */
int WireGuardGenerateKeypair(unsigned char *publicKey, unsigned char *privateKey)
{
    size_t javni = 32, privatni = 32;
    EVP_PKEY *k = EVP_PKEY_Q_keygen(NULL, NULL, "X25519");
    int ok = k != NULL
        && EVP_PKEY_get_raw_public_key(k, publicKey, &javni) == 1
        && EVP_PKEY_get_raw_private_key(k, privateKey, &privatni) == 1;
    EVP_PKEY_free(k);
    return ok;
}
