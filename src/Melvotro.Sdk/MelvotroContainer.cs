/*
 * Serializes a manifest, payload and signature into one byte array and reads them back. Pack
 * writes an 8-byte ASCII magic, a version byte, three 4-byte big-endian lengths and then the three
 * blobs in that order. Unpack checks the magic and version, reads the lengths and copies out the
 * blobs, throwing on any mismatch or shortfall.
 */
using System;
using System.IO;

namespace Melvotro.Sdk
{
    public class MelvotroContainer
    {
        public const string Magic = "MELVOTRO";
        public const byte Version = 2;

        public byte[] ManifestBytes { get; private set; }
        public byte[] PayloadBytes { get; private set; }
        public byte[] SignatureBytes { get; private set; }

        /// <summary>
        /// The header is 21 bytes (8 magic, 1 version, 12 lengths), so a 300-byte manifest,
        /// 1000-byte payload and 64-byte signature pack into 1385 bytes.
        /// </summary>
        public static byte[] Pack(byte[] manifest, byte[] payload, byte[] signature)
        {
            using var ms = new MemoryStream();
            byte[] magic = System.Text.Encoding.ASCII.GetBytes(Magic);
            ms.Write(magic, 0, magic.Length);
            ms.WriteByte(Version);

            byte[] manLen = BitConverter.GetBytes(manifest.Length);
            // BitConverter gives little-endian bytes on little-endian hosts, and reversing them
            // stores the length big-endian: 300 is written as 00 00 01 2C.
            Array.Reverse(manLen);
            ms.Write(manLen, 0, manLen.Length);

            byte[] paylLen = BitConverter.GetBytes(payload.Length);
            Array.Reverse(paylLen);
            ms.Write(paylLen, 0, paylLen.Length);

            byte[] sigLen = BitConverter.GetBytes(signature.Length);
            Array.Reverse(sigLen);
            ms.Write(sigLen, 0, sigLen.Length);

            ms.Write(manifest, 0, manifest.Length);
            ms.Write(payload, 0, payload.Length);
            ms.Write(signature, 0, signature.Length);

            return ms.ToArray();
        }

        public static MelvotroContainer Unpack(byte[] data)
        {
            using var ms = new MemoryStream(data);
            byte[] magic = new byte[Magic.Length];
            ms.Read(magic, 0, Magic.Length);
            string mStr = System.Text.Encoding.ASCII.GetString(magic);
            if (mStr != Magic)
                throw new Exception("Invalid .nx container magic");

            // ReadByte returns -1 past the end, and the cast turns that into 255, so a file cut
            // off right after the magic fails this check.
            byte ver = (byte)ms.ReadByte();
            if (ver != Version)
                throw new Exception("Unsupported .nx container version");

            byte[] mLen = new byte[4];
            ms.ReadExactly(mLen, 0, 4);
            Array.Reverse(mLen);
            int mSize = BitConverter.ToInt32(mLen, 0);

            byte[] pLen = new byte[4];
            ms.ReadExactly(pLen, 0, 4);
            Array.Reverse(pLen);
            int pSize = BitConverter.ToInt32(pLen, 0);

            byte[] sLen = new byte[4];
            ms.ReadExactly(sLen, 0, 4);
            Array.Reverse(sLen);
            int sSize = BitConverter.ToInt32(sLen, 0);

            // The sum is taken as long so the three lengths cannot wrap around: 2,000,000,000
            // twice would overflow int to a negative value and slip past the comparison.
            if (mSize < 0 || pSize < 0 || sSize < 0 || (long)mSize + pSize + sSize > ms.Length - ms.Position)
                throw new Exception("Truncated or corrupted .nx container");

            byte[] mBytes = new byte[mSize];
            ms.Read(mBytes, 0, mSize);

            byte[] pBytes = new byte[pSize];
            ms.Read(pBytes, 0, pSize);

            byte[] sBytes = new byte[sSize];
            ms.Read(sBytes, 0, sSize);

            return new MelvotroContainer
            {
                ManifestBytes = mBytes,
                PayloadBytes = pBytes,
                SignatureBytes = sBytes
            };
        }
    }
}
