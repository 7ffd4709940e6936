/*
 * Uploads through UploadService to the relay stand-in, and checks the file rules that the upload
 * window applies before it sends.
 */
using System.Security.Cryptography;
using ClassroomStudentRunner.Models;
using ClassroomStudentRunner.Services;
using Xunit;

namespace ClassroomStudentRunner.Tests;

/// <summary>
/// Joining the "relay" collection shares one TeacherRelayFixture with every class in that
/// collection, and xUnit runs those classes one after another rather than in parallel, so they
/// never hit the relay at once.
/// </summary>
[Collection("relay")]
public sealed class UploadServiceTests
{
    /// <summary>
    /// "*.MP4" is an uppercase wildcard that still accepts "clip.mp4". The last value is a size
    /// limit: the tests below show that it lets 300,000 bytes through but refuses 2,000,000.
    /// </summary>
    private static readonly ShowUploadPayload Payload = new("command-1", "assignment-1", new[] { "*.MP4" }, 0.001);

    private readonly TeacherRelayFixture _relay;

    public UploadServiceTests(TeacherRelayFixture relay)
    {
        _relay = relay;
    }

    [Fact]
    public async Task UploadSavesTheFileAndReportsEveryByte()
    {
        // The Korean name with a space checks that a non-ASCII file name reaches the relay
        // unchanged and is saved under that same name.
        var path = MakeFile("발표 영상.mp4", 300_000);
        var reports = new List<UploadProgressInfo>();

        var completed = await new UploadService(_relay.Relay).UploadFileAsync(Payload, path, new SyncProgress(reports.Add), CancellationToken.None);

        var bytes = File.ReadAllBytes(path);
        // The relay stores each upload under its upload directory, then the assignment id, then
        // this machine's name, then the original file name.
        Assert.Equal(Path.Combine(_relay.UploadDirectory, "assignment-1", Environment.MachineName, "발표 영상.mp4"), completed.SavedPath);
        Assert.Equal(bytes, File.ReadAllBytes(completed.SavedPath));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), completed.Sha256);
        // Only the final report is checked: it must show every byte sent out of the file's full
        // length.
        Assert.Equal(new UploadProgressInfo(bytes.Length, bytes.Length), reports[^1]);
    }

    [Fact]
    public async Task RefusedUploadThrowsTheRelaysMessage()
    {
        var path = MakeFile("refused.mp4", 1_000);

        // The `with` expression copies the relay settings but swaps in a wrong token. The relay
        // refuses the upload, and the service surfaces the relay's own message as an
        // InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new UploadService(_relay.Relay with { Token = "wrong" })
            .UploadFileAsync(Payload, path, new SyncProgress(_ => { }), CancellationToken.None));

        Assert.Equal("인증 토큰이 올바르지 않습니다.", error.Message);
    }

    [Fact]
    public void TryValidateFileAcceptsOnlyExistingFilesOfTheAcceptedTypeAndSize()
    {
        var video = MakeFile("clip.mp4", 1_000);
        var sound = MakeFile("clip.mp3", 1_000);
        var large = MakeFile("large.mp4", 2_000_000);

        Assert.True(UploadService.TryValidateFile(video, Payload, out _));
        // A blank entry or "*.*" accepts any type, so the .mp3 passes even though no listed
        // extension matches it.
        Assert.True(UploadService.TryValidateFile(sound, Payload with { AcceptedExts = new[] { " ", "*.*" } }, out _));
        // An empty entry or a bare "." accepts any type in the same way.
        Assert.True(UploadService.TryValidateFile(sound, Payload with { AcceptedExts = new[] { "", "." } }, out _));
        // Extensions match with or without a leading dot.
        Assert.True(UploadService.TryValidateFile(sound, Payload with { AcceptedExts = new[] { ".mp4", "mp3" } }, out _));

        Assert.False(UploadService.TryValidateFile(sound, Payload, out var typeError));
        Assert.False(UploadService.TryValidateFile(large, Payload, out var sizeError));
        Assert.False(UploadService.TryValidateFile(video + ".missing", Payload, out var missingError));
        // Type, size and missing-file failures each produce their own message, so all three texts
        // differ.
        Assert.Equal(3, new[] { typeError, sizeError, missingError }.Distinct().Count());
    }

    private static string MakeFile(string name, int size)
    {
        // Each file gets a fresh temp subdirectory, so tests that reuse a name never collide.
        var directory = Directory.CreateTempSubdirectory("upload-test-").FullName;
        var path = Path.Combine(directory, name);
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private sealed class SyncProgress(Action<UploadProgressInfo> report) : IProgress<UploadProgressInfo>
    {
        public void Report(UploadProgressInfo value) => report(value);
    }
}
