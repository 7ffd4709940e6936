/*
 * Two positional records with value equality carry download progress updates and the finished
 * download's details.
 *
 * YouTubeDownloadService saves one YouTube video as an MP4, or its sound as an MP3, into the
 * user's Downloads folder. It runs yt-dlp.exe and ffmpeg.exe from the tools folder beside the
 * app: first `yt-dlp -J` for the video's information (title, length, formats), then a download
 * into a private work folder, whose result is checked against the size limit and moved to
 * Downloads under a safe, unused name. Limits and user mistakes throw with Korean messages that
 * YouTubeDownloadWindow shows as they are; cancellation kills the running tool.
 */
using System.Text.Json;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ClassroomStudentRunner.Services;

public sealed record YouTubeDownloadProgress(
    double? Percent,
    string Message,
    string? Detail = null);

public sealed record YouTubeDownloadResult(
    string FilePath,
    string Title,
    long SizeBytes);

public sealed class YouTubeDownloadService
{
    private const long MaxFileBytes = 45L * 1024 * 1024;
    private const double MaxDurationSeconds = 10 * 60;
    private static readonly Regex DownloadPercentPattern = new(@"^\[download\]\s+(\d+(?:\.\d+)?)%", RegexOptions.Compiled);
    private static readonly string[] YouTubeHosts = { "youtube.com", "www.youtube.com", "m.youtube.com", "music.youtube.com" };

    private readonly string _ytDlpPath;
    private readonly string _ffmpegPath;

    public YouTubeDownloadService()
        : this(Path.Combine(AppContext.BaseDirectory, "tools"))
    {
    }

    /// <summary>
    /// Only for tests, which point it at a folder without the tools.
    /// </summary>
    internal YouTubeDownloadService(string toolsDirectory)
    {
        _ytDlpPath = Path.Combine(toolsDirectory, "yt-dlp.exe");
        _ffmpegPath = Path.Combine(toolsDirectory, "ffmpeg.exe");
    }

    public string DownloadDirectory => ResolveDownloadDirectory();

    /// <summary>
    /// The Downloads folder under the user profile, created when missing.
    /// </summary>
    public static string ResolveDownloadDirectory()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrWhiteSpace(profile))
        {
            throw new InvalidOperationException("사용자 폴더를 찾을 수 없습니다.");
        }

        var directory = Path.Combine(profile, "Downloads");
        Directory.CreateDirectory(directory);
        return directory;
    }

    public async Task<YouTubeDownloadResult> DownloadAsync(
        string url,
        YouTubeDownloadMode mode,
        IProgress<YouTubeDownloadProgress> progress,
        CancellationToken ct)
    {
        url = url.Trim();
        if (!IsYouTubeAddress(url))
        {
            throw new InvalidOperationException("유튜브 영상 주소가 아닙니다. 주소를 확인한 뒤 다시 입력하세요.");
        }

        EnsureToolExists(_ytDlpPath, "yt-dlp");
        EnsureToolExists(_ffmpegPath, "ffmpeg");

        progress.Report(new YouTubeDownloadProgress(3, "영상 정보를 확인하고 있습니다.", url));
        var infoJson = await RunToolAsync(_ytDlpPath, "yt-dlp", new[] { "--encoding", "utf-8", "--no-playlist", "-J", url }, null, ct);
        using var info = JsonDocument.Parse(infoJson);
        var root = info.RootElement;
        var title = GetString(root, "title") ?? GetString(root, "id") ?? "youtube";

        var duration = GetNumber(root, "duration")
            ?? throw new InvalidOperationException("영상 길이를 확인할 수 없습니다. 실시간 방송이나 길이가 없는 영상은 받을 수 없습니다.");
        if (duration > MaxDurationSeconds)
        {
            throw new InvalidOperationException("10분 이하의 영상만 다운로드할 수 있습니다.");
        }

        var isAudio = mode == YouTubeDownloadMode.AudioMp3;
        var extension = isAudio ? "mp3" : "mp4";
        var arguments = new List<string> { "--encoding", "utf-8", "--no-playlist", "--newline" };
        if (isAudio)
        {
            arguments.AddRange(new[] { "-f", "bestaudio/best", "-x", "--audio-format", "mp3" });
            progress.Report(new YouTubeDownloadProgress(18, "오디오 형식을 골랐습니다.", title));
        }
        else
        {
            var (formatSpec, label) = ChooseMp4Format(root);
            arguments.AddRange(new[] { "-f", formatSpec, "--merge-output-format", "mp4" });
            progress.Report(new YouTubeDownloadProgress(18, "MP4 형식을 골랐습니다.", $"{title} ({label})"));
        }

        var workDirectory = Path.Combine(Path.GetTempPath(), "ClassroomStudentRunner", "youtube", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDirectory);
        try
        {
            arguments.AddRange(new[] { "--ffmpeg-location", _ffmpegPath, "-o", Path.Combine(workDirectory, "media.%(ext)s"), url });
            var lastPercent = 25.0;
            progress.Report(new YouTubeDownloadProgress(lastPercent, "다운로드를 시작합니다.", title));
            await RunToolAsync(_ytDlpPath, "yt-dlp", arguments, line =>
            {
                var match = DownloadPercentPattern.Match(line);
                if (match.Success)
                {
                    // Maps 0–100% onto 25–95 and never moves back, as a merged download restarts at 0%.
                    var percent = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    lastPercent = Math.Max(lastPercent, 25 + Math.Min(100, percent) * 0.7);
                    progress.Report(new YouTubeDownloadProgress(lastPercent, "다운로드 중입니다.", line["[download]".Length..].Trim()));
                }
                else if (line.StartsWith("[ExtractAudio]") || line.StartsWith("[Merger]"))
                {
                    progress.Report(new YouTubeDownloadProgress(96, "파일을 마무리하고 있습니다.", isAudio ? "MP3로 바꾸는 중입니다." : "영상과 소리를 합치는 중입니다."));
                }
            }, ct);

            progress.Report(new YouTubeDownloadProgress(96, "파일을 저장하고 있습니다.", title));
            var downloaded = Path.Combine(workDirectory, "media." + extension);
            if (!File.Exists(downloaded))
            {
                throw new InvalidOperationException($"yt-dlp가 {extension.ToUpperInvariant()} 파일을 만들지 못했습니다.");
            }

            var size = new FileInfo(downloaded).Length;
            if (size > MaxFileBytes)
            {
                throw new InvalidOperationException("45MB를 넘는 파일은 저장할 수 없습니다. 더 짧은 영상을 골라주세요.");
            }

            var target = CreateUniquePath(ResolveDownloadDirectory(), MakeSafeFileName(title), extension);
            File.Move(downloaded, target);
            return new YouTubeDownloadResult(target, title, size);
        }
        finally
        {
            // Removes partial or oversized files; a file still locked by a just-killed tool stays in temp.
            try
            {
                Directory.Delete(workDirectory, recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Accepts watch?v=, shorts/ and youtu.be/ addresses, with or without the scheme.
    /// </summary>
    private static bool IsYouTubeAddress(string url)
    {
        if (!Uri.TryCreate(url.Contains("://") ? url : "https://" + url, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http"))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.TrimEnd('/');
        return host == "youtu.be" && Regex.IsMatch(path, "^/[^/]+$") ||
               YouTubeHosts.Contains(host) && (Regex.IsMatch(path, "^/shorts/[^/]+$") || path == "/watch" && Regex.IsMatch(uri.Query, "[?&]v=[^&]+"));
    }

    private static void EnsureToolExists(string path, string name)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{name} 프로그램이 없습니다. 프로그램 폴더 안의 tools 폴더에 {Path.GetFileName(path)} 파일이 있는지 확인하세요.", path);
        }
    }

    /// <summary>
    /// Picks the best MP4 format that is known to fit in 45MB or has no known size, preferring
    /// formats that already carry sound; a video-only choice gets the best M4A sound merged in.
    /// </summary>
    private static (string Spec, string Label) ChooseMp4Format(JsonElement info)
    {
        var mp4Formats = new List<(string Id, bool HasAudio, double Height, double Bitrate, long? Size)>();
        if (info.TryGetProperty("formats", out var formats) && formats.ValueKind == JsonValueKind.Array)
        {
            foreach (var format in formats.EnumerateArray())
            {
                var id = GetString(format, "format_id");
                if (id is null || GetString(format, "ext") != "mp4" || GetString(format, "vcodec") == "none")
                {
                    continue;
                }

                var acodec = GetString(format, "acodec");
                var size = GetNumber(format, "filesize") ?? GetNumber(format, "filesize_approx");
                mp4Formats.Add((id, acodec is not null && acodec != "none", GetNumber(format, "height") ?? 0, GetNumber(format, "tbr") ?? 0, (long?)size));
            }
        }

        if (mp4Formats.Count == 0)
        {
            throw new InvalidOperationException("이 영상은 MP4 형식으로 받을 수 없습니다.");
        }

        var best = mp4Formats
            .Where(f => f.Size is null || f.Size <= MaxFileBytes)
            .OrderByDescending(f => f.HasAudio)
            .ThenByDescending(f => f.Height)
            .ThenByDescending(f => f.Bitrate)
            .FirstOrDefault();
        if (best.Id is null)
        {
            throw new InvalidOperationException("이 영상의 MP4 파일은 45MB를 넘어서 받을 수 없습니다.");
        }

        var label = best.Height > 0 ? $"{best.Height:0}p" : "MP4";
        return (best.HasAudio ? best.Id : best.Id + "+bestaudio[ext=m4a]", label);
    }

    private static string? GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double? GetNumber(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    /// <summary>
    /// Replaces characters Windows forbids in file names and trims what Windows would drop.
    /// </summary>
    private static string MakeSafeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        var safe = new string(title.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        safe = Regex.Replace(safe, @"\s+", " ").Trim().TrimEnd('.', ' ');
        if (safe.Length > 80)
        {
            safe = safe[..80].TrimEnd('.', ' ');
        }

        return safe.Length == 0 ? "youtube" : safe;
    }

    private static string CreateUniquePath(string directory, string name, string extension)
    {
        var path = Path.Combine(directory, $"{name}.{extension}");
        for (var number = 2; File.Exists(path); number++)
        {
            path = Path.Combine(directory, $"{name} ({number}).{extension}");
        }

        return path;
    }

    /// <summary>
    /// Runs a tool to its end, handing each stdout line to onLine and returning all of stdout. A
    /// non-zero exit throws with the tool's last stderr line; cancellation kills the whole tree.
    /// </summary>
    private static async Task<string> RunToolAsync(
        string toolPath,
        string toolName,
        IEnumerable<string> arguments,
        Action<string>? onLine,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(toolPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{toolName}을(를) 실행하지 못했습니다.");
        var output = new StringBuilder();
        string errors;
        using (ct.Register(() =>
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }))
        {
            var errorTask = process.StandardError.ReadToEndAsync();
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                output.AppendLine(line);
                onLine?.Invoke(line);
            }

            errors = await errorTask;
            await process.WaitForExitAsync();
        }

        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            var lastError = errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            throw new InvalidOperationException($"{toolName} 실행에 실패했습니다 (종료 코드 {process.ExitCode}). {lastError}".TrimEnd());
        }

        return output.ToString();
    }
}
