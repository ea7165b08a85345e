/*
 * Wraps SHA-256 hashing, plus Ed25519 signing and verification through BouncyCastle, and loads
 * Ed25519 keys from PEM files, raw 32-byte files or hex strings. Both key loaders try, in order,
 * an existing path ending in .pem, then any other existing path read as raw bytes, and finally the
 * argument itself as hex. The hex helpers produce and parse the lowercase form used for hashes and
 * public keys elsewhere.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;

namespace Melvotro.Sdk
{
    public static class MelvotroCrypto
    {
        public static byte[] Sha256(byte[] data)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return sha.ComputeHash(data);
        }

        /// <summary>
        /// Signs the whole buffer in one pass and yields a 64-byte Ed25519 signature; callers pass
        /// the manifest bytes, not the payload.
        /// </summary>
        public static byte[] Sign(Ed25519PrivateKeyParameters privKey, byte[] data)
        {
            var signer = new Ed25519Signer();
            signer.Init(true, privKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// Returns false for a wrong key or altered data; the data must be byte-identical to what
        /// was signed.
        /// </summary>
        public static bool Verify(Ed25519PublicKeyParameters pubKey, byte[] data, byte[] signature)
        {
            var signer = new Ed25519Signer();
            signer.Init(false, pubKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        public static Ed25519PublicKeyParameters LoadPublicKey(string keyPathOrHexOrPem)
        {
            // The .pem test is case-sensitive, so a file named KEY.PEM goes to the raw-file branch
            // instead.
            if (File.Exists(keyPathOrHexOrPem) && keyPathOrHexOrPem.EndsWith(".pem"))
            {
                string pem = File.ReadAllText(keyPathOrHexOrPem);
                using var reader = new PemReader(new StringReader(pem));
                object pemObject = reader.ReadObject();
                if (pemObject is Ed25519PublicKeyParameters pubKeyParams)
                    return pubKeyParams;
                else if (pemObject is Org.BouncyCastle.Asn1.X509.SubjectPublicKeyInfo spki)
                    return (Ed25519PublicKeyParameters)Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(spki);
                throw new Exception("Unsupported public key PEM format");
            }

            // Any other existing file must hold exactly the 32 raw key bytes, as the keygen
            // command writes them.
            if (File.Exists(keyPathOrHexOrPem))
            {
                byte[] raw = File.ReadAllBytes(keyPathOrHexOrPem);
                if (raw.Length == 32)
                    return new Ed25519PublicKeyParameters(raw, 0);
                throw new Exception("Public key file size must be exactly 32 bytes for raw key");
            }

            // A string that is not a file is treated as hex, so 64 characters decode to 32 bytes;
            // a mistyped path also ends up here and fails either in parsing or at the length
            // check.
            byte[] decoded = HexToBytes(keyPathOrHexOrPem);
            if (decoded.Length == 32)
                return new Ed25519PublicKeyParameters(decoded, 0);

            throw new Exception("Public key must be a 32-byte raw file, PEM file, or 64-char hex string");
        }

        public static Ed25519PrivateKeyParameters LoadPrivateKey(string keyPathOrHexOrPem)
        {
            if (File.Exists(keyPathOrHexOrPem) && keyPathOrHexOrPem.EndsWith(".pem"))
            {
                string pem = File.ReadAllText(keyPathOrHexOrPem);
                using var reader = new PemReader(new StringReader(pem));
                object pemObject = reader.ReadObject();
                // Depending on the PEM type, the reader yields either a bare private key or a key
                // pair, from which the private half is taken.
                if (pemObject is Ed25519PrivateKeyParameters privKeyParams)
                    return privKeyParams;
                else if (pemObject is Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair kp)
                    return (Ed25519PrivateKeyParameters)kp.Private;
                throw new Exception("Unsupported private key PEM format");
            }

            if (File.Exists(keyPathOrHexOrPem))
            {
                byte[] raw = File.ReadAllBytes(keyPathOrHexOrPem);
                if (raw.Length == 32)
                    return new Ed25519PrivateKeyParameters(raw, 0);
                throw new Exception("Private key file size must be exactly 32 bytes for raw key");
            }

            byte[] decoded = HexToBytes(keyPathOrHexOrPem);
            if (decoded.Length == 32)
                return new Ed25519PrivateKeyParameters(decoded, 0);

            throw new Exception("Private key must be a 32-byte raw file, PEM file, or 64-char hex string");
        }

        public static byte[] GetRawPublicKey(Ed25519PublicKeyParameters pubKey)
        {
            return pubKey.GetEncoded();
        }

        public static byte[] GetRawPrivateKey(Ed25519PrivateKeyParameters privKey)
        {
            return privKey.GetEncoded();
        }

        /// <summary>
        /// Decodes two characters per byte after trimming whitespace at both ends: "0aFF" gives
        /// {0x0A, 0xFF}. An odd length throws on the last Substring, and a non-hex character throws
        /// FormatException.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            hex = hex.Trim();
            int len = hex.Length;
            byte[] bytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Strips BitConverter's dashes and lowercases the result, so {0xAB, 0x01} becomes "ab01";
        /// manifest hashes and certificate IDs are compared in this exact form.
        /// </summary>
        public static string BytesToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }
    }
}
