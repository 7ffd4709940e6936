/*
 * Checks a student's file against an upload request and sends it to the teacher's relay. The file
 * is streamed as the body of POST <RelayUrl>/uploads with the relay's bearer token, and progress is
 * reported as the bytes go out. The relay answers an UploadCompletedPayload, or an ErrorPayload
 * whose Message becomes the thrown exception's message.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ClassroomStudentRunner.Models;

namespace ClassroomStudentRunner.Services;

public sealed record UploadProgressInfo(long SentBytes, long TotalBytes);

public sealed class UploadService
{
    private const int BufferSize = 81920;

    private readonly DiscoveryResponseDto _relay;
    /// <summary>
    /// No timeout, since a file of several gigabytes may take longer than the default 100 seconds.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    public UploadService(DiscoveryResponseDto relay)
    {
        _relay = relay;
    }

    public static long MaxSizeBytes(double gb)
    {
        return (long)(gb * 1024 * 1024 * 1024);
    }

    public static string FormatMegabytes(long bytes)
    {
        return (bytes / 1024.0 / 1024.0).ToString("0.0");
    }

    /// <summary>
    /// Extensions are normalised as the upload window shows them, so ".mp4", "*.MP4" and "mp4" all
    /// accept video.mp4; a wildcard or no usable entry accepts any extension.
    /// </summary>
    public static bool TryValidateFile(string path, ShowUploadPayload payload, out string error)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            error = "파일을 찾을 수 없습니다. 목록 새로고침을 누르세요.";
            return false;
        }

        var accepted = payload.AcceptedExts
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .ToArray();
        var extensions = accepted
            .Select(ext => ext.TrimStart('*').TrimStart('.'))
            .Where(ext => ext.Length > 0)
            .ToArray();
        var acceptsAny = extensions.Length == 0 || accepted.Any(ext => ext == "*" || ext == "*.*");
        if (!acceptsAny && !extensions.Contains(file.Extension.TrimStart('.'), StringComparer.OrdinalIgnoreCase))
        {
            error = $"제출할 수 없는 형식입니다. {string.Join(", ", extensions.Select(ext => ext.ToUpperInvariant()))} 파일만 제출할 수 있습니다.";
            return false;
        }

        var maxBytes = MaxSizeBytes(payload.MaxSizeGb);
        if (file.Length > maxBytes)
        {
            error = $"파일이 너무 큽니다. {FormatMegabytes(maxBytes)}MB 이하만 제출할 수 있습니다.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    public async Task<UploadCompletedPayload> UploadFileAsync(
        ShowUploadPayload payload,
        string path,
        IProgress<UploadProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        var url = $"{_relay.RelayUrl.TrimEnd('/')}/uploads" +
                  $"?assignmentId={Uri.EscapeDataString(payload.AssignmentId)}" +
                  $"&commandId={Uri.EscapeDataString(payload.CommandId)}" +
                  $"&deviceId={Uri.EscapeDataString(Environment.MachineName)}" +
                  $"&fileName={Uri.EscapeDataString(Path.GetFileName(path))}";

        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ProgressStreamContent(file, progress)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _relay.Token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken);
            throw new InvalidOperationException(error);
        }

        return await response.Content.ReadFromJsonAsync<UploadCompletedPayload>(ProtocolJson.Options, cancellationToken)
               ?? throw new InvalidOperationException("교사 컴퓨터의 응답을 읽을 수 없습니다.");
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorPayload>(ProtocolJson.Options, cancellationToken);
            if (!string.IsNullOrWhiteSpace(error?.Message))
            {
                return error.Message;
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        return $"교사 컴퓨터가 제출을 거절했습니다. ({(int)response.StatusCode} {response.StatusCode})";
    }

    /// <summary>
    /// Copies the file to the request stream in chunks and reports the running total after each.
    /// </summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private readonly FileStream _file;
        private readonly IProgress<UploadProgressInfo> _progress;

        public ProgressStreamContent(FileStream file, IProgress<UploadProgressInfo> progress)
        {
            _file = file;
            _progress = progress;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            return SerializeToStreamAsync(stream, context, CancellationToken.None);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var total = _file.Length;
            var buffer = new byte[BufferSize];
            long sent = 0;
            _progress.Report(new UploadProgressInfo(0, total));
            int read;
            while ((read = await _file.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sent += read;
                _progress.Report(new UploadProgressInfo(sent, total));
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _file.Length;
            return true;
        }
    }
}
