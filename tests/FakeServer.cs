using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace MilaTix.Tests;

/// <summary>
/// One HTTP server on 127.0.0.1 for every address the launcher names: the API under /api, a
/// realtime database under /chat-db and static files under /files. Started, and the launcher's
/// settings pointed at it, before any launcher type is touched.
/// </summary>
internal sealed class FakeServer
{
    public static FakeServer Instance { get; private set; } = null!;

    /// <summary>
    /// This runs before any code in the test assembly, so the launcher reads these variables the
    /// first time it touches its settings.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        Instance = new FakeServer();
        Environment.SetEnvironmentVariable("DALVEZO_API_URL", Instance.BaseUrl);
        Environment.SetEnvironmentVariable("DALVEZO_CHAT_URL", Instance.BaseUrl + "/chat-db");
        Environment.SetEnvironmentVariable("DALVEZO_VDS_ADDRESS", "127.0.0.1");
        // The variable gives each run a fresh, empty config folder. On Unix, .NET resolves
        // ApplicationData from it, so settings and logs from earlier runs are not seen.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "milatix-tests-" + Guid.NewGuid().ToString("N")));
    }

    private readonly HttpListener _listener = new();
    private readonly JsonObject _database = new();
    private int _nextKey;

    private FakeServer()
    {
        // Binding port 0 lets the OS choose a free port. The probe is stopped so HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The serve loop is discarded on purpose and runs for the life of the test process.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>Answers requests under /api: status and body from the method, path and request body.</summary>
    public Func<string, string, string, (int Status, string Body)> Api { get; set; } = (_, _, _) => (404, "");

    public ConcurrentQueue<(string Method, string Path, WebHeaderCollection Headers)> Requests { get; } = new();
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public int DatabaseStatus { get; set; } = 200;

    public JsonNode? DatabaseNode(string path)
    {
        // A deep clone is returned so the caller gets a snapshot, not nodes that later requests
        // would change.
        lock (_database)
            return Find(path.Split('/'))?.DeepClone();
    }

    public void ResetDatabase()
    {
        lock (_database)
            _database.Clear();
        // The status is reset too, so a test that forced errors does not leak them into the next
        // test.
        DatabaseStatus = 200;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            var context = await _listener.GetContextAsync();
            var request = context.Request;
            var path = request.RawUrl ?? "/";
            // The headers are copied so assertions can read them after the response is closed.
            Requests.Enqueue((request.HttpMethod, path, new WebHeaderCollection { request.Headers }));
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();

            byte[] answer;
            int status;
            if (path.StartsWith("/files/"))
            {
                // The file key is the raw, unescaped rest of the path after "/files/".
                status = Files.TryGetValue(path["/files/".Length..], out var file) ? 200 : 404;
                answer = file ?? [];
            }
            else if (path.StartsWith("/chat-db/"))
            {
                string text;
                (status, text) = DatabaseStatus == 200 ? HandleDatabase(request.HttpMethod, path, body) : (DatabaseStatus, "{}");
                answer = Encoding.UTF8.GetBytes(text);
            }
            else
            {
                string text;
                (status, text) = Api(request.HttpMethod, path, body);
                answer = Encoding.UTF8.GetBytes(text);
            }

            context.Response.StatusCode = status;
            context.Response.ContentLength64 = answer.Length;
            // HEAD gets the status and Content-Length but no body, which is how a download URL is
            // probed.
            if (request.HttpMethod != "HEAD")
                await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
        }
    }

    /// <summary>PUT, POST, GET and DELETE of a .json path, as a realtime database answers them.</summary>
    private (int, string) HandleDatabase(string method, string path, string body)
    {
        // The prefix and the ".json" suffix are stripped, so "/chat-db/chat/messages.json" becomes
        // ["chat", "messages"].
        var segments = path["/chat-db/".Length..^".json".Length].Split('/', StringSplitOptions.RemoveEmptyEntries);
        lock (_database)
        {
            switch (method)
            {
                case "GET":
                    return (200, Find(segments)?.ToJsonString() ?? "null");
                case "PUT":
                    // PUT replaces the node, creating any missing parent objects.
                    Parent(segments)[segments[^1]] = JsonNode.Parse(body);
                    return (200, body);
                case "POST":
                    // Keys are zero-padded to six digits, so sorting them as strings keeps
                    // creation order: "-key000001", "-key000002"…
                    var key = "-key" + Interlocked.Increment(ref _nextKey).ToString("D6");
                    Parent([.. segments, key])[key] = JsonNode.Parse(body);
                    return (200, $"{{\"name\":\"{key}\"}}");
                case "DELETE":
                    Parent(segments).Remove(segments[^1]);
                    return (200, "null");
                default:
                    return (405, "{}");
            }
        }
    }

    private JsonNode? Find(string[] segments)
    {
        JsonNode? node = _database;
        foreach (var segment in segments)
            node = node is JsonObject parent && parent.TryGetPropertyValue(segment, out var child) ? child : null;
        return node;
    }

    private JsonObject Parent(string[] segments)
    {
        var node = _database;
        foreach (var segment in segments[..^1])
        {
            // A value that is not an object in the way is overwritten by an empty object.
            if (node[segment] is not JsonObject child)
                node[segment] = child = new JsonObject();
            node = child;
        }
        return node;
    }
}

[CollectionDefinition("Launcher")]
public sealed class LauncherCollection
{
}
