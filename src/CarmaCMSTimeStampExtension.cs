namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// Time-stamp token attribute (1.2.840.113549.1.9.16.2.14) of a signature
    /// </summary>
    public class CarmaCMSTimeStampExtension : CarmaCMSSignatureExtension
    {
    }
}
