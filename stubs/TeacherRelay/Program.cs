/*
 * Stands in for the teacher's classroom relay, for runs and tests on this machine. It listens on
 * 127.0.0.1 only: a UDP socket answers discovery datagrams, GET /ws keeps runner WebSockets open,
 * POST /commands forwards a command envelope to every connected runner, and POST /uploads stores a
 * streamed file and answers with its SHA-256. Arguments are --http-port, --discovery-port, --token
 * and --upload-dir; nothing is read from appsettings.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClassroomStudentRunner.Models;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

var httpPort = int.Parse(options.GetValueOrDefault("http-port", "47811"));
var discoveryPort = int.Parse(options.GetValueOrDefault("discovery-port", "47810"));
var token = options.GetValueOrDefault("token", "classroom-token");
var uploadDir = Path.GetFullPath(options.GetValueOrDefault("upload-dir", Path.Combine(Directory.GetCurrentDirectory(), "uploads")));
var baseUrl = $"http://127.0.0.1:{httpPort}";

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(baseUrl);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);

var app = builder.Build();
var runners = new ConcurrentDictionary<Guid, (WebSocket Socket, SemaphoreSlim Gate)>();
var stopping = app.Lifetime.ApplicationStopping;

// The UDP socket is bound before the app starts, so discovery works once the ready line appears.
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, discoveryPort));
var discoveryReply = JsonSerializer.SerializeToUtf8Bytes(
    new DiscoveryResponseDto("discoveryResponse", baseUrl, $"ws://127.0.0.1:{httpPort}/ws", httpPort, discoveryPort, "127.0.0.1", token),
    ProtocolJson.Options);
_ = Task.Run(async () =>
{
    while (!stopping.IsCancellationRequested)
    {
        try
        {
            var datagram = await udp.ReceiveAsync(stopping);
            if (HasStringType(Encoding.UTF8.GetString(datagram.Buffer), "discover"))
            {
                await udp.SendAsync(discoveryReply, datagram.RemoteEndPoint, stopping);
            }
        }
        catch (Exception) when (!stopping.IsCancellationRequested) { } // e.g. a reset from an earlier reply
        catch (Exception) { break; }
    }
});
app.Lifetime.ApplicationStopped.Register(udp.Dispose);

app.Lifetime.ApplicationStarted.Register(() =>
{
    Console.Out.WriteLine($"TeacherRelay ready {baseUrl}");
    Console.Out.Flush();
});

// True when the text is a JSON object whose "type" is a string (equal to expected, if given).
bool HasStringType(string json, string? expected = null)
{
    try
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("type", out var type)
            && type.ValueKind == JsonValueKind.String
            && (expected is null || type.GetString() == expected);
    }
    catch (JsonException)
    {
        return false;
    }
}

bool IsAuthorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header
    && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
    && header["Bearer ".Length..].Trim() == token;

IResult Error(int status, string code, string message, string detail) =>
    Results.Json(new ErrorPayload(code, message, detail), ProtocolJson.Options, statusCode: status);

// Path.GetFileName drops folders; "." and ".." would still climb, so those count as missing.
string? SafePart(string? value) =>
    Path.GetFileName(value ?? "") is var name && name is not ("" or "." or "..") ? name : null;

app.UseWebSockets();

app.MapGet("/ws", async (HttpContext context) =>
{
    if (!IsAuthorized(context.Request))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var id = Guid.NewGuid();
    runners[id] = (socket, new SemaphoreSlim(1, 1));
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
    var buffer = new byte[4096];
    try
    {
        // Runner messages are read and dropped; the loop only waits for the close.
        while ((await socket.ReceiveAsync(buffer, cts.Token)).MessageType != WebSocketMessageType.Close) { }
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }
    catch (Exception) { } // A dropped connection or shutdown ends the loop the same way.
    finally { runners.TryRemove(id, out _); }
});

app.MapPost("/commands", async (HttpRequest request) =>
{
    var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    if (!HasStringType(body))
    {
        return Error(400, "bad_request", "명령 형식이 올바르지 않습니다.", "The body must be a JSON object with a string \"type\".");
    }

    var frame = Encoding.UTF8.GetBytes(body);
    var sent = 0;
    foreach (var (socket, gate) in runners.Values)
    {
        await gate.WaitAsync();
        try
        {
            await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            sent++;
        }
        catch (Exception) { } // A runner that went away is skipped; its read loop removes it.
        finally { gate.Release(); }
    }
    return Results.Json(new { sent }, ProtocolJson.Options);
});

app.MapPost("/uploads", async (HttpRequest request, string? assignmentId, string? commandId, string? deviceId, string? fileName) =>
{
    if (!IsAuthorized(request))
    {
        return Error(401, "unauthorized", "인증 토큰이 올바르지 않습니다.", "Send the header Authorization: Bearer <token>.");
    }
    var assignment = SafePart(assignmentId);
    var file = SafePart(fileName);
    var device = string.IsNullOrEmpty(deviceId) ? "unknown" : SafePart(deviceId);
    if (assignment is null || file is null || device is null)
    {
        return Error(400, "bad_request", "업로드 정보가 올바르지 않습니다.", "assignmentId and fileName are required; deviceId must be a plain name.");
    }

    var folder = Path.Combine(uploadDir, assignment, device);
    Directory.CreateDirectory(folder);
    var savedPath = Path.Combine(folder, file);
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    try
    {
        await using var output = new FileStream(savedPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var buffer = new byte[81920];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, request.HttpContext.RequestAborted)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), request.HttpContext.RequestAborted);
        }
    }
    catch (Exception)
    {
        File.Delete(savedPath); // A broken upload leaves no partial file behind.
        throw;
    }

    var sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
    return Results.Json(new UploadCompletedPayload(Guid.NewGuid().ToString("N"), savedPath, sha256), ProtocolJson.Options);
});

app.Run();
