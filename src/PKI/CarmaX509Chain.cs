/*
 * Turns an issuer chain into a flat list, starting at the given certificate and following the
 * issuer links already loaded into each certificate. No chain validation happens here, and element
 * Status and Description can only be set inside the assembly.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Briraria.Carma.Cryptography.PKI;

public class CarmaX509Chain
{
    public List<CarmaX509ChainElement> ChainElements = new List<CarmaX509ChainElement>();

    /// <summary>
    /// Appends to ChainElements without clearing it, so a second Build on the same instance adds
    /// another copy of the chain. It returns false only if walking the links throws.
    /// </summary>
    public bool Build(CarmaX509Certificate certificate)
    {
        try
        {
            var cert = certificate;
            while (cert != null)
            {
                ChainElements.Add(new CarmaX509ChainElement { Certificate = cert });
                cert = cert.issuerCertificate;
            }
        }
        catch(Exception)
        {
            return false;
        }
        return true;
    }
}

public class CarmaX509ChainElement
{
    private CarmaX509Certificate m_certificate;
    public CarmaX509Certificate Certificate
    {
        get
        {
            return m_certificate;
        }
        internal set
        {
            m_certificate = value;
        }
    }
    
    private X509ChainStatus[] m_chainStatus;
    public X509ChainStatus[] Status
    {
        get
        {
            return m_chainStatus;
        }
        internal set
        {
            m_chainStatus = value;
        }
    }
    
    private string m_description;
    public string Description
    {
        get
        {
            return m_description;
        }
        internal set
        {
            m_description = value;
        }
    }
   
}
