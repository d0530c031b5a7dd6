/*
 * Holds the certificates and issuer/serial pairs of an XML-signature X509Data key info element.
 * LoadXml replaces both lists with the ds:X509IssuerSerial and ds:X509Certificate children it
 * finds; certificates are loaded through the crypto context given to the constructor. GetXml
 * writes the issuer/serial entries first and then the certificates as Base64 DER.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Briraria.Carma.Cryptography.PKI;

namespace Briraria.Carma.Cryptography.Xml
{
    /// <summary>
    /// Описание ключа в виде X509Data (сертификаты и пары издатель/серийный номер)
    /// </summary>
    public class KeyInfoX509Data : CarmaKeyInfoParameter
    {
        const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";

        readonly CarmaCryptoServiceContext cryptoContext;
        readonly List<CarmaX509Certificate> certificates = new List<CarmaX509Certificate>();
        readonly List<CarmaX509IssuerSerial> issuerSerials = new List<CarmaX509IssuerSerial>();

        /// <summary>
        /// Создание пустого объекта
        /// </summary>
        /// <param name="cryptoContext">Контекст, через который загружаются сертификаты</param>
        public KeyInfoX509Data(CarmaCryptoServiceContext cryptoContext)
        {
            this.cryptoContext = cryptoContext;
        }

        /// <summary>
        /// Сертификаты (ds:X509Certificate)
        /// </summary>
        public List<CarmaX509Certificate> Certificates => certificates;

        /// <summary>
        /// Пары издатель/серийный номер (ds:X509IssuerSerial)
        /// </summary>
        public List<CarmaX509IssuerSerial> IssuerSerials => issuerSerials;

        /// <summary>
        /// Получение элемента ds:X509Data
        /// </summary>
        /// <param name="namespaceManager">Менеджер пространств имен</param>
        public override XmlElement GetXml(XmlNamespaceManager namespaceManager)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            return GetXml(document, namespaceManager);
        }

        /// <summary>
        /// Получение элемента ds:X509Data
        /// </summary>
        /// <param name="document">XmlDocument владелец</param>
        /// <param name="namespaceManager">Менеджер пространств имен</param>
        public override XmlElement GetXml(XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            XmlElement element = Utils.CreateElementWithPrefix(document, "X509Data", XmlDsigNamespace, namespaceManager);

            foreach (CarmaX509IssuerSerial issuerSerial in issuerSerials)
            {
                XmlElement xIssuerSerial = Utils.CreateElementWithPrefix(document, "X509IssuerSerial", XmlDsigNamespace, namespaceManager);
                XmlElement xIssuerName = Utils.CreateElementWithPrefix(document, "X509IssuerName", XmlDsigNamespace, namespaceManager);
                XmlElement xSerialNumber = Utils.CreateElementWithPrefix(document, "X509SerialNumber", XmlDsigNamespace, namespaceManager);
                xIssuerName.AppendChild(document.CreateTextNode(issuerSerial.IssuerName));
                xSerialNumber.AppendChild(document.CreateTextNode(issuerSerial.SerialNumber));
                xIssuerSerial.AppendChild(xIssuerName);
                xIssuerSerial.AppendChild(xSerialNumber);
                element.AppendChild(xIssuerSerial);
            }

            foreach (CarmaX509Certificate certificate in certificates)
            {
                XmlElement xCertificate = Utils.CreateElementWithPrefix(document, "X509Certificate", XmlDsigNamespace, namespaceManager);
                xCertificate.AppendChild(document.CreateTextNode(Convert.ToBase64String(certificate.RawData)));
                element.AppendChild(xCertificate);
            }

            return element;
        }

        /// <summary>
        /// Загрузка сертификатов и пар издатель/серийный номер из элемента ds:X509Data
        /// </summary>
        /// <param name="element">Элемент ds:X509Data</param>
        public override void LoadXml(XmlElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            XmlNamespaceManager nsManager = new XmlNamespaceManager(element.OwnerDocument.NameTable);
            nsManager.AddNamespace("ds", XmlDsigNamespace);

            certificates.Clear();
            issuerSerials.Clear();

            foreach (XmlNode issuerSerial in element.SelectNodes("ds:X509IssuerSerial", nsManager)!)
            {
                string issuerName = issuerSerial.SelectSingleNode("ds:X509IssuerName", nsManager)?.InnerText.Trim() ?? string.Empty;
                string serialNumber = issuerSerial.SelectSingleNode("ds:X509SerialNumber", nsManager)?.InnerText.Trim() ?? string.Empty;
                issuerSerials.Add(new CarmaX509IssuerSerial(issuerName, serialNumber));
            }

            foreach (XmlNode certificate in element.SelectNodes("ds:X509Certificate", nsManager)!)
                certificates.Add(new CarmaX509Certificate(Convert.FromBase64String(certificate.InnerText), null, null, cryptoContext));
        }
    }
}
