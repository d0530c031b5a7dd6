using System.Xml;

namespace Briraria.Carma.Cryptography.Xml
{
    internal static class Utils
    {
        internal static byte[] ReadAllBytes(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Префикс объявления пространства имён: "xmlns" → "", "xmlns:ds" → "ds".
        /// </summary>
        internal static string GetNamespacePrefix(XmlAttribute attr)
        {
            return attr.Prefix.Length == 0 ? string.Empty : attr.LocalName;
        }

        /// <summary>
        /// Элемент с префиксом, под которым пространство имён известно менеджеру (без префикса, если он его не знает).
        /// </summary>
        internal static XmlElement CreateElementWithPrefix(XmlDocument document, string localName, string namespaceUri, XmlNamespaceManager namespaceManager)
        {
            string prefix = namespaceManager?.LookupPrefix(namespaceUri);
            return document.CreateElement(string.IsNullOrEmpty(prefix) ? null : prefix, localName, namespaceUri);
        }
    }

    internal static class Hex
    {
        internal static string EncodeHexString(byte[] data) => Convert.ToHexString(data);
    }
}
