/* Stand-in for CryptoAPIWrapper.dll, the native wrapper over the Windows crypto API, with the
 * four functions that SDAuthUtil's started Form1 calls. The work is real, done with OpenSSL's
 * libcrypto: one RSA exchange key pair for the process, its public key written in the Windows
 * PUBLICKEYBLOB layout, and the session key that the device sends decrypted with it and kept
 * here. Paths arrive with backslashes and are mapped to slashes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/core_names.h>

static EVP_PKEY *xchg_key;
static unsigned char session_key[512];
static size_t session_key_len;

static void unix_path(char *out, const char *in, size_t size)
{
	snprintf(out, size, "%s", in);
	for (char *p = out; *p; p++)
		if (*p == '\\')
			*p = '/';
}

unsigned int Wrap_CryptAcquireContext(void)
{
	return 1;
}

unsigned int Wrap_GetExchangeKey(unsigned int hCryptProv)
{
	if (!xchg_key)
		xchg_key = EVP_RSA_gen(1024);
	return hCryptProv && xchg_key ? 1 : 0;
}

/* PUBLICKEYBLOB: BLOBHEADER (PUBLICKEYBLOB, version 2, CALG_RSA_KEYX), RSAPUBKEY ("RSA1",
 * bit length, public exponent), then the modulus, all little-endian; after it the user and
 * the machine name, each ending in a NUL. */
unsigned int DropPublicKeyAndUserMachineInfoToFile(const char *fileName, unsigned int hCryptProv, unsigned int hXchgKey)
{
	unsigned char blob[20 + 512] = { 0x06, 0x02, 0, 0, 0x00, 0xa4, 0, 0, 'R', 'S', 'A', '1' };
	BIGNUM *n = NULL, *e = NULL;
	char path[1024], user[256] = "", machine[256] = "";
	FILE *f;
	int bits, ok;

	if (!hCryptProv || hXchgKey != 1 || !xchg_key)
		return 0;
	bits = EVP_PKEY_get_bits(xchg_key);
	ok = EVP_PKEY_get_bn_param(xchg_key, OSSL_PKEY_PARAM_RSA_N, &n)
		&& EVP_PKEY_get_bn_param(xchg_key, OSSL_PKEY_PARAM_RSA_E, &e)
		&& BN_bn2lebinpad(e, blob + 16, 4) == 4
		&& BN_bn2lebinpad(n, blob + 20, bits / 8) == bits / 8;
	BN_free(n);
	BN_free(e);
	unix_path(path, fileName, sizeof path);
	if (!ok || !(f = fopen(path, "wb")))
		return 0;
	memcpy(blob + 12, &bits, 4);
	snprintf(user, sizeof user, "%s", getenv("USER") ? getenv("USER") : "");
	gethostname(machine, sizeof machine - 1);
	fwrite(blob, 1, 20 + bits / 8, f);
	fwrite(user, 1, strlen(user) + 1, f);
	fwrite(machine, 1, strlen(machine) + 1, f);
	return fclose(f) == 0;
}

/* Decrypts the session key (RSA PKCS #1 v1.5, big-endian, as the device sends it) with the
 * exchange private key, keeps it, and writes it to SessionKey.blb in targetPath. */
unsigned int ProcessFileFromDevice(const char *targetPath, const char *sourceFileName)
{
	unsigned char cipher[512], plain[512];
	size_t cipher_len, plain_len = sizeof plain;
	char path[1024], name[1100];
	EVP_PKEY_CTX *ctx;
	FILE *f;
	int ok;

	unix_path(path, sourceFileName, sizeof path);
	if (!xchg_key || !(f = fopen(path, "rb")))
		return 0;
	cipher_len = fread(cipher, 1, sizeof cipher, f);
	fclose(f);
	ctx = EVP_PKEY_CTX_new(xchg_key, NULL);
	ok = ctx && EVP_PKEY_decrypt_init(ctx) > 0
		&& EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
		&& EVP_PKEY_decrypt(ctx, plain, &plain_len, cipher, cipher_len) > 0;
	EVP_PKEY_CTX_free(ctx);
	if (!ok)
		return 0;
	memcpy(session_key, plain, plain_len);
	session_key_len = plain_len;
	unix_path(path, targetPath, sizeof path);
	snprintf(name, sizeof name, "%s/SessionKey.blb", path);
	if (!(f = fopen(name, "wb")))
		return 0;
	fwrite(session_key, 1, session_key_len, f);
	return fclose(f) == 0;
}
