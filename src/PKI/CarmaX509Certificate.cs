/*
 * Wraps one certificate held by the crypto service client, identified by a cert ID, and fills in
 * its details lazily. Most getters call _GetCertificateInfo when nothing has been parsed yet; it
 * selects the store, asks the client for a CertInfo and copies it into fields through
 * _ParseCertInfo. The byte and stream constructors instead upload the data and parse the returned
 * info at once. Validity is fetched separately: IsValid and ValidityStatus query again with
 * checking on until a checked result is held. Raw data and the SHA-1 thumbprint are cached after
 * first use, and issuer certificates form a linked list that CarmaX509Chain walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Briraria.Carma.Cryptography.Xml;

namespace Briraria.Carma.Cryptography.PKI;

public class CarmaX509Certificate: CarmaContextObject, IDisposable
{
    /// <summary>
    /// Stays true until a CertInfo is fetched with checkValidity on. Info parsed by the
    /// constructors leaves it true, so the first validity read always goes to the client.
    /// </summary>
    private bool m_fWasNotVerified = true;
    private bool m_fWasParsed = false;

    private string m_innerCertId = string.Empty;
    private int m_version = 3;
    private string m_serial = string.Empty;
    private Oid m_signatureAlgorithm = new Oid();

    private string m_issuer = string.Empty;
    private string m_issuerOIDs = string.Empty;
    private string m_x500NameIssuer = string.Empty;

    private string m_subject = string.Empty;
    private string m_subjectOIDs = string.Empty;
    private string m_x500Subject = string.Empty;

    private Client.CertInfo m_certInfo;
    private bool m_hasPrivateKey = false;
    /// <summary>
    /// Every parse overwrites this, but only a parse with checking on makes IsValid or
    /// ValidityStatus return it without another query.
    /// </summary>
    private X509ChainStatusFlags m_ValidityStatus = X509ChainStatusFlags.UntrustedRoot;

    private X500DistinguishedName m_issuerDN = null;
    private DateTime m_notBefore = DateTime.MinValue;
    private DateTime m_notBeforeUTC = DateTime.MinValue;
    private DateTime m_notAfter = DateTime.MinValue;
    private DateTime m_notAfterUTC = DateTime.MinValue;
    private X500DistinguishedName m_subjectDN = null;
    private PublicKey m_publicKey = null;
    private List<Oid> m_hashAlgs = new List<Oid>(0);
    private X509ExtensionCollection m_extensionCollection = null;
    private CarmaX509Store m_store = null;
    private byte[] m_thumbprint = null;
    /// <summary>
    /// Parent in the issuer chain, built recursively from CertInfo.IssuerCert in _ParseCertInfo.
    /// Null ends the walk in CarmaX509Chain.Build.
    /// </summary>
    internal CarmaX509Certificate issuerCertificate;
    /// <summary>
    /// Set directly by the byte and stream constructors, or by a parse whose CertInfo carries
    /// non-empty raw data.
    /// </summary>
    private byte[] m_rawData = null;
    private string m_rawDataString = null;

    public X509ExtensionCollection Extensions
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_extensionCollection;
        }
    }

    public bool HasPrivateKey
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_hasPrivateKey;
        }
    }
    public string Issuer
    {
        get
        {
            // Like the other detail getters, this makes one unchecked fetch on first read and then
            // returns the cached field.
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_issuer;
        }
    }
    public string IssuerOIDs
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_issuerOIDs;
        }
    }
    public string X500Issuer
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_x500NameIssuer;
        }
    }
    public string X500Subject
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_x500Subject;
        }
    }
    public bool IsValid
    {
        get
        {
            // Fetches again with checking on when validity was never checked or nothing is parsed.
            // CertID is read first, and on an unparsed instance that read itself makes an
            // unchecked fetch.
            if (m_fWasNotVerified || !m_fWasParsed){
                _GetCertificateInfo(CertID, true);
                m_fWasParsed = true;
            }
            // Only NoError counts as valid; any other flag, including the UntrustedRoot default,
            // gives false.
            return ValidityStatus == X509ChainStatusFlags.NoError;
        }
    }
    public X500DistinguishedName IssuerName
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_issuerDN;
        }
    }
    public DateTime NotAfter
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_notAfter;
        }
    }
    public DateTime NotAfterUTC
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_notAfterUTC;
        }
    }
    public DateTime NotBefore
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_notBefore;
        }
    }
    public DateTime NotBeforeUTC
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_notBeforeUTC;
        }
    }

    public CarmaX509Store Store
    {
        get 
        {
            return m_store; 
        }
    }

    public X509ChainStatusFlags ValidityStatus
    {
        get
        {
            if (m_fWasNotVerified || !m_fWasParsed){
                _GetCertificateInfo(CertID, true);
                m_fWasParsed = true;
            }
            return m_ValidityStatus;
        }
    }
    public PublicKey PublicKey
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_publicKey;
        }
    }
    public List<Oid> PublicKeyHashAlgs
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_hashAlgs;
        }
    }
    /// <summary>
    /// Hashes RawData once with SHA-1 through CarmaHashAlgorithm and caches the digest for later
    /// calls.
    /// </summary>
    private void SetThumbprint()
    {
        if (m_thumbprint == null)
        {
            var hash = new CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType.Url, "http://www.w3.org/2000/09/xmldsig#sha1", context);
            m_thumbprint = hash.ComputeHash(RawData);
        }
    }
    public byte[] RawData
    {
        get
        {
            // Cached on first read. GetRawCertData returns the bytes already held if there are
            // any, and otherwise the client's copy for this cert ID.
            if (m_rawData == null) m_rawData = GetRawCertData();
            return m_rawData;
        }
    }
    public string Thumbprint
    {
        get { return GetCertHashString(); }
    }
    public byte[] GetCertHash()
    {
        SetThumbprint();
        // Returns a copy, so callers cannot change the cached thumbprint.
        return (byte[])m_thumbprint.Clone();
    }
    internal string GetCertHashString()
    {
        SetThumbprint();
        return Hex.EncodeHexString(m_thumbprint);
    }
    public byte[] GetRawCertData()
    {
        // Parsing first can fill m_rawData from CertInfo, which avoids the separate GetCert call.
        // The client's result is not stored here; RawData does that.
        if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
        if (m_rawData != null)
        {
            return m_rawData;
        }
        else
        {
            return context.CarmaClient.GetCert(m_innerCertId);
        }
    }
    internal string GetRawCertDataString()
    {
        if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
        // Caches the Base64 form; a parse that carries raw data fills it as well.
        return m_rawDataString ?? (m_rawDataString = Convert.ToBase64String(m_rawData ?? GetRawCertData()));
    }
    public string SerialNumber
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_serial;
        }
    }
    public Oid SignatureAlgorithm
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_signatureAlgorithm;
        }
    }
    public string Subject
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_subject;
        }
    }
    public string SubjectOIDs
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_subjectOIDs;
        }
    }
    public X500DistinguishedName SubjectName
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_subjectDN;
        }
    }
    public string CertID
    {
        get
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_innerCertId;
        }
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!obj.GetType().Equals(GetType()))              
            return false;
        
        // Equal when the type and the cert ID match. The field is read directly without a fetch,
        // so unparsed instances compare by the ID they were built with.
        return ((CarmaX509Certificate)obj).m_innerCertId == m_innerCertId;
    }
    
    public override int GetHashCode()
    {
        // Uses only the cert ID, in line with Equals.
        return ((7 + m_innerCertId.GetHashCode()) * 13);
    }

    public override string ToString()
    {
        return m_innerCertId;
    }
    
    /// <summary>
    /// The object casts check for null by reference without calling this operator again; otherwise
    /// Equals decides.
    /// </summary>
    public static bool operator ==(CarmaX509Certificate cert1, CarmaX509Certificate cert2)
    {
        if ((object)cert1 == null)
        {
            if ((object)cert2 == null) return true;
            return false;
        }
        return cert1.Equals(cert2);
    }
    
    public static bool operator !=(CarmaX509Certificate cert1, CarmaX509Certificate cert2)
    {
        if ((object)cert1 == null)
        {
            if ((object)cert2 == null) return false;
            return true;
        }
        return !cert1.Equals(cert2);
    }

    /// <summary>
    /// Builds an instance that is already parsed, from info the client returned, as _ParseCertInfo
    /// does for issuers. No store is set.
    /// </summary>
    internal CarmaX509Certificate(Client.CertInfo certInfo, CarmaCryptoServiceContext cryptoContext = null)
    {
        if (cryptoContext != null) context = cryptoContext;
        _ParseCertInfo(certInfo);
    }
        
    public CarmaX509Certificate(CarmaX509Store store = null, CarmaCryptoServiceContext cryptoContext = null)
    {
        m_store = store;
        if (cryptoContext != null) context = cryptoContext;
    }

    public CarmaX509Certificate(string certId, CarmaX509Store store = null, CarmaCryptoServiceContext cryptoContext = null) : this(store, cryptoContext)
    {
        m_innerCertId = certId;
        // Without a store, falls back to the temp store name, for which Select makes no client
        // call.
        if (store == null) m_store = new CarmaX509Store("CARMATempStore", string.Empty, CarmaStoreLocation.None, cryptoContext);
    }

    /// <summary>
    /// Reads the whole stream, keeps it as raw data and loads it into the client. The temp store
    /// then replaces any store passed in.
    /// </summary>
    public CarmaX509Certificate(Stream certificateStream, string password = null, CarmaX509Store store = null, CarmaCryptoServiceContext cryptoContext = null) : this(store, cryptoContext)
    {
        var certificateData = Utils.ReadAllBytes(certificateStream);
        m_rawData = certificateData;
        _LoadCertificate(certificateData, password);
        m_store = new CarmaX509Store("CARMATempStore", string.Empty, CarmaStoreLocation.None, cryptoContext);
    }

    public CarmaX509Certificate(byte[] certificateBytes, string password = null, CarmaX509Store store = null, CarmaCryptoServiceContext cryptoContext = null) : this(store, cryptoContext)
    {
        m_rawData = certificateBytes;
        _LoadCertificate(certificateBytes, password);
        m_store = new CarmaX509Store("CARMATempStore", string.Empty, CarmaStoreLocation.None, cryptoContext);
    }
        
    public int Version
    {
        get 
        {
            if (!m_fWasParsed) _GetCertificateInfo(m_innerCertId, false);
            return m_version; 
        }
    }
    /// <summary>
    /// Selects the store before asking the client, then records whether this fetch included a
    /// validity check.
    /// </summary>
    private void _GetCertificateInfo(string certId, bool checkValidity = false)
    {
        SelectStore();   
        Client.CertInfo certInfo = context.CarmaClient.GetCertInfo(certId, checkValidity);
        _ParseCertInfo(certInfo);
        m_fWasNotVerified = !checkValidity;
    }
        
    /// <summary>
    /// Copies every CertInfo field over earlier values and keeps the CertInfo for the explicit
    /// conversion.
    /// </summary>
    private void _ParseCertInfo(Client.CertInfo certInfo)
    {     
        m_hasPrivateKey = certInfo.HasPrivateKey;
        m_ValidityStatus = certInfo.ValidityStatus;

        m_version = certInfo.Version;
        m_serial = certInfo.Serial;
        m_signatureAlgorithm = certInfo.SignatureAlg;
            
        m_publicKey = certInfo.PublicKey;
        m_hashAlgs = certInfo.HashAlgs.ToList();

        m_issuer = certInfo.Issuer;            
        // The cert ID is replaced by the client's, so an instance created from bytes learns its ID
        // here.
        m_innerCertId = certInfo.CertId;
        m_x500Subject = certInfo.X500Subject;
        
        m_x500NameIssuer = certInfo.X500NameIssuer;

        // A name that cannot be parsed leaves the distinguished-name field as it was (null at
        // first) instead of failing the whole parse.
        try{ m_subjectDN = new X500DistinguishedName(m_x500Subject); }
        catch(Exception){ }
        try { m_issuerDN = new X500DistinguishedName(m_x500NameIssuer); }
        catch(Exception){ }

        m_subject = certInfo.Subject;

        m_notBefore = certInfo.ValidFrom;
        m_notBeforeUTC = certInfo.ValidFromUTC;
        m_notAfter = certInfo.ValidTo;
        m_notAfterUTC = certInfo.ValidToUTC;

        // Missing or empty raw data keeps any bytes already held, such as those given to a byte
        // constructor.
        if (certInfo.RawData != null && certInfo.RawData.Length != 0){            
            m_rawData = certInfo.RawData;
            m_rawDataString = Convert.ToBase64String(m_rawData);
        }

        if (certInfo.IssuerCert != null){
            // Each issuer parses its own IssuerCert in turn, so the whole chain the client returns
            // is built at once.
            issuerCertificate = new CarmaX509Certificate(certInfo.IssuerCert, context);
        }
        _AddExtensionsToCollection(certInfo.Extensions);
        m_fWasParsed = true;
        m_certInfo = certInfo;
    }

    private void _AddExtensionsToCollection(Client.CertExtension[] certExtensions)
    {
        m_extensionCollection = new X509ExtensionCollection();
        foreach (var extension in certExtensions)
            m_extensionCollection.Add(new X509Extension(extension.OidValue, extension.RawData, false));
    }

    private void _LoadCertificate(byte[] cert, string password = null)
    {
        try
        {
            // First tries to install the data with its private key using the password, taking the
            // first returned certificate that has a private key.
            var certInfo = context.CarmaClient.SetCertWithPrivateKey(cert, password).FirstOrDefault(p => p.HasPrivateKey);
            if (certInfo != null) _ParseCertInfo(certInfo);
            else throw new ApplicationException("в контейнере не найден сертификат с закрытым ключом");
        }
        catch (Exception)
        {
            // Any failure, including no certificate with a private key, falls back to SetCert2 and
            // parses its first entry.
            _ParseCertInfo(context.CarmaClient.SetCert2(cert)[0]);
        }
    }

    internal void SelectStore()
    {
        // Recreates the temp store if none is set, then makes sure the store is in the client's
        // current selection.
        if (Store == null)
            m_store = new CarmaX509Store("CARMATempStore", string.Empty, CarmaStoreLocation.None, context);

        Store.Select();
    }

    /// <summary>
    /// Gives the last CertInfo parsed, or null for a null certificate or one never parsed.
    /// </summary>
    public static explicit operator Client.CertInfo(CarmaX509Certificate cert)
    {
        if (cert != null)
        {
            return cert.m_certInfo;
        }
        return null;
    }

    public void Dispose()
    {
    }
}
