/*
 * Forwards encryption and decryption of byte arrays to the context's CarmaClient. It uses the
 * default context unless one is passed in.
 */
namespace Briraria.Carma.Cryptography
{
    public class CarmaCipher : CarmaContextObject
    {
        public CarmaCipher(CarmaCryptoServiceContext cryptoContext = null)
        {
            if (cryptoContext != null)
                context = cryptoContext;
        }

        public byte[] EncryptData(byte[] data, string senderCertId, string recipientCertId)
        {
            // A single recipient is wrapped in a one-element array, which reuses the
            // multi-recipient client call.
            return context.CarmaClient.Encrypt(data, senderCertId, new string[] { recipientCertId });
        }

        public byte[] EncryptData(byte[] data, string senderCertId, string[] recipientCertIds)
        {
            return context.CarmaClient.Encrypt(data, senderCertId, recipientCertIds);
        }

        public byte[] DecryptData(byte[] encData, string recipientCertId)
        {
            return context.CarmaClient.Decrypt(encData, recipientCertId);
        }
    }
}
