/*
 * The SMEV 3 normalising transform (urn://smev-gov-ru/xmldsig/transform). The input is turned into
 * elements, attributes and non-blank text only: the XML declaration, comments, processing
 * instructions and whitespace-only text are dropped, namespace prefixes are replaced by ns1, ns2, …
 * in order of first use and declared where first used, the original declarations are dropped,
 * attributes are sorted by namespace URI then local name, and empty elements get an end tag. The
 * result is written without indentation or declaration as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Briraria.Carma.Cryptography.Xml
{
    /// <summary>
    /// Преобразование СМЭВ 3 (urn://smev-gov-ru/xmldsig/transform)
    /// </summary>
    public class XmlDsigSmevGovRuTransform : Transform
    {
        /// <summary>
        /// URI алгоритма преобразования
        /// </summary>
        public const string AlgorithmUri = "urn://smev-gov-ru/xmldsig/transform";

        const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";
        const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";

        readonly Type[] inputTypes = { typeof(Stream), typeof(XmlDocument), typeof(XmlNodeList) };
        readonly Type[] outputTypes = { typeof(Stream) };

        // Top-level elements to normalise, fixed when the input is loaded.
        List<XmlElement> elements = new List<XmlElement>();

        // The nodes of a node-list input; null when the input was a stream or a document.
        HashSet<XmlNode>? nodes;

        /// <summary>
        /// Создание преобразования
        /// </summary>
        public XmlDsigSmevGovRuTransform()
        {
            Algorithm = AlgorithmUri;
        }

        /// <summary>
        /// Допустимые типы входных данных
        /// </summary>
        public override Type[] InputTypes => inputTypes;

        /// <summary>
        /// Допустимые типы выходных данных
        /// </summary>
        public override Type[] OutputTypes => outputTypes;

        /// <summary>
        /// Преобразование не имеет параметров
        /// </summary>
        public override void LoadInnerXml(XmlNodeList nodeList)
        {
        }

        /// <summary>
        /// Преобразование не имеет параметров
        /// </summary>
        protected override XmlNodeList? GetInnerXml() => null;

        /// <summary>
        /// Загрузка входных данных (Stream, XmlDocument или XmlNodeList)
        /// </summary>
        public override void LoadInput(object obj)
        {
            switch (obj)
            {
                case Stream stream:
                    // A stream can be read once only, so it is parsed here.
                    XmlDocument document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    document.Load(stream);
                    elements = new List<XmlElement> { document.DocumentElement! };
                    nodes = null;
                    break;
                case XmlDocument doc:
                    elements = doc.DocumentElement != null ? new List<XmlElement> { doc.DocumentElement } : new List<XmlElement>();
                    nodes = null;
                    break;
                case XmlNodeList list:
                    // A node list may hold whole subtrees (an element followed by its descendants);
                    // an element whose ancestor element is in the list is written with that ancestor only,
                    // and a child that the list leaves out is not written.
                    var set = new HashSet<XmlNode>(list.Cast<XmlNode>());
                    elements = list.OfType<XmlElement>().Where(e => !HasAncestorIn(e, set)).ToList();
                    nodes = set;
                    break;
                default:
                    throw new ArgumentException("Unsupported input type", nameof(obj));
            }
        }

        /// <summary>
        /// Результат преобразования: нормализованный XML в кодировке UTF-8
        /// </summary>
        public override object GetOutput()
        {
            var sb = new StringBuilder();
            int counter = 0;
            foreach (XmlElement element in elements)
                WriteElement(element, sb, new Dictionary<string, string>(), ref counter);
            return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Результат преобразования указанного типа (только Stream)
        /// </summary>
        public override object GetOutput(Type type)
        {
            if (type != typeof(Stream) && !type.IsSubclassOf(typeof(Stream)))
                throw new ArgumentException("Unsupported output type", nameof(type));
            return GetOutput();
        }

        static bool HasAncestorIn(XmlNode node, HashSet<XmlNode> set)
        {
            for (XmlNode? p = node.ParentNode; p is XmlElement; p = p.ParentNode)
                if (set.Contains(p)) return true;
            return false;
        }

        // scope maps namespace URI to the nsN prefix declared above; it is copied only when this
        // element adds a declaration, so siblings never see each other's declarations.
        void WriteElement(XmlElement element, StringBuilder sb, Dictionary<string, string> scope, ref int counter)
        {
            var local = scope;
            var declarations = new List<KeyValuePair<string, string>>();
            int next = counter;
            string Name(string uri, string localName)
            {
                if (uri.Length == 0) return localName;
                if (uri == XmlNamespace) return "xml:" + localName;
                if (!local.TryGetValue(uri, out string? prefix))
                {
                    if (ReferenceEquals(local, scope)) local = new Dictionary<string, string>(scope);
                    prefix = "ns" + (++next);
                    local[uri] = prefix;
                    declarations.Add(new KeyValuePair<string, string>(prefix, uri));
                }
                return prefix + ":" + localName;
            }

            string name = Name(element.NamespaceURI, element.LocalName);
            var attributes = element.Attributes.Cast<XmlAttribute>()
                .Where(a => a.NamespaceURI != XmlnsNamespace)
                .OrderBy(a => a.NamespaceURI, StringComparer.Ordinal)
                .ThenBy(a => a.LocalName, StringComparer.Ordinal)
                .Select(a => (Name: Name(a.NamespaceURI, a.LocalName), a.Value))
                .ToList();
            counter = next;

            sb.Append('<').Append(name);
            foreach (var d in declarations)
                AppendAttribute(sb, "xmlns:" + d.Key, d.Value);
            foreach (var a in attributes)
                AppendAttribute(sb, a.Name, a.Value);
            sb.Append('>');

            WriteContent(element, sb, local, ref counter);
            sb.Append("</").Append(name).Append('>');
        }

        // Entity references are expanded in place; whitespace-only text, comments and processing
        // instructions are dropped.
        void WriteContent(XmlNode parent, StringBuilder sb, Dictionary<string, string> scope, ref int counter)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (nodes != null && !nodes.Contains(child)) continue;
                switch (child.NodeType)
                {
                    case XmlNodeType.Element:
                        WriteElement((XmlElement)child, sb, scope, ref counter);
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        if (!IsBlank(child.Value!)) AppendEscaped(sb, child.Value!, false);
                        break;
                    case XmlNodeType.EntityReference:
                        WriteContent(child, sb, scope, ref counter);
                        break;
                }
            }
        }

        static bool IsBlank(string text) => text.All(c => c == ' ' || c == '\t' || c == '\r' || c == '\n');

        static void AppendAttribute(StringBuilder sb, string name, string value)
        {
            sb.Append(' ').Append(name).Append("=\"");
            AppendEscaped(sb, value, true);
            sb.Append('"');
        }

        static void AppendEscaped(StringBuilder sb, string text, bool attribute)
        {
            foreach (char c in text)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"' when attribute: sb.Append("&quot;"); break;
                    case '\t' when attribute: sb.Append("&#x9;"); break;
                    case '\n' when attribute: sb.Append("&#xA;"); break;
                    case '\r': sb.Append("&#xD;"); break;
                    default: sb.Append(c); break;
                }
            }
        }
    }
}
