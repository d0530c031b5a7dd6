/*
 * Base for the parts of XML signature key info: each subclass writes itself to an element, in a
 * new or given document, and reads itself back.
 */
using System.Xml;

namespace Briraria.Carma.Cryptography.Xml
{
    /// <summary>
    /// Элемент ключевой информации (KeyInfo) подписи XmlDsig
    /// </summary>
    public abstract class CarmaKeyInfoParameter
    {
        public abstract XmlElement GetXml(XmlNamespaceManager namespaceManager);

        public abstract XmlElement GetXml(XmlDocument document, XmlNamespaceManager namespaceManager);

        public abstract void LoadXml(XmlElement element);
    }
}
