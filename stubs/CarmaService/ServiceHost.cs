// Stand-in service: hosting and the wire protocol (one JSON object, '\n', input bytes; the answer
// is one JSON object with "status", '\n', output bytes). Modes are the methods of Handlers named
// after the caMode members.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Briraria.Carma.Cryptography.Client;

namespace CarmaService;

public static class ServiceHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        var service = new Service(builder.Configuration["store"] ?? "store", builder.Configuration["version"] ?? "56.0.96");
        var app = builder.Build();
        app.MapGet("{**path}", () => Results.Json(new { carmaVersion = service.Version }));
        app.MapPost("{**path}", async (HttpContext http) =>
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            var answer = service.Handle(body.ToArray());
            http.Response.ContentType = "application/octet-stream";
            await http.Response.Body.WriteAsync(answer);
        });
        return app;
    }
}

/// <summary>Status other than DONE, sent as it is ("NEEDCERT id", "ERROR message").</summary>
public class StatusException(string status) : Exception(status);

public class NeedCert(string certId) : StatusException("NEEDCERT " + certId);

/// <summary>The answer's JSON keys, and the output bytes that follow them.</summary>
public sealed class Answer : Dictionary<string, object?>
{
    public byte[]? Output { get; set; }
}

public sealed class Request(Service service, JsonElement json, byte[] data)
{
    public Service Service { get; } = service;
    public JsonElement Json { get; } = json;
    public byte[] Data { get; set; } = data;

    public caMode Mode => (caMode)Json.GetProperty("mode").GetInt32();

    public string? Str(string name) =>
        Json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public bool Bool(string name) => Json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    public int Int(string name) => Json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    public byte[]? Bytes(string name) => Str(name) is { Length: > 0 } s ? Convert.FromBase64String(s) : null;

    public CarmaStoreNameAddress[] Stores =>
        Json.TryGetProperty("currentStores", out var v) ? v.Deserialize<CarmaStoreNameAddress[]>() ?? [] : [];

    public CarmaStoreNameAddress? StoreAddress =>
        Json.TryGetProperty("storeAddress", out var v) ? v.Deserialize<CarmaStoreNameAddress>() : null;
}

public sealed partial class Service(string root, string version)
{
    public string Root { get; } = Path.GetFullPath(root);
    public string Version { get; } = version;

    private readonly ConcurrentDictionary<long, MemoryStream> streams = new();
    private long lastStreamId;

    public byte[] Handle(byte[] body)
    {
        Answer answer;
        try
        {
            int newLine = Array.IndexOf(body, (byte)'\n');
            if (newLine < 0)
                throw new StatusException("ERROR bad request: no JSON line");
            var request = new Request(this, JsonDocument.Parse(body.AsMemory(0, newLine)).RootElement, body[(newLine + 1)..]);
            answer = Chunk(request) ?? Dispatch(request);
            answer["status"] = "DONE";
        }
        catch (Exception e)
        {
            var inner = e is TargetInvocationException { InnerException: { } i } ? i : e;
            answer = new Answer { ["status"] = inner is StatusException ? inner.Message : "ERROR " + inner.Message };
            if (inner is not StatusException)
                Console.Error.WriteLine(inner);
        }
        answer["dataLength"] = answer.Output?.Length ?? 0;
        using var ms = new MemoryStream();
        JsonSerializer.Serialize(ms, answer);
        ms.WriteByte((byte)'\n');
        if (answer.Output != null)
            ms.Write(answer.Output);
        return ms.ToArray();
    }

    /// <summary>Keeps the chunks of a streamed request; the final chunk runs the mode on them all.</summary>
    private Answer? Chunk(Request request)
    {
        if (!request.Json.TryGetProperty("streamId", out var idValue))
            return null;
        long id = idValue.GetInt64();
        MemoryStream buffer;
        if (id == 0)
            streams[id = Interlocked.Increment(ref lastStreamId)] = buffer = new MemoryStream();
        else if (!streams.TryGetValue(id, out buffer!))
            throw new StatusException("ERROR unknown streamId " + id);
        buffer.Write(request.Data);
        if (!request.Bool("streamFinalChunk"))
            return new Answer { ["streamId"] = id };
        streams.TryRemove(id, out _);
        request.Data = buffer.ToArray();
        return null;
    }

    private static Answer Dispatch(Request request)
    {
        var name = request.Mode.ToString();
        var method = typeof(Handlers).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new StatusException("ERROR mode not supported: " + name);
        return (Answer)method.Invoke(null, [request])!;
    }
}
