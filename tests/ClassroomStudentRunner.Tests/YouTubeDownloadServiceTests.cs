/*
 * Runs YouTubeDownloadService against the stand-in yt-dlp.exe and ffmpeg.exe copied into the test
 * output's tools folder. The fixture serves small made-up videos from a temp folder through
 * YTDLP_STUB_VIDEOS and, at the end, removes the files the tests saved in the real Downloads
 * folder (found by a tag in every served title), so HOME is left alone for the other test classes.
 */
using System.Diagnostics;
using System.Text.Json;
using ClassroomStudentRunner.Services;
using Xunit;

namespace ClassroomStudentRunner.Tests;

/// <summary>
/// xUnit creates one instance for all tests in YouTubeDownloadServiceTests. Its constructor sets
/// YTDLP_STUB_VIDEOS for the whole process, so the stub yt-dlp.exe reads its videos from
/// VideosDirectory.
/// </summary>
public sealed class YouTubeVideosFixture : IDisposable
{
    public YouTubeVideosFixture()
    {
        Directory.CreateDirectory(VideosDirectory);
        Environment.SetEnvironmentVariable("YTDLP_STUB_VIDEOS", VideosDirectory);
    }

    /// <summary>
    /// The tag is appended to every served title, so every file saved from these videos carries it
    /// in its name, and Dispose can find those files.
    /// </summary>
    public string Tag { get; } = "yt-test-" + Guid.NewGuid().ToString("N")[..8];
    public string VideosDirectory { get; } = Path.Combine(Path.GetTempPath(), "yt-stub-videos-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Serves a video of the given length and size; the returned bytes are its media.
    /// </summary>
    public byte[] Serve(string id, string title, double duration, int size = 200_000, double chunkDelay = 0.02)
    {
        var media = new byte[size];
        // Seeding Random with the size gives the same media bytes for the same size on every run.
        new Random(size).NextBytes(media);
        File.WriteAllBytes(Path.Combine(VideosDirectory, id + ".mp4"), media);
        File.WriteAllText(
            Path.Combine(VideosDirectory, id + ".json"),
            JsonSerializer.Serialize(new { title = $"{title} {Tag}", duration, stub_chunk_delay = chunkDelay }));
        return media;
    }

    public void Dispose()
    {
        Directory.Delete(VideosDirectory, recursive: true);
        // Only files in the real Downloads folder whose names contain this run's tag are deleted,
        // so the user's other downloads stay.
        foreach (var file in Directory.GetFiles(YouTubeDownloadService.ResolveDownloadDirectory(), $"*{Tag}*"))
        {
            File.Delete(file);
        }
    }
}

public sealed class YouTubeDownloadServiceTests : IClassFixture<YouTubeVideosFixture>
{
    private readonly YouTubeVideosFixture _videos;

    public YouTubeDownloadServiceTests(YouTubeVideosFixture videos)
    {
        _videos = videos;
    }

    [Fact]
    public async Task Mp4DownloadSavesTheServedVideoAndReportsEachStep()
    {
        // The ':', '/' and '?' in the title test file-name cleanup; the expected path below shows
        // each one turned into '_'. The extra "&t=3" in the address must not stop the id from
        // being read.
        var media = _videos.Serve("mp4video01", "과학: 실험/관찰?", 95);
        var reports = new List<double>();

        var result = await new YouTubeDownloadService().DownloadAsync(
            "https://www.youtube.com/watch?v=mp4video01&t=3",
            YouTubeDownloadMode.VideoMp4,
            new SyncProgress(p => reports.Add(p.Percent ?? -1)),
            CancellationToken.None);

        Assert.Equal($"과학: 실험/관찰? {_videos.Tag}", result.Title);
        Assert.Equal(Path.Combine(YouTubeDownloadService.ResolveDownloadDirectory(), $"과학_ 실험_관찰_ {_videos.Tag}.mp4"), result.FilePath);
        Assert.Equal(media, File.ReadAllBytes(result.FilePath));
        Assert.Equal(media.Length, result.SizeBytes);
        // The first two reports are fixed at 3 and 18. At least one report during the download
        // falls strictly between 25 and 95, the last report is 96, and the next check requires
        // that the values never go down.
        Assert.Equal(new[] { 3.0, 18.0 }, reports.Take(2));
        Assert.Contains(reports, p => p > 25 && p < 95);
        Assert.Equal(96, reports[^1]);
        Assert.Equal(reports.OrderBy(p => p), reports);
    }

    [Fact]
    public async Task Mp3DownloadSavesAnMp3File()
    {
        _videos.Serve("mp3video01", "노래", 180);

        var result = await new YouTubeDownloadService().DownloadAsync(
            "https://youtu.be/mp3video01", YouTubeDownloadMode.AudioMp3, new SyncProgress(_ => { }), CancellationToken.None);

        // AudioMp3 mode produces a .mp3 file, and the reported size matches the file on disk.
        Assert.Equal(".mp3", Path.GetExtension(result.FilePath));
        Assert.Equal(result.SizeBytes, new FileInfo(result.FilePath).Length);
    }

    [Fact]
    public async Task NonYouTubeAddressIsRefused()
    {
        // An address whose host is not YouTube is refused with a message containing "주소".
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new YouTubeDownloadService().DownloadAsync(
            "https://example.com/watch?v=abc", YouTubeDownloadMode.VideoMp4, new SyncProgress(_ => { }), CancellationToken.None));

        Assert.Contains("주소", error.Message);
    }

    [Fact]
    public async Task VideoOverTenMinutesIsRefused()
    {
        // 601 seconds is one second over ten minutes, so it is just past the limit. The address
        // uses the /shorts/ form.
        _videos.Serve("longvideo1", "긴 영상", 601);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new YouTubeDownloadService().DownloadAsync(
            "https://www.youtube.com/shorts/longvideo1", YouTubeDownloadMode.VideoMp4, new SyncProgress(_ => { }), CancellationToken.None));

        Assert.Contains("10분", error.Message);
    }

    [Fact]
    public async Task MissingToolNamesTheToolsFolder()
    {
        // This folder is never created, so neither tool exists in it. The error names the missing
        // yt-dlp.exe path and mentions the tools folder.
        var emptyTools = Path.Combine(_videos.VideosDirectory, "no-tools");

        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => new YouTubeDownloadService(emptyTools).DownloadAsync(
            "https://youtu.be/mp4video01", YouTubeDownloadMode.VideoMp4, new SyncProgress(_ => { }), CancellationToken.None));

        Assert.Contains("tools", error.Message);
        Assert.Equal(Path.Combine(emptyTools, "yt-dlp.exe"), error.FileName);
    }

    [Fact]
    public async Task CancelDuringDownloadStopsTheToolAndLeavesNoFile()
    {
        // Ten chunks of half a second: a download that were not stopped would take five seconds.
        _videos.Serve("slowvideo1", "느린 영상", 60, chunkDelay: 0.5);
        using var cts = new CancellationTokenSource();
        var watch = Stopwatch.StartNew();

        // The progress callback cancels once the percent passes 25. ThrowsAnyAsync also accepts
        // TaskCanceledException, which derives from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new YouTubeDownloadService().DownloadAsync(
            "https://youtu.be/slowvideo1",
            YouTubeDownloadMode.VideoMp4,
            new SyncProgress(p => { if (p.Percent > 25) cts.Cancel(); }),
            cts.Token));

        // Finishing under three seconds, against the five a full run would take, shows the tool
        // process was stopped rather than left to finish.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3), $"took {watch.Elapsed}");
        // No file starting with this title may remain, including a partly written one.
        Assert.Empty(Directory.GetFiles(YouTubeDownloadService.ResolveDownloadDirectory(), $"느린 영상 {_videos.Tag}*"));
    }

    /// <summary>
    /// Reports on the calling thread, unlike Progress, so the order and the cancel are immediate.
    /// </summary>
    private sealed class SyncProgress(Action<YouTubeDownloadProgress> report) : IProgress<YouTubeDownloadProgress>
    {
        public void Report(YouTubeDownloadProgress value) => report(value);
    }
}
