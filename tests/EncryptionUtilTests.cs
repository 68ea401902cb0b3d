/*
 * xUnit tests that round-trip one generated key pair through armored text and a file, and check
 * that DecryptPgpFile writes messages built by the Encrypt helper and refuses others. The key pair
 * is static and shared by every test. Each test instance gets its own temporary folder, which
 * Dispose deletes with everything written into it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

using Xunit;

namespace FlowRemoteClient.Tests
{
    // The key pairs that registration makes and fetch reads back, and the decryption of fetched files.
    public class EncryptionUtilTests : IDisposable
    {
        /// <summary>
        /// Made once for the class and used by every test as the receiving key.
        /// </summary>
        static readonly PgpKeyPair keyPair = EncryptionUtil.CreatePgpKeyPair();
        static readonly byte[] data = Encoding.ASCII.GetBytes("a;b\n1;2\n");
        /// <summary>
        /// Ends with "/" because DecryptPgpFile joins the path and the file name by plain
        /// concatenation.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName + "/";

        [Fact]
        public void KeyPairTextReadsBackFromStringAndFile()
        {
            string text = EncryptionUtil.GetPgpKeyPairString(keyPair, "flowRemote <user7>", Harness.Passphrase);
            File.WriteAllText(folder + "CODE7-private.key", text);

            PgpKeyPair fromString = EncryptionUtil.ReadPgpKeyPairFromString(text, Harness.Passphrase);
            PgpKeyPair fromFile = EncryptionUtil.ReadPgpKeyPairFromFile(folder + "CODE7-private.key", Harness.Passphrase);

            Assert.Equal(keyPair.KeyId, fromString.KeyId);
            Assert.Equal(new[] { "flowRemote <user7>" }, fromString.PublicKey.GetUserIds().ToArray());
            // Decrypts with the pair read from the file, which shows that the private key survives
            // the passphrase-locked text.
            Assert.True(EncryptionUtil.DecryptPgpFile(Encrypt(keyPair.PublicKey, true, false), fromFile.PrivateKey, folder, "result.csv.asc"));
            // A missing file gives null, not an exception.
            Assert.Null(EncryptionUtil.ReadPgpKeyPairFromFile(folder + "missing.key", Harness.Passphrase));
            // A wrong passphrase surfaces as PgpException when the private key is extracted.
            Assert.Throws<PgpException>(() => EncryptionUtil.ReadPgpKeyPairFromString(text, "wrong".ToCharArray()));
        }

        /// <summary>
        /// Two cases: an armored, uncompressed message and a binary, compressed one.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void MessageToThePublicKeyIsDecryptedUnderTheNameLessAsc(bool armored, bool compressed)
        {
            Assert.True(EncryptionUtil.DecryptPgpFile(Encrypt(keyPair.PublicKey, armored, compressed), keyPair.PrivateKey, folder, "result.csv.asc"));

            // The output drops the ".asc" of the given name.
            Assert.Equal(data, File.ReadAllBytes(folder + "result.csv"));
        }

        [Fact]
        public void MessageToAnotherKeyIsNotDecrypted()
        {
            PgpKeyPair otherKeyPair = EncryptionUtil.CreatePgpKeyPair();

            // No recipient matches this private key's id, so the result is false.
            Assert.False(EncryptionUtil.DecryptPgpFile(Encrypt(otherKeyPair.PublicKey, true, false), keyPair.PrivateKey, folder, "result.csv.asc"));
            // Plain bytes that are not a PGP message also give false.
            Assert.False(EncryptionUtil.DecryptPgpFile(new MemoryStream(data), keyPair.PrivateKey, folder, "result.csv.asc"));
            // Neither refused input leaves an output file behind.
            Assert.False(File.Exists(folder + "result.csv"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        static Stream Encrypt(PgpPublicKey publicKey, bool armored, bool compressed)
        {
            MemoryStream buffer = new MemoryStream();
            Stream output = armored ? new ArmoredOutputStream(buffer) : (Stream)buffer;
            PgpEncryptedDataGenerator generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
            generator.AddMethod(publicKey);
            using (Stream encrypted = generator.Open(output, new byte[4096]))
            {
                // Compression sits between the encryption and the literal packets, as
                // DecryptPgpFile unwraps them.
                Stream packets = compressed ? new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip).Open(encrypted) : encrypted;
                using (Stream literal = new PgpLiteralDataGenerator().Open(packets, PgpLiteralData.Binary, "result.csv", data.Length, DateTime.UtcNow))
                {
                    literal.Write(data, 0, data.Length);
                }
                // Closes the compressed stream before the encrypted stream closes, so that the
                // compressed data is complete inside the encryption.
                packets.Dispose();
            }
            // Closing the armored stream writes its checksum and end line before the buffer is
            // copied.
            output.Dispose();
            // Returns a new stream over a copy of the bytes, positioned at the start for the
            // decoder.
            return new MemoryStream(buffer.ToArray());
        }
    }
}
