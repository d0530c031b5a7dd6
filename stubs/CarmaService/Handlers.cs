// Stand-in service: connection and store modes.
namespace CarmaService;

public static partial class Handlers
{
    public static Answer mode_testconn(Request r) => new();

    public static Answer mode_enumstore(Request r)
    {
        var address = r.StoreAddress ?? throw new StatusException("ERROR storeAddress is missing");
        var folder = r.Service.Folder(address.location, address.address ?? "");
        return new Answer
        {
            ["stores"] = Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).Order().ToArray() : Array.Empty<string>()
        };
    }

    public static Answer mode_enumcert(Request r)
    {
        var address = r.StoreAddress ?? throw new StatusException("ERROR storeAddress is missing");
        return new Answer
        {
            ["certificates"] = Service.CertFiles(r.Service.StoreFolder(address)).Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }
}
