/*
 * Maps XML signature algorithm URLs to new transform and key-info objects. Also keeps a per-frame
 * record of rendered and unrendered namespace attributes, keyed by prefix.
 */
using System;
using System.Collections;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Briraria.Carma.Cryptography.Xml;

public static class CarmaCryptoManager{

    /// <summary>
    /// A static field, not a constant, so an assignment anywhere changes the default for every
    /// user.
    /// </summary>
    public static string DefaultDigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
    public const String KeyInfoX509DataUrl = "http://www.w3.org/2000/09/xmldsig# X509Data";
    public const String KeyInfoRSAKeyValueUrl = "http://www.w3.org/2000/09/xmldsig# KeyValue/RSAKeyValue";

    /// <summary>
    /// Each call returns a new object. The WithComments variants differ only in the flag passed to
    /// the canonicalization constructor, only KeyInfoX509Data receives the context, and unknown
    /// names return null.
    /// </summary>
    public static object CreateFromName(string name, CarmaCryptoServiceContext cryptoContext = null)
    {
        switch(name)
        {
            case "http://www.w3.org/TR/2001/REC-xml-c14n-20010315":
                return new XmlDsigC14NTransform(false);

            case "http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments":
                return new XmlDsigC14NTransform(true);

            case "http://www.w3.org/2001/10/xml-exc-c14n#":
                return new XmlDsigExcC14NTransform(false);

            case "http://www.w3.org/2001/10/xml-exc-c14n#WithComments":
                return new XmlDsigExcC14NTransform(true);

            case XmlDsigSmevGovRuTransform.AlgorithmUri:
                return new XmlDsigSmevGovRuTransform();

            case "http://www.w3.org/2000/09/xmldsig#enveloped-signature":
                return new XmlDsigEnvelopedSignatureTransform(); 

            case KeyInfoX509DataUrl:
                return new KeyInfoX509Data(cryptoContext);    
            
            case KeyInfoRSAKeyValueUrl:
                return new RSAKeyValue();

            default:
                return null;
        }
    }

}

internal class NamespaceFrame
{
    private Hashtable m_rendered = new Hashtable();
    private Hashtable m_unrendered = new Hashtable();

    internal void AddRendered(XmlAttribute attr)
    {
        // Hashtable.Add throws on a duplicate key, so each prefix can be recorded only once in
        // each table of a frame.
        m_rendered.Add(Utils.GetNamespacePrefix(attr), attr);
    }

    internal void AddUnrendered(XmlAttribute attr)
    {
        m_unrendered.Add(Utils.GetNamespacePrefix(attr), attr);
    }

    internal XmlAttribute GetRendered(String nsPrefix)
    {
        // A missing prefix returns null, because the Hashtable indexer does not throw.
        return (XmlAttribute)m_rendered[nsPrefix];
    }

    internal Hashtable GetUnrendered()
    {
        // Returns the live table, so changes made by the caller affect this frame.
        return m_unrendered;
    }

    internal XmlAttribute GetUnrendered(String nsPrefix)
    {
        return (XmlAttribute)m_unrendered[nsPrefix];
    }
}
