/*
 * Turns a base-64 license string back into text using BouncyCastle's raw RSA engine under a fixed
 * public key. The ciphertext is processed in engine-sized blocks, and the joined UTF-8 text is
 * split on '|' into expiration date, organization id and organization name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto;

namespace TelriNia.Xrm.PowerPack.Crypto
{
    public static class Decryption
    {
        public static string GetOutput(string encrypted)
        {
            var pubParams = new RsaKeyParameters(false,
                        new BigInteger("LICENSE_PUBLIC_KEY_MODULUS"),
                        new BigInteger("RSA_PUBLIC_EXPONENT"));

            string output = null;

            byte[] encryptBytes = Convert.FromBase64String(encrypted);
            RsaEngine rsaEncrypt = new RsaEngine();
            // Passing false sets the engine to the decrypt direction, so the public key recovers
            // data that was processed with the matching private key.
            rsaEncrypt.Init(false, pubParams);

            int inputBlockSize = rsaEncrypt.GetInputBlockSize();
            List<byte> loadKeyResults = new List<byte>();

            for (int i = 0; i < encryptBytes.Length; i += inputBlockSize)
            {
                // Each slice is at most one input block, and Math.Min shortens the last slice so
                // it never reads past the array end.
                loadKeyResults.AddRange(rsaEncrypt.ProcessBlock(encryptBytes, i, Math.Min(inputBlockSize, encryptBytes.Length - i)));
            }

            return output = Encoding.UTF8.GetString(loadKeyResults.ToArray(), 0, loadKeyResults.Count);
        }


        public static void GetOutput(string encrypted, out string orgId, out string orgName, out DateTime expirationDate)
        {
            orgId = "";
            orgName = "";
            expirationDate = DateTime.MinValue;

            string output = GetOutput(encrypted);
            string[] split = output.Split('|');
            // Any text that does not split into exactly three fields leaves the defaults, empty
            // strings and DateTime.MinValue, which LoadKey reports as an invalid key.
            if (split.Length == 3)
            {
                // The first field must be a DateTime.ToBinary value written as decimal text;
                // long.Parse throws on anything else.
                expirationDate = DateTime.FromBinary(long.Parse(split[0]));
                orgId = split[1];
                orgName = split[2];
            }

        }
    }
}
