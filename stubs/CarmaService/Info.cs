// Stand-in service: the info objects (CertInfo, AttrCertInfo) that several modes answer with.
using System.Security.Cryptography.X509Certificates;

namespace CarmaService;

public static partial class Info
{
    /// <summary>CertInfo keys of a certificate; validity from a chain check when needExtraction.</summary>
    public static Dictionary<string, object?> Cert(Service service, X509Certificate2 cert, bool needExtraction)
    {
        int validity = needExtraction ? service.ChainStatus(cert) : Service.NotChecked;
        return new Dictionary<string, object?>
        {
            ["CertId"] = Service.CertId(cert),
            ["HasPrivateKey"] = cert.HasPrivateKey,
            ["ValidityNumber"] = validity,
            ["Serial"] = cert.SerialNumber,
            ["Description"] = cert.Subject,
            ["Issuer"] = cert.Issuer,
            ["ValidFromUTC"] = cert.NotBefore.ToUniversalTime(),
            ["ValidToUTC"] = cert.NotAfter.ToUniversalTime(),
            ["RawData"] = cert.RawData,
        };
    }
}
