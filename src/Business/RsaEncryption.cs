using System.Security.Cryptography;
using System.ServiceProcess;
using TracerX;
using Melretro.Newsfeed.Core;

namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// RsaEncryption class encrypts or decrypts byte data arrays without serialization.
    /// </summary>
    static class RsaEncryption
    {
        static RSACryptoServiceProvider serviceKey;   // Server/service cryptography key.
        static object sync;
        /// <summary>
        /// The key pair is created once per process and never saved. Data encrypted before a
        /// restart cannot be decrypted after it.
        /// </summary>
        static RsaEncryption()
        {
            sync = new object();
            serviceKey = new RSACryptoServiceProvider(2048);    // 2048 bits.
        }
        internal static string GetPublicKey()
        {
            // Passing false exports only the public modulus and exponent, never the private key.
            return serviceKey.ToXmlString(false);
        }

        #region Encryption Methods

        /// <summary>
        /// Decrypt a byte array.
        /// </summary>
        /// <param name="encrypted_bytes">Encrypted byte array</param>
        /// <returns>Decrypted byte array</returns>
        internal static byte[] Decrypt(byte[] encrypted_bytes)
        {
            byte[] decrypted_bytes;
            // A single lock serialises every use of the shared provider instance.
            lock (sync)
            {
                // The true argument selects OAEP padding. Senders must use OAEP as well, and with
                // a 2048-bit key that limits input to 214 bytes.
                decrypted_bytes = serviceKey.Decrypt(encrypted_bytes, true);
            }
            return decrypted_bytes;
        }

        /// <summary>
        /// Encrypt a byte array.
        /// </summary>
        /// <param name="plain_bytes">Plain byte array</param>
        /// <returns>Encrypted byte array</returns>
        internal static byte[] Encrypt(byte[] plain_bytes)
        {
            byte[] encrypted_bytes;
            lock (sync)
            {
                encrypted_bytes = serviceKey.Encrypt(plain_bytes, true);
            }
            return encrypted_bytes;
        }

        internal static byte[] Reencrypt(byte[] pkEncrypted)
        {
            byte[] decrypted_bytes;
            byte[] encrypted_bytes;
            lock (sync)
            {
                // Decrypting and re-encrypting happen under one lock, so the plaintext is produced
                // and consumed in a single critical section.
                decrypted_bytes = serviceKey.Decrypt(pkEncrypted, true);
                encrypted_bytes = serviceKey.Encrypt(decrypted_bytes, true);
            }
            return encrypted_bytes;
        }
        #endregion Encryption Methods
    }
}
