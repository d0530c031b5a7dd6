/*
 * Checks jobs that run without any service: name-to-object lookup in CarmaCryptoManager, the SMEV
 * transform both alone and inside a SignedXml reference, the RSAKeyValue XML round trip,
 * signature-to-digest URL mapping, the parsing of the client's init string and registration block,
 * and how a client behaves when nothing answers on its port.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.Xml;
using KeyInfoX509Data = Briraria.Carma.Cryptography.Xml.KeyInfoX509Data;
using RSAKeyValue = Briraria.Carma.Cryptography.Xml.RSAKeyValue;

namespace Security.Tests;

/// <summary>Jobs that need no service.</summary>
public class BuildTests
{
    [Fact]
    public void CreateFromName_gives_each_known_object_and_null_for_an_unknown_url()
    {
        // Each known URL maps to a specific class; the #WithComments variants give the same class
        // as the plain URL, so only their Algorithm property tells them apart.
        Assert.IsType<XmlDsigC14NTransform>(CarmaCryptoManager.CreateFromName("http://www.w3.org/TR/2001/REC-xml-c14n-20010315"));
        Assert.EndsWith("#WithComments", ((XmlDsigC14NTransform)CarmaCryptoManager.CreateFromName("http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments")).Algorithm);
        Assert.IsType<XmlDsigExcC14NTransform>(CarmaCryptoManager.CreateFromName("http://www.w3.org/2001/10/xml-exc-c14n#"));
        Assert.EndsWith("#WithComments", ((XmlDsigExcC14NTransform)CarmaCryptoManager.CreateFromName("http://www.w3.org/2001/10/xml-exc-c14n#WithComments")).Algorithm);
        Assert.IsType<XmlDsigSmevGovRuTransform>(CarmaCryptoManager.CreateFromName("urn://smev-gov-ru/xmldsig/transform"));
        Assert.IsType<XmlDsigEnvelopedSignatureTransform>(CarmaCryptoManager.CreateFromName("http://www.w3.org/2000/09/xmldsig#enveloped-signature"));
        Assert.IsType<KeyInfoX509Data>(CarmaCryptoManager.CreateFromName(CarmaCryptoManager.KeyInfoX509DataUrl));
        Assert.IsType<RSAKeyValue>(CarmaCryptoManager.CreateFromName(CarmaCryptoManager.KeyInfoRSAKeyValueUrl));
        // An unknown URL yields null rather than an exception.
        Assert.Null(CarmaCryptoManager.CreateFromName("http://example.invalid/unknown"));
    }

    [Fact]
    public void Smev_transform_normalises_a_document()
    {
        var transform = (Transform)CarmaCryptoManager.CreateFromName("urn://smev-gov-ru/xmldsig/transform");
        // The input has an XML declaration, comments, a processing instruction, whitespace-only
        // text, an unused namespace declaration, attributes in mixed order and a self-closed
        // element, so each of them is exercised.
        const string input = "<?xml version=\"1.0\"?><!--c--><a:Root xmlns:a=\"urn:x\" xmlns:b=\"urn:y\" xmlns:unused=\"urn:z\" z=\"1\" b:q=\"2\" a:p=\"3\">  <?pi x?><b:Child>text<!--d--></b:Child>\n <a:Empty/></a:Root>";
        transform.LoadInput(new MemoryStream(Encoding.UTF8.GetBytes(input)));
        var output = new StreamReader((Stream)transform.GetOutput()).ReadToEnd();
        // In the expected text the declaration, comments, processing instruction and whitespace
        // between elements are gone, and prefixes are renamed ns1 and ns2 in order of first use.
        // The unused namespace is dropped, the unqualified attribute z comes before the qualified
        // ones (ns1:p, then ns2:q), and the empty element gets an explicit end tag.
        Assert.Equal("<ns1:Root xmlns:ns1=\"urn:x\" xmlns:ns2=\"urn:y\" z=\"1\" ns1:p=\"3\" ns2:q=\"2\"><ns2:Child>text</ns2:Child><ns1:Empty></ns1:Empty></ns1:Root>", output);

        // after an XPath transform that leaves the Signature out, as in a SignedXml reference
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<a:Root xmlns:a=\"urn:x\"><a:Value>1</a:Value></a:Root>");
        // Runs a fresh transform over any input the transform accepts (a document here, a node
        // list later) and returns its output as text.
        string Normalised(object input) { var t = new XmlDsigSmevGovRuTransform(); t.LoadInput(input); return new StreamReader((Stream)t.GetOutput()).ReadToEnd(); }
        // The normal form of the document before a signature is added, kept to compare against at
        // the end.
        var unsigned = Normalised(doc);
        var xpathXml = new XmlDocument();
        // This filter keeps every node outside ds:Signature, so appending the signature to the
        // signed document leaves the reference's digest unchanged.
        xpathXml.LoadXml($"<XPath xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\">not(ancestor-or-self::ds:Signature)</XPath>");
        var reference = new Reference("");
        var xpath = new XmlDsigXPathTransform();
        xpath.LoadInnerXml(xpathXml.ChildNodes);
        reference.AddTransform(xpath);
        // Placed after the XPath step, the SMEV transform receives the node set the filter leaves.
        reference.AddTransform(new XmlDsigSmevGovRuTransform());
        // The check below loads the transform from its URI, so the type must be registered under
        // that URI in CryptoConfig.
        CryptoConfig.AddAlgorithm(typeof(XmlDsigSmevGovRuTransform), XmlDsigSmevGovRuTransform.AlgorithmUri);
        using var rsa = RSA.Create(2048);
        var signed = new SignedXml(doc) { SigningKey = rsa };
        signed.AddReference(reference);
        signed.ComputeSignature();
        doc.DocumentElement!.AppendChild(doc.ImportNode(signed.GetXml(), true));
        bool Check()
        {
            var check = new SignedXml(doc);
            // SignedXml.CheckSignature returns false for a reference that uses a transform not in
            // SafeCanonicalizationMethods, so both the XPath and SMEV URIs have to be listed here.
            check.SafeCanonicalizationMethods.Add(SignedXml.XmlDsigXPathTransformUrl);
            check.SafeCanonicalizationMethods.Add(XmlDsigSmevGovRuTransform.AlgorithmUri);
            check.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
            return check.CheckSignature(rsa);
        }
        Assert.True(Check());
        // Running the filter over the now-signed document and normalising the result must give the
        // same text as before signing, which shows that the signature element is left out.
        xpath.LoadInput(doc);
        Assert.Equal(unsigned, Normalised(xpath.GetOutput()));
        // Changing the signed content changes the reference digest, so the same check now fails.
        doc.DocumentElement["a:Value"]!.InnerText = "2";
        Assert.False(Check());
    }

    [Fact]
    public void RSAKeyValue_LoadXml_then_GetXml_keeps_modulus_and_exponent()
    {
        using var rsa = RSA.Create(1024);
        var p = rsa.ExportParameters(false);
        var doc = new XmlDocument();
        // The KeyValue element is built by hand with the ds prefix, holding the base64 modulus and
        // exponent of a fresh key.
        doc.LoadXml($"<ds:KeyValue xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"><ds:RSAKeyValue><ds:Modulus>{Convert.ToBase64String(p.Modulus)}</ds:Modulus><ds:Exponent>{Convert.ToBase64String(p.Exponent)}</ds:Exponent></ds:RSAKeyValue></ds:KeyValue>");
        var value = new RSAKeyValue();
        value.LoadXml(doc.DocumentElement);
        var ns = new XmlNamespaceManager(new NameTable());
        ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        // GetXml takes its prefix from this namespace manager, which is why the names asserted
        // below carry ds:.
        var xml = value.GetXml(ns);
        Assert.Equal("ds:KeyValue", xml.Name);
        Assert.Equal(Convert.ToBase64String(p.Modulus), xml["ds:RSAKeyValue"]["ds:Modulus"].InnerText);
        Assert.Equal(Convert.ToBase64String(p.Exponent), xml["ds:RSAKeyValue"]["ds:Exponent"].InnerText);
    }

    [Fact]
    public void SignatureDescription_maps_signature_url_to_digest_url_and_falls_back_to_sha1()
    {
        // A known signature URL maps to its digest URL; an unknown one falls back to SHA-1 rather
        // than failing.
        Assert.Equal("http://www.w3.org/2001/04/xmlenc#sha256", new CarmaSignatureDescription("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256").DigestMethodName);
        Assert.Equal("http://www.w3.org/2000/09/xmldsig#sha1", new CarmaSignatureDescription("urn:unknown").DigestMethodName);
    }

    [Fact]
    public void Client_from_init_string_takes_server_and_adds_client_id()
    {
        // The first argument is a URL, but the SERVER value in the init string is the one
        // UrlAddress ends up with.
        var client = new CarmaClient("http://127.0.0.1:1", "SERVER=\"http://127.0.0.1:9999/carma\";LOGMODE=\"NO\"");
        Assert.Equal("http://127.0.0.1:9999/carma", client.UrlAddress);
        // The client appends its own CLIENT_ID to the init string it keeps.
        Assert.Contains("CLIENT_ID=" + client.ClientId, client.InitString);

        // the service's registration block: JSON followed by zero bytes up to the view's size
        var block = new byte[65536];
        // The JSON fills only the start of the 65536-byte block and the rest stays zero, so
        // Deserialize has to stop at the end of the JSON.
        Encoding.UTF8.GetBytes("{\"connectionPoints\":[{\"protocol\":\"http\",\"url\":\"http://localhost:8080\"}]}").CopyTo(block, 0);
        Assert.Equal("http://localhost:8080", ServiceRegInfo.Deserialize(block).GetConnectionPoint("http").url);
    }

    [Fact]
    public void Without_a_service_ping_answers_false_and_calls_throw()
    {
        // The OS picks a free port for the listener, which is then stopped, so the client points
        // at a port where nothing is listening.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var client = new CarmaClient($"http://127.0.0.1:{port}");
        // PingService reports the failure through its return value and the error text instead of
        // throwing; an ordinary call such as EnumStores throws.
        Assert.False(client.PingService(false, out var error));
        Assert.NotEmpty(error);
        Assert.ThrowsAny<Exception>(() => client.EnumStores("sscu", ""));
    }
}
