/*
 * Maps an XML-signature algorithm identifier to the identifier of the digest that goes with it,
 * and builds a hash object for that digest. The constructor does all the work once: it records the
 * signature name, optionally takes a crypto context, and picks DigestMethodName in a switch. Both
 * names are read-only afterwards. GetDigest hands the stored digest name and the context to
 * CarmaHashAlgorithm, so the context held by this object governs every hash created later.
 */
using System.Security.Cryptography;

namespace Briraria.Carma.Cryptography.Xml
{

    /// <summary>
    /// Строка описывающая вычисление Дайджеста
    /// </summary>
    public class CarmaSignatureDescription: CarmaContextObject
    {
        /// <summary>
        /// Описание вычисления дайджеста определенного вида
        /// </summary>
        /// <param name="urlName">Визитка вычисления</param>
        /// <param name="cryptoContext">Криптографический контекст версии 2</param>
        public CarmaSignatureDescription(string urlName, CarmaCryptoServiceContext cryptoContext=null)
        {
            // A null argument leaves the inherited context as it was instead of overwriting it,
            // which lets callers omit the context entirely.
            if (cryptoContext !=null)
            {
                context = cryptoContext;
            }            

            // The name is stored exactly as given, even when none of the cases below match, so
            // SignatureAlgorithmName always echoes the input.
            SignatureAlgorithmName = urlName;

            switch (urlName)
            {
                case "1.2.112.0.2.0.34.101.45.2.1":
                        DigestMethodName = "1.2.112.0.2.0.34.101.31.81";
                    break;
                // Two different signature identifiers share one digest identifier here.
                case "1.3.6.1.4.1.12656.1.10":
                case "1.3.6.1.4.1.12656.1.37":
                    DigestMethodName = "1.3.6.1.4.1.12656.1.42";
                    break;                
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256":
                        DigestMethodName = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512":
                        DigestMethodName = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";
                    break;
                case "urn:EAEU:Signature:gostr34.10-2012":
                        DigestMethodName = "urn:EAEU:Digest:gostr34.11-2012";
                    break;
                case "urn:EAEU:Signature:gostr34.10-2012-256":
                        DigestMethodName = "urn:EAEU:Digest:gostr34.11-2012-256";
                    break;
                case "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411":
                    DigestMethodName = "http://www.w3.org/2001/04/xmldsig-more#gostr3411";
                    break;
                case "http://www.w3.org/2000/09/xmldsig#rsa-sha1":
                        DigestMethodName = "http://www.w3.org/2000/09/xmldsig#sha1";
                    break;
                // The digest URIs come from different namespaces: sha256 and sha512 use xmlenc,
                // sha384 uses xmldsig-more, and sha1 uses the 2000/09 xmldsig namespace. These
                // strings must be kept exactly as they are.
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256":
                        DigestMethodName = "http://www.w3.org/2001/04/xmlenc#sha256";
                    break;
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384":
                        DigestMethodName = "http://www.w3.org/2001/04/xmldsig-more#sha384";
                    break;
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512":
                        DigestMethodName = "http://www.w3.org/2001/04/xmlenc#sha512";
                    break;
                // The keyed MD5 signature name is mapped to the plain MD5 digest identifier.
                case "http://www.w3.org/2001/04/xmldsig-more#hmac-md5":
                        DigestMethodName = "http://www.w3.org/2001/04/xmldsig-more#md5";
                    break;
                case "http://www.w3.org/2000/09/xmldsig#dsa-sha1":
                        DigestMethodName = "http://www.w3.org/2000/09/xmldsig#sha1";
                    break;
                // The DSA, ECDSA and HMAC cases reuse the same digest URIs as the RSA cases with
                // the same hash size.
                case "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha1":
                         DigestMethodName = "http://www.w3.org/2000/09/xmldsig#sha1";
                    break;
                case "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256":
                        DigestMethodName = "http://www.w3.org/2001/04/xmlenc#sha256";
                    break;
                case "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384":
                        DigestMethodName = "http://www.w3.org/2001/04/xmldsig-more#sha384";

                    break;
                case "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512":
                        DigestMethodName = "http://www.w3.org/2001/04/xmlenc#sha512";
                    break;
                case "http://www.w3.org/2000/09/xmldsig#hmac-sha1":
                        DigestMethodName = "http://www.w3.org/2000/09/xmldsig#sha1";
                    break;
                // Any unrecognised name, including null, falls back to the SHA-1 digest
                // identifier, and no error is raised here.
                default:
                        DigestMethodName = "http://www.w3.org/2000/09/xmldsig#sha1";
                    break;
            }
        }        
        /// <summary>
        /// Визитка алгоритма подписи
        /// </summary>
        public string SignatureAlgorithmName
        {
            // Both names are set only by the constructor, so the signature name and digest name
            // stay paired for the object's lifetime.
            get;
            private set;
        }
        /// <summary>
        /// Визитка вычисления дайджеста
        /// </summary>
        public string DigestMethodName
        {
            get;
            private set;
        }
        /// <summary>
        /// создание объекта программной реализации хэш-функции
        /// </summary>
        /// <returns></returns>
        public HashAlgorithm GetDigest()
        {
             // Each call constructs a new hash object from the stored digest name and context. The
             // caller owns the returned HashAlgorithm and should dispose it.
             return new CarmaHashAlgorithm(DigestMethodName, context);
        }
    }
}
