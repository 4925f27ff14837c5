/*
 * xUnit tests of the engine's calls that need no card. Digests are compared with .NET's SHA-1 and
 * SHA-256, and key sizes are checked. Encrypt and decrypt are run as round trips, and CBC mode
 * with a zero default IV is checked against .NET's Aes. Bad keys and unknown algorithm names must
 * be refused, and the version number is checked.
 */
using System.Security.Cryptography;
using System.Text;
using BrilaNia;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using Xunit;

namespace Tests
{
    /// <summary>Digest, symmetric key, encrypt and decrypt, version: the calls that need no card.</summary>
    public class SoftwareCallsTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("入札書データ");
        private readonly EbEncryptionUtils utils = new ZalvatiaJPKIWrapperEncryptionUtils();

        [Fact]
        public void GetDigest_SHA256_IsTheDataSha256()
        {
            // The engine's "SHA-256" must give the same 32 bytes as .NET's SHA256.
            Assert.Equal(SHA256.Create().ComputeHash(Data), utils.GetDigest(Data, "SHA-256"));
        }

        [Fact]
        public void GetDigest_SHA_IsSha1()
        {
            // "SHA" means SHA-1, which gives 20 bytes.
            Assert.Equal(SHA1.Create().ComputeHash(Data), utils.GetDigest(Data, "SHA"));
        }

        /// <summary>
        /// A bits value of 0 selects the one-argument overload. The default sizes are then 16 bytes
        /// for AES and 24 for DES-EDE3, while 256 bits asks for 32 bytes.
        /// </summary>
        [Theory]
        [InlineData("AES", 0, 16)]
        [InlineData("DES-EDE3", 0, 24)]
        [InlineData("AES", 256, 32)]
        public void GetSymmetricKey_HasTheDefaultOrGivenSize(string algorithm, int bits, int bytes)
        {
            byte[] key = bits == 0 ? utils.GetSymmetricKey(algorithm) : utils.GetSymmetricKey(algorithm, bits);

            Assert.Equal(bytes, key.Length);
            // A second key from a second call must differ from the first, so keys are not fixed.
            Assert.NotEqual(key, utils.GetSymmetricKey(algorithm, bits));
        }

        [Theory]
        [InlineData("AES")]
        [InlineData("DES-EDE3")]
        public void EncryptThenDecrypt_GivesTheData(string algorithm)
        {
            byte[] key = utils.GetSymmetricKey(algorithm);

            byte[] encrypted = utils.Encrypt(Data, key, algorithm);

            // The ciphertext must differ from the data and must decrypt back with the same key
            // through the overloads without an IV.
            Assert.NotEqual(Data, encrypted);
            Assert.Equal(Data, utils.Decrypt(encrypted, key, algorithm));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Encrypt_IsCbcWithPkcs5Padding_AndAZeroIvWhenNoneIsGiven(bool withIv)
        {
            byte[] key = utils.GetSymmetricKey("AES");
            byte[] iv = new byte[16];
            if (withIv)
            {
                // One changed byte makes the IV non-zero. Without it, the expected value uses all
                // zeros, which the engine must use when null is passed.
                iv[0] = 7;
            }
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            // PKCS7 on AES's 16-byte block gives the same padding as BouncyCastle's PKCS5Padding,
            // so the bytes must match exactly.
            aes.Padding = PaddingMode.PKCS7;
            byte[] expected = aes.CreateEncryptor(key, iv).TransformFinalBlock(Data, 0, Data.Length);

            Assert.Equal(expected, utils.Encrypt(Data, key, withIv ? iv : null, "AES"));
        }

        [Fact]
        public void Decrypt_WithABadKey_IsRefused()
        {
            byte[] encrypted = utils.Encrypt(Data, utils.GetSymmetricKey("AES"), "AES");

            // A 15-byte key is not a valid AES size, and the engine reports it as
            // NoSuchAlgorithmException.
            Assert.Throws<NoSuchAlgorithmException>(() => utils.Decrypt(encrypted, new byte[15], "AES"));
        }

        [Fact]
        public void UnknownAlgorithms_AreRefused()
        {
            // MD5 must be refused with this exact message. RC4 must be refused both for key
            // generation and for encryption.
            Assert.Equal("暗号アルゴリズムが不正.", Assert.Throws<NoSuchAlgorithmException>(() => utils.GetDigest(Data, "MD5")).Message);
            Assert.Throws<NoSuchAlgorithmException>(() => utils.GetSymmetricKey("RC4"));
            Assert.Throws<NoSuchAlgorithmException>(() => utils.Encrypt(Data, new byte[16], "RC4"));
        }

        [Fact]
        public void GetVersion_Is3()
        {
            Assert.Equal(3, utils.GetVersion());
        }
    }
}
