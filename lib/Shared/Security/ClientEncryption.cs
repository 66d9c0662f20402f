using System.Security.Cryptography;

namespace Melretro.Newsfeed.Shared.Security
{
    /// <summary>Encrypts data for a party that published its RSA public key.</summary>
    public static class ClientEncryption
    {
        /// <summary>
        /// Encrypts with the public key (RSA ToXmlString(false) form) and OAEP padding, as the
        /// key owner's Decrypt(data, true) expects.
        /// </summary>
        public static byte[] Encrypt(string publicKeyXml, byte[] data)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                return rsa.Encrypt(data, true);
            }
        }
    }
}
