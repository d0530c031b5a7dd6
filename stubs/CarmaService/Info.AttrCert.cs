// Stand-in service: AttrCertInfo of an attribute certificate (RFC 5755).
namespace CarmaService;

public static partial class Info
{
    /// <summary>AttrCertInfo keys of a DER attribute certificate.</summary>
    public static Dictionary<string, object?> AttrCert(byte[] der) =>
        throw new StatusException("ERROR attribute certificates are not parsed yet");
}
