/*
 * Holds an RSA public key's modulus and exponent and converts them to and from the XML-signature
 * KeyValue/RSAKeyValue form. The parameters come from a certificate's public key or from LoadXml;
 * the default constructor leaves them empty. GetXml reads whatever is held at call time, so the
 * certificate constructor or LoadXml must run first for the output to carry real values. Both byte
 * arrays are written and read as Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Xml;
using Briraria.Carma.Cryptography.PKI;

namespace Briraria.Carma.Cryptography.Xml
{    
    /// <summary>
    /// Структура хранения параметров открытого ключа RSA
    /// </summary>
    public class RSAKeyValue: CarmaKeyInfoParameter
    {
        /// <summary>
        /// Set by the certificate constructor; the key values that the other methods use are held
        /// in parameters.
        /// </summary>
        CarmaX509Certificate certificate;
        RSAParameters parameters;

        // Construction
        /// <summary>
        /// Создание пустого объекта
        /// </summary>
        public RSAKeyValue()
        {
            // An empty struct has null Modulus and Exponent until LoadXml fills them.
            parameters = new RSAParameters();
        }
        /// <summary>
        /// Параметры Open key в открытом виде
        /// </summary>
        public RSAParameters RsaParameters
        {
            get
            {
                // RSAParameters is a struct, so callers get a copy, but its arrays still refer to
                // the same byte buffers held here.
                return parameters;
            }
        }
        /// <summary>
        /// Создание объекта для хранения параметров RSA на основе сертификата
        /// </summary>
        /// <param name="certificate">Сертификат, содержащий открытый ключ</param>
        public RSAKeyValue(CarmaX509Certificate certificate)
        {
            this.certificate = certificate;

            // ExportParameters(false) exports only the public part, so the held parameters never
            // include the private exponent or primes.
            parameters = (this.certificate.PublicKey.Key as RSA).ExportParameters(false);
        }
        /// <summary>
        /// Получение описание параметров ключа по стандарту XmlDsig
        /// </summary>
        /// <param name="namespaceManager">менеджер пространств имен</param>
        /// <returns>структура XmlElement с распечатаными параметрами ключа RSA</returns>
        public override XmlElement GetXml(XmlNamespaceManager namespaceManager)
        {
            // A new document is created to own the nodes. PreserveWhitespace keeps whitespace
            // intact when the caller later imports or serializes them.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            return GetXml(document, namespaceManager);
        }
        /// <summary>
        /// Получение описание параметров ключа по стандарту XmlDsig
        /// </summary>
        /// <param name="document">XmlDocument владелец</param>
        /// <param name="namespaceManager">Менеджер пространств имен</param>
        /// <returns>Cтруктура XmlElement с описанием параметров открытого ключа</returns>
        public override XmlElement GetXml(XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            // The element names and the signature namespace fix the output shape as
            // KeyValue/RSAKeyValue/(Modulus, Exponent). The namespace manager is passed on to
            // Utils for the prefix.
            XmlElement element = Utils.CreateElementWithPrefix(document, "KeyValue", "http://www.w3.org/2000/09/xmldsig#", namespaceManager);
            XmlElement rsaKeyValue = Utils.CreateElementWithPrefix(document, "RSAKeyValue", "http://www.w3.org/2000/09/xmldsig#", namespaceManager);
            XmlElement xModulus = Utils.CreateElementWithPrefix(document, "Modulus", "http://www.w3.org/2000/09/xmldsig#", namespaceManager);
            XmlElement xExponent = Utils.CreateElementWithPrefix(document, "Exponent", "http://www.w3.org/2000/09/xmldsig#", namespaceManager);

            // Modulus is appended before Exponent, the order the XML-signature schema requires
            // inside RSAKeyValue.
            xModulus.AppendChild(document.CreateTextNode(Convert.ToBase64String(parameters.Modulus)));
            rsaKeyValue.AppendChild(xModulus);
            xExponent.AppendChild(document.CreateTextNode(Convert.ToBase64String(parameters.Exponent)));
            rsaKeyValue.AppendChild(xExponent);

            element.AppendChild(rsaKeyValue);

            return element;
        }
        /// <summary>
        /// Загрузка параметров открытого ключа из структуры XmlElement
        /// </summary>
        /// <param name="element">XmlElement, содержащая описание открытого ключа</param>
        public override void LoadXml(XmlElement element)
        {
            if (element == null)
                throw new ArgumentNullException("value");

            // The manager binds ds to the signature namespace, so the XPath below matches by
            // namespace whatever prefix the document itself uses.
            XmlNamespaceManager nsManager = new XmlNamespaceManager(element.OwnerDocument.NameTable);
            nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

            // The query looks for an RSAKeyValue child of element, so element must be the KeyValue
            // wrapper that GetXml produces, not RSAKeyValue itself. If none is found, the held
            // parameters stay unchanged.
            XmlNodeList rsaKeyValues = element.SelectNodes("ds:RSAKeyValue", nsManager);
            if (rsaKeyValues.Count > 0)
            {
                XmlNodeList modulus = rsaKeyValues[0].SelectNodes("ds:Modulus", nsManager);
                XmlNodeList exponent = rsaKeyValues[0].SelectNodes("ds:Exponent", nsManager);

                // Replacing the struct drops any earlier values before the new Base64 text is
                // decoded. Only the first Modulus and the first Exponent are read.
                parameters = new RSAParameters();
                parameters.Exponent = Convert.FromBase64String(exponent[0].InnerText);
                parameters.Modulus = Convert.FromBase64String(modulus[0].InnerText);
            }
        }
    }
}
