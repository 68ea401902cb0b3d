/*
 * Creates RSA OpenPGP key pairs, writes a pair or its public key as ASCII-armored text, reads a
 * pair back from that text or a file with its passphrase, and decrypts a PGP message stream into a
 * file. Both text writers go through Armor, which hands the key's encoder an armored stream over a
 * memory buffer. DecryptPgpFile takes the private key of a pair read back this way, and writes
 * output only when the message carries a packet addressed to that key's id.
 */
using System;
using System.IO;
using System.Text;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace FlowRemoteClient
{
    /// <summary>
    /// OpenPGP key pairs and decryption of the result set files that the server encrypts to the client's public key.
    /// </summary>
    public static class EncryptionUtil
    {
        public static PgpKeyPair CreatePgpKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // Public exponent 65537, a 2048-bit modulus and a certainty of 25 for the
            // probable-prime tests on the RSA factors.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 2048, 25));
            // RsaGeneral allows both signing and encryption. The creation time goes into the
            // public key packet and so into its fingerprint and key id, so two pairs made from the
            // same RSA numbers at different times would still get different ids.
            return new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);
        }

        /// <summary>
        /// The key pair as an armored secret key carrying the identity, locked with the passphrase
        /// </summary>
        public static string GetPgpKeyPairString(PgpKeyPair keyPair, string identity, char[] passphrase)
        {
            // The default certification self-signature binds the identity to the key, and the
            // private part is encrypted under the passphrase with AES-256. The true argument
            // selects a SHA-1 check over the secret material, and the two nulls add no signature
            // subpackets.
            PgpSecretKey secretKey = new PgpSecretKey(PgpSignature.DefaultCertification, keyPair, identity,
                SymmetricKeyAlgorithmTag.Aes256, passphrase, true, null, null, new SecureRandom());
            // The encoded secret key carries the user id, so a reader gets the identity back from
            // PublicKey.GetUserIds.
            return Armor(secretKey.Encode);
        }

        public static string GetPgpPublicKeyString(PgpPublicKey publicKey)
        {
            return Armor(publicKey.Encode);
        }

        public static PgpKeyPair ReadPgpKeyPairFromString(string keyPair, char[] passphrase)
        {
            // The decoder stream accepts both armored and binary key text. ASCII is enough because
            // armor is 7-bit text.
            using (Stream input = PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(keyPair))))
            {
                // Returns from inside the loop, so only the master secret key of the first key
                // ring is used and any later rings are ignored.
                foreach (PgpSecretKeyRing keyRing in new PgpSecretKeyRingBundle(input).GetKeyRings())
                {
                    PgpSecretKey secretKey = keyRing.GetSecretKey();
                    // A wrong passphrase makes ExtractPrivateKey throw PgpException, which reaches
                    // the caller.
                    return new PgpKeyPair(secretKey.PublicKey, secretKey.ExtractPrivateKey(passphrase));
                }
            }
            // Reached only when the text holds no secret key ring.
            throw new PgpException("No secret key found");
        }

        /// <returns>The key pair, or null when the file does not exist</returns>
        public static PgpKeyPair ReadPgpKeyPairFromFile(string fileName, char[] passphrase)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            return ReadPgpKeyPairFromString(File.ReadAllText(fileName), passphrase);
        }

        /// <summary>
        /// Decrypts a PGP message (armored or binary) to pathName + fileName, less a trailing ".asc"
        /// </summary>
        /// <returns>false when the content can't be decrypted with the key</returns>
        public static bool DecryptPgpFile(Stream content, PgpPrivateKey privateKey, string pathName, string fileName)
        {
            // The check is case-sensitive, so "result.csv.asc" becomes "result.csv" but
            // "result.csv.ASC" is kept whole.
            if (fileName.EndsWith(".asc"))
            {
                fileName = fileName.Substring(0, fileName.Length - 4);
            }
            // Plain concatenation, so pathName must already end with a directory separator.
            string outputName = pathName + fileName;

            try
            {
                PgpObjectFactory factory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(content));
                PgpObject pgpObject = factory.NextPgpObject();
                // If the first object is not the encrypted data list, the next one is tried. Any
                // other input gives false here or through the exceptions caught below.
                PgpEncryptedDataList encryptedDataList = pgpObject as PgpEncryptedDataList ?? factory.NextPgpObject() as PgpEncryptedDataList;
                if (encryptedDataList == null)
                {
                    return false;
                }

                // Only the packet for this private key's id is used. When no recipient matches,
                // the loop ends with false and no file is written.
                foreach (PgpPublicKeyEncryptedData encryptedData in encryptedDataList.GetEncryptedDataObjects())
                {
                    if (encryptedData.KeyId != privateKey.KeyId)
                    {
                        continue;
                    }

                    // GetDataStream recovers the session key with the private key. The first
                    // packet inside is either the literal data or a compressed wrapper around it.
                    PgpObject message = new PgpObjectFactory(encryptedData.GetDataStream(privateKey)).NextPgpObject();
                    // One layer of compression is removed.
                    if (message is PgpCompressedData compressedData)
                    {
                        message = new PgpObjectFactory(compressedData.GetDataStream()).NextPgpObject();
                    }

                    // FileMode.Create overwrites an existing file. A message that is not literal
                    // data throws InvalidCastException on the cast, and the catch below turns it
                    // into false.
                    using (FileStream output = new FileStream(outputName, FileMode.Create))
                    {
                        ((PgpLiteralData)message).GetInputStream().CopyTo(output);
                    }

                    // The integrity check can only run after the whole literal stream has been
                    // read, so failing data is first written and then deleted. A message without
                    // integrity protection is kept as written.
                    if (encryptedData.IsIntegrityProtected() && !encryptedData.Verify())
                    {
                        File.Delete(outputName);
                        return false;
                    }
                    return true;
                }
            }
            catch (PgpException)
            {
            }
            catch (IOException)
            {
            }
            catch (InvalidCastException)
            {
            }
            // Reached when no recipient matches or after one of the three caught exceptions. Any
            // other exception propagates to the caller.
            return false;
        }

        private static string Armor(Action<Stream> encode)
        {
            MemoryStream buffer = new MemoryStream();
            // The armored stream must be disposed before the buffer is read, so that its checksum
            // and end line are written. MemoryStream.ToArray still works after the buffer is
            // closed.
            using (ArmoredOutputStream armored = new ArmoredOutputStream(buffer))
            {
                encode(armored);
            }
            return Encoding.ASCII.GetString(buffer.ToArray());
        }
    }
}
