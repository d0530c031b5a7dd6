/*
 * Pairs an issuer name with a serial number as plain strings.
 */
using System;

namespace Briraria.Carma.Cryptography.PKI;

public struct CarmaX509IssuerSerial
{
    private string issuerName;
    private string serialNumber;

    /// <summary>
    /// Both values must be non-empty at construction, but the setters and the default struct value
    /// allow null or empty afterwards.
    /// </summary>
    public CarmaX509IssuerSerial(string issuerName, string serialNumber)
    {
        if (String.IsNullOrEmpty(issuerName)) throw new ArgumentException("Arg_EmptyOrNullString", "issuerName");
        
        if (String.IsNullOrEmpty(serialNumber)) throw new ArgumentException("Arg_EmptyOrNullString", "serialNumber");
        
        this.issuerName = issuerName;
        this.serialNumber = serialNumber;
    }

    public string IssuerName
    {
        get { return issuerName; }
        set { issuerName = value; }
    }

    public string SerialNumber
    {
        get { return serialNumber; }
        set { serialNumber = value; }
    }
}
